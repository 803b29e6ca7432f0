/*
 * Simulation settings with defaults, plus a mutable record of one round's counters, duration and
 * end reason; neither type validates its values.
 */
namespace PixelPfusch.Core;

public sealed class SimConfig
{
    public int Seed { get; set; } = 1;
    public int WorkerCount { get; set; } = 6;
    public double RoundTargetSeconds { get; set; } = 1150;
    /// <summary>
    /// Has no initializer, so it starts at zero.
    /// </summary>
    public double VisitorRate { get; set; }
}

public sealed class RoundStats
{
    public int Round;
    public int PartsBuilt;
    public int Breaks;
    public int Pokes;
    public int Visitors;
    public int MaxLevelReached;
    public double Duration;
    public string EndReason = "";
}
