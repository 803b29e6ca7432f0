/*
 * Holds a tower's fixed base bounds alongside its changeable bounds, top and ladder side.
 */
namespace PixelPfusch.Core.Jobs;

public sealed class Tower
{
    public int Id { get; init; }

    public int BaseI0 { get; init; }

    public int BaseI1 { get; init; }

    public int I0 { get; set; }

    public int I1 { get; set; }

    public int Top { get; set; }

    public bool LadderLeft { get; set; }
}
