/*
 * Keeps the simulation's job list and decides what the workers build, repair, reinforce, clear
 * away and place. `StartRound` must run first: it resets all state, places the depot and
 * container, and plans the first tower's foundation and first story. `Update` is then called every
 * tick to run countdown timers that prune jobs, generate one weighted project at a time, queue
 * maintenance and cleanup, plan ladders or scaffolds toward unreachable spans, and start the
 * finale once the top level is usable. Workers call `RequestJob`, `WorkSpot`, `Complete`,
 * `Release`, `Unreachable` and `Invalid` against the same `_jobs` list. Project names act as keys:
 * `PendingPrefix` on them keeps at most one pending project of each kind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PixelPfusch.Core.Common;
using PixelPfusch.Core.Effects;
using PixelPfusch.Core.Navigation;
using PixelPfusch.Core.Structure;
using PixelPfusch.Core.Workers;

namespace PixelPfusch.Core.Jobs;

/// <summary>
/// Ambitionsmodell: der Bau ist eine Geschichte. Pro Turm etappenweise hochziehen,
/// zwischen den Tuermen Bruecken bauen, seitlich auskragen.
/// </summary>
public sealed class Planner
{
    /// <summary>
    /// Source of grid, building, navigation, random numbers, time, phase and debris for every
    /// decision here.
    /// </summary>
    private readonly Simulation _s;
    /// <summary>
    /// Holds active jobs and also finished or cancelled jobs whose assignee has not let go yet;
    /// `Prune` and `CancelAll` only remove jobs with no assignee.
    /// </summary>
    private readonly List<Job> _jobs = new();
    /// <summary>
    /// `Reserve` fills it with three nodes around each of the depot, the container and the sign;
    /// `StillValid` and `PlanTower` read it.
    /// </summary>
    private readonly HashSet<int> _reservedNodes = new(); // Knoten ganz unten, auf denen kein Turmfuss stehen darf
    /// <summary>
    /// Job ids only grow, so a lower id means an older job, which `RequestJob` uses to break
    /// priority ties; `_towerId` numbers towers and ends up inside project names.
    /// </summary>
    private int _nextJobId = 1, _towerId;
    /// <summary>
    /// Countdowns in seconds that `Update` lowers by dt and resets to their interval when they
    /// fire; `_accessTimer` is only lowered while the Building phase code is reached.
    /// </summary>
    private double _genCooldown, _maintTimer, _pruneTimer, _cleanupTimer, _accessTimer;
    /// <summary>
    /// With -1 and a null `_baseline`, the first precheck always computes a fresh baseline solve.
    /// </summary>
    private int _baselineVersion = -1;
    /// <summary>
    /// Load ratios of the building as it stands, cached per `B.Version` so each candidate check
    /// needs only one extra solve.
    /// </summary>
    private SolveResult? _baseline;

    /// <summary>
    /// Read-only view for callers; the planner alone adds, cancels and removes jobs.
    /// </summary>
    public IReadOnlyList<Job> Jobs => _jobs;
    /// <summary>
    /// Each tower records its base footprint, current footprint, built top level and the side of
    /// its next ladder.
    /// </summary>
    public List<Tower> Towers { get; } = new();

    public Planner(Simulation s) { _s = s; }

    /// <summary>
    /// Shorthands read through the simulation on every use, so they follow whatever grid and
    /// building it currently holds.
    /// </summary>
    private GridSpec G => _s.Grid;
    private Building B => _s.Building;

    /// <summary>0 = ordentlich/bodennah, bis 1+ = verspielte Stoff-Geschichten.</summary>
    public double Risk => Math.Clamp(_s.RoundTime / _s.Config.RoundTargetSeconds + 0.3 * B.TopLevel / Math.Max(1, G.MaxLevel) - 0.1, 0, 1.6);

    /// <summary>Auslastungs-Toleranz: frueh klein, spaeter gross.</summary>
    public double Allowed => 0.72 + 0.55 * Risk;

    /// <summary>
    /// The first tower is placed randomly away from both world edges, and its depot and container
    /// sit on opposite outer sides of it. The story planned at the end is queued together with the
    /// foundation jobs. Foundations have priority 100 and story 1 parts about 61, so workers take
    /// foundations first.
    /// </summary>
    public void StartRound(double? signX)
    {
        // Every list, cache and counter from the previous round is dropped so no stale job or
        // tower carries over.
        _jobs.Clear();
        Towers.Clear();
        _topWait = 0;
        // Restarting this clock keeps `GenerateProject` from triggering the reckless project at
        // the start of a round.
        _lastBuildDone = _s.Time;
        _reservedNodes.Clear();
        _baseline = null;
        var rng = _s.Rng;
        int bays = G.Bays;

        // Erster Turm: Tiefe 2-4, Platz fuer Depot und Behaelter links/rechts
        int depth = bays >= 24 ? rng.Range(3, 4) : 2;
        // Example with 20 bays: depth 2, margin min(6, 5) = 5, i0Min 6, i0Max 20-5-2-1 = 12, so
        // the random range is bounded by 7 and 11, which keeps the tower out of the outer quarter
        // of the allowed span.
        int margin = Math.Min(6, bays / 4);
        int i0Min = margin + 1;
        int i0Max = bays - margin - depth - 1;
        // Turm nicht direkt neben das Schild setzen.
        int i0 = i0Max > i0Min ? rng.Range(i0Min + (i0Max - i0Min) / 4, i0Max - (i0Max - i0Min) / 4) : Math.Max(1, (bays - depth) / 2);
        // If the sign's bay falls within two bays of the tower, the tower moves off it. A sign in
        // the left half puts the tower four bays to its right, and a sign in the right half puts
        // it four bays plus depth to its left, clamped to i0Max or i0Min.
        if (signX is double sx) { var b = G.BayAt(sx); if (b >= i0 - 2 && b <= i0 + depth + 2) i0 = b < bays / 2 ? Math.Min(i0Max, b + 4) : Math.Max(i0Min, b - depth - 4); }
        int side = rng.Sign();
        // The depot sits 48 units outside one end of the footprint and the container 56 units
        // outside the other, on opposite sides chosen by the random sign.
        double depotX = side < 0 ? G.X(i0) - 48 : G.X(i0 + depth) + 48;
        double containerX = side < 0 ? G.X(i0 + depth) + 56 : G.X(i0) - 56;
        // The clamps keep both points inside the world, even when that pulls them toward the
        // tower.
        _s.DepotX = Math.Clamp(depotX, 14, G.WorldWidth - 14);
        _s.ContainerX = Math.Clamp(containerX, 16, G.WorldWidth - 16);
        // Reserved nodes keep later tower foundations off the depot, container and sign positions.
        Reserve(_s.DepotX);
        Reserve(_s.ContainerX);
        if (signX is double sx2) Reserve(sx2);

        // Base and current footprint start equal; Top 0 means only the foundation level exists.
        var first = new Tower { Id = _towerId++, BaseI0 = i0, BaseI1 = i0 + depth, I0 = i0, I1 = i0 + depth, Top = 0, LadderLeft = rng.Chance(0.5) };
        Towers.Add(first);
        // Fundament
        for (int i = first.I0; i <= first.I1; i++) Add(PartSpec.Foundation(i), 100, $"base{first.Id}");
        // Plans level 1 at once, without waiting for `StoryReady`.
        PlanStory(first);
    }

    private void Reserve(double x)
    {
        // Marks the nearest node and both neighbours; near the edges this can add indices outside
        // the grid, which are only ever tested with Contains.
        int n0 = G.NearestNode(x);
        for (int i = -1; i <= 1; i++) _reservedNodes.Add(n0 + i);
    }

    private Job Add(PartSpec spec, double prio, string project, bool reckless = false)
    {
        // The spec is copied with a random visual variant from `_s.Rng.Next(8)`; CreatedAt and
        // Reckless travel with the job.
        var j = new Job { Id = _nextJobId++, Kind = JobKind.Build, Spec = spec with { Variant = _s.Rng.Next(8) }, Priority = prio, Project = project, CreatedAt = _s.Time, Reckless = reckless };
        _jobs.Add(j);
        return j;
    }

    /// <summary>
    /// A project counts as pending while any of its jobs is neither finished nor cancelled,
    /// assigned or not.
    /// </summary>
    private bool Pending(string project) => _jobs.Any(j => j.Project == project && !j.Finished && !j.Cancelled);
    /// <summary>
    /// Prefix match: "help" also covers "help3" and "help-scaffold", and story prefixes end with a
    /// colon so tower 1 does not match tower 10's projects.
    /// </summary>
    private bool PendingPrefix(string prefix) => _jobs.Any(j => j.Project.StartsWith(prefix) && !j.Finished && !j.Cancelled);

    /// <summary>
    /// Duplicate check on kind and both end nodes only; variant and span are not compared.
    /// </summary>
    private bool HasBuildJob(PartSpec s) => _jobs.Any(j => !j.Finished && !j.Cancelled && j.Kind == JobKind.Build && j.Spec.Kind == s.Kind && j.Spec.I == s.I && j.Spec.J == s.J && j.Spec.I2 == s.I2 && j.Spec.J2 == s.J2);

    // ---------------------------------------------------------------- update

    private double _topWait;

    /// <summary>
    /// Per tick: timers, pruning, cleanup during the Cleanup phase, then the Building-only work of
    /// finale check, project generation, maintenance, routine cleanup and access checks.
    /// </summary>
    public void Update(double dt)
    {
        // `_accessTimer` is left out here and counts down further below, so it stops outside the
        // Building phase.
        _genCooldown -= dt; _maintTimer -= dt; _pruneTimer -= dt; _cleanupTimer -= dt;
        // Runs once per second in every phase.
        if (_pruneTimer <= 0) { _pruneTimer = 1.0; Prune(); }
        // During Cleanup, urgent cleanup jobs (cap 40, priority 90) are queued every 2 s.
        if (_s.Phase == RoundPhase.Cleanup && _cleanupTimer <= 0) { _cleanupTimer = 2.0; CreateCleanupJobs(true); }
        // All the work below only happens while building.
        if (_s.Phase != RoundPhase.Building) return;

        // Fertigstellung: wenn die oberste Ebene erreicht ist, das Finale einläuten,
        // spätestens nach 90 s Wartezeit.
        if (B.TopLevel >= G.MaxLevel)
        {
            // Counts seconds spent at the top level; it resets to 0 as soon as the top level drops
            // below maximum.
            _topWait += dt;
            // Die oberste Ebene braucht mind. einen durchgehenden, vom Boden erreichbaren
            // Abschnitt, sonst kann der Finale-Verladeweg nicht aufgebaut werden.
            // Solange das fehlt: Lückenschluss vorziehen.
            var nav = _s.Nav; var reach = nav.ReachableFromGround(); var spans = nav.Spans(G.MaxLevel);
            // A span counts as usable when it is at least 32 units wide and its (level, span
            // index) pair is in the ground-reachable set.
            bool usable = Enumerable.Range(0, spans.Count).Any(k => spans[k].x1 - spans[k].x0 >= 32 && reach.Contains((G.MaxLevel, k)));
            // Queues at most one roof job at a time; the reckless flag skips the load check for
            // it.
            if (!usable && !PendingPrefix("roof"))
                PlanRoofWidening();
            if (usable || _topWait > 90)
            {
                // The tower with the highest Top becomes the finale's core.
                var coreTower = Towers.OrderByDescending(x => x.Top).First();
                _s.BeginFinale(coreTower);
                // `BeginFinale` may leave the phase unchanged; only when it changed does this tick
                // stop here.
                if (_s.Phase != RoundPhase.Building) return;
            }
        }
        else _topWait = 0;
        // Nachschub: ein Projekt nach dem anderen, absichtlich ohne Rueckhalt. Der Nutzer
        // will Staus und Wartezeiten sehen, nicht leergefegte Aufgabenlisten.
        if (_jobs.Count(j => j.Open) < _s.Workers.Count + 2 && _genCooldown <= 0)
        {
            // Example: with 5 workers, projects are generated while fewer than 7 jobs are open, at
            // most one project every 0.8 s.
            _genCooldown = 0.8;
            GenerateProject();
        }
        // Maintenance every 2.5 s, normal cleanup every 6 s (cap 2), access check every 4 s.
        if (_maintTimer <= 0) { _maintTimer = 2.5; Maintenance(); }
        if (_cleanupTimer <= 0) { _cleanupTimer = 6; CreateCleanupJobs(false); }
        _accessTimer -= dt;
        if (_accessTimer <= 0) { _accessTimer = 4; CheckAccess(); }
    }

    /// <summary>Ungültige Aufgaben verwerfen, verwaiste Zuweisungen lösen.</summary>
    private void Prune()
    {
        // Only unassigned, active jobs are judged here; a worker's current job is never cancelled
        // by pruning.
        foreach (var j in _jobs)
        {
            if (j.Finished || j.Cancelled || j.Assignee != null) continue;
            // InvalidSince -1 means valid now; otherwise it keeps the time the job first turned
            // invalid, so the 50 s limit counts from then.
            if (StillValid(j, false)) j.InvalidSince = -1;
            else if (j.InvalidSince < 0) j.InvalidSince = _s.Time;
            // && binds tighter than ||, so a job is cancelled when it has been invalid for over 50
            // s or has been deferred more than 6 times.
            if (j.InvalidSince >= 0 && _s.Time - j.InvalidSince > 50 || j.Deferrals > 6) j.Cancelled = true;
        }
        // Finished or cancelled jobs still held by a worker stay until that worker lets go.
        _jobs.RemoveAll(j => (j.Finished || j.Cancelled) && j.Assignee == null);
        // Vertreiben
        foreach (var j in _jobs) if (j.Assignee != null && j.Assignee.Job != j) j.Assignee = null;
    }

    /// <summary>
    /// Assigned jobs stay in the list, flagged cancelled, until their workers release them.
    /// </summary>
    public void CancelAll()
    {
        foreach (var j in _jobs) j.Cancelled = true;
        _jobs.RemoveAll(j => j.Assignee == null);
    }

    // ------------------------------------------------------------ worker APIs

    public Job? RequestJob(Worker w)
    {
        // No work is handed out in any other phase.
        if (_s.Phase is not (RoundPhase.Building or RoundPhase.Cleanup or RoundPhase.Sign)) return null;
        // Only open jobs past their NotBefore time whose material matches what the worker carries
        // (or any job for empty hands). At most the 10 highest priorities are tried, ties going to
        // the older id.
        foreach (var j in _jobs.Where(j => j.Open && j.NotBefore <= _s.Time && (w.Carry == CarryKind.None || j.Material == w.Carry))
                               .OrderByDescending(j => j.Priority).ThenBy(j => j.Id).Take(10).ToList())
        {
            // Invalid jobs are skipped without penalty; `Prune` cancels them later if they stay
            // invalid.
            if (!StillValid(j, false)) continue;
            // A failed load check pushes the job back by 6 s plus 2 s per earlier deferral.
            if (!PassesPrecheck(j)) { Defer(j, 6); continue; }
            // Material holen muss erreichbar sein, sonst liegt es bis ans Spielende da
            bool getMat = j.Material != CarryKind.None && w.Carry != j.Material;
            // When material must be fetched, the spot search starts from the depot on the ground,
            // and the depot must be reachable from the worker's current position.
            int fromLv = getMat ? 0 : w.Level;
            double fromX = getMat ? _s.DepotX : w.X;
            if (getMat && _s.Nav.FindPath(w.Level, w.X, 0, _s.DepotX) == null) continue;
            var spot = FindSpot(j, fromLv, fromX);
            // No reachable spot: the job is deferred and an access route is planned toward it.
            if (spot == null) { Unreachable(j); continue; }
            // The spot is cleared so `WorkSpot` computes it from where the worker actually stands.
            j.Assignee = w; j.Spot = null; j.SpotVersion = -1; return j;
        }
        return null;
    }

    private void Defer(Job j, double seconds)
    {
        // The counter also feeds `Prune`, which cancels a job after more than 6 deferrals.
        j.Deferrals++;
        // Mit jedem Fehlschlag laenger warten.
        j.NotBefore = _s.Time + seconds + j.Deferrals * 2;
    }
    /// <summary>
    /// The job stays open and can be picked up by any worker again.
    /// </summary>
    public void Release(Job j) { if (j.Assignee != null) j.Assignee = null; }
    /// <summary>
    /// Defers the job 5 s. If it has candidate spots, access is requested at the lowest one; a
    /// ground-level spot needs none.
    /// </summary>
    public void Unreachable(Job j)
    {
        Release(j);
        // Arbeitsplatz nicht erreichbar: zurückstellen und einen Zugang (Leiter/Gerüst) planen.
        Defer(j, 5);
        var cands = Candidates(j);
        if (cands.Count > 0)
        {
            var best = cands.OrderBy(c => c.lv).First();
            if (best.lv > 0) EnsureAccess(best.lv, best.x);
        }
    }
    /// <summary>
    /// Used when a worker finds the job invalid; it returns to the pool after 4 s plus the deferral
    /// penalty.
    /// </summary>
    public void Invalid(Job j) { Release(j); Defer(j, 4); }

    /// <summary>
    /// The job is marked finished before its effect applies, and each kind rechecks its target,
    /// since the building may have changed while the worker was on the way.
    /// </summary>
    public void Complete(Job j, Worker w)
    {
        j.Finished = true; j.Assignee = null;
        switch (j.Kind)
        {
            case JobKind.Build:
                // A build whose spec can no longer be placed is still finished, just without a
                // part or stats.
                if (B.CanPlace(j.Spec))
                {
                    B.Add(j.Spec);
                    _s.Stats.PartsBuilt++;
                    if (j.Spec.Kind == PartKind.Floor) _s.Stats.MaxLevelReached = Math.Max(_s.Stats.MaxLevelReached, j.Spec.J);
                }
                break;
            case JobKind.Repair:
                if (j.Target is Part r && B.Parts.Contains(r))
                {
                    // Example: at Risk 0.5 the chance is 45 % that the repair is only a patch,
                    // leaving 0.3 damage; once set, Patched stays true.
                    bool patched = _s.Rng.Chance(0.25 + 0.4 * Risk);
                    r.Damage = patched ? 0.3 : 0;
                    r.Patched = patched || r.Patched;
                    B.Touch();
                }
                break;
            case JobKind.Reinforce:
                if (j.Target is Part c && B.Parts.Contains(c))
                {
                    // Reinforcing also halves the current damage.
                    c.Reinforced = true;
                    c.Damage *= 0.5;
                    B.Touch();
                }
                break;
            case JobKind.PlaceSign: _s.PlaceSign(j.X); break;
            case JobKind.Scaffold:
                // The scaffold is only raised if its spot is still walkable and no scaffold stands
                // within 10 units.
                if (StillValid(j, false)) _s.AddScaffold(j.X, j.Spec.J);
                break;
        }
        // Any finished build job resets the reckless clock, placed or not.
        if (j.Kind == JobKind.Build) _lastBuildDone = _s.Time;
    }

    // ------------------------------------------------------------ validity

    public bool StillValid(Job j, bool onArrival) => j.Kind switch
    {
        JobKind.Build => B.CanPlace(j.Spec)
                         // Ausserhalb der Bauphase nur noch Hilfswege
                         && (_s.Phase != RoundPhase.Building
                             ? j.Project.StartsWith("help")
                             : (!onArrival || PassesPrecheck(j))
                               // Turmfüße dürfen reservierte Knoten nicht belegen
                               && (j.Spec.Kind != PartKind.Foundation || !_reservedNodes.Contains(j.Spec.I))),
        JobKind.Repair => j.Target != null && B.Parts.Contains(j.Target) && j.Target.Damage > 0.1,
        JobKind.Reinforce => j.Target != null && B.Parts.Contains(j.Target) && !j.Target.Reinforced,
        JobKind.Cleanup => j.Pieces != null && j.Pieces.Any(p => p.Resting && _s.Debris.Pieces.Contains(p)),
        JobKind.Scaffold => _s.Phase == RoundPhase.Building && _s.Nav.Walkable(j.Spec.J, j.X) && !_s.Scaffolds.Any(s => Math.Abs(s.X - j.X) < 10),
        _ => true,
    };

    /// <summary>Arbeit nicht anfassen, wenn sie Anderes überlastet oder unvernünftig ist (außer bei Reckless).</summary>
    private bool PassesPrecheck(Job j)
    {
        // Non-build and reckless jobs skip the load check entirely.
        if (j.Kind != JobKind.Build || j.Reckless) return true;
        // These kinds are never checked against the structure solver.
        if (j.Spec.Kind is PartKind.Foundation or PartKind.Ladder or PartKind.Windmill or PartKind.Sign) return true;
        // Basislinie einmal pro Gebäudeversion rechnen, nicht pro Prüfkandidat
        if (_baseline == null || _baselineVersion != B.Version)
        {
            // The baseline is solved under the current loads, so the comparison below isolates the
            // effect of the new part.
            _baseline = StructureSolver.Solve(B, _s.CurrentLoads(), 1.0);
            _baselineVersion = B.Version;
        }
        // Solves again with the candidate spec added.
        var after = StructureSolver.Solve(B, _s.CurrentLoads(), 1.0, j.Spec);
        double allowed = Allowed;
        // Fails only if some part exceeds the allowed ratio and its ratio rose by more than 0.02.
        // Parts with a negative Id are compared against 0. Example: allowed 0.9, a part going from
        // 0.95 to 0.96 passes, one going from 0.80 to 0.95 fails.
        foreach (var (part, ratio) in after.Ratio)
        {
            if (ratio <= allowed) continue;
            double before = part.Id < 0 ? 0 : _baseline.Ratio.GetValueOrDefault(part);
            if (ratio > before + 0.02) return false;
        }
        return true;
    }

    // ------------------------------------------------------------ spots

    public (int lv, double x, int facing)? WorkSpot(Job j, Worker w)
    {
        // A cached spot is reused until the navigation's building version changes.
        var nav = _s.Nav;
        if (j.Spot != null && j.SpotVersion == nav.BuildingVersion) return j.Spot;
        // Waehrend des Kletterns zaehlt die Zielebene als Ausgangspunkt.
        j.Spot = FindSpot(j, w.Climbing != null ? (int)w.ClimbTarget : w.Level, w.X);
        // The version is stored even when no spot was found, so a null result is cached until the
        // building changes.
        j.SpotVersion = nav.BuildingVersion;
        return j.Spot;
    }

    private (int lv, double x, int facing)? FindSpot(Job j, int fromLevel, double fromX)
    {
        var nav = _s.Nav;
        // Each level of difference weighs like 100 units of walking. Example: a spot one level up
        // and 5 units away scores 105, so a same-level spot 80 units away (score 80) is tried
        // first.
        var cands = Candidates(j).OrderBy(c => Math.Abs(c.lv - fromLevel) * 100 + Math.Abs(c.x - fromX));
        foreach (var c in cands)
            if (nav.Walkable(c.lv, c.x) && nav.FindPath(fromLevel, fromX, c.lv, c.x) != null) return c;
        return null;
    }

    /// <summary>
    /// Lists (level, x, facing) spots from which a worker can do the job; facing 1 or -1 points
    /// toward the work.
    /// </summary>
    private List<(int lv, double x, int facing)> Candidates(Job j)
    {
        var spots = new List<(int lv, double x, int facing)>();
        double W = G.WorldWidth;
        // Drops spots below ground or within 3 units of either world edge.
        void AddSpot(int lv, double x, int facing) { if (lv >= 0 && x > 3 && x < W - 3) spots.Add((lv, x, facing)); }
        void Member(PartKind k, int mi, int mj, int mi2, int mj2)
        {
            switch (k)
            {
                // Columns are worked from their base level, 5 units to either side of the node.
                case PartKind.Column: AddSpot(mj, G.X(mi) - 5, 1); AddSpot(mj, G.X(mi) + 5, -1); break;
                case PartKind.Floor:
                    {
                        // Floors are reached from the level below (at the bay center and just
                        // outside both end nodes) and from the floor level itself.
                        int fa = Math.Min(mi, mi2);
                        AddSpot(mj - 1, G.BayCenter(fa) - 3, 1); AddSpot(mj - 1, G.BayCenter(fa) + 3, -1);
                        AddSpot(mj - 1, G.X(fa) - 4, 1); AddSpot(mj - 1, G.X(fa + 1) + 4, -1);
                        AddSpot(mj, G.X(fa) - 4, 1); AddSpot(mj, G.X(fa + 1) + 4, -1); AddSpot(mj, G.BayCenter(fa), 1); break;
                    }
                default:
                    {
                        // Other members (diagonals) are worked from their lower end's level: at
                        // the midpoint and just outside each end. One further spot lies one level
                        // up, near the midpoint.
                        int lo = Math.Min(mj, mj2);
                        int nLo = mj <= mj2 ? mi : mi2, nHi = mj <= mj2 ? mi2 : mi;
                        int fc = nHi >= nLo ? 1 : -1;
                        double cx = (G.X(nLo) + G.X(nHi)) / 2;
                        AddSpot(lo, cx, fc); AddSpot(lo, G.X(nLo) - 5 * fc, fc); AddSpot(lo, G.X(nHi) + 5 * fc, -fc);
                        AddSpot(lo + 1, cx + 3, -fc);
                        break;
                    }
            }
        }
        switch (j.Kind)
        {
            case JobKind.Build:
                var s = j.Spec;
                // Foundations are reached on the ground, 6 units either side of the node.
                if (s.Kind == PartKind.Foundation) { AddSpot(0, G.X(s.I) - 6, 1); AddSpot(0, G.X(s.I) + 6, -1); }
                else if (s.IsMember) Member(s.Kind, s.I, s.J, s.I2, s.J2);
                else
                {
                    // Fixtures are centered over their span of bays.
                    double cx = G.X(s.I) + s.Span * GridSpec.BayWidth / 2.0;
                    // Ladders use spots 5 units either side of center; other fixtures offer spots
                    // 4 and 10 units out on both sides.
                    if (s.Kind == PartKind.Ladder) { AddSpot(s.J, cx - 5, 1); AddSpot(s.J, cx + 5, -1); }
                    else { AddSpot(s.J, cx - 4, 1); AddSpot(s.J, cx + 4, -1); AddSpot(s.J, cx - 10, 1); AddSpot(s.J, cx + 10, -1); }
                }
                break;
            case JobKind.Repair:
            case JobKind.Reinforce:
                // Repair and reinforce spots come from the target part's geometry, like a new
                // member of the same kind.
                if (j.Target != null)
                {
                    var t = j.Target;
                    Member(t.Kind, t.I, t.J, t.I2, t.J2);
                }
                break;
            case JobKind.Cleanup:
                // Spots come from the first piece that is still resting and present; its level is
                // that of the part it rests on, or ground.
                var dp = j.Pieces?.FirstOrDefault(p => p.Resting && _s.Debris.Pieces.Contains(p));
                if (dp != null) { int lv = dp.RestingOn?.J ?? 0; AddSpot(lv, dp.X - 5, 1); AddSpot(lv, dp.X + 5, -1); AddSpot(lv, dp.X, 1); }
                break;
            case JobKind.PlaceSign: case JobKind.Scaffold:
                // Sign and scaffold jobs are always worked from the ground.
                AddSpot(0, j.X - 6, 1); AddSpot(0, j.X + 6, -1); break;
        }
        return spots;
    }

    // ------------------------------------------------------------ access

    /// <summary>Findet Ebenen/Nischen, die vom Boden aus nicht erreichbar sind und plant Hilfswege.</summary>
    private void CheckAccess()
    {
        // Only one help project runs at a time; the check repeats after each planning step.
        if (PendingPrefix("help")) return;
        var nav = _s.Nav;
        var reach = nav.ReachableFromGround();
        // Checks every span on levels 1 to the current top against the ground-reachable set.
        for (int lv = 1; lv <= B.TopLevel; lv++)
        {
            var spans = nav.Spans(lv);
            for (int k = 0; k < spans.Count; k++)
            {
                if (reach.Contains((lv, k))) continue;
                // Vom Boden aus nicht erreichbar → Weg schaffen
                var (a, b) = spans[k];
                // Access is requested at the midpoint of the unreachable span.
                EnsureAccess(lv, (a + b) / 2);
                if (PendingPrefix("help")) return; // einer nach dem anderen
            }
        }
    }

    /// <summary>
    /// Does nothing if x lies in no span on that level or that span is already reachable. Otherwise
    /// it first looks for one new ladder and falls back to a scaffold.
    /// </summary>
    private void EnsureAccess(int level, double x)
    {
        var nav = _s.Nav; var reach = nav.ReachableFromGround();
        int k0 = nav.SpanIndex(level, x);
        if (k0 < 0 || reach.Contains((level, k0))) return;
        // 1) Weg von unten hoch suchen: eine freie, bis zur Ebene reichende Leiter
        for (int s = level; s >= 1; s--)
        {
            int ks = nav.SpanIndex(s, x);
            if (ks < 0) continue;
            var (a, b) = nav.Spans(s)[ks];
            // Steps through bays starting at the one holding a+1 while the bay's left node lies
            // left of b-1, keeping ladders inside the span.
            for (int i = G.BayAt(a + 1); G.X(i) < b - 1; i++)
            {
                var ladder = PartSpec.Fixture(PartKind.Ladder, i, s - 1, 1);
                double ladderX = G.BayCenter(i);
                int lowerSpan = nav.SpanIndex(s - 1, ladderX);
                if (lowerSpan < 0 || !reach.Contains((s - 1, lowerSpan))) continue;
                // A ladder already planned here ends the search; one that cannot be placed moves
                // on to the next bay.
                if (!B.CanPlace(ladder) || HasBuildJob(ladder)) { if (HasBuildJob(ladder)) return; continue; } // schon geplant
                // Priority 85 and reckless, so the load check never holds up an access ladder.
                Add(ladder, 85, $"help{s}", reckless: true);
                return;
            }
        }
        // 2) Sonst ein Gerüst an der Kante der Ebene aufstellen (höchstens 4 gleichzeitig).
        if (_s.Scaffolds.Count >= 4 || PendingPrefix("help-scaffold")) return;
        var (xa, xb) = nav.Spans(level)[k0];
        double buildingCenter = _s.BuildingCenterX();
        // The scaffold goes 4 units inside the span end farther from the building center. Example:
        // span 100–180, center 120: distances 20 and 60, so x = 176.
        double scaffoldX = Math.Abs(xa - buildingCenter) > Math.Abs(xb - buildingCenter) ? xa + 4 : xb - 4;
        // The spec carries only the scaffold's target level in J; `Complete` passes J and X to
        // `AddScaffold`.
        _jobs.Add(new Job
        {
            Id = _nextJobId++,
            Kind = JobKind.Scaffold,
            X = scaffoldX,
            Spec = new PartSpec(PartKind.Ladder, 0, level, 0, 0, 1, 0), // J = Zielebene des Gerüsts
            Priority = 88, Project = "help-scaffold", CreatedAt = _s.Time,
        });
    }

    // ------------------------------------------------------------ generation

    private void GenerateProject()
    {
        var rng = _s.Rng;
        // If more than 150 s pass without a finished build, a reckless project preempts the
        // weighted choice.
        double risk = Risk;

        // Reckless-Spirale: lange nicht gebaut → ein Stück ohne Rücksicht auf Traglast
        if (_s.Time - _lastBuildDone > 150 && !PendingPrefix("reckless")) { PlanReckless(); return; }

        // Gewichtete Wahl: Türme ausbauen, Brücken, Auskragungen, Deko
        var choices = new List<(Action act, double w)>();
        // Towers with a pending story are skipped. Others are first rolled back to the level
        // actually built, and only offered a new story when that level is complete enough.
        foreach (var t in Towers)
        {
            if (PendingPrefix($"story{t.Id}:")) continue;
            if (!StoryReady(t)) RollBack(t); // Turmstand auf die tatsächlich gebaute Ebene zurücksetzen
            // The weight falls with risk: 6 at risk 0, 3.9 at risk 1.
            if (t.Top < G.MaxLevel && StoryReady(t)) choices.Add((() => PlanStory(t), 6.0 * (1 - 0.35 * risk)));
        }
        // Cantilever, special and new-tower options depend on the height of the tallest tower.
        var tallest = Towers.OrderByDescending(t => t.Top).First();
        if (tallest.Top >= 2 && !PendingPrefix("cant")) choices.Add((() => PlanCantilever(false), 1.0 + 3.0 * risk));
        if (tallest.Top >= 3 && !PendingPrefix("cant")) choices.Add((() => PlanCantilever(true), 2.5 * risk));
        if (Towers.Count < 3 && tallest.Top >= 3 && !PendingPrefix("tower")) choices.Add((PlanTower, 1.6));
        if (Towers.Count >= 2 && !PendingPrefix("bridge")) choices.Add((PlanBridge, 3.0));
        if (tallest.Top >= 2 && !PendingPrefix("special")) choices.Add((PlanSpecial, 0.8 + 2.0 * risk));
        if (!PendingPrefix("decor")) choices.Add((PlanDecor, 1.2));
        // With no option left, the call adds nothing.
        if (choices.Count == 0) return;
        // Picks one action by weight and runs it at once.
        rng.Weighted(choices)();
    }

    /// <summary>Turmstand auf die höchste noch vorhandene Ebene zurücksetzen.</summary>
    private void RollBack(Tower t)
    {
        // Walks down from Top and stops at the first level with a floor within two nodes left or
        // one node right of the current footprint. The footprint is then refitted to those floors'
        // bays; reaching level 0 restores the base footprint.
        int lv = t.Top;
        while (lv >= 0)
        {
            if (lv == 0) { t.Top = 0; t.I0 = t.BaseI0; t.I1 = t.BaseI1; return; }
            var nodes = Enumerable.Range(t.I0 - 2, t.I1 - t.I0 + 4).Where(i => B.FloorAt(i, lv) != null).ToList();
            if (nodes.Count == 0) { lv--; continue; }
            t.Top = lv; t.I0 = nodes.Min(); t.I1 = nodes.Max() + 1;
            return;
        }
    }

    /// <summary>Dachlücke schließen: neben einem Boden der obersten Ebene einen weiteren Boden ergänzen,
    /// damit eine durchgehende Strecke für den Verladeweg entsteht.</summary>
    private void PlanRoofWidening()
    {
        // Queues one floor beside the first top-level floor whose left or right neighbouring bay
        // (within 1 to Bays-2) can take one and is not already planned.
        int L = G.MaxLevel;
        foreach (int i in B.Members.Where(m => m.Kind == PartKind.Floor && m.J == L).Select(m => Math.Min(m.I, m.I2)).ToList())
            foreach (int d in new[] { i - 1, i + 1 })
                if (d >= 1 && d < G.Bays - 1 && B.CanPlace(PartSpec.Floor(d, L)) && !HasBuildJob(PartSpec.Floor(d, L)))
                { Add(PartSpec.Floor(d, L), 55, "roof", reckless: true); return; }
    }

    /// <summary>
    /// Set by `StartRound`, each finished build and `PlanReckless`.
    /// </summary>
    private double _lastBuildDone = 0;

    /// <summary>Notfall: Rampe/Rutsche auf der höchsten freien Ebene oder ein Anbau daneben, ohne Traglastprüfung.</summary>
    private void PlanReckless()
    {
        // Backdating the clock 60 s means that, with still nothing built, the next reckless
        // project can follow after 90 s instead of 150 s.
        var rng = _s.Rng;
        _lastBuildDone = _s.Time - 60;
        // Candidates are floors below the top level whose left-node bay holds no fixture, highest
        // level first and shuffled within a level.
        var tops = B.Members.Where(f => f.Kind == PartKind.Floor && f.J < G.MaxLevel && B.FixtureAt(Math.Min(f.I, f.I2), f.J) == null)
                            .OrderByDescending(f => f.J).ThenBy(f => rng.NextDouble()).ToList();
        if (tops.Count > 0)
        {
            var f = tops[0];
            // A ramp or slide, one bay wide, on that floor.
            Add(PartSpec.Fixture(rng.Chance(0.5) ? PartKind.Ramp : PartKind.Slide, Math.Min(f.I, f.I2), f.J, 1), 50, "reckless", reckless: true);
            return;
        }
        // sonst: Anbau neben der höchsten Ebene
        var h = B.Members.Where(m => m.Kind == PartKind.Floor).OrderByDescending(m => m.J).FirstOrDefault();
        if (h == null) return;
        int d0 = rng.Chance(0.5) ? Math.Min(h.I, h.I2) - 1 : Math.Max(h.I, h.I2);
        if (B.CanPlace(PartSpec.Floor(d0, h.J))) Add(PartSpec.Floor(d0, h.J), 50, "reckless", reckless: true);
    }

    /// <summary>
    /// At Top 0 every footprint node needs a foundation. Higher up, all bays but one need a floor,
    /// and at least one does. Example: I0 3, I1 7 has 4 bays, so 3 floors are enough.
    /// </summary>
    private bool StoryReady(Tower t)
    {
        if (t.Top == 0) return Enumerable.Range(t.I0, t.I1 - t.I0 + 1).All(B.HasFoundation);
        int have = 0;
        for (int i = t.I0; i < t.I1; i++) if (B.FloorAt(i, t.Top) != null) have++;
        return have >= Math.Max(1, (t.I1 - t.I0) - 1);
    }

    /// <summary>
    /// Grows a tower one level, writing the new footprint and Top into the tower immediately.
    /// `StoryReady` then gates the next story until the floors are actually built.
    /// </summary>
    private void PlanStory(Tower t)
    {
        var rng = _s.Rng;
        double risk = Risk;
        int newTop = t.Top + 1;
        if (newTop > G.MaxLevel) return;
        string project = $"story{t.Id}:{newTop}";
        // Grundriss: gelegentlich größer oder kleiner
        int i0 = t.I0, i1 = t.I1;
        // Narrows by one bay on a random side; only for footprints wider than two bays above level
        // 1.
        if (newTop > 1 && i1 - i0 > 2 && rng.Chance(0.12 + 0.1 * risk))
        {
            if (rng.Chance(0.5)) i0++; else i1--;
        }
        else if (newTop > 2 && rng.Chance(0.2 * risk))
        {
            // Anbau: seitlich um einen Knoten wachsen, wenn der Knoten tragfähig sein kann
            if (rng.Chance(0.5) && i0 > 1 && B.NodeExists(i0 - 1, newTop - 1)) i0--;
            else if (i1 < G.NodeCount - 2 && B.NodeExists(i1 + 1, newTop - 1)) i1++;
        }
        // Oberste Ebene: nicht schmaler als zwei Felder.
        if (newTop == G.MaxLevel && (i1 - i0) < 2) i0 = Math.Max(1, i0 - 1);
        // The possibly changed footprint is stored before jobs are queued, so `StoryReady` and
        // later plans measure against it.
        t.I0 = i0; t.I1 = i1;

        // Lower stories get higher priority. Within a story: columns +2, floors +1, ladder +0 and
        // brace -1, so parts are built bottom-up.
        double basePrio = 60 - newTop;
        // Stützen unter dem neuen Boden
        for (int i = i0; i <= i1; i++)
            if (newTop == 1 || B.FloorAt(i - 1, newTop - 1) != null || B.FloorAt(i, newTop - 1) != null)
                Add(PartSpec.Column(i, newTop - 1), basePrio + 2, project);
        // Balken
        for (int i = i0; i < i1; i++)
            Add(PartSpec.Floor(i, newTop), basePrio + 1, project);
        // Leiter von unten nach oben, abwechselnd links/rechts, nur über einem vorhandenen Boden
        int ladderI = t.LadderLeft ? i0 : i1 - 1;
        // If the preferred bay has no floor below, the ladder moves to the other end bay.
        if (newTop - 1 > 0 && B.FloorAt(ladderI, newTop - 1) == null) ladderI = t.LadderLeft ? i1 - 1 : i0;
        // Alternates the ladder side from story to story.
        t.LadderLeft = !t.LadderLeft;
        Add(PartSpec.Fixture(PartKind.Ladder, ladderI, newTop - 1, 1), basePrio, project);
        // Aussteifung
        if (risk < 0.55 && rng.Chance(0.55 - 0.5 * risk) && (i1 - i0) >= 2)
        {
            // The brace bay is chosen at random, avoiding the ladder's bay, with a random diagonal
            // direction.
            int bi = rng.Range(i0, i1 - 1);
            if (bi == ladderI) bi = bi == i0 ? i1 - 1 : i0;
            Add(rng.Chance(0.5) ? PartSpec.Brace(bi, newTop - 1, bi + 1) : PartSpec.Brace(bi + 1, newTop - 1, bi), basePrio - 1, project);
        }
        // Dekor in die ersten Nischen
        for (int i = i0; i < i1; i++)
        {
            // Decor uses its own project name, so it never holds back the next story via the story
            // prefix.
            if (i == ladderI) continue;
            if (!rng.Chance(0.55)) continue;
            var kind = rng.Chance(0.6) ? PartKind.Window : PartKind.Wall;
            // Decor gets low priority, dropping by 0.1 per level.
            Add(PartSpec.Fixture(kind, i, newTop - 1, 1), 15 - newTop * 0.1, $"decor-story{t.Id}");
        }
        // Top advances now, although the parts are only planned.
        t.Top = newTop;
    }

    // ---------------------------------------------------------- cantilever

    /// <summary>Am Rand einer oberen Ebene nach außen auskragen.</summary>
    private void PlanCantilever(bool heavy)
    {
        // Picks a tower at least two levels high and a level from Top-3 (at least 1) up to Top,
        // capped below the top level.
        var rng = _s.Rng;
        double risk = Risk;
        var t = rng.Pick(Towers.Where(x => x.Top >= 2).ToList());
        int lv = rng.Range(Math.Max(1, t.Top - 3), Math.Min(t.Top, G.MaxLevel - 1));
        int side = rng.Sign();
        // Right side: the rightmost footprint node with a floor in the bay to its left. Left side:
        // the leftmost node with a floor in its own bay. -1 when the level has no floor there.
        int edge = side > 0 ? Enumerable.Range(t.I0, t.I1 - t.I0 + 1).Where(i => B.FloorAt(i - 1, lv) != null).DefaultIfEmpty(-1).Max()
                            : Enumerable.Range(t.I0, t.I1 - t.I0 + 1).Where(i => B.FloorAt(i, lv) != null).DefaultIfEmpty(-1).Min();
        if (edge < 0) return;
        // Heavy cantilevers get 2 to 3 bays. Light ones get 1 + Next(1 + floor(3·risk)); at risk 1
        // that is up to 4.
        int len = heavy ? rng.Range(2, 3) : 1 + rng.Next(1 + (int)(3 * risk));
        string project = $"cant{t.Id}:{lv}";
        var bays = new List<int>();
        for (int k = 0; k < len; k++)
        {
            // Bays run outward from the edge: right side edge, edge+1…; left side edge-1, edge-2….
            int i = side > 0 ? edge + k : edge - 1 - k;
            // Growth stops at the grid border, at an existing floor, above a windmill, or over
            // another tower's base.
            if (i < 1 || i >= G.Bays - 1 || B.FloorAt(i, lv) != null) break;
            if (B.FixtureAt(i, lv - 1)?.Kind == PartKind.Windmill) break; // nicht über ein Windrad
            if (Towers.Any(o => o != t && i >= o.BaseI0 - 1 && i <= o.BaseI1)) break; // Nicht in den Nachbarn ragen
            bays.Add(i);
        }
        if (bays.Count == 0) return;
        double prio = 40 - lv * 0.5;
        // Each bay gets one less priority, so inner bays are built before outer ones. Example:
        // level 4 gives 38, 37, 36.
        foreach (var i in bays) Add(PartSpec.Floor(i, lv), prio--, project);
        // Halterung an der Fußseite (wenn eine Stütze dort existiert oder Fundament ist)
        if (risk < 0.45 && B.NodeExists(edge, lv - 1) && (lv - 1 > 0 || B.HasFoundation(edge)))
            Add(PartSpec.Brace(edge, lv - 1, edge + side), prio - 1, project);
        // Deko am Ende
        int end = bays[^1];
        // Heavy cantilevers end in a fixture chosen by weight among kinds still under their limit.
        // Window has weight 0.01 and stands for "none fits", so picking it adds nothing.
        if (heavy)
        {
            var deco = rng.Weighted(new List<(PartKind, double)> { (PartKind.Garden, Allow(PartKind.Garden) ? 3.0 : 0), (PartKind.Tank, Allow(PartKind.Tank) ? 2.0 * risk : 0), (PartKind.Pool, Allow(PartKind.Pool) ? 1.5 * risk : 0), (PartKind.Sign, Allow(PartKind.Sign) ? 1 : 0), (PartKind.Window, 0.01) });
            if (deco == PartKind.Window) return;
            // A pool covers the outermost bay and the one inside it: on the right end-1 and end,
            // on the left end and end+1.
            int width = deco == PartKind.Pool ? 2 : 1; // Pool füllt zwei Nischen
            int fixI = side > 0 ? end - width + 1 : end;
            if (lv < G.MaxLevel) Add(PartSpec.Fixture(deco, Math.Min(fixI, end), lv, width), prio - 2, project);
        }
        else if (rng.Chance(0.35) && lv < G.MaxLevel && Allow(PartKind.Sign)) Add(PartSpec.Fixture(PartKind.Sign, end, lv, 1), prio - 2, project);
    }

    // ------------------------------------------------------------- towers

    private void PlanTower()
    {
        // Tries both sides in random order and places a tower of depth 2–3 at a gap of 2–4 nodes
        // beyond the outermost existing base.
        var rng = _s.Rng;
        int depth = rng.Range(2, 3), gap = rng.Range(2, 4);
        var first = Towers.First();
        var sides = new List<int> { -1, 1 };
        if (rng.Chance(0.5)) sides.Reverse();
        foreach (int side in sides)
        {
            int refI = side > 0 ? Towers.Max(t => t.BaseI1) : Towers.Min(t => t.BaseI0);
            int i0 = side > 0 ? refI + gap : refI - gap - depth, i1 = i0 + depth;
            // Skips a side that would come within two nodes of either grid end.
            if (i0 < 2 || i1 > G.NodeCount - 3) continue;
            bool blocked = false;
            // Blocked by reserved nodes, ground-level members or foundations within one node of
            // the footprint.
            for (int i = i0 - 1; i <= i1 + 1; i++) if (_reservedNodes.Contains(i) || B.MembersAt(i, 0).Count > 0 || B.HasFoundation(i)) blocked = true;
            // Also blocked by floors on levels 1 or 2 above it, for example a cantilever.
            for (int i = i0; i < i1 && !blocked; i++) if (B.FloorAt(i, 1) != null || B.FloorAt(i, 2) != null) blocked = true;
            // Only foundations at priority 45 are queued; its stories come later through
            // `GenerateProject` once `StoryReady` holds.
            if (!blocked) { var t = new Tower { Id = _towerId++, BaseI0 = i0, BaseI1 = i1, I0 = i0, I1 = i1, Top = 0, LadderLeft = side > 0 }; Towers.Add(t); for (int i = i0; i <= i1; i++) Add(PartSpec.Foundation(i), 45, $"tower{t.Id}"); return; }
        }
    }

    private void PlanBridge()
    {
        // Adjacent towers in base order are tried from the lower of their two tops down to level
        // 2; the first incomplete gap found gets a bridge.
        var towers = Towers.OrderBy(t => t.BaseI0).ToList();
        for (int n = 0; n + 1 < towers.Count; n++)
        {
            var left = towers[n]; var right = towers[n + 1];
            int l = Math.Min(left.Top, right.Top);
            for (int lv = l; lv >= 2; lv--)
            {
                // aR is the left tower's rightmost node at this level and bL the right tower's
                // leftmost.
                int aR = Enumerable.Range(left.I0, left.I1 - left.I0 + 1).Where(i => B.NodeExists(i, lv)).DefaultIfEmpty(-1).Max();
                int bL = Enumerable.Range(right.I0, right.I1 - right.I0 + 1).Where(i => B.NodeExists(i, lv)).DefaultIfEmpty(-1).Min();
                // The gap may be at most 2 + floor(3·Risk) bays. Example: Risk 0.5 allows up to 3.
                if (aR < 0 || bL < 0 || bL <= aR || bL - aR > 2 + (int)(3 * Risk)) continue;
                bool exists = true; for (int i = aR; i < bL; i++) if (B.FloorAt(i, lv) == null) exists = false;
                if (exists) continue;
                var project = $"bridge{left.Id}-{right.Id}:{lv}";
                // Missing floors are filled from both ends inward with priority dropping toward
                // the middle. Example: aR 5, bL 9 gives bays 5 and 8 at 38, then 6 and 7 at 37.
                int ql = aR, qr = bL - 1; double prio = 38;
                while (ql <= qr)
                {
                    if (B.FloorAt(ql, lv) == null) Add(PartSpec.Floor(ql, lv), prio, project);
                    if (qr != ql && B.FloorAt(qr, lv) == null) Add(PartSpec.Floor(qr, lv), prio, project);
                    ql++; qr--; prio--;
                }
                // At most one bridge per call.
                return;
            }
        }
    }

    /// <summary>
    /// Counts built parts plus pending build jobs, so planned fixtures count against the limits
    /// too.
    /// </summary>
    private int CountKind(PartKind k) => B.Parts.Count(p => p.Kind == k) + _jobs.Count(j => !j.Finished && !j.Cancelled && j.Kind == JobKind.Build && j.Spec.Kind == k);
    /// <summary>
    /// Per-kind caps; kinds not listed are capped at 99.
    /// </summary>
    private static int Limit(PartKind k) => k switch { PartKind.Pool => 1, PartKind.Tank => 2, PartKind.Windmill => 2, PartKind.Garden => 3, PartKind.Sign => 3, _ => 99 };
    private bool Allow(PartKind k) => CountKind(k) < Limit(k);

    /// <summary>
    /// Candidates are floors below the top level with a free fixture bay. Keeping the six with the
    /// highest level plus random jitter up to 3 leans toward high floors without always taking the
    /// top.
    /// </summary>
    private void PlanSpecial()
    {
        var rng = _s.Rng; double risk = Risk;
        var cand = new List<(int i, int lv)>();
        foreach (var f in B.Members) if (f.Kind == PartKind.Floor && f.J < G.MaxLevel) { int il = Math.Min(f.I, f.I2); if (B.FixtureAt(il, f.J) == null) cand.Add((il, f.J)); }
        if (cand.Count == 0) return;
        cand = cand.OrderByDescending(x => x.lv + rng.NextDouble() * 3).Take(6).ToList();
        var (i, lv) = rng.Pick(cand);
        // Windmills need no floor above the bay. A pool needs the next bay on the same level to
        // have a floor and no fixture.
        var kind = rng.Weighted(new List<(PartKind, double)> {
            (PartKind.Tank, Allow(PartKind.Tank) ? 1 + risk : 0),
            (PartKind.Garden, Allow(PartKind.Garden) ? 1.5 : 0),
            (PartKind.Windmill, B.FloorAt(i, lv + 1) == null && Allow(PartKind.Windmill) ? 1.2 : 0),
            (PartKind.Pool, B.FloorAt(i + 1, lv) != null && B.FixtureAt(i + 1, lv) == null && Allow(PartKind.Pool) ? 0.8 + risk : 0),
            (PartKind.Sign, Allow(PartKind.Sign) ? 0.6 : 0),
            (PartKind.Window, 0.3),
        });
        int w = kind == PartKind.Pool ? 2 : 1;
        // Window keeps a fixed weight, so the weighted pick always has an option.
        Add(PartSpec.Fixture(kind, i, lv, w), 30, $"special{lv}");
    }

    /// <summary>
    /// Only bays with a floor above count, so decor fills enclosed niches; at most two distinct
    /// bays per call.
    /// </summary>
    private void PlanDecor()
    {
        var rng = _s.Rng;
        var cand = new List<(int i, int lv)>();
        foreach (var f in B.Members) if (f.Kind == PartKind.Floor && f.J < G.MaxLevel) { int i = Math.Min(f.I, f.I2); if (B.FixtureAt(i, f.J) == null && B.FloorAt(i, f.J + 1) != null) cand.Add((i, f.J)); }
        if (cand.Count == 0) return;
        for (int k = 0; k < 2 && cand.Count > 0; k++)
        {
            // The chosen bay is removed so the second pick differs.
            var (i, lv) = cand[rng.Next(cand.Count)]; cand.Remove((i, lv));
            var kind = rng.Weighted(new List<(PartKind, double)> { (PartKind.Window, 3), (PartKind.Wall, 2), (PartKind.Sign, Allow(PartKind.Sign) ? 0.5 : 0) });
            Add(PartSpec.Fixture(kind, i, lv, 1), 12, "decor");
        }
    }

    // ------------------------------------------------------------ maintenance

    private void Maintenance()
    {
        // At most 4 open maintenance jobs. The 12 members with the highest damage plus ratio are
        // considered, skipping any already targeted by an active job.
        var rng = _s.Rng;
        double risk = Risk;
        int open = _jobs.Count(j => !j.Finished && !j.Cancelled && j.Project.StartsWith("maint"));
        const int MaxOpen = 4;
        if (open >= MaxOpen) return;
        foreach (var m in B.Members.OrderByDescending(p => p.Damage + p.Ratio).Take(12).ToList())
        {
            if (open >= MaxOpen) break;
            if (_jobs.Any(j => !j.Finished && !j.Cancelled && j.Target == m)) continue;
            // Repair above 0.3 damage, with chance 1 - 0.5·min(1, risk): certain at risk 0, half
            // at risk 1 or more. Priority is 70 plus 20·damage.
            if (m.Damage > 0.3 && rng.Chance(1 - 0.5 * Math.Min(1, risk)))
            { _jobs.Add(new Job { Id = _nextJobId++, Kind = JobKind.Repair, Target = m, Priority = 70 + m.Damage * 20, Project = "maint-repair", CreatedAt = _s.Time }); open++; continue; }
            // Columns over 0.78 ratio are reinforced with chance 1 - 0.6·min(1, risk). Floors over
            // 0.82 get a reckless strut below when `SupportFor` finds one.
            if (m.Kind == PartKind.Column && !m.Reinforced && m.Ratio > 0.78 && rng.Chance(1 - 0.6 * Math.Min(1, risk)))
            { _jobs.Add(new Job { Id = _nextJobId++, Kind = JobKind.Reinforce, Target = m, Priority = 65, Project = "maint-reinf", CreatedAt = _s.Time }); open++; continue; }
            // Überanspruchter Deckenbalken → Stütze darunter (wenn am Bau möglich)
            if (m.Kind == PartKind.Floor && m.Ratio > 0.82 && rng.Chance(1 - 0.5 * Math.Min(1, risk))
                && SupportFor(m) is PartSpec sp && !HasBuildJob(sp)) { Add(sp, 68, "maint-strut", reckless: true); open++; }
        }
    }

    /// <summary>Strebe, die Last von einem schwachen Floor nimmt.</summary>
    private PartSpec? SupportFor(Part floor)
    {
        // The floor covers one bay, from its lower node i0 to i0+1.
        int lv = floor.J, i0 = Math.Min(floor.I, floor.I2), i1 = i0 + 1;
        // Tries the right node first, then the left, only where no column stands below it. It
        // prefers a vertical strut when the node below exists, else a diagonal from the other
        // node's lower end.
        foreach (var (mid, other) in new[] { (i1, i0), (i0, i1) })
        {
            if (B.ColumnAt(mid, lv - 1) == null)
            {
                var s = PartSpec.Strut(mid, lv - 1, mid); // vertikale Stütze darunter
                if (B.NodeExists(mid, lv - 1) && B.CanPlace(s)) return s;
                var b = PartSpec.Strut(other, lv - 1, mid); // Diagonale darunter
                if (B.CanPlace(b)) return b;
            }
        }
        return null;
    }

    public void CreateCleanupJobs(bool urgent)
    {
        // Urgent calls allow up to 40 open cleanup jobs, routine ones only 2.
        int open = _jobs.Count(j => j.Kind == JobKind.Cleanup && !j.Finished && !j.Cancelled);
        int max = urgent ? 40 : 2;
        if (open >= max) return;
        // Pieces already covered by active cleanup jobs are excluded.
        var taken = new HashSet<Debris>(_jobs.Where(j => j.Kind == JobKind.Cleanup && !j.Finished && !j.Cancelled).SelectMany(j => j.Pieces!));
        // Only resting, non-shard debris, which must be older than 6 s unless urgent, sorted left
        // to right.
        var free = _s.Debris.Pieces.Where(d => !d.IsShard && d.Resting && !taken.Contains(d) && (urgent || d.Age > 6)).OrderBy(d => d.X).ToList();
        while (free.Count > 0 && open < max)
        {
            var f = free[0];
            int lv = f.RestingOn?.J ?? 0;
            // Groups up to four pieces on the same level within 12 units of the leftmost free
            // piece, which is always part of its own group.
            var group = free.Where(d => (d.RestingOn?.J ?? 0) == lv && Math.Abs(d.X - f.X) < 12).Take(4).ToList();
            foreach (var g in group) free.Remove(g);
            _jobs.Add(new Job { Id = _nextJobId++, Kind = JobKind.Cleanup, Pieces = group, Priority = urgent ? 90 : 25, Project = "cleanup", CreatedAt = _s.Time });
            open++;
        }
    }

    /// <summary>
    /// Signs get priority 95 and are kept 14 units inside the world, the same margin as the depot.
    /// </summary>
    public void CreateSignJob(double x) => _jobs.Add(new Job { Id = _nextJobId++, Kind = JobKind.PlaceSign, X = Math.Clamp(x, 14, G.WorldWidth - 14), Priority = 95, Project = "sign", CreatedAt = _s.Time });
}
