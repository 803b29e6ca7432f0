/*
 * Runs the building-site game as a fixed-step simulation. Workers fetch material and build under a
 * planner, and a structure solver turns worker and debris loads into stress ratios and damage.
 * Broken parts, and everything they leave unsupported, become debris, while visitors (vehicles, a
 * marching band, meteors, a UFO) shake or hit the building. Each Step advances 1/30 s in a fixed
 * order: phase logic, scaffold pruning, planner, every worker, visitors, the structure solve,
 * debris physics and particles. A round runs Building, optionally FinaleAscent and FinaleCeremony,
 * then Collapse, Dust, Cleanup, Sign and Intermission. StartRound reseeds both random generators
 * from the seed and round number, and the navigation graph is rebuilt lazily when the building
 * version changes or a rope or scaffold is added.
 */
using PixelPfusch.Core.Common;
using PixelPfusch.Core.Effects;
using PixelPfusch.Core.Jobs;
using PixelPfusch.Core.Navigation;
using PixelPfusch.Core.Structure;
using PixelPfusch.Core.Visitors;
using PixelPfusch.Core.Workers;
using WA = PixelPfusch.Core.Workers.WorkerAnim;

namespace PixelPfusch.Core;

/// Deterministische Spiellogik: Bau, Einsturz, Trümmerphysik, Räumung.
/// Kennt keine Szene und keine Engine. Alle Koordinaten in Pixeln,
/// y nach oben. 30 Tick/Sek. intern, mit Rest-Akkumulator von aussen.
public sealed class Simulation
{
    /// <summary>
    /// Fixed tick length; every timer, speed and decay below is counted down or multiplied by this,
    /// so speeds are in pixels per second and a 30-tick counter equals one second.
    /// </summary>
    public const double Dt = 1.0 / 30.0;
    /// Last eines stehenden Helfers auf seiner Decke.
    public const double WorkerWeight = 3.0;

    /// <summary>
    /// Movement speeds in pixels per second, scaled by the worker's SpeedFactor and Dt. For
    /// example, a worker with factor 1.0 carrying at 18 px/s moves 0.6 px per tick.
    /// </summary>
    const double WalkSpeed = 22.0;
    const double CarrySpeed = 18.0;
    const double ClimbSpeed = 14.0;
    const double RopeSpeed = 12.0;
    const double FleeSpeed = 42.0;

    public SimConfig Config { get; }
    /// <summary>
    /// Replaced in StartRound by a generator seeded from Config.Seed and Round. Workers, structure,
    /// debris and particles draw from it, while visitors use _visitorRng, so visitor choices do not
    /// shift with how many draws the rest of the tick made.
    /// </summary>
    public Rng Rng { get; private set; }
    public GridSpec Grid { get; private set; }
    public Building Building { get; private set; }
    public Planner Planner { get; }
    /// <summary>
    /// A worker's Id always equals its index here: SpawnWorkers and SetWorkerCount assign Id from
    /// the position, and removal only takes the last entry.
    /// </summary>
    public List<Worker> Workers { get; } = new();
    /// <summary>
    /// Both lists feed the NavGraph as climbable links. Any change to them must set _ropesDirty so
    /// that Nav rebuilds. EnsureRope keeps at most one rope.
    /// </summary>
    public List<ClimbLink> Ropes { get; } = new();
    public List<ClimbLink> Scaffolds { get; } = new();
    public DebrisSystem Debris { get; } = new();
    public ParticleSystem Particles { get; } = new();

    public RoundPhase Phase { get; private set; } = RoundPhase.Building;
    public double PhaseTime { get; private set; }
    public double Time { get; private set; }
    public double RoundTime { get; private set; }
    public int Round { get; private set; }
    public long Ticks { get; private set; }

    /// <summary>
    /// Set from outside the class. Workers return material here, pick it up here, and idle near it
    /// on the ground.
    /// </summary>
    public double DepotX { get; internal set; }
    public double ContainerX { get; internal set; }
    /// <summary>
    /// Null until a sign is placed. Cleared when the Sign phase begins or the world is resized, and
    /// passed to the planner at each round start.
    /// </summary>
    public double? SignX { get; private set; }

    /// Schonfrist im Finale: Solange sie gilt, nimmt die Struktur keinen Schaden.
    public bool FinaleGrace { get; private set; }
    /// <summary>
    /// Bay centre where the ceremony flag is planted, chosen in BeginFinale from the widest span at
    /// the top level.
    /// </summary>
    public double FinaleFlagX { get; private set; }
    public int FinaleLevel { get; private set; }
    /// <summary>
    /// Multiplier for the ceremony jump load. It is zero until 4.5 s into the ceremony, then grows
    /// by 0.9 per second.
    /// </summary>
    public double JumpIntensity { get; private set; }
    /// <summary>
    /// Highest stress ratio from the last solve, or 0 when the building has no members.
    /// </summary>
    public double MaxRatio { get; private set; }
    /// <summary>
    /// Material count at the depot. It is reset to 6 each round, raised by one per returned item up
    /// to 8, and lowered by one per pickup, never below 0.
    /// </summary>
    public int DepotStock { get; internal set; } = 6;
    /// <summary>
    /// Divides into the solver's capacity. It is 1 normally and decays during Collapse so the
    /// remaining structure fails progressively.
    /// </summary>
    public double CapacityFactor { get; private set; } = 1.0;

    public RoundStats Stats { get; private set; } = new();
    public List<RoundStats> History { get; } = new();

    /// <summary>
    /// Building.Version at the last solve. The initial -1 forces a solve on the first tick.
    /// </summary>
    int _solvedVersion = -1;
    double _solveTimer;
    double _lastSolveTime;
    /// <summary>
    /// Blocks any poke for 0.25 s after a successful poke, on top of each worker's own cooldown.
    /// </summary>
    double _globalPokeCooldown;
    double _forceBreakTimer;
    /// <summary>
    /// Weight lost per Break call, stamped with the time. CheckMajorCollapse keeps only the last 8
    /// seconds of entries.
    /// </summary>
    readonly List<(double time, double weight)> _losses = new();
    bool _ceremonyFlagPlanted;
    /// <summary>
    /// Reused buffers. CurrentLoads returns _loads itself, so its result is overwritten by the next
    /// call.
    /// </summary>
    readonly List<DebrisImpact> _impacts = new();
    readonly List<PointLoad> _loads = new();
    /// <summary>
    /// Set whenever Ropes or Scaffolds change, so the Nav getter rebuilds the graph even when the
    /// building version is unchanged.
    /// </summary>
    bool _ropesDirty;

    // ---- Besucher -------------------------------------------------------

    /// Höhe der Straße, auf der Fahrzeuge und Kapelle unterwegs sind.
    public const double StreetY = -6.0;
    /// Abstand der Musiker in der Kapelle.
    public const double BandSpacing = 13.0;
    public IReadOnlyList<Visitor> Visitors => _visitors;
    /// <summary>
    /// Sum of all visitors' rumble plus the decaying impulse, forced to 0 when no members stand. It
    /// weakens capacity in the solve and shortens the solve interval above 0.02.
    /// </summary>
    public double Shake { get; private set; }

    readonly List<Visitor> _visitors = new();
    /// <summary>
    /// Separate generator for visitor spawns, paths, targets and visitor-caused reactions, reseeded
    /// per round in ResetVisitors.
    /// </summary>
    Rng _visitorRng = new(1);
    /// <summary>
    /// Counts down only while no visitor is present during the Building phase, more than 20 s into
    /// the round.
    /// </summary>
    double _visitorTimer;
    int _lastVisitorId;
    /// <summary>
    /// Short-lived shake from meteor impacts and tank shots. It is raised with Math.Max and decays
    /// by 1.6 per second.
    /// </summary>
    double _impulse;
    /// <summary>
    /// Name of the visitor that last did harm, and when. CollapseReason appends it for 12 seconds.
    /// </summary>
    double _blameTime = double.NegativeInfinity;
    string? _blame;
    (int version, double minX, double maxX) _extent = (-1, 0, 0);

    /// <summary>
    /// Mean seconds between visitors. A rate of 1 gives 300 s and a rate of 2 gives 150 s; the 0.05
    /// floor caps the interval at 6000 s for tiny or zero rates.
    /// </summary>
    double MeanVisitorInterval => 300.0 / Math.Max(0.05, Config.VisitorRate);

    /// <summary>
    /// Order matters here: Planner receives this instance before workers exist, SpawnWorkers draws
    /// from the seed-only Rng, and StartRound then raises Round from 0 to 1 and reseeds Rng for the
    /// first round.
    /// </summary>
    public Simulation(SimConfig config, int worldWidth, int worldHeight)
    {
        Config = config;
        Rng = new Rng(config.Seed);
        Grid = new GridSpec(worldWidth, worldHeight);
        Building = new Building(Grid);
        Debris.Resize(worldWidth);
        Planner = new Planner(this);
        SpawnWorkers();
        StartRound();
    }

    /// <summary>
    /// Rebuilds the graph when none exists, the building version moved on, or ropes or scaffolds
    /// changed. The previous ladder links are handed to the new graph, and its per-part ladder
    /// links are kept for the next rebuild.
    /// </summary>
    public NavGraph Nav
    {
        get
        {
            if (_nav == null || _nav.BuildingVersion != Building.Version || _ropesDirty)
            {
                _nav = new NavGraph(Building, Ropes.Concat(Scaffolds), _ladderLinks);
                _ladderLinks = _nav.LadderLinksByPart();
                _ropesDirty = false;
            }
            return _nav;
        }
    }
    NavGraph? _nav;
    Dictionary<int, ClimbLink>? _ladderLinks;

    // ---------------------------------------------------------------------
    //  Setup / Runde
    // ---------------------------------------------------------------------

    void SpawnWorkers()
    {
        Workers.Clear();
        // Names repeat by modulo once there are more than twelve workers.
        string[] names = ["Kalle", "Ute", "Bodo", "Hilde", "Ingo", "Gabi", "Rudi", "Moni", "Atze", "Elke", "Horst", "Biggi"];
        for (int i = 0; i < Config.WorkerCount; i++)
            Workers.Add(new Worker
            {
                Id = i, Look = i,
                SpeedFactor = 0.88 + Rng.NextDouble() * 0.25,
                Name = names[i % names.Length],
                X = Grid.WorldWidth * 0.5 + Rng.Range(-60, 60),
                Facing = Rng.Sign(),
            });
    }

    /// <summary>
    /// Clamps to 1 to 24 workers. Removed workers are taken from the end and released first, so
    /// their ladder claims and jobs are freed. Added workers enter at either world edge, 4 px in,
    /// without a name.
    /// </summary>
    public void SetWorkerCount(int n)
    {
        n = Math.Clamp(n, 1, 24);
        Config.WorkerCount = n;
        while (Workers.Count > n)
        {
            var w = Workers[^1];
            ReleaseWorker(w);
            Workers.RemoveAt(Workers.Count - 1);
        }
        while (Workers.Count < n)
        {
            int id = Workers.Count;
            Workers.Add(new Worker
            {
                Id = id, Look = id,
                SpeedFactor = 0.88 + Rng.NextDouble() * 0.25,
                X = Rng.Chance(0.5) ? 4 : Grid.WorldWidth - 4,
                Facing = 1,
            });
        }
    }

    /// <summary>
    /// Does nothing when the size is unchanged. Otherwise it discards the building, debris,
    /// particles, ropes and navigation, puts every worker back on the ground within the new width,
    /// and starts a new round without recording the current round's stats.
    /// </summary>
    public void Resize(int worldWidth, int worldHeight)
    {
        if (worldWidth == Grid.WorldWidth && worldHeight == Grid.WorldHeight) return;
        Grid = new GridSpec(worldWidth, worldHeight);
        Building = new Building(Grid);
        Debris.Clear();
        Debris.Resize(worldWidth);
        Particles.Clear();
        Ropes.Clear();
        _nav = null;
        _ladderLinks = null;
        SignX = null;
        foreach (var w in Workers)
        {
            w.X = Math.Clamp(w.X, 4, worldWidth - 4);
            w.Y = 0;
            w.Level = 0;
            w.Mode = WorkerMode.Normal;
            w.Climbing = null;
            w.Job = null;
            w.Path = null;
            w.Carry = CarryKind.None;
            w.StandingOn = null;
        }
        StartRound();
    }

    /// Spieler drückt „neue Runde" ohne Einsturz.
    public void NewRound()
    {
        Stats.EndReason = "manuell";
        FinishRoundStats();
        Building.Clear();
        Debris.Clear();
        foreach (var w in Workers) ResetWorker(w);
        StartRound();
    }

    /// <summary>
    /// Puts a worker back on the ground with nothing carried. ReleaseWorker runs first so that its
    /// ladder claim and job are freed before the state is wiped.
    /// </summary>
    void ResetWorker(Worker w)
    {
        ReleaseWorker(w);
        w.Mode = WorkerMode.Normal;
        w.Level = 0;
        w.Y = 0;
        w.Vx = w.Vy = 0;
        w.Carry = CarryKind.None;
        w.CarriedDebris = null;
        w.Emote = Emote.None;
        w.Arrived = false;
        w.RescueStage = 0;
        w.StuckTime = 0;
        w.StandingOn = null;
    }

    /// <summary>
    /// Frees the ladder only if this worker is its recorded occupant, and hands any job back to the
    /// planner so another worker can take it.
    /// </summary>
    void ReleaseWorker(Worker w)
    {
        if (w.Climbing != null && w.Climbing.Occupant == w.Id) w.Climbing.Occupant = -1;
        w.Climbing = null;
        if (w.Job != null) { Planner.Release(w.Job); w.Job = null; }
        w.Step = JobStep.None;
        w.Path = null;
        w.Goal = null;
    }

    void StartRound()
    {
        Round++;
        // The per-round seed mixes the configured seed and round number. For example, seed 1 in
        // round 1 gives 1 × 7919 + 1 × 104729 = 112648.
        Rng = new Rng(Config.Seed * 7919 + Round * 104729);
        Stats = new RoundStats { Round = Round };
        RoundTime = 0;
        CapacityFactor = 1;
        FinaleGrace = false;
        JumpIntensity = 0;
        _ceremonyFlagPlanted = false;
        _losses.Clear();
        Ropes.Clear();
        Scaffolds.Clear();
        // Ropes and scaffolds were just cleared, so the next Nav access must rebuild the graph.
        _ropesDirty = true;
        DepotStock = 6;
        ResetVisitors();
        SetPhase(RoundPhase.Building);
        // SignX is not cleared here, so the planner sees where the previous round's sign stands.
        Planner.StartRound(SignX);
    }

