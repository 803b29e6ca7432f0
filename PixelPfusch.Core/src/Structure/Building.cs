/*
 * Holds a structure's parts in one list. Indexes built from packed integer keys mirror that list:
 * members by endpoint pair, foundations by column, fixtures and ladders by (bay, level), and the
 * members touching each node. CanPlace checks a request against the current indexes. Add does no
 * checking, so the caller runs CanPlace first. Add, Remove, Clear and Touch each bump Version.
 * FindUnsupported does a breadth-first walk out from the foundations in SupportedNodes and reports
 * every part cut off from them.
 */
namespace PixelPfusch.Core.Structure;

/// <summary>
/// The validated structure: members and fixtures in bay coordinates.
/// </summary>
public sealed class Building
{
    /// <summary>
    /// Keyed by EdgeKey, so a member is found the same way whichever end is named first.
    /// </summary>
    private readonly Dictionary<long, Part> _members = new();
    /// <summary>
    /// Keyed by the node column i alone, which allows at most one foundation per column.
    /// </summary>
    private readonly Dictionary<int, Part> _foundations = new();
    /// <summary>
    /// A fixture wider than one bay is stored under every bay it covers, so one Part can appear
    /// here several times.
    /// </summary>
    private readonly Dictionary<long, Part> _bays = new(); // (bay,level)
    /// <summary>
    /// Ladders have their own index, so a ladder and another fixture can share a bay.
    /// </summary>
    private readonly Dictionary<long, Part> _ladders = new(); // (bay,level)

    /// <summary>
    /// An empty list is removed, so a missing key means no member touches that node.
    /// </summary>
    private readonly Dictionary<int, List<Part>> _nodeMembers = new(); // node -> members touching it
    /// <summary>
    /// The list that owns every part, in insertion order; every index above must match it.
    /// </summary>
    private readonly List<Part> _parts = new();
    /// <summary>
    /// Ids start at 1, and Clear does not reset this counter, so ids are not reused.
    /// </summary>
    private int _nextId = 1;

    /// <summary>
    /// Bumped on every change, so a consumer can compare two readings to see whether the structure
    /// changed.
    /// </summary>
    public int Version { get; private set; }
    public GridSpec Grid { get; }
    public IReadOnlyList<Part> Parts => _parts;
    public IEnumerable<Part> Members => _members.Values;
    public IEnumerable<Part> Fixtures => _parts.Where(p => p.IsFixture);
    /// <summary>
    /// These keys are column indices, not NodeKeys.
    /// </summary>
    public IReadOnlyCollection<int> FoundationNodes => _foundations.Keys;

    public Building(GridSpec grid) => Grid = grid;

    // ---------------- queries ----------------

    public static int NodeKey(int i, int j) => i * 1024 + j; // j < 1024 by construction
    /// <summary>
    /// Reverses NodeKey only for non-negative i and j.
    /// </summary>
    public static (int i, int j) FromNodeKey(int k) => (k / 1024, k % 1024);

    /// <summary>
    /// Orders the two node keys so both directions give the same key. For example, (1,1)-(0,1)
    /// gives a=1025 and b=1, which swap to 1*2^20+1025 = 1049601.
    /// </summary>
    private static long EdgeKey(int i, int j, int i2, int j2)
    {
        long a = NodeKey(i, j), b = NodeKey(i2, j2);
        if (a > b) (a, b) = (b, a);
        return a * (1L << 20) + b;
    }

    /// <summary>
    /// Same packing as NodeKey, widened to long.
    /// </summary>
    private static long BayKey(int i, int j) => (long)i * 1024 + j;

    public Part? Member(int i, int j, int i2, int j2) =>
        _members.GetValueOrDefault(EdgeKey(i, j, i2, j2));

    /// <summary>The floor spanning bay <paramref name="bay"/> at level <paramref name="level"/>, if any.</summary>
    public Part? FloorAt(int bay, int level) =>
        level > 0 ? Member(bay, level, bay + 1, level) : null;

