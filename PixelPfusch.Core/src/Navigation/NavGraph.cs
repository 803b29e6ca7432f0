/*
 * Builds a navigation graph over one Building: walkable spans per level come from the building and
 * are cached on first request. Climb links are ladder fixtures plus supplied ropes, kept only when
 * both ends stand on walkable ground. FindPath runs Dijkstra over start, goal and link-end
 * vertices and turns the chosen chain into PathSteps. IsValid re-checks an existing route against
 * this graph, and ReachableFromGround floods outward from ground span (0, 0). The cache and links
 * are never refreshed, so a changed building needs a new graph; LadderLinksByPart lets that graph
 * reuse the old ladder link objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PixelPfusch.Core.Structure;

namespace PixelPfusch.Core.Navigation;

public sealed class NavGraph
{
    private readonly Building _b;
    /// <summary>
    /// Per-level cache of b.Spans results, filled lazily by Spans and never cleared.
    /// </summary>
    private readonly Dictionary<int, List<(double, double)>> _spans = new();
    private readonly List<ClimbLink> _links = new();

    public int BuildingVersion { get; }
    public IReadOnlyList<ClimbLink> Links => _links;

    public NavGraph(Building b, IEnumerable<ClimbLink> ropes, Dictionary<int, ClimbLink>? previousLadderLinks = null)
    {
        _b = b;
        // Captured once so callers can compare it with the building's current Version, since this
        // graph never rebuilds itself.
        BuildingVersion = b.Version;
        // New ladder ids count from 1 in fixture order, and next also advances when an earlier
        // link is reused.
        int next = 1;
        foreach (var lad in b.Fixtures)
        {
            if (lad.Kind != PartKind.Ladder)
            {
                continue;
            }

            double x = b.Grid.BayCenter(lad.I);
            // A ladder joins level J to J + 1 at its bay centre, so both ends must be walkable,
            // with SpanIndex's slack applied.
            if (Walkable(lad.J, x) && Walkable(lad.J + 1, x))
            {
                // Reusing the earlier object by ladder part Id keeps the same ClimbLink instance,
                // so FindPath's ReferenceEquals pairing still applies to routes that name it.
                _links.Add(previousLadderLinks?.GetValueOrDefault(lad.Id) ?? new ClimbLink
                {
                    Id = next,
                    X = x,
                    Low = lad.J,
                    High = lad.J + 1,
                    Kind = LinkKind.Ladder,
                    Ladder = lad,
                });
                next++;
            }
        }

        foreach (ClimbLink r in ropes)
        {
            // Ropes with an end off walkable ground are dropped without notice.
            if (Walkable(r.Low, r.X) && Walkable(r.High, r.X))
            {
                _links.Add(r);
            }
        }
    }

    /// <summary>
    /// ToDictionary throws if two links share a ladder part Id.
    /// </summary>
    public Dictionary<int, ClimbLink> LadderLinksByPart() =>
        _links.Where(link => link.Ladder != null).ToDictionary(link => link.Ladder!.Id, link => link);

    public List<(double x0, double x1)> Spans(int level)
    {
        if (!_spans.TryGetValue(level, out var s))
        {
            // Callers receive the cached list itself, so changing it changes every later lookup.
            _spans[level] = s = _b.Spans(level);
        }

        return s;
    }

    public int SpanIndex(int level, double x)
    {
        var spans = Spans(level);
        // The first matching span wins. With spans (0, 4) and (5, 9), x = 4.6 lies within both
        // slack zones, and index 0 is returned.
        for (int i = 0; i < spans.Count; i++)
        {
            // 0.75m of slack: ladders stand centred on the hatch, whose platform
            // may end just short of it.
            if (x >= spans[i].x0 - 0.75 && x <= spans[i].x1 + 0.75)
            {
                return i;
            }
        }

        // -1 means not walkable.
        return -1;
    }

    public bool Walkable(int level, double x) => SpanIndex(level, x) >= 0;

    public (double A, double B)? SpanAt(int level, double x)
    {
        int i = SpanIndex(level, x);
        return i >= 0 ? Spans(level)[i] : null;
    }

    // Dijkstra over (level, span) vertices; walking across a span costs its
    // length, each climb link a height-proportional cost with a surcharge for
    // ropes. A crowd penalty may be added per link. Null when unreachable.
    public List<PathStep>? FindPath(int fromLevel, double fromX, int toLevel, double toX,
        Func<ClimbLink, double>? penalty = null)
    {
        int fs = SpanIndex(fromLevel, fromX);
        int ts = SpanIndex(toLevel, toX);
        if (fs < 0 || ts < 0)
        {
            return null;
        }

        // Start and goal on one span need no climbing: a single walk step straight to toX.
        if (fromLevel == toLevel && fs == ts)
        {
            return new List<PathStep> { new(fromLevel, toX, null, fromLevel) };
        }

        // Vertex 0 = start, 1 = goal, then two per usable link.
        var verts = new List<Vertex> { new(fromLevel, fromX, fs, null, false),
            new(toLevel, toX, ts, null, false) };
        foreach (ClimbLink l in _links)
        {
            int a = SpanIndex(l.Low, l.X);
            int b = SpanIndex(l.High, l.X);
            // Links with either end off walkable ground get no vertices, so they are unusable
            // here.
            if (a >= 0 && b >= 0)
            {
                verts.Add(new Vertex(l.Low, l.X, a, l, false));
                verts.Add(new Vertex(l.High, l.X, b, l, true));
            }
        }

        int count = verts.Count;
        double[] dist = new double[count];
        int[] prev = new int[count];
        bool[] done = new bool[count];
        Array.Fill(dist, double.PositiveInfinity);
        Array.Fill(prev, -1);
        dist[0] = 0;

        // Dense Dijkstra: each round scans every vertex for the nearest unsettled one, giving
        // O(n²) in the number of vertices.
        for (int step = 0; step < count; step++)
        {
            int best = -1;
            double bd = double.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                if (!done[i] && dist[i] < bd)
                {
                    bd = dist[i];
                    best = i;
                }
            }

            // Stops once the goal is settled or nothing unsettled is reachable.
            if (best < 0 || best == 1)
            {
                break;
            }

            done[best] = true;
            Vertex u = verts[best];
            for (int v = 0; v < count; v++)
            {
                if (done[v])
                {
                    continue;
                }

                Vertex w = verts[v];
                double cost;
                // Edges exist only between vertices on the same span, or between the two ends of
                // one link.
                if (w.Level == u.Level && w.Span == u.Span)
                {
                    // Same unbroken platform: the standing position may move
                    // freely across it.
                    cost = Math.Abs(w.X - u.X);
                }
                else if (u.Link != null && ReferenceEquals(w.Link, u.Link) && w.IsTop != u.IsTop)
                {
                    // Climbing a link.
                    ClimbLink l = u.Link;
                    // One story costs StoryHeight × 1.6 by ladder but × 4.0 by rope, so a rope
                    // wins only when it saves more than 2.4 StoryHeight of walking.
                    cost = (l.High - l.Low) * GridSpec.StoryHeight * (l.Kind == LinkKind.Rope ? 4.0 : 1.6) +
                           (penalty?.Invoke(l) ?? 0);
                }
                else
                {
                    continue;
                }

                if (dist[best] + cost < dist[v])
                {
                    dist[v] = dist[best] + cost;
                    prev[v] = best;
                }
            }
        }

        if (double.IsInfinity(dist[1]))
        {
            return null;
        }

        var route = new List<int>();
        // Walks prev back from the goal. The start's prev stays -1, which ends the loop.
        for (int v = 1; v >= 0; v = prev[v])
        {
            route.Add(v);
        }

        route.Reverse();
        var steps = new List<PathStep>();
        for (int i = 1; i < route.Count; i++)
        {
            Vertex a = verts[route[i - 1]];
            Vertex b = verts[route[i]];
            // Climb steps start at the vertex left from, so the climb runs downward when a is the
            // top end.
            if (a.Link != null && ReferenceEquals(b.Link, a.Link) && a.IsTop != b.IsTop)
            {
                steps.Add(new PathStep(a.Level, a.X, a.Link, b.Level));
            }
            else if (Math.Abs(b.X - a.X) > 0.01 || i == route.Count - 1)
            {
                steps.Add(new PathStep(a.Level, b.X, null, a.Level));
            }
        }

        return steps;
    }

    // A route outlives the jobs that produced it; every hop must still stand on
    // walkable ground under the current building — and stay with the same
    // platform as the previous hop, so a span splitting by one metre mid-climb
    // does not make two walkable spans look like a continuous walk.
    public bool IsValid(int level, double x, IReadOnlyList<PathStep> steps, int from)
    {
        // Steps before index from are treated as already done; the check starts from the given
        // position.
        int curLevel = level;
        double curX = x;
        for (int i = from; i < steps.Count; i++)
        {
            PathStep s = steps[i];
            // Each step must begin on the level the walker is on at that point.
            if (s.Level != curLevel)
            {
                return false;
            }

            if (s.IsClimb)
            {
                if (!_links.Contains(s.Climb!))
                {
                    return false;
                }

                // A climb must start on the same span as the current position, and at a walkable
                // link X.
                if (SpanIndex(curLevel, curX) != SpanIndex(curLevel, s.X) ||
                    SpanIndex(curLevel, s.X) < 0)
                {
                    return false;
                }

                curLevel = s.ToLevel;
                curX = s.X;
                if (!Walkable(curLevel, curX))
                {
                    return false;
                }
            }
            else
            {
                // A walk must stay within a single walkable span.
                int sp = SpanIndex(curLevel, curX);
                int sq = SpanIndex(curLevel, s.X);
                if (sp < 0 || sp != sq)
                {
                    return false;
                }

                curX = s.X;
            }
        }

        return true;
    }

    // The set of (level, span) spans reachable from the ground span by
    // following climb links up or down.
    public HashSet<(int Level, int Span)> ReachableFromGround()
    {
        // Ground is level 0, span 0.
        var set = new HashSet<(int, int)> { (0, 0) };
        var queue = new Queue<(int, int)>();
        queue.Enqueue((0, 0));
        while (queue.Count > 0)
        {
            var (level, span) = queue.Dequeue();
            foreach (ClimbLink l in _links)
            {
                // Links are followed both upward and downward, and only into a walkable span at
                // the far end.
                if (l.Low == level && SpanIndex(level, l.X) == span)
                {
                    var key = (l.High, SpanIndex(l.High, l.X));
                    if (key.Item2 >= 0 && set.Add(key))
                    {
                        queue.Enqueue(key);
                    }
                }

                if (l.High == level && SpanIndex(level, l.X) == span)
                {
                    var key = (l.Low, SpanIndex(l.Low, l.X));
                    if (key.Item2 >= 0 && set.Add(key))
                    {
                        queue.Enqueue(key);
                    }
                }
            }
        }

        return set;
    }

    /// <summary>
    /// IsTop marks the High end of a link. Start and goal vertices carry no link.
    /// </summary>
    private readonly record struct Vertex(int Level, double X, int Span, ClimbLink? Link, bool IsTop);
}
