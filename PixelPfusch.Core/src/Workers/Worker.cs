using PixelPfusch.Core.Effects;
using PixelPfusch.Core.Jobs;
using PixelPfusch.Core.Navigation;
using PixelPfusch.Core.Structure;

namespace PixelPfusch.Core.Workers;

/// <summary>One worker. Owns its motion and animation; the job owns the plan.</summary>
public sealed class Worker
{
    public int Id { get; init; }
    /// <summary>Palette index.</summary>
    public int Look { get; init; }
    public string Name { get; init; } = "";
    public double SpeedFactor { get; init; } = 1.0;

    public double X;
    public double Y;
    public int Level;
    public int Facing = 1;

    public double Vx, Vy;

    public WorkerMode Mode;
    public WorkerAnim Anim;
    /// <summary>Normalised 0..1 across the current one-shot. Drives tool timing.</summary>
    public double AnimTime;
    public CarryKind Carry;
    public Emote Emote;
    public double EmoteTime;

    public Job? Job;
    public JobStep Step;

    public List<PathStep>? Path;
    /// <summary>Which path version <see cref="Path"/> was valid for.</summary>
    public int PathVersion = -1;
    public int PathIndex;
    /// <summary>The tile we planned to reach.</summary>
    public (int I, double X)? Goal;

    /// <summary>
    /// Non-null only while on a ladder; OnLadder is defined by this field, not by Mode.
    /// </summary>
    public ClimbLink? Climbing;
    /// <summary>
    /// int.MaxValue means no landing level has been picked yet.
    /// </summary>
    public int LandBelow = int.MaxValue;
    public double ClimbTarget;

    public double Timer;

    public WorkerAnim ReactAnim;
    public WorkerMode AfterReact;

    public double PokeCooldown;
    public double WaitTime;
    public double StuckTime;
    public double IdleTime;
    public double IdleDecision;

    public double JumpPhase;
    public double JumpOffset;

    /// <summary>Recent movement-plan failures.</summary>
    public double TotalPathFailures;

    public double ReturnTimer;
    public bool Arrived;
    public double AssemblyX;

    public List<Debris>? CarriedDebris;

    public int RescueStage;
    public double FallStartY;

    /// <summary>The part the worker's feet are on.</summary>
    public Part? StandingOn;

    /// <summary>
    /// Only Falling counts as airborne; a jump raises JumpOffset but leaves this false.
    /// </summary>
    public bool Airborne => Mode == WorkerMode.Falling;

    public bool OnLadder => Climbing != null;

    public override string ToString() => $"W{Id} {Mode}/{Anim} L{Level} x={X:0} {Job}";
}
