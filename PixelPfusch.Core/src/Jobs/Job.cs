/*
 * Holds one unit of work: its kind, the spec or target part, scheduling and assignment state, and
 * a cached standing spot. Material and WorkSeconds come from Kind, with Build reading both from
 * PartCatalog by Spec.Kind. Open is true only while the job is unfinished, uncancelled and
 * unassigned.
 */
using System.Collections.Generic;
using PixelPfusch.Core.Effects;
using PixelPfusch.Core.Structure;
using PixelPfusch.Core.Workers;

namespace PixelPfusch.Core.Jobs;

// A job is one piece of work. Jobs live on the board and are assigned whole.
public sealed class Job
{
    public int Id { get; init; }

    public JobKind Kind { get; init; }

    public PartSpec Spec { get; init; }                       // for Build

    public Part? Target { get; init; }                        // for Repair/Reinforce/Sign

    public List<Debris>? Pieces { get; set; }

    public double Priority { get; set; }

    public double CreatedAt { get; init; }

    public string Project { get; init; } = "";

    public double NotBefore { get; set; }

    public double InvalidSince { get; set; } = -1;

    public int Deferrals { get; set; }

    public Worker? Assignee { get; set; }

    public bool Finished { get; set; }

    public bool Cancelled { get; set; }

    public bool Reckless { get; set; }

    // Standing position the worker will occupy while doing the job.
    internal (int Level, double X, int Facing)? Spot;

    internal int SpotVersion = -1;

    public double X { get; init; }

    /// <summary>
    /// Kinds not listed carry nothing (CarryKind.None).
    /// </summary>
    public CarryKind Material => Kind switch
    {
        JobKind.Build => PartCatalog.Material(Spec.Kind),
        JobKind.Repair => CarryKind.Crate,
        JobKind.Reinforce => CarryKind.Beam,
        JobKind.PlaceSign => CarryKind.Sign,
        JobKind.Scaffold => CarryKind.Beam,
        _ => CarryKind.None,
    };

    /// <summary>
    /// Any kind outside the five listed takes 0.8 seconds.
    /// </summary>
    public double WorkSeconds => Kind switch
    {
        JobKind.Build => PartCatalog.BuildSeconds(Spec.Kind),
        JobKind.Repair => 3.5,
        JobKind.Reinforce => 3.0,
        JobKind.PlaceSign => 2.5,
        JobKind.Scaffold => 5.0,
        _ => 0.8,
    };

    public bool Open => !Finished && !Cancelled && Assignee == null;

    /// <summary>
    /// Build jobs print their Spec, every other kind prints its Target part.
    /// </summary>
    public override string ToString() =>
        Kind == JobKind.Build ? $"Build {Spec}" : $"{Kind} {Target}";
}
