/*
 * Exercises the simulation on a small 200×130 world with six workers. It covers a full round
 * through its phases and history, determinism for a seed, visitors arriving, acting and leaving,
 * breaking a part with the loss of unsupported parts, resizing, poking workers, manual new rounds
 * and changing the worker count. Run steps the simulation until a span of simulated time has
 * passed or an optional condition holds. Most tests first run for some seconds so that a building
 * stands. RngTests checks that the seeded generator repeats, stays in its ranges and makes
 * weighted choices correctly.
 */
using PixelPfusch.Core;
using PixelPfusch.Core.Common;
using PixelPfusch.Core.Structure;
using PixelPfusch.Core.Visitors;
using PixelPfusch.Core.Workers;

namespace PixelPfusch.Tests.Core;

public class SimulationTests
{
    // Built as GameScene.Resize does; a small world keeps rounds short (MaxLevel 4).
    private static Simulation NewSim(int seed = 5, double visitorRate = 0) =>
        new(new SimConfig { Seed = seed, WorkerCount = 6, VisitorRate = visitorRate }, 200, 130);

    private static void Run(Simulation sim, double seconds, Func<bool>? until = null)
    {
        // The condition is checked before each step, so Run may stop without stepping. The time
        // span caps runs whose condition never comes true.
        double end = sim.Time + seconds;
        while (sim.Time < end && !(until?.Invoke() ?? false)) sim.Step();
    }

    [Fact]
    public void RoundRunsThroughEveryPhaseIntoRoundTwo()
    {
        var sim = NewSim(seed: 1);
        var phases = new List<RoundPhase> { sim.Phase };
        // Records each phase as it is entered, and stops on reaching round 2 or after 1200
        // simulated seconds.
        Run(sim, 1200, () =>
        {
            if (sim.Phase != phases[^1]) phases.Add(sim.Phase);
            return sim.Round == 2;
        });

        Assert.Equal(2, sim.Round);
        Assert.Equal(RoundPhase.Building, sim.Phase);
        // Either the finale (ascent, ceremony, then collapse) or a plain collapse ends round 1.
        int collapse = phases.IndexOf(RoundPhase.Collapse);
        Assert.True(collapse > 0, string.Join(",", phases));
        // From the collapse on, the order is fixed and ends with building in the new round.
        Assert.Equal(
            new[] { RoundPhase.Collapse, RoundPhase.Dust, RoundPhase.Cleanup, RoundPhase.Sign,
                    RoundPhase.Intermission, RoundPhase.Building },
            phases.Skip(collapse));
        Assert.NotNull(sim.SignX);

        var round1 = Assert.Single(sim.History);
        Assert.Equal(1, round1.Round);
        Assert.NotEqual("", round1.EndReason);
        Assert.True(round1.PartsBuilt > 0);
        Assert.True(round1.MaxLevelReached > 0);
        // Round 1 must have lasted at least 30 s and no longer than all the simulated time.
        Assert.InRange(round1.Duration, 30, sim.Time);
        Assert.Equal(2, sim.Stats.Round);
    }

    [Fact]
    public void SameSeedPlaysTheSameRound()
    {
        var a = NewSim(seed: 3);
        var b = NewSim(seed: 3);
        Run(a, 60);
        Run(b, 60);
        // Parts are compared by their string form and worker positions exactly, so the same seed
        // must give identical results after 60 s.
        Assert.Equal(a.Building.Parts.Select(p => p.ToString()), b.Building.Parts.Select(p => p.ToString()));
        Assert.Equal(a.Workers.Select(w => w.X), b.Workers.Select(w => w.X));
        Assert.NotEmpty(a.Building.Parts);
    }

    [Theory]
    [InlineData(VisitorKind.Meteor)]
    [InlineData(VisitorKind.Truck)]
    [InlineData(VisitorKind.Mixer)]
    [InlineData(VisitorKind.Tank)]
    [InlineData(VisitorKind.Ufo)]
    [InlineData(VisitorKind.Band)]
    public void SummonedVisitorLeavesTheSite(VisitorKind kind)
    {
        var sim = NewSim();
        Run(sim, 90);
        // Ninety seconds of building leaves members for the visitor to act on.
        Assert.NotEqual(0, sim.Building.MemberCount);

        var v = sim.Summon(kind);
        Assert.Contains(v, sim.Visitors);
        // Runs until the visitor is gone, for at most 120 s.
        Run(sim, 120, () => !sim.Visitors.Contains(v));

        Assert.DoesNotContain(v, sim.Visitors);
        Assert.True(v.Done, $"{v} was dropped by age, not by leaving");
        Assert.Equal(1, sim.Stats.Visitors);
    }