    /// <summary>
    /// Every phase change goes through here so PhaseTime restarts at zero, and the phase timeouts
    /// count from the change.
    /// </summary>
    void SetPhase(RoundPhase p) { Phase = p; PhaseTime = 0; }

    void FinishRoundStats()
    {
        Stats.Duration = RoundTime;
        History.Add(Stats);
        // History keeps only the 50 most recent rounds, dropping the oldest first.
        if (History.Count > 50) History.RemoveAt(0);
    }

    /// Ein Simulationsschritt = 1/30 s.
    public void Step()
    {
        // Order of the steps matters. Phase logic can start a collapse or cleanup before the
        // planner and workers act in the same tick. The structure is solved after workers and
        // visitors have moved, so loads and shake are current, and debris runs last so breaks from
        // the solve spawn pieces that fall in the same tick.
        Ticks++;
        Time += Dt;
        RoundTime += Dt;
        PhaseTime += Dt;
        _globalPokeCooldown = Math.Max(0, _globalPokeCooldown - Dt);

        UpdatePhase();
        // Runs once per second, and only when scaffolds exist.
        if (Ticks % 30 == 0 && Scaffolds.Count > 0) PruneScaffolds();
        Planner.Update(Dt);
        foreach (var w in Workers) UpdateWorker(w);
        UpdateVisitors();
        UpdateStructure();
        UpdateDebris();
        Particles.Update(Dt);
    }

    /// <summary>
    /// Drives the round's phase machine. Most transitions are triggered elsewhere (Break,
    /// BeginFinale, PlaceSign); this method handles the checks and timeouts that depend on elapsed
    /// phase time.
    /// </summary>
    void UpdatePhase()
    {
        switch (Phase)
        {
            case RoundPhase.Building:
                CheckMajorCollapse();
                break;

            case RoundPhase.FinaleAscent:
                UpdateFinaleAscent();
                break;

            case RoundPhase.FinaleCeremony:
                UpdateCeremony();
                break;

            case RoundPhase.Collapse:
                UpdateCollapse();
                break;

            case RoundPhase.Dust:
                // Dust phase: rubble smokes on every third tick for the first 2.5 s, and cleanup
                // starts after 3.5 s.
                if (PhaseTime < 2.5 && Ticks % 3 == 0) EmitRubbleDust(3);
                if (PhaseTime > 3.5) BeginCleanup();
                break;

            case RoundPhase.Cleanup:
                // Cleanup is done when no debris chunks remain and no worker in Normal mode still
                // holds something. Workers in any other mode do not block the change.
                if (Debris.ChunkCount == 0 && Workers.All(w => w.Carry == CarryKind.None || w.Mode != WorkerMode.Normal))
                    BeginSign();
                // Hard limit after 150 s: every remaining piece vanishes in smoke, and cleanup
                // workers lose their job and load. ToList is needed because removing pieces
                // changes Debris.Pieces during the loop.
                if (PhaseTime > 150)
                {
                    foreach (var d in Debris.Pieces.ToList()) { Particles.Burst(ParticleKind.Smoke, d.X, d.Y, 3, 10, 1.2, Rng, 6); Debris.Remove(d); }
                    foreach (var w in Workers)
                        if (w.Job?.Kind == JobKind.Cleanup) { ReleaseWorker(w); w.Carry = CarryKind.None; w.CarriedDebris = null; }
                    BeginSign();
                }
                break;

            case RoundPhase.Sign:
                if (PhaseTime > 40)
                {
                    // Fallback after 40 s in the Sign phase: if no worker has placed the sign, it
                    // is placed 20 px right of the depot, which also moves the round to
                    // Intermission.
                    if (SignX == null) PlaceSign(DepotX + 20);
                }
                break;

            case RoundPhase.Intermission:
                // The round's stats are recorded 4 s after the sign stands, and the next round
                // starts.
                if (PhaseTime > 4) { FinishRoundStats(); StartRound(); }
                break;
        }
    }

    // ---------------------------------------------------------------------
    //  Struktur
    // ---------------------------------------------------------------------

    /// Lasten: Trümmerstücke, die aufliegen, dazu jeder Helfer, der steht –
    /// mit Zusatzlast, solange er etwas trägt.
    internal List<PointLoad> CurrentLoads(bool includeWorkers = true)
    {
        _loads.Clear();
        if (includeWorkers)
        {
            foreach (var w in Workers)
            {
                if (w.StandingOn == null || w.Mode == WorkerMode.Falling) continue;
                double load = WorkerWeight + (w.Carry != CarryKind.None ? 1.5 : 0);
                if (w.Anim == WorkerAnim.Jump || w.JumpPhase > 0) load *= JumpLoadFactor(w);
                _loads.Add(new PointLoad(w.StandingOn, w.X, load));
            }
        }
        foreach (var d in Debris.Pieces)
            if (d.Resting && d.RestingOn != null) _loads.Add(new PointLoad(d.RestingOn, d.X, d.Mass));
        return _loads;
    }

    void UpdateStructure()
    {
        // Solves when the interval has elapsed or the building changed, whichever comes first. The
        // interval is 0.1 s in the ceremony, during collapse, or under strong shake, and 0.2 s
        // otherwise.
        _solveTimer -= Dt;
        // Im Einsturz, in der Zeremonie und bei starkem Rütteln öfter rechnen
        double interval = Phase == RoundPhase.FinaleCeremony || Phase == RoundPhase.Collapse || Shake > 0.02 ? 0.1 : 0.2;
        if (_solveTimer > 0 && _solvedVersion == Building.Version) return;
        _solveTimer = interval;
        // Real time since the last solve, clamped between one tick and 0.5 s. It scales smoothing,
        // ageing and damage, so a burst of early solves after building changes does not speed up
        // damage.
        double dtSolve = Math.Clamp(Time - _lastSolveTime, Dt, 0.5);
        _lastSolveTime = Time;
        _solvedVersion = Building.Version;
        if (Building.MemberCount == 0) { MaxRatio = 0; return; }

        // Shake lowers capacity: at Shake 0.25 every member carries only 1/1.25 of its normal
        // capacity.
        var r = StructureSolver.Solve(Building, CurrentLoads(), CapacityFactor / (1 + Shake));
        MaxRatio = r.MaxRatio;
        var newlyBroken = new List<Part>();
        double creep = Phase == RoundPhase.Collapse ? 4 : 1;   // im Einsturz frisst Überlast schneller

        foreach (var m in Building.Members)
        {
            double raw = r.Ratio.GetValueOrDefault(m);
            m.RawRatio = raw;
            m.Force = r.Force.GetValueOrDefault(m);
            // The stored ratio eases toward the raw ratio. With a 0.2 s interval it moves 60% of
            // the way per solve, so short load spikes are softened, while the raw value still
            // triggers instant breaks.
            m.Ratio += (raw - m.Ratio) * Math.Min(1, dtSolve * 3);
            m.Age += dtSolve;

            // During the finale grace period, ratios are still tracked but no damage accrues and
            // nothing breaks.
            if (FinaleGrace) continue;

            // A raw ratio above 3 breaks the member at once. Otherwise overload grows damage
            // quadratically with the smoothed excess: at ratio 1.2, over = 0.2, so the rate is
            // 0.05 × 0.2 × 1.6 = 0.016 per second, taking about 62 s to break, or a quarter of
            // that during collapse.
            if (raw > 3.0) m.Damage = 1;
            else if (m.Ratio > 1)
            {
                double over = m.Ratio - 1;
                m.Damage += 0.05 * over * (1 + 3 * over) * dtSolve * creep;
            }
            // The chance of about 0.15 per 0.2 s solve gives visible dust on highly stressed
            // members.
            if (m.Ratio > 0.9 && Rng.Chance(0.15 * dtSolve * 5)) EmitStressDust(m);
            if (m.Damage >= 1) newlyBroken.Add(m);
        }

        // Breaks happen after the loop because Break changes Building.Members. A member can
        // already be gone when an earlier break's cascade removed it, hence the Contains check.
        foreach (var m in newlyBroken)
            if (Building.Parts.Contains(m)) Break(m, "Überlast");
    }

    void EmitStressDust(Part m)
    {
        var (cx, cy) = PartCenter(m);
        Particles.Emit(ParticleKind.Dust, cx + Rng.Range(-4, 4), cy, Rng.Range(-4, 4), Rng.Range(-8, -2), 1.2, 1, Rng);
    }

    /// <summary>
    /// Members use the midpoint of their two grid nodes. Foundations sit at their grid x, 2 px up.
    /// Other parts are centred across their span of bays, 10 px above their level.
    /// </summary>
    public (double x, double y) PartCenter(Part p)
    {
        if (p.IsMember) return ((Grid.X(p.I) + Grid.X(p.I2)) / 2, (Grid.Y(p.J) + Grid.Y(p.J2)) / 2);
        return p.Kind == PartKind.Foundation
            ? (Grid.X(p.I), 2)
            : (Grid.X(p.I) + p.Span * GridSpec.BayWidth / 2.0, Grid.Y(p.J) + 10);
    }

    // ---------------------------------------------------------------------
    //  Zerstörung & Trümmer
    // ---------------------------------------------------------------------

    /// Entfernt ein Bauteil samt allem, was danach keinen Halt mehr hat.
    public void Break(Part p, string reason)
    {
        if (!Building.Remove(p)) return;
        Stats.Breaks++;
        double lost = PartCatalog.Weight(p.Kind);
        SpawnDebrisFor(p, true);
        if (p.Kind == PartKind.Floor) Debris.WakeOn(p);
        var (cx, cy) = PartCenter(p);
        Particles.Burst(ParticleKind.Dust, cx, cy, 8, 25, 1.4, Rng, 0);

        // Up to eight cascade passes: each pass removes everything the building reports as
        // unsupported after the previous removals, and it stops early once nothing is loose.
        for (int pass = 0; pass < 8; pass++)
        {
            var loose = Building.FindUnsupported();
            if (loose.Count == 0) break;
            foreach (var q in loose)
            {
                if (!Building.Remove(q)) continue;
                lost += PartCatalog.Weight(q.Kind);
                SpawnDebrisFor(q, false);
                if (q.Kind == PartKind.Floor) Debris.WakeOn(q);
            }
        }

        _losses.Add((Time, lost));
        if (Phase == RoundPhase.FinaleCeremony) BeginCollapse("Finale");
    }

    /// <summary>
    /// Turns a removed part into one main debris piece sized and angled by kind, plus shards, with
    /// splash or leaf particles for water and garden parts. The directly broken part is thrown
    /// slightly upward (0 to 20), while cascaded parts get a vertical speed between -10 and 10.
    /// </summary>
    void SpawnDebrisFor(Part p, bool initialDrop)
    {
        var (x, y) = PartCenter(p);
        double mass = PartCatalog.Weight(p.Kind);
        DebrisShape shape; double hw, hh, angle = 0;
        switch (p.Kind)
        {
            case PartKind.Column: shape = DebrisShape.Beam; hw = 12; hh = 2; angle = Math.PI / 2; break;
            case PartKind.Floor: shape = DebrisShape.Floor; hw = 8; hh = 2; break;
            case PartKind.Brace:
            // Braces and struts keep their actual slope as the debris angle, taken from their end
            // nodes.
            case PartKind.Strut: shape = DebrisShape.Beam; hw = 13; hh = 1; angle = Math.Atan2(Grid.Y(p.J2) - Grid.Y(p.J), Grid.X(p.I2) - Grid.X(p.I)); break;
            case PartKind.Wall: shape = DebrisShape.Panel; hw = 7; hh = 9; break;
            case PartKind.Window: shape = DebrisShape.Window; hw = 7; hh = 9; break;
            case PartKind.Ladder: shape = DebrisShape.Ladder; hw = 11; hh = 3; angle = Math.PI / 2; break;
            case PartKind.Tank: shape = DebrisShape.Tank; hw = 7; hh = 8; break;
            case PartKind.Garden: shape = DebrisShape.Garden; hw = 7; hh = 4; break;
            case PartKind.Windmill: shape = DebrisShape.Windmill; hw = 4; hh = 11; break;
            case PartKind.Pool: shape = DebrisShape.Pool; hw = 15; hh = 4; break;
            case PartKind.Sign: shape = DebrisShape.Sign; hw = 7; hh = 4; break;
            case PartKind.Flag: shape = DebrisShape.Flag; hw = 1; hh = 10; break;
            case PartKind.Foundation: shape = DebrisShape.Foundation; hw = 7; hh = 3; break;
            default: shape = DebrisShape.Crate; hw = 4; hh = 4; break;
        }
        // Mass is at least 1, so even weightless kinds land as pieces that can load floors and
        // damage them on impact.
        Debris.Spawn(shape, x, y, hw, hh, angle, Math.Max(1, mass), Rng, p.Variant, false,
            Rng.Range(-20, 20), initialDrop ? Rng.Range(0, 20) : Rng.Range(-10, 10));

        // Walls, windows, tanks and pools shatter into four shards and everything else into two.
        // Shards are light (0.3) and are skipped for floor damage and worker hits.
        int shards = p.Kind is PartKind.Wall or PartKind.Window or PartKind.Tank or PartKind.Pool ? 4 : 2;
        for (int k = 0; k < shards; k++)
            Debris.Spawn(DebrisShape.Shard, x + Rng.Range(-5, 5), y + Rng.Range(-4, 4), 1, 1, 0, 0.3, Rng, Rng.Next(6), false,
                Rng.Range(-40, 40), Rng.Range(10, 70));

        if (p.Kind is PartKind.Pool or PartKind.Tank)
            for (int k = 0; k < 14; k++) Particles.Emit(ParticleKind.Splash, x + Rng.Range(-8, 8), y + 4, Rng.Range(-50, 50), Rng.Range(20, 90), 1.2, 1, Rng);
        if (p.Kind is PartKind.Garden)
            for (int k = 0; k < 6; k++) Particles.Emit(ParticleKind.Leaf, x + Rng.Range(-6, 6), y + 4, 0, Rng.Range(5, 25), 3, 1, Rng);
    }

