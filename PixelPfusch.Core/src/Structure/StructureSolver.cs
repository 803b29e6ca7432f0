/*
 * Estimates how close each part of a building is to failing under its own weight, its fixtures and
 * a list of point loads, optionally with one extra trial part merged into local copies of the
 * member, fixture and foundation lists. Solve builds a graph of member end nodes, runs a
 * shortest-path search from the foundation nodes using PathCost as edge weight, and then places
 * weights onto nodes and floor spans. Nodes are then visited from the farthest to the nearest, and
 * each one splits its force and moment among the edges that lead closer to the foundation,
 * weighted by stiffness. Unbraced columns and floor span moments add further ratio, and the
 * largest ratio picks the critical part.
 */
namespace PixelPfusch.Core.Structure;

public sealed class SolveResult
{
    /// <summary>Greatest load-to-capacity ratio: 1.0 and above if something fails</summary>
    public double MaxRatio { get; set; }
    /// <summary>The part with the greatest ratio (null if there is none)</summary>
    public Part Critical { get; set; }
    /// <summary>
    /// A part can collect ratio from several sources (node transfers, the column check and its span
    /// moment), so values are summed here.
    /// </summary>
    public Dictionary<Part, double> Ratio { get; } = new();
    /// <summary>Force per part.</summary>
    public Dictionary<Part, double> Force { get; } = new();
    public double TotalLoad { get; set; }
    /// <summary>Load that arrives at the foundation nodes.</summary>
    public double GroundLoad { get; set; }
    /// <summary>Nodes reachable from the foundation (rest may be floating part, not stressed).</summary>
    public int SupportedNodeCount { get; set; }
}
public static class StructureSolver
{
    private sealed class Node
    {
        public int Key;
        public double X;
        /// <summary>
        /// Stays infinite for a node with no path to a foundation; such nodes are left out of the
        /// transfer and make their parts unsupported.
        /// </summary>
        public double Dist = double.PositiveInfinity;
        public double F;
        public double M; //bending moment passed on into the node
        public bool Foundation;
        //Neighbor (part, neighbour node)
        public readonly List<(Part Member, Node To)> Edges = new(4);
    }