    /// <summary>
    /// The column whose bottom sits at (i,j).
    /// </summary>
    public Part? ColumnAt(int i, int j) => Member(i, j, i, j + 1);
    /// <summary>
    /// Returns a multi-bay fixture for any bay it covers.
    /// </summary>
    public Part? FixtureAt(int bay, int level) => _bays.GetValueOrDefault(BayKey(bay, level));
    public Part? LadderAt(int bay, int level) => _ladders.GetValueOrDefault(BayKey(bay, level));

    public bool HasFoundation(int i) => _foundations.ContainsKey(i);
    public Part? FoundationAt(int i) => _foundations.GetValueOrDefault(i);

    /// <summary>
    /// Returns the list stored in the index, which changes with later Add and Remove calls.
    /// </summary>
    public IReadOnlyList<Part> MembersAt(int i, int j) =>
        _nodeMembers.TryGetValue(NodeKey(i, j), out var l) ? l : Array.Empty<Part>();

    /// <summary>
    /// &amp;&amp; binds tighter than ||. A ground node exists if it has a foundation, and any node
    /// exists if a member touches it.
    /// </summary>
    public bool NodeExists(int i, int j) =>
        j == 0 && HasFoundation(i) || MembersAt(i, j).Count > 0;

    /// <summary>
    /// The ground counts as a surface from bay -1 through Grid.Bays, one bay past each edge. Above
    /// ground a surface needs a floor member.
    /// </summary>
    public bool HasSurface(int bay, int level) =>
        level == 0 ? bay >= -1 && bay <= Grid.Bays : FloorAt(bay, level) != null;

    /// <summary>
    /// The highest level with a floor, or 0 if there are none.
    /// </summary>
    public int TopLevel => _members.Values.Where(m => m.Kind == PartKind.Floor)
        .Select(m => m.J)
        .DefaultIfEmpty(0).Max();

    public double TotalWeight => _parts.Sum(p => p.Kind.Weight());

    public int MemberCount => _members.Count;

    /// <summary>
    /// CONTIGUOUS floor intervals at a level, as <c>(xLeft, xRight)</c> world pixels. A level is
    /// normally one span, but removing a middle bay yields two runs, and a worker must never walk
    /// across the hole on the displayed floor.
    /// </summary>
    public List<(double, double)> Spans(int level)
    {
        if (level == 0)
            return new List<(double, double)> { (2.0, Grid.WorldWidth - 2.0) };
        var xs = _members.Values.Where(m => m.Kind == PartKind.Floor && m.J == level)
            .Select(m => Math.Min(m.I, m.I2)).OrderBy(n => n).ToList();
        var result = new List<(double, double)>();
        foreach (int i in xs)
        {
            double l = Grid.X(i), r = Grid.X(i + 1);
            // A floor joins the previous run when its left edge meets that run's right edge. For
            // example, floors in bays 2, 3 and 5 give (X0+32, X0+64) and (X0+80, X0+96).
            if (result.Count > 0 && Math.Abs(result[^1].Item2 - l) < 0.01)
                result[^1] = (result[^1].Item1, r);
            else
                result.Add((l, r));
        }
        return result;
    }

    // ---------------- validity rule ----------------

    public bool CanPlace(PartSpec s)
    {
        switch (s.Kind)
        {
            case PartKind.Foundation:
                // One foundation per column, within the node range.
                return s.I >= 0 && s.I < Grid.NodeCount && !HasFoundation(s.I);

            case PartKind.Column:
            {
                if (!Grid.ValidNode(s.I, s.J) || !Grid.ValidNode(s.I, s.J + 1)) return false;
                if (s.J + 1 > Grid.MaxLevel) return false;
                if (ColumnAt(s.I, s.J) != null || Member(s.I, s.J, s.I, s.J + 1) != null) return false;
                // A column's bottom must rest on a foundation at ground level, or on an existing
                // member above it. The top end need not touch anything.
                return s.J == 0 ? HasFoundation(s.I) : MembersAt(s.I, s.J).Count > 0;
            }

            case PartKind.Floor:
            {
                // Floors start at level 1, and both end nodes must lie on the grid.
                if (s.J < 1 || !Grid.ValidNode(s.I, s.J) || !Grid.ValidNode(s.I + 1, s.J)) return false;
                if (FloorAt(s.I, s.J) != null) return false;
                // A floor may not close the headroom over a windmill in the bay below. This
                // mirrors the headroom check for windmills further down.
                if (BlocksTallFixture(s.I, s.J - 1)) return false;
                // Only one end has to touch a member, so a floor may stick out from one side.
                return MembersAt(s.I, s.J).Count > 0 || MembersAt(s.I + 1, s.J).Count > 0;
            }

            case PartKind.Brace:
            case PartKind.Strut:
            {
                if (!Grid.ValidNode(s.I, s.J) || !Grid.ValidNode(s.I2, s.J2)) return false;
                if (Member(s.I, s.J, s.I2, s.J2) != null) return false;
                // The first endpoint rests on a foundation at ground level or on a member. The
                // second endpoint must already have a member.
                bool lowOk = s.J == 0 ? HasFoundation(s.I) : MembersAt(s.I, s.J).Count > 0;
                return lowOk && MembersAt(s.I2, s.J2).Count > 0;
            }

            default:
                return CanPlaceFixture(s);
        }
    }