    /// <summary>
    /// Advances debris physics, then turns the impacts it reports into dust, floor damage and chain
    /// breaks, and finally dazes workers under fast-falling pieces.
    /// </summary>
    void UpdateDebris()
    {
        _impacts.Clear();
        Debris.Update(Dt, Building, Grid.WorldWidth, _impacts);

        foreach (var imp in _impacts)
        {
            if (imp.Speed > 70 && !imp.Piece.IsShard)
                Particles.Burst(ParticleKind.Dust, imp.X, imp.Y + 1, 3 + (int)Math.Min(6, imp.Speed / 40), 18, 0.9, Rng, 6);

            if (imp.Floor != null && !FinaleGrace && !imp.Piece.IsShard)
            {
                // Impact damage is mass times speed over 3000. For example, a mass-3 beam landing
                // at 200 px/s adds 0.2 to the floor's damage.
                double dmg = imp.Piece.Mass * imp.Speed / 3000.0;
                // Pieces dropped because of a poke do at most 0.15 per hit, and while the floor is
                // below 0.85 damage they can raise it only to 0.95. Dropped loads therefore break
                // only a floor that is already badly damaged.
                if (imp.Piece.FromPoke)
                {
                    dmg = Math.Min(dmg, 0.15);
                    if (imp.Floor.Damage < 0.85) dmg = Math.Min(dmg, 0.95 - imp.Floor.Damage);
                }
                if (dmg < 0.01) continue;
                imp.Floor.Damage = Math.Min(1, imp.Floor.Damage + dmg);
                if (imp.Floor.Damage >= 1 && Building.Parts.Contains(imp.Floor)) Break(imp.Floor, "Einschlag");
            }
        }

        // Only non-shard pieces falling at 80 px/s or faster can hit a worker. The hit box reaches
        // 4 px beyond the piece's half-width, and the piece's centre must be above the worker's
        // chest while its lower edge is below the top of the head. A 2 s poke cooldown then keeps
        // the same worker from being dazed again at once.
        foreach (var d in Debris.Pieces)
        {
            if (d.Resting || d.IsShard || d.Vy > -80) continue;
            foreach (var w in Workers)
            {
                if (w.Mode == WorkerMode.Falling || w.Mode == WorkerMode.Reacting || w.PokeCooldown > 1.5) continue;
                if (Math.Abs(d.X - w.X) < d.HorizontalExtent + 4 && d.Y - d.VerticalExtent < w.Y + 20 && d.Y > w.Y + 8)
                {
                    StartReaction(w, WorkerAnim.Dazed, 1.6, Emote.Curse);
                    w.PokeCooldown = 2.0;
                    Particles.Burst(ParticleKind.Star, w.X, w.Y + 20, 3, 15, 0.8, Rng, 0);
                }
            }
        }
    }

    /// <summary>
    /// A major collapse needs at least 40 weight lost within 8 seconds and that loss to be at least
    /// 40% of the weight before it. For example, 40 lost with 50 still standing gives 40 ≥ 0.4 × 90
    /// = 36. A round that has lost all members after 30 s also collapses, but only while a loss is
    /// still in the window.
    /// </summary>
    void CheckMajorCollapse()
    {
        _losses.RemoveAll(l => Time - l.time > 8);
        if (_losses.Count == 0) return;
        double recent = _losses.Sum(l => l.weight);
        double total = Building.TotalWeight;
        bool allGone = Building.MemberCount == 0 && RoundTime > 30;
        if (recent >= 40 && recent >= 0.4 * (total + recent) || allGone)
            BeginCollapse(CollapseReason("Einsturz"));
    }

    /// <summary>
    /// Ignored if already collapsing. It cancels all jobs, drops every load, sends elevated or
    /// climbing workers flying outward from the building centre, and sends ground workers running.
    /// </summary>
    internal void BeginCollapse(string reason)
    {
        if (Phase == RoundPhase.Collapse) return;
        Stats.EndReason = reason;
        Stats.MaxLevelReached = Math.Max(Stats.MaxLevelReached, Building.TopLevel);
        FinaleGrace = false;
        SetPhase(RoundPhase.Collapse);
        Planner.CancelAll();
        _forceBreakTimer = 0;

        double cx = BuildingCenterX();
        foreach (var w in Workers)
        {
            ReleaseWorker(w);
            DropCarried(w, true);
            w.Arrived = false;
            if (w.Level > 0 || w.OnLadder)
            {
                // The +0.1 makes a worker exactly at the centre fly right instead of getting no
                // horizontal push.
                StartFall(w, Math.Sign(w.X - cx + 0.1) * Rng.Range(25, 55), Rng.Range(40, 80));
                // LandBelow 1 lets the fall end only at ground level, so workers do not land on
                // floors that are coming down.
                w.LandBelow = 1;                 // landet erst am Boden
            }
            else
            {
                w.Mode = WorkerMode.Fleeing;
                w.Emote = Emote.Exclaim;
                w.EmoteTime = 1.5;
            }
        }
    }

    /// <summary>
    /// Runs the collapse until the site is empty. Capacity decays as exp(-t/5), to about 0.37 at 5
    /// s, and reaches the 0.12 floor at about 10.6 s, so overloaded members fail in the solver
    /// without any extra push.
    /// </summary>
    void UpdateCollapse()
    {
        CapacityFactor = Math.Max(0.12, Math.Exp(-PhaseTime / 5.0));

        if (Ticks % 4 == 0) EmitRubbleDust(1);

        // After 18 s whatever still stands is torn down from the top, one part every 0.12 s: the
        // highest grid position first, with ties broken by Id so the order is stable.
        if (PhaseTime > 18.0 && Building.Parts.Count > 0)
        {
            _forceBreakTimer -= Dt;
            if (_forceBreakTimer <= 0)
            {
                _forceBreakTimer = 0.12;
                var top = Building.Parts.Where(p => p.Kind != PartKind.Foundation)
                             .OrderByDescending(p => p.J + p.J2).ThenBy(p => p.Id).FirstOrDefault();
                if (top != null) Break(top, "Kettenreaktion");
            }
        }

        // Once only foundations remain and 2 s have passed, they too become debris.
        if (Building.Parts.All(p => p.Kind == PartKind.Foundation) && PhaseTime > 2)
        {
            foreach (var p in Building.Parts.ToList()) { Building.Remove(p); SpawnDebrisFor(p, false); }
        }

        // The phase ends when nothing flies, nothing stands, nobody is falling and 3 s have
        // passed, or in any case after 45 s. Reacting and falling workers are left alone and reach
        // Spectating through AfterPhaseMode when they finish.
        if ((Debris.FlyingCount == 0 && Building.Parts.Count == 0 && Workers.All(w => w.Mode != WorkerMode.Falling) && PhaseTime > 3) || PhaseTime > 45)
        {
            foreach (var p in Building.Parts.ToList()) { Building.Remove(p); SpawnDebrisFor(p, false); }
            CapacityFactor = 1;
            SetPhase(RoundPhase.Dust);
            foreach (var w in Workers)
                if (w.Mode != WorkerMode.Falling && w.Mode != WorkerMode.Reacting)
                {
                    w.Mode = WorkerMode.Spectating;
                    w.Emote = Emote.Sweat;
                    w.EmoteTime = 2.5;
                }
        }
    }

    /// <summary>
    /// Each resting, non-shard piece skips with a 60% chance, so about 40% of the rubble smokes per
    /// call, emitting n puffs each.
    /// </summary>
    void EmitRubbleDust(int n)
    {
        foreach (var d in Debris.Pieces)
        {
            if (d.IsShard || !d.Resting || Rng.Chance(0.6)) continue;
            for (int k = 0; k < n; k++)
                Particles.Emit(ParticleKind.Smoke, d.X + Rng.Range(-8, 8), d.Y + Rng.Range(0, 6), Rng.Range(-8, 8), Rng.Range(2, 12), Rng.Range(1.5, 3), Rng.Range(2, 4), Rng);
        }
    }

    /// <summary>
    /// Fleeing and spectating workers return to work before the planner creates cleanup jobs, so
    /// they can pick those jobs up on the next tick.
    /// </summary>
    void BeginCleanup()
    {
        SetPhase(RoundPhase.Cleanup);
        foreach (var w in Workers)
            if (w.Mode == WorkerMode.Fleeing || w.Mode == WorkerMode.Spectating) w.Mode = WorkerMode.Normal;
        Planner.CreateCleanupJobs(true);
    }

    /// <summary>
    /// The sign job goes 18 px beyond the depot on the side away from the building centre.
    /// </summary>
    void BeginSign()
    {
        SetPhase(RoundPhase.Sign);
        SignX = null;
        if (DepotX < BuildingCenterX()) Planner.CreateSignJob(DepotX - 18);
        else Planner.CreateSignJob(DepotX + 18);
    }

    /// <summary>
    /// The position is clamped 12 px inside the world. Only during the Sign phase does placing it
    /// end the round into Intermission, with idle normal workers cheering.
    /// </summary>
    internal void PlaceSign(double x)
    {
        SignX = Math.Clamp(x, 12, Grid.WorldWidth - 12);
        Particles.Burst(ParticleKind.Dust, SignX.Value, 2, 6, 15, 0.8, Rng);
        if (Phase == RoundPhase.Sign)
        {
            SetPhase(RoundPhase.Intermission);
            foreach (var w in Workers)
                if (w.Mode == WorkerMode.Normal && w.Job == null)
                    StartReaction(w, WorkerAnim.Cheer, 1.5 + Rng.NextDouble(), Emote.Note);
        }
    }

    /// <summary>
    /// Average of the tower base midpoints, or the world centre when the planner has no towers.
    /// </summary>
    public double BuildingCenterX()
    {
        var towers = Planner.Towers;
        if (towers.Count == 0) return Grid.WorldWidth / 2.0;
        return towers.Average(t => (Grid.X(t.BaseI0) + Grid.X(t.BaseI1)) / 2);
    }

    /// <summary>
    /// Only from the Building phase, and only if the top level has a walkable span at least 24 px
    /// wide. It freezes damage with FinaleGrace, cancels all jobs and sends every worker to a slot
    /// on the top level.
    /// </summary>
    internal void BeginFinale(Tower tower)
    {
        if (Phase != RoundPhase.Building) return;
        int level = Grid.MaxLevel;
        var (x0, x1) = Nav.Spans(level).OrderByDescending(s => s.x1 - s.x0).FirstOrDefault();
        if (x1 - x0 < 24) return;

        Stats.MaxLevelReached = level;
        SetPhase(RoundPhase.FinaleAscent);
        FinaleGrace = true;
        FinaleLevel = level;
        Planner.CancelAll();

        int b = Grid.BayAt((x0 + x1) / 2);
        // Falls back to the bay just inside the span's left end when the span's middle bay has no
        // floor.
        if (Building.FloorAt(b, level) == null) b = Grid.BayAt(x0 + 1);
        FinaleFlagX = Grid.BayCenter(b);

        // Helfer nach Position verteilen, damit niemand quer durchs Bild muss.
        var slots = new List<double>();
        // Slots are spread evenly over the span, 5 px in from each end, and handed out in the
        // workers' current left-to-right order. For example, three workers on a span from 0 to 100
        // get slots 5, 50 and 95. A single worker gets the middle.
        double lo = x0 + 5, hi = x1 - 5;
        int count = Workers.Count;
        for (int i = 0; i < count; i++)
            slots.Add(count == 1 ? (lo + hi) / 2 : lo + (hi - lo) * i / (count - 1));
        var sorted = Workers.OrderBy(w => w.X).ToList();
        for (int i = 0; i < count; i++)
        {
            var w = sorted[i];
            ReleaseWorker(w);
            DropCarried(w, true);
            w.AssemblyX = slots[i];
            w.Arrived = false;
            w.StuckTime = 0;
            w.RescueStage = 0;
            // Workers busy reacting or falling keep their mode; only AfterReact is set for them.
            if (w.Mode is WorkerMode.Normal or WorkerMode.Spectating) w.Mode = WorkerMode.Finale;
            else w.AfterReact = WorkerMode.Finale;
            w.Emote = Emote.Exclaim;
            w.EmoteTime = 1.2;
        }
    }

    /// <summary>
    /// The ceremony starts once every worker has arrived or after 150 s. If the structure loses its
    /// top level first, the grace period ends and the round collapses.
    /// </summary>
    void UpdateFinaleAscent()
    {
        bool allArrived = Workers.All(w => w.Arrived);
        if (allArrived || PhaseTime > 150)
        {
            SetPhase(RoundPhase.FinaleCeremony);
            _ceremonyFlagPlanted = false;
        }
        else if (Building.TopLevel < FinaleLevel)
        {
            FinaleGrace = false;
            BeginCollapse("Finale verloren");
        }
    }

    /// <summary>
    /// At 2.5 s a flag is placed on the top level if that spot allows it. At 4.5 s the grace period
    /// ends and jump intensity starts rising, for example to 1 + 5.5 × 0.9 = 5.95 after 10 s. After
    /// 70 s the member with the highest raw ratio is broken, which ends the ceremony because Break
    /// starts a collapse.
    /// </summary>
    void UpdateCeremony()
    {
        if (!_ceremonyFlagPlanted && PhaseTime > 2.5)
        {
            _ceremonyFlagPlanted = true;
            int b = Grid.BayAt(FinaleFlagX);
            var spec = PartSpec.Fixture(PartKind.Flag, b, FinaleLevel, 1, 0);
            if (Building.CanPlace(spec)) Building.Add(spec);
            Particles.Burst(ParticleKind.Spark, FinaleFlagX, FinaleLevel * GridSpec.StoryHeight + 20, 10, 40, 0.8, Rng);
        }
        if (PhaseTime > 4.5)
        {
            FinaleGrace = false;
            JumpIntensity = 1 + (PhaseTime - 4.5) * 0.9;
        }
        if (PhaseTime > 70 && Phase == RoundPhase.FinaleCeremony)
        {
            var weakest = Building.Members.OrderByDescending(x => x.RawRatio).FirstOrDefault();
            if (weakest != null) Break(weakest, "Finale");
            else BeginCollapse("Finale");
        }
    }