    [Fact]
    public void TankStopsAtTheBuildingAndFires()
    {
        var sim = NewSim();
        Run(sim, 90);
        // Variant 3 only drives by.
        Visitor tank;
        // Summons again until a variant below 3 appears.
        do tank = sim.Summon(VisitorKind.Tank); while (tank.Variant >= 3);

        double shakeBefore = 0, shakeShot = 0;
        Run(sim, 60, () =>
        {
            // Shake is tracked separately before and after the shot, keeping the maximum of each.
            if (tank.ShotTime >= 0) shakeShot = Math.Max(shakeShot, sim.Shake);
            else shakeBefore = Math.Max(shakeBefore, sim.Shake);
            return tank.Stage == VisitorStage.Leave;
        });

        Assert.Equal(VisitorStage.Leave, tank.Stage);
        Assert.True(tank.ShotTime >= 0, "tank never fired");
        // The shot jolts the site on top of the engine rumble.
        Assert.True(shakeShot > shakeBefore + 0.3, $"rumble {shakeBefore}, shot {shakeShot}");
    }

    [Fact]
    public void UfoBeamsAndDamagesAMember()
    {
        var sim = NewSim();
        Run(sim, 90);
        int breaks = sim.Stats.Breaks;
        var before = sim.Building.Members.ToDictionary(m => m, m => m.Damage);
        var ufo = sim.Summon(VisitorKind.Ufo);
        bool beamed = false, hit = false;

        Run(sim, 60, () =>
        {
            beamed |= ufo.BeamOn;
            // One laser hit adds 0.4..0.65 damage.
            hit |= sim.Building.Members.Any(m => m.Damage - before.GetValueOrDefault(m) >= 0.4);
            return ufo.Stage == VisitorStage.Leave;
        });

        Assert.True(beamed);
        // A hit may break the member outright instead of leaving it damaged, so a new break also
        // counts.
        Assert.True(hit || sim.Stats.Breaks > breaks, "the beam hit nothing");
    }

    [Fact]
    public void VisitorRateBringsTheFirstVisitorAfterTheQuietStart()
    {
        // Rate 10: mean gap 30 s. The countdown of 45..75 s starts 20 s into the round.
        var sim = NewSim(visitorRate: 10);
        Run(sim, 120, () => sim.Stats.Visitors > 0);
        Assert.Equal(1, sim.Stats.Visitors);
        // The arrival must fall between 20 + 45 = 65 and 20 + 75 = 95 seconds into the round. The
        // two extra steps leave room for the step on which Run stops.
        Assert.InRange(sim.RoundTime, 65, 95 + 2 * Simulation.Dt);
    }

    [Fact]
    public void BreakTakesDownEverythingLeftWithoutSupport()
    {
        var sim = NewSim();
        var b = sim.Building;
        b.Clear();
        foreach (var s in new[]
                 {
                     PartSpec.Foundation(2), PartSpec.Foundation(3), PartSpec.Column(2, 0), PartSpec.Column(3, 0),
                     PartSpec.Floor(2, 1), PartSpec.Floor(3, 1), PartSpec.Column(4, 1), PartSpec.Floor(3, 2),
                     PartSpec.Fixture(PartKind.Tank, 3, 2),
                 })
            b.Add(s);

        // Breaking the level-1 floor at bay 3 takes it and everything that then lacks support, so
        // of the nine parts four go and five remain.
        sim.Break(b.FloorAt(3, 1)!, "test");

        Assert.Equal(5, b.Parts.Count); // foundations, the two columns and the floor on them
        Assert.Empty(b.FindUnsupported());
        Assert.Equal(1, sim.Stats.Breaks);
        // Debris must hold at least as many pieces as the four parts removed.
        Assert.True(sim.Debris.Pieces.Count >= 4);
    }

    [Fact]
    public void ResizeToANewSizeStartsANewRound()
    {
        var sim = NewSim();
        Run(sim, 60);
        int parts = sim.Building.Parts.Count;

        // The same size as before starts no new round and keeps the building.
        sim.Resize(200, 130);
        Assert.Equal(1, sim.Round);
        Assert.Equal(parts, sim.Building.Parts.Count);

        sim.Resize(320, 200);
        Assert.Equal(2, sim.Round);
        Assert.Equal(RoundPhase.Building, sim.Phase);
        // The grid is rebuilt, so its bays match a fresh GridSpec for 320×200.
        Assert.Equal(new GridSpec(320, 200).Bays, sim.Grid.Bays);
        Assert.Empty(sim.Building.Parts);
        // Workers are placed inside the new width, at least 4 pixels from each edge.
        Assert.All(sim.Workers, w => Assert.InRange(w.X, 4, 316));
        Run(sim, 30);
        Assert.NotEmpty(sim.Building.Parts);
    }