    /// <summary>
    /// True only when a windmill occupies that bay at that level.
    /// </summary>
    private bool BlocksTallFixture(int bay, int level)
    {
        var f = FixtureAt(bay, level);
        return f is not null && f.Kind == PartKind.Windmill;
    }

    private bool CanPlaceFixture(PartSpec s)
    {
        // Ladders ignore Span. The start must be ground or a floor, and a floor must exist one
        // level up.
        if (s.Kind == PartKind.Ladder)
        {
            // Ladders are single-bay, from floor to floor.
            if (!Grid.ValidBay(s.I, s.J) || LadderAt(s.I, s.J) != null) return false;
            if (s.J != 0 && FloorAt(s.I, s.J) == null) return false;  // must start on ground or a floor
            if (s.J + 1 > Grid.MaxLevel || FloorAt(s.I, s.J + 1) == null) return false; // and land on one
            return true;
        }

        // Checks every covered bay. For example, Span 2 at I=3 checks bays 3 and 4: each must be
        // free, floored above ground, and, for a windmill, have no floor above.
        for (int k = 0; k < s.Span; k++)
        {
            int bay = s.I + k;
            if (!Grid.ValidBay(bay, s.J)) return false;
            if (FixtureAt(bay, s.J) != null) return false;
            if (s.J > 0 && FloorAt(bay, s.J) == null) return false;
            if (s.Kind == PartKind.Windmill && FloorAt(bay, s.J + 1) != null) return false; // needs headroom
        }
        return s.Kind != PartKind.Ladder ||
               (s.J + 1 <= Grid.MaxLevel && FloorAt(s.I, s.J + 1) != null);
    }

    // ---------------- mutation (validity is the caller's job) ----------------

    public Part Add(PartSpec s)
    {
        var p = new Part
        {
            Id = _nextId++, Kind = s.Kind, I = s.I, J = s.J,
            I2 = s.IsMember ? s.I2 : s.I, J2 = s.IsMember ? s.J2 : s.J,
            Span = s.Span, Variant = s.Variant,
        };
        _parts.Add(p);
        // Indexer assignment replaces any entry already under that key, so CanPlace must have
        // passed to keep one part per key.
        if (p.IsMember)
        {
            _members[EdgeKey(p.I, p.J, p.I2, p.J2)] = p;
            AddNode(p.I, p.J, p);
            AddNode(p.I2, p.J2, p);
        }
        else if (p.Kind == PartKind.Foundation) _foundations[p.I] = p;
        else if (p.Kind == PartKind.Ladder) _ladders[BayKey(p.I, p.J)] = p;
        else for (int k = 0; k < p.Span; k++) _bays[BayKey(p.I + k, p.J)] = p;
        Version++;
        return p;
    }

    private void AddNode(int i, int j, Part p)
    {
        int k = NodeKey(i, j);
        // The list is created on first use.
        if (!_nodeMembers.TryGetValue(k, out var l)) _nodeMembers[k] = l = new List<Part>(4);
        l.Add(p);
    }