    public static SolveResult Solve(Building b, IReadOnlyList<PointLoad> loads,
        double capacityFactor = 1.0, PartSpec? extra = null)
    {
        GridSpec g = b.Grid;
        var r = new SolveResult();
        var nodes = new Dictionary<int, Node>();
        Dictionary<Part, double> spanMoment;
        double total;
        // Nodes are created lazily, so only foundations and member ends exist before the search; X
        // comes from grid column i.
        Node Get(int i, int j)
        {
            int key = Building.NodeKey(i, j);
            if (!nodes.TryGetValue(key, out var n))
                nodes[key] = n = new Node { Key = key, X = g.X(i) };
            return n;
        }
        var members = new List<Part>(b.MemberCount + 1);
        members.AddRange(b.Members);
        var fixtures = new List<Part>(b.Fixtures);
        Part extraPart = null;
        var foundationNodes = new HashSet<int>(b.FoundationNodes);

        if (extra is { } e)
        {
            // For a non-member, I2/J2 collapse onto I/J so the part sits at a single point.
            extraPart = new Part { Id = -1, Kind = e.Kind, I = e.I, J = e.J, I2 = e.IsMember ? e.I2 : e.I, J2 = e.IsMember ? e.J2 : e.J, Span = e.Span };
           
            if (extraPart.IsMember) members.Add(extraPart); //members list for solving
            else if (extraPart.IsFixture) fixtures.Add(extraPart);
            else if (e.Kind == PartKind.Foundation) foundationNodes.Add(e.I);
        }
        foreach (int i in foundationNodes) Get(i, 0).Foundation = true;
        foreach (var m in members)
        {
            var a = Get(m.I, m.J);
            var c = Get(m.I2, m.J2);
            a.Edges.Add((m, c));
            c.Edges.Add((m, a));
        }
        // Dijkstra search from all foundations at distance 0; PathCost is always positive, so Dist
        // grows along every path.
        var q = new PriorityQueue<Node, double>();
        foreach (var n in nodes.Values) if (n.Foundation) { n.Dist = 0; q.Enqueue(n, 0); }
        while (q.TryDequeue(out var n, out double dist))
        {
            // PriorityQueue has no decrease-key, so stale entries with an outdated distance are
            // skipped here.
            if (dist > n.Dist) continue; //out of order copy
            foreach ((var m, var to) in n.Edges)
            {
                double nd = dist + PartCatalog.PathCost(m);
                if (nd < to.Dist - 1e-9) { to.Dist = nd; q.Enqueue(to, nd); }
            }
        }
        // A trial floor takes precedence over the building's floor in the same bay and level; bay
        // is the lower grid index.
        Part VisibleFloorOn(int bay, int level)
        {
            if (extraPart != null && extraPart.Kind == PartKind.Floor && extraPart.J == level
                && Math.Min(extraPart.I, extraPart.I2) == bay)
                return extraPart;
            return b.FloorAt(bay, level);
        }

        // Lever rule for a load w at x on a simply supported floor. Example: t = L/4 and w = 8
        // give 6 to the left node, 2 to the right node, and a moment of 8·(L/4)·(3L/4)/L = 1.5L.
        void SpreadSpan(Part floor, double x, double w)
        {
            if (!Supported(floor)) return; //floor is floating, it carries nothing
            int i0 = Math.Min(floor.I, floor.I2);
            double x0 = g.X(i0), L = GridSpec.BayWidth;
            double t = Math.Clamp(x - x0, 0, L);
            Get(i0, floor.J).F += w * (1 - t / L);
            Get(i0 + 1, floor.J).F += w * (t / L);
            spanMoment[floor] = spanMoment.GetValueOrDefault(floor) + w * t * (L - t) / L;
            total += w;
        }
        spanMoment = new();
        total = 0;
        foreach (var m in members)
            if (Supported(m))
            {
                double w = PartCatalog.Weight(m.Kind);
                // Own weight goes half to each end node.
                Get(m.I, m.J).F += w / 2;
                Get(m.I2, m.J2).F += w / 2;
                total += w;
            }
        foreach (var f in fixtures)                                      
        {
            // Fixtures on level 0 add nothing to the load or to the total.
            if (f.J != 0)
            {
                // Weight is split evenly across the bays the fixture covers, each share placed at
                // the bay centre; e.g. a Pool (52) over 2 bays puts 26 on each.
                double pw = PartCatalog.Weight(f.Kind) / f.Span; //per-bay weight on the floor below
                for (int k = 0; k < f.Span; k++)
                {
                    var fl = VisibleFloorOn(f.I + k, f.J);
                    if (fl != null) SpreadSpan(fl, g.BayCenter(f.I + k), pw);
                }
            }
        }
        //point loads on a floor or on the upper end of a member
        foreach (var l in loads)                                          
        {
            if (l.Support.Kind == PartKind.Floor) SpreadSpan(l.Support, l.X, l.Weight);
            else if (l.Support.IsMember && Supported(l.Support))
            {
                // The load goes to the end with the higher level; if both ends share a level, it
                // goes to the (I, J) end.
                var hi = l.Support.J >= l.Support.J2 ? Get(l.Support.I, l.Support.J) : Get(l.Support.I2, l.Support.J2);
                hi.F += l.Weight;
                total += l.Weight;
            }
        }
        //process reachable nodes, farthest from the foundation first
        var order = nodes.Values.Where(n => !double.IsInfinity(n.Dist)).OrderByDescending(n => n.Dist).ThenBy(n => n.Key).ToList();
        // Descending Dist works because force only moves to nodes with strictly smaller Dist, so
        // each node has received everything from farther nodes before it passes its own load on.
        // Ties are ordered by Key.
        r.SupportedNodeCount = order.Count;
        var outgoing = new List<(Part Member, Node To, double K)>(4);
        foreach (var n in order)                     
        {
            if (n.Foundation)
            {
                // Foundation nodes absorb their force, and it is not passed on.
                r.GroundLoad += n.F;
                continue;
            }
            if (n.F <= 0 && Math.Abs(n.M) < 1e-9) continue;
            outgoing.Clear();
            double sumK = 0;
            foreach ((var s, var to) in n.Edges)
            {
                if (to.Dist >= n.Dist - 1e-9) continue; 
                // Damage of 1 halves the stiffness; the 1e-6 keeps sumK above zero even for
                // zero-stiffness kinds.
                double k = PartCatalog.Stiffness(s.Kind) * (1 - 0.5 * s.Damage) + 1e-6;
                outgoing.Add((s, to, k));
                sumK += k;
            }
            if (outgoing.Count == 0) continue;
            foreach ((var s, var to, double k) in outgoing)
            {
                double share = k / sumK;
                double axialForce = share * n.F;
                double bendMoment = 0;
                // For a horizontal member, the node's force times the horizontal arm, plus any
                // moment it already carries, becomes bending that is passed on to the next node.
                if (s.J == s.J2)  
                {
                    double arm = n.X - to.X;   
                    bendMoment = share * (n.M + n.F * arm);
                    to.M += bendMoment;
                }
                else if (s.I != s.I2) 
                    axialForce *= 1.414;   // diagonal member
                to.F += share * n.F;
                double fcap = capacityFactor * (1 - 0.5 * s.Damage); //integrity multiplier by damage
                // Axial and bending utilisation add up. Example: an unreinforced undamaged Column
                // carrying 85 with capacityFactor 1 gets 85/170 = 0.5. Kinds with infinite
                // capacity add 0.
                double ratio = axialForce / (PartCatalog.AxialCapacity(s.Kind, s.Reinforced) * fcap)
                             + Math.Abs(bendMoment) / (PartCatalog.BendCapacity(s.Kind, s.Reinforced) * fcap);
                r.Ratio[s] = r.Ratio.GetValueOrDefault(s) + ratio;
                // The moment is expressed as an equivalent force over one bay width.
                r.Force[s] = r.Force.GetValueOrDefault(s) + axialForce + Math.Abs(bendMoment) / GridSpec.BayWidth;
            }
        }
        foreach (var m in members) //a column with neither end braced nor on the foundation fails
        {
            if (m.Kind != PartKind.Column || !Supported(m)) continue;
            var na = nodes[Building.NodeKey(m.I, m.J)];
            var nc = nodes[Building.NodeKey(m.I2, m.J2)];
            // Held means the node is a foundation or has an edge with horizontal extent (a floor,
            // strut or diagonal).
            if (Held(na) || Held(nc)) continue; 
            // An added 1.3 alone exceeds the 1.0 failure mark.
            r.Ratio[m] = r.Ratio.GetValueOrDefault(m) + 1.3;
        }
        bool Held(Node n) => n.Foundation || n.Edges.Any(e => e.Member.I != e.Member.I2);
        // Span moments from SpreadSpan are checked against the floor's bending capacity only here.
        foreach (var (floor, moment) in spanMoment)
        {
            double fcap = capacityFactor * (1 - 0.5 * floor.Damage);
            r.Ratio[floor] = r.Ratio.GetValueOrDefault(floor) + moment / (PartCatalog.BendCapacity(floor.Kind, floor.Reinforced) * fcap);
            r.Force[floor] = r.Force.GetValueOrDefault(floor) + moment / GridSpec.BayWidth;
        }
        r.TotalLoad = total;
        // MaxRatio starts at 0, so Critical stays null unless some ratio is positive.
        foreach (var kv in r.Ratio)
            if (kv.Value > r.MaxRatio) { r.MaxRatio = kv.Value; r.Critical = kv.Key; }
        return r;

        // A part is supported only if both end nodes exist and were reached by the search.
        bool Supported(Part m)
        {
            return nodes.TryGetValue(Building.NodeKey(m.I, m.J), out var a) && !double.IsInfinity(a.Dist)
                && nodes.TryGetValue(Building.NodeKey(m.I2, m.J2), out var c) && !double.IsInfinity(c.Dist);
        }
    }
}
