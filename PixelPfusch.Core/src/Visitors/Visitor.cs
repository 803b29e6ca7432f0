/*
 * Mutable state for one visitor, mostly public fields that outside code updates each step. Trucks,
 * mixers and tanks count as vehicles. OnStreet also includes the band. The internal targeting
 * fields are visible only within this assembly.
 */
using PixelPfusch.Core.Effects;
using PixelPfusch.Core.Structure;

namespace PixelPfusch.Core.Visitors;

/// <summary>One visitor on the site.</summary>
public sealed class Visitor
{
    public int Id { get; init; }
    public VisitorKind Kind { get; init; }
    public int Variant { get; init; }
    public int Size { get; set; }

    /// <summary>
    /// Exactly three kinds count as vehicles.
    /// </summary>
    public bool IsVehicle => Kind is VisitorKind.Truck or VisitorKind.Mixer or VisitorKind.Tank;
    /// <summary>Everything that drives along the street.</summary>
    public bool OnStreet => IsVehicle || Kind == VisitorKind.Band;

    public double X;
    public double Y;
    public double Vx;
    public double Vy;
    public int Dir = 1;
    public double Age;
    public VisitorStage Stage;
    public double Timer;
    public bool Done;

    public double TargetY;
    public double Rumble;
    public double Resonance;
    internal bool Reacted;

    public double TargetX;

    public int ShotsLeft;
    public bool BeamOn;
    public double ShotTime = -1;
    public bool Tractor;
    public double BeamX;
    public double BeamY;
    public double BeamTime;

    public DebrisShape? Cargo;
    public int CargoVariant;
    public double CargoX;
    public double CargoY;
    /// <summary>
    /// These hold references to structure parts, so they can point at a part after it has been
    /// removed from a Building.
    /// </summary>
    internal Part? BeamTarget;
    internal Part? LastTarget;
    internal bool Abducted;

    public override string ToString() => $"{Kind}#{Id} {Stage} x={X:0} y={Y:0}";
}
