using PixelPfusch.Core.Workers;

namespace PixelPfusch.Core.Structure;

/// <summary>
/// Data about a part kind: mass, carrying capacity, stiffness, how costly it is
/// for a worker path to run through it, how long it takes to put in place and
/// which material a worker has to bring for it.
/// </summary>
public static class PartCatalog
{
    /// <summary>
    /// Members are the parts that join two grid nodes and carry load along themselves; the solver
    /// builds its graph from these kinds only.
    /// </summary>
    public static bool IsMember(this PartKind k)
        => k is PartKind.Column or PartKind.Floor or PartKind.Brace or PartKind.Strut;
    /// <summary>
    /// Fixtures rest on the floor below them and add weight, but they never carry load to other
    /// parts.
    /// </summary>
    public static bool IsFixture(this PartKind k)
        => k is PartKind.Wall or PartKind.Window or PartKind.Ladder or PartKind.Tank
            or PartKind.Garden or PartKind.Windmill or PartKind.Pool
            or PartKind.Sign or PartKind.Flag or PartKind.Ramp or PartKind.Slide;

    /// <summary>Mass of the part.</summary>
    public static double Weight(this PartKind k) => k switch
    {
        PartKind.Column => 4,
        PartKind.Floor => 6,
        PartKind.Brace => 3,
        PartKind.Strut => 2,
        PartKind.Wall => 5,
        PartKind.Window => 4,
        PartKind.Ladder => 1.5,
        PartKind.Tank => 34,
        PartKind.Garden => 20,
        PartKind.Windmill => 16,
        PartKind.Pool => 52,
        PartKind.Sign => 2,
        PartKind.Flag => 1,
        PartKind.Ramp => 12,
        PartKind.Slide => 16,
        _ => 0,
    };

    /// <summary>Maximum net force along the part.</summary>
    public static double AxialCapacity(PartKind k, bool reinforced) => k switch
    {
        PartKind.Column => reinforced ? 330 : 170,
        PartKind.Brace => 130,
        PartKind.Strut => 70,
        PartKind.Floor => 90,
        _ => double.PositiveInfinity,
    };

    /// <summary>
    /// Maximum bending moment the part takes. Only a Floor has a finite bending capacity.
    /// </summary>
    public static double BendCapacity(PartKind k, bool reinforced) => k switch
    {
        PartKind.Floor => reinforced ? 900 : 560,
        _ => double.PositiveInfinity,
    };
    /// <summary>Relative stiffness used to split a load between parts.</summary>
    public static double Stiffness(PartKind k) => k switch
    {
        PartKind.Column => 1.0,
        PartKind.Brace => 0.7,
        PartKind.Strut => 0.5,
        PartKind.Floor => 0.25,
        _ => 0.0,
    };
    /// <summary>Cost of passing through the part; a Strut costs IsVertical?1.2:1.6</summary>
    public static double PathCost(Part p) => p.Kind switch
    {
        PartKind.Column => 1.0,
        PartKind.Strut => p.IsVertical ? 1.2 : 1.6,
        PartKind.Brace => 1.5,
        PartKind.Floor => 2.5,
        _ => 10.0,
    };

    /// <summary>Real-time seconds to place the part.</summary>
    public static double BuildSeconds(PartKind k) => k switch
    {
        PartKind.Foundation => 4,
        PartKind.Column => 3,
        PartKind.Floor => 3.5,
        PartKind.Brace => 2.5,
        PartKind.Strut => 2,
        PartKind.Wall => 3,
        PartKind.Window => 3.5,
        PartKind.Ladder => 2,
        PartKind.Tank => 6,
        PartKind.Garden => 5,
        PartKind.Windmill => 6,
        PartKind.Pool => 7,
        PartKind.Sign => 2,
        PartKind.Flag => 2,
        _ => 3,
    };

    /// <summary>Material a worker carries to build the part.</summary>
    public static CarryKind Material(PartKind k) => k switch
    {
        PartKind.Column or PartKind.Floor or PartKind.Brace => CarryKind.Beam,
        PartKind.Strut => CarryKind.Beam,
        PartKind.Wall or PartKind.Window => CarryKind.Panel,
        PartKind.Ladder => CarryKind.Ladder,
        PartKind.Flag => CarryKind.Flag,
        PartKind.Sign => CarryKind.Sign,
        _ => CarryKind.Crate,
    };
}