    /// Beim Finale: Wer gerade abspringt, drückt mit einem Vielfachen
    /// seines Gewichts auf die Decke.
    double JumpLoadFactor(Worker w)
    {
        // Only in the ceremony with a positive intensity, and only during the first 15% of each
        // jump cycle, does a worker weigh 1 + intensity times its normal load. At intensity 2,
        // that is three times as much.
        if (Phase != RoundPhase.FinaleCeremony || JumpIntensity <= 0) return 1;
        if (w.JumpPhase >= 0.15) return 1;
        return 1 + JumpIntensity;
    }

    // ---------------------------------------------------------------------
    //  Hilfsbauten
    // ---------------------------------------------------------------------

    internal void EnsureRope(double preferredX)
    {
        if (Ropes.Count > 0) return;
        var spans = Nav.Spans(FinaleLevel).OrderBy(s => Math.Min(Math.Abs(s.x0 - preferredX), Math.Abs(s.x1 - preferredX))).ToList();
        if (spans.Count == 0) return;
        var span = spans[0];
        if (span.x1 <= span.x0) return;
        double x = Math.Abs(span.x0 - preferredX) < Math.Abs(span.x1 - preferredX) ? span.x0 + 2 : span.x1 - 2;
        Ropes.Add(new ClimbLink { Id = 9000, X = x, Low = 0, High = FinaleLevel, Kind = LinkKind.Rope });
        _ropesDirty = true;
        Particles.Burst(ParticleKind.Dust, x, FinaleLevel * GridSpec.StoryHeight, 4, 10, 0.6, Rng);
    }

    internal void AddScaffold(double x, int level)
    {
        // Ids start at 8000 and count up with the list size.
        Scaffolds.Add(new ClimbLink { Id = 8000 + Scaffolds.Count, X = x, Low = 0, High = level, Kind = LinkKind.Scaffold });
        _ropesDirty = true;
        Particles.Burst(ParticleKind.Dust, x, 2, 5, 12, 0.7, Rng);
    }

    void PruneScaffolds()
    {
        // Removes scaffolds whose top no longer meets a walkable floor, as long as no worker is
        // climbing them, and marks navigation for a rebuild if any were removed.
        if (Scaffolds.RemoveAll(s => !Nav.Walkable(s.High, s.X) && Workers.All(w => w.Climbing != s)) > 0) _ropesDirty = true;
    }

    // ---------------------------------------------------------------------
    //  Klick
    // ---------------------------------------------------------------------

    public static (double l, double b, double r, double t) HitBox(Worker w) => (w.X - 6, w.Y - 1, w.X + 6, w.Y + 20);

    /// <summary>
    /// Hit test with a 1 px tolerance. If several workers overlap, it takes the one whose body
    /// centre is nearest, with vertical distance counting half. It returns true whenever a worker
    /// is under the point, even if Poke then ignores it because of a cooldown.
    /// </summary>
    public bool PokeAt(double x, double y)
    {
        Worker? best = null;
        double bestDist = double.MaxValue;
        foreach (var w in Workers)
        {
            var (l, b, r, t) = HitBox(w);
            if (x < l - 1 || x > r + 1 || y < b - 1 || y > t + 1) continue;
            double d = Math.Abs(x - w.X) + Math.Abs(y - (w.Y + 10)) * 0.5;
            if (d < bestDist) { bestDist = d; best = w; }
        }
        if (best == null) return false;
        Poke(best);
        return true;
    }

    /// <summary>
    /// Ignored during the 0.25 s global cooldown, the worker's own 2.5 s cooldown, or a fall. A
    /// poked worker may drop its load, stumbles or grabs the ladder, and the nearest colleague on
    /// the same level within 60 px usually reacts.
    /// </summary>
    public void Poke(Worker w)
    {
        if (_globalPokeCooldown > 0 || w.PokeCooldown > 0 || w.Mode == WorkerMode.Falling) return;
        _globalPokeCooldown = 0.25;
        w.PokeCooldown = 2.5;
        Stats.Pokes++;

        // There is a 45% chance that the load drops, but only while building or clearing up. A
        // builder who loses material on the way to the site or while working goes back to the
        // depot for more. A cleanup job is given up entirely, because its debris is now loose
        // again.
        if (w.Carry != CarryKind.None && Rng.Chance(0.45) &&
            (Phase == RoundPhase.Building || Phase == RoundPhase.Cleanup))
        {
            DropCarried(w, true);
            if (w.Job != null && (w.Step == JobStep.ToSite || w.Step == JobStep.Working))
            { w.Step = JobStep.ToDepot; w.Path = null; }
            if (w.Job?.Kind == JobKind.Cleanup)
            {
                Planner.Release(w.Job); w.Job = null; w.Step = JobStep.None;
            }
        }

        if (w.OnLadder)
            StartReaction(w, WorkerAnim.Climb, 0.9, Emote.Curse);
        else
        {
            // The 1.9 s stumble has UpdateReaction back the worker away for its first 0.4 s and
            // show anger while the poke cooldown runs.
            StartReaction(w, WorkerAnim.Stumble, 1.9, Emote.Curse);
            w.Timer = 1.9;
        }

        var nearest = Workers
            .Where(o => o != w && (o.Mode == WorkerMode.Normal || o.Mode == WorkerMode.Finale) && !o.OnLadder && o.Level == w.Level && Math.Abs(o.X - w.X) < 60)
            .OrderBy(o => Math.Abs(o.X - w.X)).FirstOrDefault();
        if (nearest != null && Rng.Chance(0.75))
        {
            nearest.Facing = Math.Sign(w.X - nearest.X) == 0 ? 1 : Math.Sign(w.X - nearest.X);
            if (Rng.Chance(0.6)) StartReaction(nearest, WorkerAnim.Laugh, 1.3, Emote.Note);
            else StartReaction(nearest, WorkerAnim.IdleLook, 1.0, Emote.Exclaim);
        }
    }

    /// <summary>
    /// Does nothing while falling. AfterReact is saved only when entering the reaction, so a
    /// reaction that interrupts another keeps the original mode. The emote shows for at least 1 s.
    /// </summary>
    internal void StartReaction(Worker w, WorkerAnim anim, double seconds, Emote emote)
    {
        if (w.Mode == WorkerMode.Falling) return;
        if (w.Mode != WorkerMode.Reacting) w.AfterReact = w.Mode;
        w.Mode = WorkerMode.Reacting;
        w.ReactAnim = anim;
        w.Timer = seconds;
        w.AnimTime = 0;
        if (emote != Emote.None) { w.Emote = emote; w.EmoteTime = Math.Max(1, seconds); }
    }

    /// <summary>
    /// Carried cleanup debris is respawned piece by piece in front of the worker with the poke flag
    /// set, which limits the floor damage those pieces can do. Material is turned into a single
    /// debris piece whose size and mass depend on its kind.
    /// </summary>
    internal void DropCarried(Worker w, bool fromPoke)
    {
        if (w.CarriedDebris != null)
        {
            foreach (var d in w.CarriedDebris)
                Debris.Spawn(d.Shape, w.X + w.Facing * 4, w.Y + 12, d.HalfW, d.HalfH, 0, d.Mass, Rng, d.Variant, true,
                    w.Facing * 20, 20);
            w.CarriedDebris = null;
            w.Carry = CarryKind.None;
            return;
        }
        if (w.Carry == CarryKind.None) return;
        var (shape, hw, hh, mass) = w.Carry switch
        {
            CarryKind.Beam => (DebrisShape.Beam, 9.0, 1.0, 3.0),
            CarryKind.Panel => (DebrisShape.Panel, 4.0, 5.0, 3.0),
            CarryKind.Ladder => (DebrisShape.Ladder, 9.0, 2.0, 1.5),
            CarryKind.Flag => (DebrisShape.Flag, 1.0, 8.0, 1.0),
            CarryKind.Sign => (DebrisShape.Sign, 5.0, 3.0, 1.0),
            _ => (DebrisShape.Crate, 3.5, 3.5, 2.0),
        };
        Debris.Spawn(shape, w.X + w.Facing * 5, w.Y + 13, hw, hh, 0, mass, Rng, 0, fromPoke, w.Facing * Rng.Range(10, 30), Rng.Range(10, 30));
        w.Carry = CarryKind.None;
    }

    /// <summary>
    /// Counts of live objects, for display or diagnostics.
    /// </summary>
    public (int parts, int debris, int particles, int jobs, int ropes) ObjectCounts() =>
        (Building.Parts.Count, Debris.Pieces.Count, Particles.ActiveCount, Planner.Jobs.Count, Ropes.Count);

    // ---------------------------------------------------------------------
    //  Besucher & Angriffe
    // ---------------------------------------------------------------------

    void ResetVisitors()
    {
        _visitors.Clear();
        _impulse = 0;
        Shake = 0;
        _blame = null;
        _visitorRng = new Rng(Config.Seed * 6007 + Round * 7349 + 17);
        _visitorTimer = _visitorRng.Range(45.0, 45.0 + MeanVisitorInterval);
    }

    /// <summary>
    /// Lengths are zero for non-vehicles, so the vehicle helpers are only meaningful for trucks,
    /// mixers and tanks.
    /// </summary>
    public static double VehicleLength(VisitorKind k) => k switch
    {
        VisitorKind.Truck => 46, VisitorKind.Mixer => 50, VisitorKind.Tank => 46, _ => 0
    };
    static double VehicleSpeed(VisitorKind k) => k switch
    {
        VisitorKind.Truck => 40, VisitorKind.Mixer => 32, _ => 20
    };
    /// <summary>
    /// Peak rumble a vehicle adds right next to the building, before the ±20% wobble in
    /// UpdateVehicle.
    /// </summary>
    static double VehicleStrength(VisitorKind k) => k switch
    {
        VisitorKind.Truck => 0.30, VisitorKind.Mixer => 0.38, _ => 0.60
    };
    public static string VisitorName(VisitorKind k) => k switch
    {
        VisitorKind.Meteor => "Meteorit", VisitorKind.Truck => "LKW",
        VisitorKind.Mixer => "Betonmischer", VisitorKind.Tank => "Panzer",
        VisitorKind.Ufo => "Ufo", _ => "Marschkapelle"
    };

    /// <summary>
    /// Horizontal span covered by all parts, recomputed only when the building version changes. An
    /// empty building reports the world centre as both ends.
    /// </summary>
    public (double minX, double maxX) BuildingExtent()
    {
        if (_extent.version == Building.Version) return (_extent.minX, _extent.maxX);
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (var p in Building.Parts)
        {
            var (l, _, r, _) = PartBox(p);
            lo = Math.Min(lo, l); hi = Math.Max(hi, r);
        }
        if (lo > hi) lo = hi = Grid.WorldWidth / 2.0;
        _extent = (Building.Version, lo, hi);
        return (lo, hi);
    }

    /// Umriss eines Bauteils in Weltkoordinaten (links, unten, rechts, oben).
    public (double l, double b, double r, double t) PartBox(Part p)
    {
        // Foundations are 12 px wide and 4 px tall. Floors are 5 px thick under their level line
        // and one bay wide from their leftmost node. Members get 3 px of padding on each side, and
        // other parts span their bays and are 20 px tall.
        if (p.Kind == PartKind.Foundation) return (Grid.X(p.I) - 6, 0, Grid.X(p.I) + 6, 4);
        if (p.Kind == PartKind.Floor)
        {
            double left = Grid.X(Math.Min(p.I, p.I2));
            return (left, Grid.Y(p.J) - 5, left + GridSpec.BayWidth, Grid.Y(p.J));
        }
        if (p.IsMember)
        {
            double xa = Grid.X(p.I), xb = Grid.X(p.I2);
            return (Math.Min(xa, xb) - 3, Grid.Y(Math.Min(p.J, p.J2)), Math.Max(xa, xb) + 3, Grid.Y(Math.Max(p.J, p.J2)));
        }
        double x = Grid.X(p.I);
        return (x, Grid.Y(p.J), x + p.Span * GridSpec.BayWidth, Grid.Y(p.J) + 20);
    }

