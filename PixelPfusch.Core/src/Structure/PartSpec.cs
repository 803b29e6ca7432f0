/*
 * An immutable build request that Building.CanPlace checks before Building.Add turns it into a
 * Part. The factories fix each shape: a column runs (i,j)-(i,j+1), a floor runs (i,j)-(i+1,j), and
 * a brace or strut runs from a low node up one level to iHigh. A foundation sits at (i,0), and a
 * fixture's second endpoint equals its first.
 */
using PixelPfusch.Core.Effects;

namespace PixelPfusch.Core.Structure;

/// <summary>
/// A request to build.
/// </summary>
public readonly record struct PartSpec(
    PartKind Kind,
    int I, int J,
    int I2 = 0, int J2 = 0,
    int Span = 1,
    int Variant = 0)
{
    public bool IsMember => Kind.IsMember();

    public static PartSpec Column(int i, int j) => new(PartKind.Column, i, j, i, j + 1);
    public static PartSpec Floor(int i, int j) => new(PartKind.Floor, i, j, i + 1, j);
    public static PartSpec Brace(int iLow, int jLow, int iHigh) =>
        new(PartKind.Brace, iLow, jLow, iHigh, jLow + 1);
    public static PartSpec Strut(int iLow, int jLow, int iHigh) =>
        new(PartKind.Strut, iLow, jLow, iHigh, jLow + 1);
    public static PartSpec Foundation(int i) => new(PartKind.Foundation, i, 0, i, 0);
    public static PartSpec Fixture(PartKind k, int i, int j, int span = 1, int variant = 0) =>
        new(k, i, j, i, j, span, variant);

    public override string ToString() => IsMember
        ? $"{Kind}({I},{J})-({I2},{J2})"
        : $"{Kind}({I},{J})x{Span}";
}
