using PixelPfusch.Core.Structure;

namespace PixelPfusch.Core.Navigation;

/// <summary>
/// A link between two levels that a worker can climb.
/// </summary>
public sealed class ClimbLink
{
    /// <summary>
    /// Links are compared as objects, not by Id.
    /// </summary>
    public int Id { get; init; }
    public double X { get; init; }              // horizontal position of the link
    public int Low { get; init; }                // lower level it connects
    public int High { get; init; }               // upper level it connects
    public LinkKind Kind { get; init; }
    public Part Ladder { get; init; }

    /// <summary>
    /// Only one worker at a time can hold the link; a worker who wants it has to wait until it is
    /// -1 again.
    /// </summary>
    public int Occupant { get; set; } = -1;      // worker currently on the link, -1 if free
}