    public bool Remove(Part p)
    {
        // A part not in the list returns false and leaves the indexes untouched. Index keys are
        // rebuilt from the part's own coordinates.
        if (!_parts.Remove(p)) return false;
        if (p.IsMember)
        {
            _members.Remove(EdgeKey(p.I, p.J, p.I2, p.J2));
            RemoveNode(p.I, p.J, p);
            RemoveNode(p.I2, p.J2, p);
        }
        else if (p.Kind == PartKind.Foundation) _foundations.Remove(p.I);
        else if (p.Kind == PartKind.Ladder) _ladders.Remove(BayKey(p.I, p.J));
        else for (int k = 0; k < p.Span; k++) _bays.Remove(BayKey(p.I + k, p.J));
        Version++;
        return true;
    }

    private void RemoveNode(int i, int j, Part p)
    {
        int k = NodeKey(i, j);
        if (_nodeMembers.TryGetValue(k, out var l))
        {
            l.Remove(p);
            // Dropping the empty list makes MembersAt and NodeExists report the node as gone.
            if (l.Count == 0) _nodeMembers.Remove(k);
        }
    }

    public void Clear()
    {
        _parts.Clear();
        _members.Clear(); _foundations.Clear(); _bays.Clear(); _ladders.Clear();
        _nodeMembers.Clear();
        Version++;
    }

    /// <summary>Something changed that this class doesn't know about (load, damage, patching).</summary>
    public void Touch() => Version++;

    /// <summary>
    /// Parts whose attachment is no longer connected to ground.
    /// Propagates through the graph, so breaking a foundation corner removes a whole
    /// disconnected bay even though each remaining member is still locally attached.
    /// </summary>
    public List<Part> FindUnsupported()
    {
        // A member is unsupported when either endpoint is unreachable. Foundations are never
        // reported.
        var reachable = SupportedNodes();
        var result = new List<Part>();
        foreach (var p in _parts)
        {
            if (p.IsMember)
            {
                if (!reachable.Contains(NodeKey(p.I, p.J)) ||
                    !reachable.Contains(NodeKey(p.I2, p.J2)))
                    result.Add(p);
            }
            else if (p.IsFixture)
            {
                // A fixture needs an intact floor deck under its full width (ladders: one bay).
                bool ok = true;
                // Above ground, any covered bay without a floor fails. Fixtures at ground level
                // pass this step.
                for (int k = 0; k < p.Span && ok; k++)
                    if (p.J > 0 && FloorAt(p.I + k, p.J) == null) ok = false;
                if (ok && p.J > 0)
                    for (int k = 0; k < p.Span && ok; k++)
                    {
                        // The loop above has already confirmed that each of these floors exists.
                        var floor = FloorAt(p.I + k, p.J)!;
                        if (!reachable.Contains(NodeKey(floor.I, floor.J)) ||
                            !reachable.Contains(NodeKey(floor.I2, floor.J2)))
                            ok = false;
                    }
                // For the floor above a ladder, only its presence is checked, not whether it is
                // reachable.
                if (ok && p.Kind == PartKind.Ladder && FloorAt(p.I, p.J + 1) == null)
                    ok = false;
                if (!ok) result.Add(p);
            }
        }
        return result;
    }

    /// <summary>
    /// Breadth-first search seeded with the ground node of every foundation. The result holds node
    /// keys, including foundation nodes that no member touches.
    /// </summary>
    public HashSet<int> SupportedNodes()
    {
        var seen = new HashSet<int>();
        var queue = new Queue<int>();
        foreach (int i in _foundations.Keys)
        {
            int k = NodeKey(i, 0);
            seen.Add(k); queue.Enqueue(k);
        }
        while (queue.Count > 0)
        {
            int k = queue.Dequeue();
            if (_nodeMembers.TryGetValue(k, out var ms))
                foreach (var m in ms)
                {
                    int a = NodeKey(m.I, m.J), b = NodeKey(m.I2, m.J2);
                    // Steps to whichever end of the member is not the current node.
                    int other = a == k ? b : a;
                    // HashSet.Add returns false for a node already seen, so each node is queued at
                    // most once.
                    if (seen.Add(other)) queue.Enqueue(other);
                }
        }
        return seen;
    }
}