    [Fact]
    public void PokeAtAWorkerMakesItReactOnceTheCooldownAllows()
    {
        var sim = NewSim();
        Run(sim, 30);
        // Two normal workers with nobody else near enough to take the poke.
        var alone = sim.Workers.Where(w => w.Mode == WorkerMode.Normal &&
                                           sim.Workers.All(o => o == w || Math.Abs(o.X - w.X) > 14)).Take(2).ToList();
        // Each chosen worker is more than 14 px from every other worker, and seed 5 must provide
        // two of them.
        Assert.Equal(2, alone.Count);
        var (a, b) = (alone[0], alone[1]);

        Assert.True(sim.PokeAt(a.X, a.Y + 10));
        Assert.Equal(WorkerMode.Reacting, a.Mode);
        Assert.Equal(1, sim.Stats.Pokes);

        // Straight after, the global cooldown refuses a poke at another worker.
        Assert.True(sim.PokeAt(b.X, b.Y + 10));
        // PokeAt still returns true, but neither the poke count nor b's cooldown changes.
        Assert.Equal(1, sim.Stats.Pokes);
        Assert.Equal(0, b.PokeCooldown);

        // Forty pixels above the highest worker hits nobody, so PokeAt returns false.
        double sky = sim.Workers.Max(w => w.Y) + 40;
        Assert.False(sim.PokeAt(a.X, sky));
    }

    [Fact]
    public void NewRoundEndsTheRoundAsManual()
    {
        var sim = NewSim();
        Run(sim, 60);
        Assert.Equal(RoundPhase.Building, sim.Phase);
        Assert.NotEmpty(sim.Building.Parts);

        sim.NewRound();

        Assert.Equal(2, sim.Round);
        Assert.Empty(sim.Building.Parts);
        Assert.Empty(sim.Debris.Pieces);
        var ended = Assert.Single(sim.History);
        Assert.Equal(1, ended.Round);
        // NewRound records round 1 as ended by hand, and has already emptied both parts and
        // debris.
        Assert.Equal("manuell", ended.EndReason);
    }

    [Fact]
    public void SetWorkerCountDropsWorkersAndFreesTheirJobs()
    {
        var sim = NewSim();
        Run(sim, 30);
        sim.SetWorkerCount(2);
        Assert.Equal(2, sim.Workers.Count);
        // No job may stay assigned to a worker that was removed.
        Assert.All(sim.Planner.Jobs, j => Assert.True(j.Assignee == null || sim.Workers.Contains(j.Assignee)));

        sim.SetWorkerCount(30);
        // Asking for 30 yields the cap of 24, with ids 0 to 23 in order.
        Assert.Equal(24, sim.Workers.Count);
        Assert.Equal(Enumerable.Range(0, 24), sim.Workers.Select(w => w.Id));
        // Running on checks that the enlarged crew works.
        Run(sim, 30);
    }
}

public class RngTests
{
    [Fact]
    public void SameSeedGivesSameSequence()
    {
        static ulong[] Draw(int seed)
        {
            var r = new Rng(seed);
            return Enumerable.Range(0, 64).Select(_ => r.NextU()).ToArray();
        }
        Assert.Equal(Draw(42), Draw(42));
        Assert.NotEqual(Draw(42), Draw(43));
    }

    [Fact]
    public void RangesStayInsideTheirBoundsAndReachBothEnds()
    {
        var r = new Rng(7);
        var ints = Enumerable.Range(0, 400).Select(_ => r.Range(-2, 3)).ToList();
        // The upper bound is inclusive, so Range(-2, 3) yields all six values over 400 draws.
        Assert.Equal(new[] { -2, -1, 0, 1, 2, 3 }, ints.Distinct().Order());
        Assert.All(Enumerable.Range(0, 400).Select(_ => r.NextDouble()), d => Assert.True(d is >= 0 and < 1));
        // Next(0) returns 0 rather than failing.
        Assert.Equal(0, r.Next(0));
    }

    [Theory]
    [InlineData(0.0, -1.0, 2.0, "c")]  // zero and negative weights are never drawn
    [InlineData(0.0, 0.0, -3.0, "a")]  // nothing positive: the first item
    public void WeightedSkipsItemsWithoutPositiveWeight(double wa, double wb, double wc, string only)
    {
        var r = new Rng(11);
        // Two hundred draws make it near certain that any item with positive weight would show up.
        var drawn = Enumerable.Range(0, 200).Select(_ => r.Weighted(("a", wa), ("b", wb), ("c", wc))).Distinct();
        Assert.Equal(new[] { only }, drawn);
    }
}