    /// <summary>
    /// Diagonals are treated as 1.5 px thick segments: the point is projected onto the segment,
    /// with t clamped to its ends. Everything else uses the distance to its box. Both give 0
    /// inside.
    /// </summary>
    double DistanceToPart(Part p, double x, double y)
    {
        if (p.IsDiagonal)
        {
            double x0 = Grid.X(p.I), y0 = Grid.Y(p.J), x1 = Grid.X(p.I2), y1 = Grid.Y(p.J2);
            double sx = x1 - x0, sy = y1 - y0;
            double t = Math.Clamp(((x - x0) * sx + (y - y0) * sy) / (sx * sx + sy * sy), 0, 1);
            double ex = x - (x0 + t * sx), ey = y - (y0 + t * sy);
            return Math.Max(0, Math.Sqrt(ex * ex + ey * ey) - 1.5);
        }
        var (l, b, r, top) = PartBox(p);
        double dx = Math.Max(0, Math.Max(l - x, x - r));
        double dy = Math.Max(0, Math.Max(b - y, y - top));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    void Blame(string who) { _blame = who; _blameTime = Time; }
    /// <summary>
    /// Within 12 s of a visitor doing harm, its name is appended to the end reason, for example
    /// "Einsturz (LKW)".
    /// </summary>
    string CollapseReason(string reason) =>
        _blame != null && Time - _blameTime < 12 ? reason + " (" + _blame + ")" : reason;

    /// <summary>
    /// Weighted draw: trucks are the most likely at 3 of 9.2 total, about 33%. UFOs join with
    /// weight 1.4 only once six or more members stand.
    /// </summary>
    VisitorKind PickVisitorKind()
    {
        var table = new List<(VisitorKind, double)>
        {
            (VisitorKind.Truck, 3), (VisitorKind.Mixer, 2), (VisitorKind.Tank, 1.5),
            (VisitorKind.Band, 1.5), (VisitorKind.Meteor, 1.2),
        };
        // Ufo erst, wenn genug steht
        if (Building.MemberCount >= 6) table.Add((VisitorKind.Ufo, 1.4));
        return _visitorRng.Weighted(table);
    }

    /// <summary>
    /// Spawns a visitor just outside the world, moving in a random direction. Meteors start 24 px
    /// above the top, flying straight at their target. Vehicles start one body length off-screen,
    /// the UFO 30 px off-screen at cruise height, and a band of seven (unless size is given) one
    /// spacing off-screen.
    /// </summary>
    public Visitor Summon(VisitorKind kind, int size = 0)
    {
        int dir = _visitorRng.Sign();
        double W = Grid.WorldWidth, H = Grid.WorldHeight;
        var v = new Visitor { Id = ++_lastVisitorId, Kind = kind, Dir = dir, Variant = _visitorRng.Next(4) };
        switch (kind)
        {
            case VisitorKind.Meteor:
                // A size from 1 to 3 is used as given; otherwise size 1, 2 or 3 is drawn with
                // weights 0.5, 0.32 and 0.18.
                v.Size = size is >= 1 and <= 3 ? size : _visitorRng.Weighted((1, 0.5), (2, 0.32), (3, 0.18));
                var (tx, ty) = MeteorTarget(v.Size);
                v.TargetY = ty;
                {
                    double sy = H + 24;                                   // von oben
                    double drop = sy - ty;
                    double spread = _visitorRng.Range(0.45, 0.9);
                    // The start is set back against the travel direction by 45–90% of the drop,
                    // and the velocity points straight at the target. For example, a 174 px drop
                    // with spread 0.5 starts 87 px back; at size 1 (185 px/s) this gives a
                    // horizontal speed of about 83 and a vertical speed of about -166. Gravity in
                    // UpdateMeteor then bends the path slightly.
                    double sx = tx - dir * drop * spread;
                    double speed = 150 + 35 * v.Size;
                    double len = Math.Sqrt((tx - sx) * (tx - sx) + drop * drop);
                    v.X = sx; v.Y = sy; v.Vx = (tx - sx) / len * speed; v.Vy = -drop / len * speed;
                }
                break;
            case VisitorKind.Truck:
            case VisitorKind.Mixer:
            case VisitorKind.Tank:
                double len2 = VehicleLength(kind);
                v.X = dir > 0 ? -len2 : W + len2;
                v.Y = StreetY;
                v.Vx = dir * VehicleSpeed(kind);
                break;
            case VisitorKind.Ufo:
                v.X = dir > 0 ? -30 : W + 30;
                v.Y = UfoCruiseY();
                v.TargetX = Math.Clamp(BuildingCenterX() + _visitorRng.Range(-24, 24), 30, W - 30);
                break;
            case VisitorKind.Band:
                v.Size = size > 0 ? size : 7;
                v.X = dir > 0 ? -BandSpacing : W + BandSpacing;
                v.Y = StreetY;
                v.Vx = dir * 14;
                break;
        }
        _visitors.Add(v);
        Stats.Visitors++;
        return v;
    }

    /// <summary>
    /// Cruises 58 px above the top level, clamped between 46 px and 14 px below the top of the
    /// world.
    /// </summary>
    double UfoCruiseY() => Math.Clamp(Building.TopLevel * GridSpec.StoryHeight + 58, 46, Grid.WorldHeight - 14);

    (double x, double y) MeteorTarget(int size)
    {
        var members = Building.Members.ToList();
        if (members.Count > 0 && size >= 3)
        {
            var (lo, hi) = BuildingExtent();
            double tall = Math.Max(1, Building.TopLevel) * GridSpec.StoryHeight;
            return ((lo + hi) / 2 + _visitorRng.Range(-8, 8), tall * _visitorRng.Range(0.35, 0.6));
        }
        if (members.Count > 0 && _visitorRng.Chance(0.75))
        {
            var m = members[_visitorRng.Next(members.Count)];
            return PartCenter(m);
        }
        var (lo2, hi2) = BuildingExtent();
        return (Math.Clamp(_visitorRng.Range(lo2 - 120, hi2 + 120), 10, Grid.WorldWidth - 10), 0);
    }

    /// <summary>
    /// Timed spawns wait until the current visitor is gone, so only one arrives at a time. The next
    /// interval is drawn between 0.55 and 1.45 times the mean.
    /// </summary>
    void UpdateVisitors()
    {
        if (Config.VisitorRate > 0 && Phase == RoundPhase.Building && _visitors.Count == 0 && RoundTime > 20)
        {
            _visitorTimer -= Dt;
            if (_visitorTimer <= 0)
            {
                Summon(PickVisitorKind());
                _visitorTimer = MeanVisitorInterval * _visitorRng.Range(0.55, 1.45);
            }
        }

        double rumble = 0;
        // Iterates backwards so RemoveAt does not skip entries. Visitors are dropped when done, or
        // after 600 s regardless.
        for (int i = _visitors.Count - 1; i >= 0; i--)
        {
            var v = _visitors[i];
            v.Age += Dt;
            switch (v.Kind)
            {
                case VisitorKind.Meteor: UpdateMeteor(v); break;
                case VisitorKind.Ufo: UpdateUfo(v); break;
                case VisitorKind.Band: UpdateBand(v); break;
                default: UpdateVehicle(v); break;
            }
            rumble += v.Rumble;
            // A rumble above 0.15 counts as harm and records the visitor for the end reason.
            if (v.Rumble > 0.15) Blame(VisitorName(v.Kind));
            if (v.Done || v.Age > 600) _visitors.RemoveAt(i);
        }
        _impulse = Math.Max(0, _impulse - 1.6 * Dt);
        Shake = Building.MemberCount == 0 ? 0 : rumble + _impulse;
    }

    /// <summary>
    /// Only workers who are free on the ground or a floor react: Normal or Spectating, and not on a
    /// ladder. They turn toward the event first.
    /// </summary>
    void React(Worker w, WorkerAnim anim, double seconds, Emote emote, double towardX)
    {
        if (w.Mode is not WorkerMode.Normal and not WorkerMode.Spectating || w.OnLadder) return;
        w.Facing = towardX >= w.X ? 1 : -1;
        StartReaction(w, anim, seconds, emote);
    }

    /// <summary>
    /// Moves the meteor under 40 px/s² gravity and leaves a spark and smoke trail. It ends
    /// off-screen, or explodes on the debris pile, on a part, or, for size 3, at its target height.
    /// </summary>
    void UpdateMeteor(Visitor v)
    {
        v.Vy -= 40 * Dt;                       // Schwerkraft
        v.X += v.Vx * Dt;
        v.Y += v.Vy * Dt;

        Particles.Emit(ParticleKind.Spark, v.X + _visitorRng.Range(-1, 1), v.Y + _visitorRng.Range(-1, 1),
            -v.Vx * 0.1 + _visitorRng.Range(-8, 8), -v.Vy * 0.1 + _visitorRng.Range(0, 10), 0.35 + 0.1 * v.Size, 1, _visitorRng);
        if (Ticks % 4 == 0) Particles.Emit(ParticleKind.Smoke, v.X, v.Y, _visitorRng.Range(-4, 4), _visitorRng.Range(0, 6), 0.5 + 0.2 * v.Size, 1 + v.Size / 2, _visitorRng);

        if (v.X < -80 || v.X > Grid.WorldWidth + 80) { v.Done = true; return; }
        // While still above the world it only flies, so nothing can collide off-screen.
        if (v.Y > Grid.WorldHeight) return;

        // Trümmerhaufen ist Boden
        double pile = Debris.PileHeight(v.X);
        // The debris pile counts as ground, so a meteor explodes on top of rubble instead of
        // passing into it.
        if (v.Y <= pile) { MeteorImpact(v, v.X, Math.Max(0, pile)); return; }

        double hitR = 1 + v.Size;
        // A size-3 meteor ploughs through the structure: every non-foundation part within 6 px
        // breaks on each tick of contact, and it slows by 4% per such tick until reaching its
        // target height. Under the finale grace period it explodes harmlessly on first contact
        // instead.
        if (v.Size >= 3)
        {
            // Großer Meteorit schlägt sich bis zur Zielhöhe durch und lässt das Fundament stehen.
            if (v.Y <= v.TargetY) { MeteorImpact(v, v.X, v.Y); return; }
            List<Part>? hit = null;
            foreach (var part in Building.Parts)
                if (part.Kind != PartKind.Foundation && DistanceToPart(part, v.X, v.Y) <= hitR + 2) (hit ??= new()).Add(part);
            if (hit == null) return;
            if (FinaleGrace) { MeteorImpact(v, v.X, v.Y); return; }
            Blame(VisitorName(v.Kind));
            foreach (var m in hit) if (Building.Parts.Contains(m)) Break(m, "Meteorit");
            Particles.Burst(ParticleKind.Spark, v.X, v.Y, 6, 40, 0.5, _visitorRng, 10);
            v.Vx *= 0.96; v.Vy *= 0.96;     // reißt Schneisen
        }
        else
        {
            // Smaller meteors explode at the first part within 2 or 3 px, foundations included.
            foreach (var part in Building.Parts)
                if (DistanceToPart(part, v.X, v.Y) <= hitR) { MeteorImpact(v, v.X, v.Y); return; }
        }
    }

    /// <summary>
    /// Blast radius and damage grow with size: 9/16/34 px and 0.55/1.2/3.0. Damage falls off
    /// linearly with distance, so a size-2 blast 8 px from a member adds 1.2 × (1 − 8/16) = 0.6.
    /// Parts are hit nearest first, with ties by Id, so the result is the same for the same meteor.
    /// </summary>
    void MeteorImpact(Visitor v, double x, double y)
    {
        v.Done = true;
        double r = v.Size == 1 ? 9 : v.Size == 2 ? 16 : 34;
        double dmg = v.Size == 1 ? 0.55 : v.Size == 2 ? 1.2 : 3.0;
        if (!FinaleGrace)
        {
            var hit = new List<(Part m, double d)>();
            foreach (var part in Building.Parts)
            {
                if (part.Kind == PartKind.Foundation) continue;
                var d = DistanceToPart(part, x, y);
                if (d < r) hit.Add((part, d));
            }
            if (hit.Count > 0) Blame(VisitorName(v.Kind));
            foreach (var (m, d) in hit.OrderBy(h => h.d).ThenBy(h => h.m.Id))
                if (Building.Parts.Contains(m)) { m.Damage = Math.Min(1, m.Damage + dmg * (1 - d / r)); if (m.Damage >= 1) Break(m, "Meteorit"); }
        }
        // Pushes loose debris within 1.6 times the blast radius, and raises the shake impulse by
        // 0.25 per size step.
        Debris.Kick(x, y, r * 1.6, 70 + 50 * v.Size, _visitorRng);
        _impulse = Math.Max(_impulse, 0.25 * v.Size);

        Particles.Burst(ParticleKind.Spark, x, y, 10 + 10 * v.Size, 50 + 25 * v.Size, 0.8, _visitorRng, 20);
        Particles.Burst(ParticleKind.Chip, x, y, 6 + 4 * v.Size, 60 + 20 * v.Size, 1.2, _visitorRng, 40);
        Particles.Burst(ParticleKind.Smoke, x, y, 6 + 6 * v.Size, 18 + 8 * v.Size, 2.2, _visitorRng, 8);
        Particles.Burst(ParticleKind.Dust, x, y, 10 + 6 * v.Size, 30, 1.6, _visitorRng, 10);
        Debris.Spawn(DebrisShape.Rock, x, y + 2 + v.Size, 1.5 + v.Size, 1.5 + v.Size, 0,
            2 + 2 * v.Size, _visitorRng, v.Size, false, v.Vx * 0.1, 30);

        // Workers within 1.4 times the radius, measured from their body centre, are thrown off
        // floors and ladders or dazed on the ground facing away from the blast. Those within five
        // radii plus 60 px react.
        foreach (var w in Workers)
        {
            if (w.Mode == WorkerMode.Falling) continue;
            var dx = w.X - x;
            var dy = (w.Y + 10 - y);
            var d = Math.Sqrt(dx * dx + dy * dy);
            if (d < r * 1.4)
            {
                if (w.Level > 0 || w.OnLadder) StartFall(w, Math.Sign(dx + 0.01) * _visitorRng.Range(30, 70), _visitorRng.Range(50, 90));
                else
                {
                    w.Facing = dx > 0 ? -1 : 1;
                    StartReaction(w, WorkerAnim.Dazed, 1.8, Emote.Exclaim);
                }
            }
            else if (d < r * 5 + 60)
                React(w, _visitorRng.Chance(0.5) ? WorkerAnim.Laugh : WorkerAnim.IdleLook, 1.3, Emote.Exclaim, x);
        }
    }

    /// <summary>
    /// Drives a vehicle along the street. It produces rumble that grows as it nears the building
    /// and makes the two nearest ground workers react once. A tank can stop for a shot.
    /// </summary>
    void UpdateVehicle(Visitor v)
    {
        double len = VehicleLength(v.Kind);
        var (lo, hi) = BuildingExtent();
        bool standing = Building.MemberCount > 0;

        // Panzer hält mittig vor dem Bau und feuert einen Schuss ab
        if (v.Kind == VisitorKind.Tank && v.Stage == VisitorStage.Approach && standing &&
            v.Variant < 3 && Math.Abs(v.X - (lo + hi) / 2) < 4)
        {
            v.Stage = VisitorStage.Act;
            v.Timer = 0;
        }

        if (v.Stage == VisitorStage.Act)
        {
            v.Timer += Dt;
            // The shot fires once, 1.4 s after stopping, while ShotTime is still negative. It then
            // counts up from 0, and the tank drives on at 4.4 s.
            if (v.ShotTime < 0 && v.Timer > 1.4)
            {
                v.ShotTime = 0;
                _impulse = Math.Max(_impulse, 0.9);
                Particles.Burst(ParticleKind.Smoke, v.X + v.Dir * 26, 11, 8, 14, 1.4, _visitorRng, 6);
                foreach (var w in Workers)
                    if (Math.Abs(w.X - v.X) < 160) React(w, WorkerAnim.Laugh, 1.6, Emote.Exclaim, v.X);
            }
            if (v.ShotTime >= 0) v.ShotTime += Dt;
            if (v.Timer > 4.4) v.Stage = VisitorStage.Leave;
        }
        else
        {
            v.X += v.Vx * Dt;
        }

        if ((v.Dir > 0 && v.X > Grid.WorldWidth + len) || (v.Dir < 0 && v.X < -len)) v.Done = true;

        // Exhaust every 6 ticks for tanks and 10 for others, offset by Id so several vehicles do
        // not puff on the same tick.
        if ((Ticks + v.Id) % (v.Kind == VisitorKind.Tank ? 6 : 10) == 0)
            Particles.Emit(ParticleKind.Smoke, v.X - v.Dir * (len / 2 - 2), 1, -v.Dir * 8, 5, 1.3,
                v.Kind == VisitorKind.Tank ? 3 : 2, _visitorRng);

        // Distance between the vehicle's body and the building extent, zero when they overlap.
        // Rumble fades out over 110 px. For example, a truck 55 px away gets near 0.5 and a rumble
        // of 0.3 × 0.5 × 0.6–1.0, so 0.09 to 0.15.
        double dist = Math.Max(0, Math.Max(lo - (v.X + len / 2), v.X - len / 2 - hi));
        double near = standing ? Math.Clamp(1 - dist / 110, 0, 1) : 0;
        v.Rumble = VehicleStrength(v.Kind) * near * (0.8 + 0.2 * Math.Sin(v.Age * 21));

        // Once the vehicle is within 40 px of the building's middle, the two ground workers
        // closest to it react: a curse for tanks, a jump or a look for others.
        if (!v.Reacted && Math.Abs(v.X - (lo + hi) / 2) < 40)
        {
            v.Reacted = true;
            int n = 0;
            foreach (var w in Workers.Where(w => w.Level == 0).OrderBy(w => Math.Abs(w.X - v.X)))
            {
                if (n++ >= 2) break;
                React(w, v.Kind == VisitorKind.Tank ? WorkerAnim.IdleLook : _visitorRng.Chance(0.5) ? WorkerAnim.Jump : WorkerAnim.IdleLook, 1.5,
                    v.Kind == VisitorKind.Tank ? Emote.Curse : Emote.None, v.X);
            }
        }
    }

    /// <summary>
    /// v.X is the leading musician; the others trail behind at BandSpacing. Rumble is taken at the
    /// band's middle and ramps up with resonance while the band stays close.
    /// </summary>
    void UpdateBand(Visitor v)
    {
        v.X += v.Vx * Dt;
        double middle = v.X - v.Dir * (v.Size - 1) * BandSpacing / 2;
        double back = v.X - v.Dir * (v.Size - 1) * BandSpacing;
        // The band is done once its last musician is 10 px beyond the far edge.
        if ((v.Dir > 0 && back > Grid.WorldWidth + 10) || (v.Dir < 0 && back < -10)) v.Done = true;

        var (lo, hi) = BuildingExtent();
        double dist = Math.Max(0, Math.Max(lo - middle, middle - hi));
        double near = Building.MemberCount > 0 ? Math.Clamp(1 - dist / 120, 0, 1) : 0;
        // Gleichschritt schaukelt sich auf, solange die Kapelle nah am Bau ist
        if (near > 0.3) v.Resonance = Math.Min(1, v.Resonance + 0.002); else v.Resonance = Math.Max(0, v.Resonance - 0.005);
        // Pulses twice a second between 0.7 and 1.0, so at full resonance right beside the
        // building the rumble peaks at 0.55.
        double pulse = 0.85 + 0.15 * Math.Cos(v.Age * 2 * Math.PI * 2);
        v.Rumble = (0.10 + 0.45 * v.Resonance) * near * pulse;

        if ((Ticks + v.Id) % 12 == 0)
        {
            int m = _visitorRng.Next(v.Size);
            double mx = v.X - v.Dir * m * BandSpacing;
            Particles.Emit(ParticleKind.Note, mx + _visitorRng.Range(-3, 3), 22, _visitorRng.Range(-6, 6), _visitorRng.Range(10, 18), 1.8, 1, _visitorRng);
        }

        // Once a second, staggered by Id, workers within 100 px plus half the band's length may
        // cheer: 35% on the ground and 12% on upper levels.
        if ((Ticks + v.Id) % 30 == 0)
            foreach (var w in Workers)
            {
                if (Math.Abs(w.X - middle) > 100 + v.Size * BandSpacing / 2) continue;
                if (w.Level == 0 && _visitorRng.Chance(0.35)) React(w, WorkerAnim.Cheer, 1.6, Emote.Note, middle);
                else if (w.Level > 0 && _visitorRng.Chance(0.12)) React(w, WorkerAnim.Cheer, 1.2, Emote.Note, middle);
            }
    }

    /// <summary>
    /// The UFO flies to its target x at 70 px/s while easing to cruise height, then fires lasers
    /// and possibly abducts something. When leaving, it accelerates sideways at 90 px/s² and climbs
    /// at 35 px/s² until out of the world.
    /// </summary>
    void UpdateUfo(Visitor v)
    {
        v.Rumble = 0;
        double speed = 70;

        switch (v.Stage)
        {
            case VisitorStage.Approach:
                double gx = v.TargetX - v.X;
                v.X += Math.Sign(gx) * Math.Min(Math.Abs(gx), speed * Dt);
                v.Y += (UfoCruiseY() - v.Y) * Math.Min(1, 2.0 * Dt);
                if (Math.Abs(gx) < 1)
                {
                    v.Stage = VisitorStage.Act;
                    // Shots are drawn with Range(3, 6) only if something stands; otherwise none.
                    // The first action waits 1 s.
                    v.ShotsLeft = Building.MemberCount > 0 ? _visitorRng.Range(3, 6) : 0;
                    v.Timer = 1.0;
                    foreach (var w in Workers)
                        if (Math.Abs(w.X - v.X) < 160) React(w, WorkerAnim.IdleLook, 1.6, Emote.Exclaim, v.X);
                }
                break;

            case VisitorStage.Act:
                UpdateUfoAct(v, speed);
                break;

            case VisitorStage.Leave:
                v.BeamOn = false;
                // beschleunigt schräg nach oben fort
                v.Vx += v.Dir * 90 * Dt;
                v.Vy += 35 * Dt;
                v.X += v.Vx * Dt;
                v.Y += v.Vy * Dt;
                if (v.Y > Grid.WorldHeight + 40 || v.X < -60 || v.X > Grid.WorldWidth + 60) v.Done = true;
                break;
        }
    }

    /// <summary>
    /// Handles the acting stage: drifting at half speed toward its aim point, keeping an active
    /// beam, choosing laser targets, and finally trying an abduction before leaving.
    /// </summary>
    void UpdateUfoAct(Visitor v, double speed)
    {
        // ausserhalb der Bauphase zieht das Ufo ab, ausser es hat gerade etwas im Strahl
        if (Phase != RoundPhase.Building && !v.Tractor)
        {
            v.BeamOn = false;
            v.Stage = VisitorStage.Leave;
            v.Vx = v.Dir * 10;
            return;
        }

        double gx = v.TargetX - v.X;
        v.X += Math.Sign(gx) * Math.Min(Math.Abs(gx), speed * 0.5 * Dt);

        if (v.BeamOn)
        {
            v.BeamTime -= Dt;
            // The tractor beam pulls the cargo horizontally toward the UFO and lifts it 20 px/s.
            // It ends when the cargo is within 6 px of the UFO or the 8 s beam time runs out, and
            // the UFO then leaves.
            if (v.Tractor)
            {
                v.CargoX += (v.X - v.CargoX) * Math.Min(1, 2.0 * Dt);
                v.CargoY += 20 * Dt;
                v.BeamX = v.CargoX;
                v.BeamY = v.CargoY;
                if (v.CargoY >= v.Y - 6 || v.BeamTime <= 0)
                {
                    v.BeamOn = false;
                    v.Cargo = null;
                    v.Tractor = false;
                    v.Stage = VisitorStage.Leave;
                    v.Vx = v.Dir * 10;
                    Particles.Burst(ParticleKind.Spark, v.X, v.Y - 4, 8, 20, 0.6, _visitorRng, 0);
                }
                return;
            }
            // The laser tracks the target's centre for 0.45 s and then hits. If the target is
            // already gone, the beam stays at the last point and the hit does nothing.
            if (v.BeamTarget != null && Building.Parts.Contains(v.BeamTarget))
                (v.BeamX, v.BeamY) = PartCenter(v.BeamTarget);
            if (v.BeamTime <= 0)
            {
                v.BeamOn = false;
                LaserHit(v);
            }
            return;
        }

        v.Timer -= Dt;
        if (v.Timer > 0) return;

        if (v.ShotsLeft > 0 && Building.MemberCount > 0)
        {
            var last = v.LastTarget;
            Part target;
            // There is a 55% chance to fire again at the last target if it still stands. Otherwise
            // members are drawn with weight 0.25 + RawRatio², plus 0.3 for columns: a column at
            // ratio 1 weighs 1.55 against 0.25 for an unloaded brace, so stressed supports are hit
            // most.
            if (last != null && Building.Parts.Contains(last) && _visitorRng.Chance(0.55)) target = last;
            else
            {
                var members = Building.Members.ToList();
                target = _visitorRng.Weighted(members.Select(m => (m, 0.25 + m.RawRatio * m.RawRatio + (m.Kind == PartKind.Column ? 0.3 : 0))).ToList());
            }
            v.LastTarget = target;
            v.BeamTarget = target;
            (v.BeamX, v.BeamY) = PartCenter(target);
            v.TargetX = Math.Clamp(v.BeamX + _visitorRng.Range(-30, 30), 20, Grid.WorldWidth - 20);
            v.BeamOn = true;
            v.Tractor = false;
            v.BeamTime = 0.45;
            v.ShotsLeft--;
            v.Timer = _visitorRng.Range(0.9, 1.5);
            return;
        }

        // After its shots, the UFO tries at most one abduction with a 50% chance, then leaves.
        // Abducted is set either way, so this never repeats.
        if (!v.Abducted && _visitorRng.Chance(0.5) && StartAbduction(v)) return;
        v.Abducted = true;
        v.Stage = VisitorStage.Leave;
        v.Vx = v.Dir * 10;
    }

    /// <summary>
    /// Adds 0.4 to 0.65 damage, so an undamaged member needs at least two hits to break. The finale
    /// grace period blocks the damage, and workers within 50 px across and 30 px up or down from
    /// the hit point get angry.
    /// </summary>
    void LaserHit(Visitor v)
    {
        var target = v.BeamTarget;
        v.BeamTarget = null;
        Particles.Burst(ParticleKind.Spark, v.BeamX, v.BeamY, 10, 40, 0.6, _visitorRng, 10);
        Particles.Burst(ParticleKind.Smoke, v.BeamX, v.BeamY, 3, 8, 1.2, _visitorRng, 6);
        if (target == null || !Building.Parts.Contains(target) || FinaleGrace) return;

        target.Damage = Math.Min(1, target.Damage + _visitorRng.Range(0.4, 0.65));
        Blame(VisitorName(v.Kind));
        if (target.Damage >= 1) Break(target, "Ufo");

        foreach (var w in Workers)
            if (Math.Abs(w.X - v.BeamX) < 50 && Math.Abs(w.Y - v.BeamY) < 30)
                React(w, WorkerAnim.Angry, 1.4, Emote.Curse, v.X);
    }

    /// Das Ufo nimmt eine Ausstattung oder, falls keine da ist, ein Trümmerstück mit.
    bool StartAbduction(Visitor v)
    {
        v.Abducted = true;
        var fixtures = Building.Fixtures
            .Where(f => f.Kind is PartKind.Tank or PartKind.Garden or PartKind.Windmill or PartKind.Pool or PartKind.Sign or PartKind.Flag)
            .OrderBy(f => f.Id).ToList();
        if (fixtures.Count > 0)
        {
            var part = fixtures[_visitorRng.Next(fixtures.Count)];
            var (cx, cy) = PartCenter(part);
            v.Cargo = part.Kind switch
            {
                PartKind.Pool => DebrisShape.Pool,
                PartKind.Tank => DebrisShape.Tank,
                PartKind.Garden => DebrisShape.Garden,
                PartKind.Windmill => DebrisShape.Windmill,
                PartKind.Sign => DebrisShape.Sign,
                _ => DebrisShape.Flag,
            };
            v.CargoVariant = part.Variant;
            Building.Remove(part);
            v.CargoX = cx;
            v.CargoY = cy;
        }
        else
        {
            var piece = Debris.Pieces.Where(d => d.Resting && !d.IsShard && d.ReservedBy < 0).OrderBy(d => d.Id).FirstOrDefault();
            if (piece == null) return false;
            v.Cargo = piece.Shape;
            v.CargoVariant = piece.Variant;
            v.CargoX = piece.X;
            v.CargoY = piece.Y;
            Debris.Remove(piece);
        }

        v.TargetX = v.CargoX;
        v.BeamOn = true;
        v.Tractor = true;
        v.BeamTime = 8;
        v.BeamX = v.CargoX;
        v.BeamY = v.CargoY;
        foreach (var w in Workers)
            if (Math.Abs(w.X - v.CargoX) < 120) React(w, WorkerAnim.Angry, 2, Emote.Question, v.CargoX);
        return true;
    }

    /// <summary>
    /// Advances worker timers, makes a worker fall when the link it climbs has left the graph or
    /// its floor is no longer walkable, and records the floor it stands on for CurrentLoads. It
    /// then dispatches by mode.
    /// </summary>
    void UpdateWorker(Worker w)
    {
        w.AnimTime += Dt;
        w.PokeCooldown = Math.Max(0, w.PokeCooldown - Dt);
        if (w.EmoteTime > 0) { w.EmoteTime -= Dt; if (w.EmoteTime <= 0) w.Emote = Emote.None; }
        // Jump state is cleared outside the ceremony so CurrentLoads does not scale loads in later
        // phases.
        if (Phase != RoundPhase.FinaleCeremony) { w.JumpOffset = 0; w.JumpPhase = 0; }

        if (w.Mode != WorkerMode.Falling)
        {
            if (w.Climbing != null)
            {
                if (!Nav.Links.Contains(w.Climbing)) StartFall(w, Rng.Range(-15, 15), 10);
            }
            else if (w.Level > 0 && !Nav.Walkable(w.Level, w.X))
                StartFall(w, Rng.Range(-10, 10), 20);
        }
        w.StandingOn = w.Mode == WorkerMode.Falling || w.Climbing != null || w.Level == 0 ? null : FloorUnder(w.Level, w.X);

        switch (w.Mode)
        {
            case WorkerMode.Falling: UpdateFall(w); break;
            case WorkerMode.Reacting: UpdateReaction(w); break;
            case WorkerMode.Normal: UpdateNormal(w); break;
            case WorkerMode.Fleeing: UpdateFlee(w); break;
            case WorkerMode.Finale: UpdateFinaleWorker(w); break;
            case WorkerMode.Spectating:
                // Looks around for 1.2 s of every 5 s cycle, offset by Id so spectators do not
                // move in unison.
                SetAnim(w, (Time + w.Id) % 5 < 1.2 ? WA.IdleLook : WA.Idle);
                break;
        }
    }

    /// <summary>
    /// Checks the bay under x and both neighbours, so a worker at a bay edge still loads a floor.
    /// </summary>
    Part? FloorUnder(int level, double x)
    {
        int b = Grid.BayAt(x);
        return Building.FloorAt(b, level) ?? Building.FloorAt(b - 1, level) ?? Building.FloorAt(b + 1, level);
    }

    /// <summary>
    /// Restarts the animation clock only on a real change, so calling this every tick does not
    /// freeze the animation on its first frame.
    /// </summary>
    static void SetAnim(Worker w, WorkerAnim a)
    {
        if (w.Anim != a) { w.Anim = a; w.AnimTime = 0; }
    }

    /// <summary>
    /// Mode a worker takes when a reaction ends, decided by the current phase rather than by what
    /// the worker was doing before.
    /// </summary>
    WorkerMode AfterPhaseMode() => Phase switch
    {
        RoundPhase.Collapse => WorkerMode.Fleeing,
        RoundPhase.Dust => WorkerMode.Spectating,
        RoundPhase.FinaleAscent or RoundPhase.FinaleCeremony => WorkerMode.Finale,
        _ => WorkerMode.Normal,
    };

    /// <summary>
    /// Frees a claimed ladder, drops any load, and remembers the start height so Land can tell a
    /// hard fall from a small one.
    /// </summary>
    internal void StartFall(Worker w, double vx, double vy)
    {
        if (w.Climbing != null && w.Climbing.Occupant == w.Id) w.Climbing.Occupant = -1;
        w.Climbing = null;
        w.Mode = WorkerMode.Falling;
        w.Vx = vx;
        w.Vy = vy;
        w.FallStartY = w.Y;
        w.Path = null;
        w.StandingOn = null;
        w.JumpOffset = 0;
        if (w.Carry != CarryKind.None) DropCarried(w, true);
        w.Emote = Emote.Exclaim; w.EmoteTime = 1.2;
    }

    /// <summary>
    /// Applies 300 px/s² gravity, bounces off the side walls at half speed, and while descending
    /// checks every story boundary crossed this tick from the top down.
    /// </summary>
    void UpdateFall(Worker w)
    {
        double prevY = w.Y;
        w.Vy -= 300 * Dt;
        w.X += w.Vx * Dt;
        w.Y += w.Vy * Dt;
        if (w.X < 4) { w.X = 4; w.Vx = Math.Abs(w.Vx) * 0.5; }
        if (w.X > Grid.WorldWidth - 4) { w.X = Grid.WorldWidth - 4; w.Vx = -Math.Abs(w.Vx) * 0.5; }

        SetAnim(w, w.FallStartY - w.Y > 10 || w.Vy > 30 ? WA.Tumble : WA.Stumble);

        if (w.Vy >= 0) return;
        // The epsilons make a boundary hit exactly count as crossed. For example, with story
        // height H, going from 1.02H to 0.98H gives top 1 and bottom 1, so level 1 is checked.
        int top = (int)Math.Floor(prevY / GridSpec.StoryHeight + 1e-6);
        int bottom = Math.Max(0, (int)Math.Ceiling(w.Y / GridSpec.StoryHeight - 1e-6));
        for (int l = top; l >= bottom; l--)
        {
            double ly = l * GridSpec.StoryHeight;
            if (ly > prevY + 0.01 || ly < w.Y - 0.01) continue;
            // Ground always catches. A floor catches only if it is walkable at x and below
            // LandBelow, which lets collapse falls skip all floors.
            if (l == 0 || (Nav.Walkable(l, w.X) && l < w.LandBelow)) { Land(w, l); return; }
        }

        // Catches a worker who has sunk to the ground without the loop landing them.
        if (w.Y <= 0) Land(w, 0); // Sicherheitsnetz
    }

    /// <summary>
    /// LandBelow is reset so later falls can land on any floor. A drop of more than 30 px dazes for
    /// 1.6 s with stars; a shorter one is a 0.5 s stumble.
    /// </summary>
    void Land(Worker w, int level)
    {
        w.LandBelow = int.MaxValue;
        w.Level = level;
        w.Y = level * GridSpec.StoryHeight;
        w.Vx = w.Vy = 0;
        w.Path = null;
        double fall = w.FallStartY - w.Y;
        Particles.Burst(ParticleKind.Dust, w.X, w.Y + 1, fall > 30 ? 6 : 2, 15, 0.7, Rng, 5);
        w.Mode = WorkerMode.Reacting;
        if (fall > 30)
        {
            w.ReactAnim = WA.Dazed;
            w.Timer = 1.6;
            Particles.Burst(ParticleKind.Star, w.X, w.Y + 14, 3, 12, 0.9, Rng);
        }
        else
        {
            w.ReactAnim = WA.Stumble;
            w.Timer = 0.5;
        }
        w.AnimTime = 0;
    }

    /// <summary>
    /// A poke stumble backs the worker away at 10 px/s during its first 0.4 s, without stepping off
    /// a floor. While the poke cooldown runs, it shows anger in the middle part.
    /// </summary>
    void UpdateReaction(Worker w)
    {
        w.Timer -= Dt;
        var anim = w.ReactAnim;
        if (anim == WA.Stumble && w.Timer < 1.2 && w.Timer > 0 && w.PokeCooldown > 0) anim = WA.Angry;
        if (anim == WA.Stumble && w.Climbing == null && w.Timer > 1.5)
        {
            double nx = w.X - w.Facing * 10 * Dt;
            if (w.Level == 0 || Nav.Walkable(w.Level, nx)) w.X = nx;
        }
        SetAnim(w, anim);
        if (w.Timer <= 0) { w.Mode = AfterPhaseMode(); w.WaitTime = 0; }
    }

    /// <summary>
    /// Steers a worker one tick toward a target. A new goal drops the path unless the worker is
    /// mid-climb, and the path is recomputed when missing or invalidated by building changes.
    /// Occupied links cost 40 extra, so routes avoid busy ladders when possible.
    /// </summary>
    MoveResult MoveTo(Worker w, int level, double x, WorkerAnim walkAnim, double speed)
    {
        if (w.Goal == null || w.Goal.Value.I != level || Math.Abs(w.Goal.Value.X - x) > 0.01)
        {
            w.Goal = (level, x);
            if (w.Climbing == null) w.Path = null;
        }

        if (w.Climbing != null) return ContinueClimb(w);

        var nav = Nav;
        if (w.Path == null || (w.PathVersion != nav.BuildingVersion && !nav.IsValid(w.Level, w.X, w.Path, w.PathIndex)))
        {
            w.Path = nav.FindPath(w.Level, w.X, level, x, l =>
                (l.Occupant >= 0 && l.Occupant != w.Id) ? 40 : 0);
            w.PathIndex = 0;
            // A missing path returns Failed on this and every later tick until a path is found;
            // callers decide when to give up.
            if (w.Path == null) { w.TotalPathFailures++; return MoveResult.Failed; }
        }
        w.PathVersion = nav.BuildingVersion;

        if (w.PathIndex >= w.Path.Count)
        {
            if (w.Level == level && Math.Abs(w.X - x) < 1) return MoveResult.Arrived;
            w.Path = null;
            return MoveResult.Moving;
        }

        var step = w.Path[w.PathIndex];
        // Climb steps are reached by walking to the link's x; only within 0.5 px does the worker
        // try to mount.
        bool atClimb = step.IsClimb && Math.Abs(w.X - step.X) <= 0.5;
        if (!atClimb)
        {
            double dx = step.X - w.X;
            double maxMove = speed * w.SpeedFactor * Dt;
            if (Math.Abs(dx) <= maxMove)
            {
                w.X = step.X;
                // Walk steps advance the index on arrival. Climb steps advance only in
                // ContinueClimb, after the climb ends.
                if (!step.IsClimb) w.PathIndex++;
            }
            else
            {
                w.X += Math.Sign(dx) * maxMove;
                w.Facing = Math.Sign(dx);
            }
            SetAnim(w, walkAnim);
            if (w.PathIndex >= w.Path.Count && w.Level == level && Math.Abs(w.X - x) < 1) return MoveResult.Arrived;
            return MoveResult.Moving;
        }

        var link = step.Climb;
        // Only ladders are exclusive. A worker waits while another worker both holds the claim and
        // is actually on the ladder, shows a question mark after 1.5 s, and plans a new route
        // after 7 s. Ropes and scaffolds are shared.
        if (link.Kind == LinkKind.Ladder &&
            link.Occupant >= 0 && link.Occupant != w.Id && Workers.Any(o => o.Id == link.Occupant && o.Climbing == link))
        {
            w.WaitTime += Dt;
            SetAnim(w, WA.Wait);
            if (w.WaitTime > 1.5 && w.Emote == Emote.None) { w.Emote = Emote.Question; w.EmoteTime = 1.5; }
            if (w.WaitTime > 7) { w.WaitTime = 0; w.Path = null; }
            return MoveResult.Waiting;
        }

        if (link.Kind == LinkKind.Ladder) link.Occupant = w.Id;
        w.Climbing = link;
        w.ClimbTarget = step.ToLevel;
        w.WaitTime = 0;
        return MoveResult.Moving;
    }

    /// <summary>
    /// Pins the worker to the link and climbs 14 px/s, or 12 on ropes. On arrival it frees the
    /// ladder claim, moves past the climb step, and drops the path if the arrival point is not
    /// walkable.
    /// </summary>
    MoveResult ContinueClimb(Worker w)
    {
        var link = w.Climbing!;
        w.X = link.X;
        double target = w.ClimbTarget * GridSpec.StoryHeight;
        double speed = (link.Kind == LinkKind.Rope ? RopeSpeed : ClimbSpeed) * w.SpeedFactor * Dt;
        // Workers on a scaffold stand at -2, 0 or +2 px by Id so several can climb side by side.
        if (link.Kind == LinkKind.Scaffold) w.X = link.X + (w.Id % 3 - 1) * 2;
        SetAnim(w, WA.Climb);
        if (Math.Abs(target - w.Y) <= speed)
        {
            w.Y = target;
            w.Level = (int)w.ClimbTarget;
            if (link.Occupant == w.Id) link.Occupant = -1;
            w.Climbing = null;
            if (w.Path != null) w.PathIndex++;
            if (!Nav.Walkable(w.Level, w.X)) w.Path = null;
        }
        else w.Y += Math.Sign(target - w.Y) * speed;
        return MoveResult.Moving;
    }

    /// <summary>
    /// Drops a job the planner cancelled or finished, except while carrying debris to the
    /// container, so that debris still reaches it. Idle workers ask for work every 0.4 to 1 s;
    /// leftover material goes back to the depot first, being dropped after 3 s of failed routing.
    /// </summary>
    void UpdateNormal(Worker w)
    {
        if (w.Job != null && (w.Job.Cancelled || w.Job.Finished) && w.Step != JobStep.ToDump && w.Step != JobStep.Dumping)
        { w.Job = null; w.Step = JobStep.None; w.Path = null; }

        if (w.Job == null)
        {
            w.IdleDecision -= Dt;
            if (w.IdleDecision <= 0 && w.Climbing == null)
            {
                w.IdleDecision = 0.4 + Rng.NextDouble() * 0.6;
                var job = Planner.RequestJob(w);
                if (job != null)
                {
                    w.Job = job;
                    // A worker already holding the right material goes straight to the site.
                    w.Step = job.Material != CarryKind.None && w.Carry != job.Material ? JobStep.ToDepot : JobStep.ToSite;
                    w.Path = null; w.Goal = null;
                    w.StuckTime = 0; w.Timer = 0; w.IdleTime = 0;
                    return;
                }
            }
            if (w.Carry != CarryKind.None && w.CarriedDebris == null)
            {
                if (w.Climbing != null) { ContinueClimb(w); return; }
                var move = MoveTo(w, 0, DepotX, WA.Carry, CarrySpeed);
                if (move == MoveResult.Arrived)
                {
                    w.Carry = CarryKind.None;
                    DepotStock = Math.Min(8, DepotStock + 1);
                    SetAnim(w, WA.Pick);
                }
                else if (move == MoveResult.Failed)
                {
                    w.ReturnTimer += Dt;
                    if (w.ReturnTimer > 3) { DropCarried(w, true); w.ReturnTimer = 0; }
                }
                return;
            }
            Idle(w);
            return;
        }

        ExecuteJob(w);
    }

    /// <summary>
    /// Workers idle upstairs for over 4 s head to the ground near the depot, spread 7 px apart by
    /// Id. If they still have no route after 14 s, they step off. Otherwise idling rolls for a pose
    /// or a short stroll.
    /// </summary>
    void Idle(Worker w)
    {
        w.IdleTime += Dt;
        if (w.Climbing != null) { ContinueClimb(w); return; }

        if (w.Level > 0 && w.IdleTime > 4)
        {
            var move = MoveTo(w, 0, DepotX + (w.Id % 5 - 2) * 7, WA.Walk, WalkSpeed);
            if (move == MoveResult.Failed && w.IdleTime > 14) StartFall(w, w.Facing * 15, 30);
            return;
        }

        if (w.Timer > 0)
        {
            w.Timer -= Dt;
            if (w.ReactAnim == WA.Walk && w.Goal != null)
            {
                if (MoveTo(w, w.Goal.Value.I, w.Goal.Value.X, WA.Walk, WalkSpeed * 0.7) is MoveResult.Moving) return;
                w.Timer = 0;
                return;
            }
            SetAnim(w, w.ReactAnim);
            return;
        }

        // Roll shares: 35% stand for 1–3 s, 15% scratch, 15% coffee, 13% look around, and 22%
        // stroll up to 24 px. The stroll happens only if the target lies in the same walkable
        // span; otherwise nothing happens and the next tick rolls again.
        double roll = Rng.NextDouble();
        if (roll < 0.35) { w.ReactAnim = WA.Idle; w.Timer = Rng.Range(1, 3); return; }
        if (roll < 0.50) { w.ReactAnim = WA.IdleScratch; w.Timer = 1.5; return; }
        if (roll < 0.65) { w.ReactAnim = WA.IdleCoffee; w.Timer = 3.5; return; }
        if (roll < 0.78) { w.ReactAnim = WA.IdleLook; w.Timer = 2; return; }

        double target = Math.Clamp(w.X + Rng.Range(-24, 24), 6, Grid.WorldWidth - 6);
        if (Nav.SpanIndex(w.Level, target) == Nav.SpanIndex(w.Level, w.X))
        {
            w.ReactAnim = WA.Walk;
            w.Goal = (w.Level, target);
            w.Path = null;
            w.Timer = 4;
        }
    }

    /// <summary>
    /// Advances the worker's job one step. Material jobs go depot, pick, site, work; cleanup jobs
    /// go site, pick up debris, container, dump. Each step hands control to the next by setting
    /// Step and clearing the path.
    /// </summary>
    void ExecuteJob(Worker w)
    {
        var job = w.Job!;
        switch (w.Step)
        {
            case JobStep.ToDepot:
                var depotMove = MoveTo(w, 0, DepotX + (w.Id % 3 - 1) * 3, w.Carry != CarryKind.None ? WA.Carry : WA.Walk, WalkSpeed);
                if (depotMove == MoveResult.Arrived)
                {
                    // Material of the wrong kind is put back on arrival before the right one is
                    // picked.
                    if (w.Carry != CarryKind.None) { w.Carry = CarryKind.None; DepotStock = Math.Min(8, DepotStock + 1); }
                    w.Step = JobStep.Picking;
                    w.Timer = 0.7;
                    w.Facing = DepotX >= w.X ? 1 : -1;
                }
                else if (depotMove == MoveResult.Failed) Stuck(w, job);
                else if (depotMove != MoveResult.Waiting) w.StuckTime = 0;
                break;

            case JobStep.Picking:
                SetAnim(w, WA.Pick);
                w.Timer -= Dt;
                if (w.Timer <= 0)
                {
                    w.Carry = job.Material;
                    DepotStock = Math.Max(0, DepotStock - 1);
                    w.Step = JobStep.ToSite;
                    w.Path = null; w.Goal = null;
                }
                break;

            case JobStep.ToSite:
                var spot = Planner.WorkSpot(job, w);
                // A job with no reachable work spot is reported to the planner and given up.
                if (spot == null) { Planner.Unreachable(job); AbandonJob(w); return; }
                var (spotLevel, spotX, face) = spot.Value;
                var siteMove = MoveTo(w, spotLevel, spotX, w.Carry != CarryKind.None ? WA.Carry : WA.Walk, w.Carry != CarryKind.None ? CarrySpeed : WalkSpeed);
                if (siteMove == MoveResult.Arrived)
                {
                    // The job is checked again on arrival, since the building may have changed
                    // while the worker walked.
                    if (!Planner.StillValid(job, true)) { Planner.Invalid(job); AbandonJob(w); return; }
                    w.Facing = face;
                    if (job.Kind == JobKind.Cleanup)
                    {
                        w.Step = JobStep.Picking;
                        w.Timer = 0.7;
                        PickUpDebris(w, job);
                    }
                    else { w.Step = JobStep.Working; w.Timer = job.WorkSeconds; }
                }
                else if (siteMove == MoveResult.Failed) Stuck(w, job);
                else w.StuckTime = 0;
                break;

            case JobStep.Working:
                SetAnim(w, WA.Hammer);
                double before = w.Timer;
                w.Timer -= Dt;
                // Sparks each time the remaining time crosses a half second, for example from 1.02
                // to 0.987 s, where (int)(t × 2) drops from 2 to 1.
                if ((int)(before * 2) != (int)(w.Timer * 2))
                    Particles.Burst(ParticleKind.Spark, w.X + w.Facing * 8, w.Y + 8, 3, 30, 0.35, Rng, 20);
                // Checked every tick while working, so the work stops as soon as the job no longer
                // fits the building.
                if (!Planner.StillValid(job, false)) { Planner.Invalid(job); AbandonJob(w); return; }
                if (w.Timer <= 0)
                {
                    Planner.Complete(job, w);
                    w.Carry = CarryKind.None;
                    w.Job = null; w.Step = JobStep.None;
                    w.Path = null; w.Goal = null;
                    if (Rng.Chance(0.12)) StartReaction(w, WorkerAnim.Cheer, 0.8, Emote.Note);
                }
                break;

            case JobStep.ToDump:
                // Spreads dumping workers 2 px apart by Id. If no route to the container is found,
                // the load is dropped on the spot and the job abandoned.
                var dumpMove = MoveTo(w, 0, ContainerX + (w.Id % 3 - 1) * 2, WA.Carry, CarrySpeed);
                if (dumpMove == MoveResult.Arrived) { w.Step = JobStep.Dumping; w.Timer = 0.6; w.Facing = ContainerX >= w.X ? 1 : -1; }
                else if (dumpMove == MoveResult.Failed) { DropCarried(w, true); AbandonJob(w); }
                break;

            case JobStep.Dumping:
                SetAnim(w, WA.Pick);
                w.Timer -= Dt;
                if (w.Timer <= 0)
                {
                    w.CarriedDebris = null; w.Carry = CarryKind.None;
                    Particles.Burst(ParticleKind.Dust, ContainerX, 14, 5, 14, 0.8, Rng, 8);
                    Planner.Complete(job, w);
                    w.Job = null; w.Step = JobStep.None;
                    w.Path = null; w.Goal = null;
                }
                break;

            case JobStep.Returning:
                var returnMove = MoveTo(w, 0, DepotX, WA.Carry, CarrySpeed);
                if (returnMove == MoveResult.Arrived)
                {
                    w.Carry = CarryKind.None;
                    DepotStock = Math.Min(8, DepotStock + 1);
                    w.Job = null; w.Step = JobStep.None;
                }
                else if (returnMove == MoveResult.Failed) { DropCarried(w, true); w.Job = null; w.Step = JobStep.None; }
                break;

            default:
                w.Step = job.Material != CarryKind.None && w.Carry == CarryKind.None ? JobStep.ToDepot : JobStep.ToSite;
                break;
        }
    }

    /// <summary>
    /// Takes only the job's pieces that still exist and rest. If none are left, the job counts as
    /// complete at once instead of sending the worker to the container empty-handed.
    /// </summary>
    void PickUpDebris(Worker w, Job job)
    {
        var taken = new List<Debris>();
        foreach (var d in job.Pieces ?? new List<Debris>())
            if (Debris.Pieces.Contains(d) && d.Resting) { taken.Add(d); Debris.Remove(d); }
        if (taken.Count == 0) { Planner.Complete(job, w); w.Job = null; w.Step = JobStep.None; return; }
        w.CarriedDebris = taken;
        w.Carry = CarryKind.Debris;
        SetAnim(w, WA.Pick);
        w.Step = JobStep.ToDump;
        w.Path = null; w.Goal = null;
    }

    /// <summary>
    /// Tolerates 0.6 s of routing failure before reporting the job unreachable and giving it up.
    /// </summary>
    void Stuck(Worker w, Job job)
    {
        w.StuckTime += Dt;
        SetAnim(w, WA.Wait);
        if (w.StuckTime < 0.6) return;
        if (w.Emote == Emote.None) { w.Emote = Emote.Question; w.EmoteTime = 1.5; }
        Planner.Unreachable(job);
        AbandonJob(w);
    }

    /// <summary>
    /// Carried debris is dropped, but carried material stays with the worker; UpdateNormal then
    /// returns it to the depot.
    /// </summary>
    void AbandonJob(Worker w)
    {
        if (w.Job != null) Planner.Release(w.Job);
        w.Job = null;
        w.Step = JobStep.None;
        w.Path = null;
        w.Goal = null;
        w.StuckTime = 0;
        if (w.CarriedDebris != null) DropCarried(w, true);
    }

    /// <summary>
    /// Fleeing workers first come down, falling straight to the ground. On the ground they run to a
    /// spot beyond the towers on their own side, then turn and watch.
    /// </summary>
    void UpdateFlee(Worker w)
    {
        if (w.Level > 0 && w.Climbing == null)
        {
            StartFall(w, Rng.Sign() * 30, 40);
            w.LandBelow = 1;
            return;
        }
        if (w.Climbing != null) { StartFall(w, Rng.Sign() * 30, 20); w.LandBelow = 1; return; }

        double cx = BuildingCenterX();
        var extent = Planner.Towers.Count == 0 ? 40.0 : Planner.Towers.Max(t => Math.Abs(Grid.X(t.BaseI1) - cx)) + 40;
        int dir = w.X >= cx ? 1 : -1;
        // The goal lies 40 px past the farthest tower base, plus 8 to 29 px staggered by Id so
        // fleeing workers do not stack. If that is outside the world, they run to the other side.
        double goal = cx + dir * (extent + 8 + (w.Id % 4) * 7);
        if (goal < 6 || goal > Grid.WorldWidth - 6) goal = cx - dir * (extent + 8 + (w.Id % 4) * 7);
        goal = Math.Clamp(goal, 6, Grid.WorldWidth - 6);

        if (Math.Abs(w.X - goal) > 1)
        {
            double move = FleeSpeed * w.SpeedFactor * Dt;
            w.Facing = Math.Sign(goal - w.X);
            w.X += Math.Sign(goal - w.X) * Math.Min(move, Math.Abs(goal - w.X));
            SetAnim(w, WA.Flee);
        }
        else
        {
            w.Facing = cx >= w.X ? 1 : -1;
            SetAnim(w, (int)(Time * 0.7 + w.Id) % 3 == 0 ? WA.Laugh : WA.IdleLook);
        }
    }

    /// <summary>
    /// Ascent: each worker walks to its slot and waits there. Ceremony: the worker whose slot is
    /// nearest the flag walks to it and plants it while the others face it, then all cheer and
    /// later jump in rhythm.
    /// </summary>
    void UpdateFinaleWorker(Worker w)
    {
        if (Phase == RoundPhase.FinaleCeremony && w.Arrived)
        {
            // First cannot fail here because this worker itself has arrived.
            var lead = Workers.Where(o => o.Arrived).OrderBy(o => Math.Abs(o.AssemblyX - FinaleFlagX)).First();
            if (PhaseTime < 2.5)
            {
                if (w == lead)
                {
                    w.X += Math.Clamp(FinaleFlagX - 4 - w.X, -20 * Dt, 20 * Dt);
                    w.Facing = 1;
                    SetAnim(w, WA.PlantFlag);
                }
                else
                {
                    w.Facing = Math.Sign(FinaleFlagX - w.X) == 0 ? 1 : Math.Sign(FinaleFlagX - w.X);
                    SetAnim(w, WA.Idle);
                }
            }
            else if (PhaseTime < 4.5 || JumpIntensity <= 0)
            {
                SetAnim(w, WA.Cheer);
                if (w.Emote == Emote.None && Rng.Chance(0.02)) { w.Emote = Emote.Note; w.EmoteTime = 1; }
            }
            else
            {
                // Each jump cycle lasts 0.75 s. The peak height is 3 + intensity, capped at 8 px,
                // so at intensity 1 the peak is 4 px. Dust puffs on the first tick of each cycle,
                // when the feet hit the floor.
                double period = 0.75;
                w.JumpPhase += Dt / period;
                if (w.JumpPhase >= 1) w.JumpPhase -= 1;
                w.JumpOffset = Math.Sin(Math.PI * w.JumpPhase) * Math.Min(8, 3 + JumpIntensity);
                SetAnim(w, w.JumpOffset > 1.5 ? WA.Jump : WA.Cheer);
                if (w.JumpPhase < Dt / period * 1.5)
                    Particles.Burst(ParticleKind.Dust, w.X, w.Y + 1, 2, 10, 0.5, Rng, 3);
            }
            return;
        }

        if (w.Arrived)
        {
            if (w.Climbing != null) { ContinueClimb(w); return; }
            w.Facing = Math.Sign(FinaleFlagX - w.X) == 0 ? 1 : Math.Sign(FinaleFlagX - w.X);
            SetAnim(w, (int)(Time * 0.5 + w.Id) % 4 == 0 ? WA.Jump : WA.Idle);
            return;
        }

        var move = MoveTo(w, FinaleLevel, w.AssemblyX, WA.Walk, WalkSpeed * 1.1);
        if (move == MoveResult.Arrived)
        {
            w.Arrived = true;
            w.StuckTime = 0;
            return;
        }

        // Rescue steps for a worker who cannot reach the slot. After 3 s a rope is put near them.
        // After 6 s an elevated worker steps off the floor, moving away from the building centre.
        // After 8 s the rope is requested again if none exists.
        if (move == MoveResult.Failed)
        {
            w.StuckTime += Dt;
            SetAnim(w, WA.Wait);
            if (w.StuckTime > 3 && w.RescueStage == 0)
            {
                w.RescueStage = 1;
                EnsureRope(w.X);
                w.Path = null;
                w.Emote = Emote.Idea; w.EmoteTime = 1.5;
            }
            else if (w.StuckTime > 6 && w.Level > 0 && w.RescueStage == 1)
            {
                w.RescueStage = 2;
                StartFall(w, Math.Sign(BuildingCenterX() - w.X + 0.1) * -20, 30);
            }
            else if (w.StuckTime > 8 && Ropes.Count == 0 && w.RescueStage >= 1)
            {
                EnsureRope(w.X);
                w.Path = null;
            }
        }
        else if (move == MoveResult.Moving)
            w.StuckTime = Math.Max(0, w.StuckTime - Dt);
    }
}
