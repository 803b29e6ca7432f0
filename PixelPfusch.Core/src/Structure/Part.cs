namespace PixelPfusch.Core.Structure;

public sealed class Part
{
    public int Id { get; init; }
    public PartKind Kind { get; init; }
    /// <summary>Node coordinates in bay units: x = X0 + I*<see cref="GridSpec.BayWidth"/>, y = J*<see cref="GridSpec.StoryHeight"/>.</summary>
    public int I { get; init; }
    public int J { get; init; }
    public int I2 { get; init; }
    public int J2 { get; init; }
    public int Span { get; init; } = 1;
    public int Variant { get; init; }

    public bool IsMember => Kind.IsMember();
    public bool IsFixture => Kind.IsFixture();
    /// <summary>
    /// A member counts as vertical, horizontal or diagonal depending on which coordinates match.
    /// </summary>
    public bool IsVertical => IsMember && I == I2;
    public bool IsHorizontal => IsMember && J == J2;
    public bool IsDiagonal => IsMember && I != I2 && J != J2;

    public bool Reinforced { get; set; }

    public double Damage { get; set; }
    public double Ratio { get; set; }
    public double RawRatio { get; set; }
    public double Force { get; set; }
    public bool Patched { get; set; }
    public double Age { get; set; }
    public override string ToString() =>
        IsMember ? $"{Kind}#{Id}({I},{J})-({I2},{J2})" : $"{Kind}#{Id}({I},{J})x{Span}";
}
