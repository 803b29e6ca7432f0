/*
 * Owns one simulation, created on the first Resize, and drives it in fixed 1/30-second steps from
 * real elapsed time scaled by Speed. Configure should run before the first Resize so the new
 * simulation gets its seed and worker count. Until then Prewarm, Advance and Render do nothing.
 * After stepping, Advance logs each finished round once.
 */
using System;
using PixelPfusch.Core;
using PixelPfusch.Rendering;

namespace PixelPfusch.Host;

/// <summary>
/// Owns the simulation and renders it into the shared framebuffer.
/// </summary>
public sealed class GameScene
{
    private const double FixedStep = 1.0 / 30;

    public double Speed { get; set; } = 1;
    public double VisitorRate { get; set; }
    public int GroundRows { get; set; }
    public Simulation? Simulation => _sim;

    /// <summary>Sets the seed for coming rounds and the worker count of the
    /// running simulation.</summary>
    public void Configure(int seed, int workers)
    {
        // A zero seed keeps the current seed, or draws a fresh non-negative one from the tick
        // count if none is set yet.
        _seed = seed != 0 ? seed : (_seed != 0 ? _seed : Environment.TickCount & 0x7FFFFFFF);
        _workers = Math.Clamp(workers, 1, 24);
        if (_sim != null)
        {
            _sim.Config.Seed = _seed;
            if (_sim.Workers.Count != _workers) _sim.SetWorkerCount(_workers);
        }
    }

    public void Resize(int artWidth, int artHeight)
    {
        if (_sim == null)
        {
            if (_seed == 0) _seed = Environment.TickCount & 0x7FFFFFFF;
            // VisitorRate is read only here, so later changes do not reach a running simulation.
            _sim = new Simulation(new SimConfig { Seed = _seed, WorkerCount = _workers, VisitorRate = VisitorRate }, artWidth, artHeight);
            AppLog.Info($"simulation seed={_seed} workers={_workers} world={artWidth}x{artHeight} maxLevel={_sim.Grid.MaxLevel}");
        }
        else _sim.Resize(artWidth, artHeight);
    }

    /// <summary>Runs the simulation ahead before showing anything.</summary>
    public void Prewarm(double simSeconds)
    {
        if (_sim == null || simSeconds <= 0) return;
        double goal = _sim.Time + simSeconds;
        // Past the goal, stepping continues until a round is building, for at most 600 more
        // simulated seconds.
        double giveUpAt = goal + 600;
        while (_sim.Time < goal || (_sim.Phase != RoundPhase.Building && _sim.Time < giveUpAt)) _sim.Step();
    }

    /// <summary>Fixed-step update, capped so a slow frame cannot pile up steps.</summary>
    public void Advance(double realSeconds)
    {
        if (_sim == null) return;
        _accumulator += realSeconds * Speed;
        // At Speed 1 this allows ceil(0.25 / (1/30)) + 2 = 10 steps per call.
        int cap = (int)Math.Ceiling(Speed * 0.25 / FixedStep) + 2;
        int n = 0;
        while (_accumulator >= FixedStep && n < cap)
        {
            _sim.Step();
            _accumulator -= FixedStep;
            n++;
        }
        // On reaching the cap, the leftover time is dropped, so the simulation falls behind
        // instead of bursting later.
        if (n == cap) _accumulator = 0;
        if (_sim.History.Count > 0)
        {
            var last = _sim.History[^1];
            if (last.Round != _lastLoggedRound)
            {
                _lastLoggedRound = last.Round;
                AppLog.Info($"round {last.Round} ended: {last.EndReason}, {last.Duration / 60:0.0} min, " +
                            $"parts {last.PartsBuilt}, breaks {last.Breaks}, max level {last.MaxLevelReached}, " +
                            $"pokes {last.Pokes}, visitors {last.Visitors}");
            }
        }
    }

    public void Render(FrameBuffer fb)
    {
        if (_sim != null) _renderer.Render(_sim, fb, GroundRows);
    }

    private readonly SceneRenderer _renderer = new();
    private Simulation? _sim;
    private double _accumulator;
    private int _seed;
    private int _workers = 6;
    private int _lastLoggedRound;
}
