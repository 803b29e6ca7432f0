using PixelPfusch.Core.Navigation;
using PixelPfusch.Core.Structure;

namespace PixelPfusch.Core.Navigation;

/// <summary>
/// One step of a worker path: either a walk along a level to position x,
/// or one climb along a link to another level.
/// </summary>
public readonly record struct PathStep(int Level, double X, ClimbLink Climb, int ToLevel)
{
    /// <summary>
    /// A walk step has no link; X is its target position.
    /// </summary>
    public bool IsClimb => Climb != null;
    /// <summary>
    /// X is printed rounded to a whole number.
    /// </summary>
    public override string ToString()
        => IsClimb ? $"climb {Level}->{ToLevel} @{X:0}" : $"walk L{Level} ->{X:0}";
}
