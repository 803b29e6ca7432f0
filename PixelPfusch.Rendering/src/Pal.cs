/*
 * Palette of packed ARGB colors for the drawing code. Rgb ORs in full alpha, so those constants
 * are opaque and FrameBuffer writes them without blending. Rgba premultiplies each channel by
 * alpha, the form FrameBuffer.Blend expects when it adds the source unscaled and that PngWriter
 * reverses when exporting.
 */
namespace PixelPfusch.Rendering;

/// <summary>Packed 24-bit color + alpha helpers (ARGB with A in bits 24-31).</summary>
public static class Pal
{
    /// <summary>
    /// Bits above 24 in rgb are not masked and would merge into alpha, so callers pass a 24-bit
    /// value.
    /// </summary>
    public static uint Rgb(uint rgb) => 0xFF000000u | rgb;
    public static uint Rgba(uint rgb, byte a)
    {
        // Each channel is scaled by a/255 with integer division rounding down, e.g. channel 216
        // with a = 170 gives 216 * 170 / 255 = 144.
        uint r = (rgb >> 16 & 0xFF) * a / 255, g = (rgb >> 8 & 0xFF) * a / 255, b = (rgb & 0xFF) * a / 255;
        // With a = 0 every byte becomes 0, a pixel that FrameBuffer.Draw skips.
        return (uint)a << 24 | r << 16 | g << 8 | b;
    }

    // ---- Generic ----
    public static readonly uint Outline = Rgb(0x241A24);
    /// <summary>
    /// Every entry built with Rgb is opaque; only TractorBeam, TractorEdge, the three Dust shades
    /// and HitFlash carry partial alpha.
    /// </summary>
    public static readonly uint OutlineSoft = Rgb(0x3B2F3D);
    public static readonly uint White = Rgb(0xF4F1E8);
    public static readonly uint Black = Rgb(0x141014);
    public static readonly uint Eye = Rgb(0x1E1620);
    public static readonly uint Mouth = Rgb(0x7A2E2E);
    public static readonly uint Blush = Rgb(0xE07A6A);
    public static readonly uint AngryRed = Rgb(0xD8503C);

    // ---- Materials ----
    public static readonly uint Steel = Rgb(0x6D7F99), SteelLight = Rgb(0x9FB2C9), SteelDark = Rgb(0x46536A);
    public static readonly uint Rivet = Rgb(0xC9D5E3);
    public static readonly uint Primer = Rgb(0xB4483A), PrimerLight = Rgb(0xD9694F), PrimerDark = Rgb(0x7D2E2A);
    public static readonly uint Wood = Rgb(0xB07A43), WoodLight = Rgb(0xD6A062), WoodDark = Rgb(0x7A4F2A);
    public static readonly uint Concrete = Rgb(0x9A9A92), ConcreteLight = Rgb(0xBDBDB3), ConcreteDark = Rgb(0x6C6C66);
    public static readonly uint Brick = Rgb(0xB8573F), BrickLight = Rgb(0xD4734F), BrickDark = Rgb(0x8A3B2E);
    public static readonly uint Mortar = Rgb(0xD8C7B0);
    public static readonly uint Plaster = Rgb(0xE3D3A8), PlasterDark = Rgb(0xC2AE80);
    public static readonly uint Glass = Rgb(0x7FC4E8), GlassLight = Rgb(0xD5F0FF), GlassDark = Rgb(0x4B8FBF);
    /// <summary>Night window glass (warm interior).</summary>
    public static readonly uint GlassNight = Rgb(0xF7D26B);
    public static readonly uint Frame = Rgb(0xECE6D6);
    public static readonly uint Water = Rgb(0x3D9BE0), WaterLight = Rgb(0x8FD3FF), WaterDark = Rgb(0x2A6CAE);
    public static readonly uint Leaf = Rgb(0x4FA64A), LeafLight = Rgb(0x8BD66A), LeafDark = Rgb(0x2F6E34);
    public static readonly uint Soil = Rgb(0x6B4A2E);
    public static readonly uint FlowerRed = Rgb(0xE8475A), FlowerYellow = Rgb(0xF7D23E);
    public static readonly uint TankBlue = Rgb(0x4C78B8), TankBlueLight = Rgb(0x79A2DD), TankBlueDark = Rgb(0x30507F);
    public static readonly uint SignYellow = Rgb(0xF2C230), SignYellowDark = Rgb(0xC4931C), HazardBlack = Rgb(0x2B2B2B);
    public static readonly uint Duck = Rgb(0xF7D23E), DuckBeak = Rgb(0xF08A24);
    public static readonly uint FlagRed = Rgb(0xE2433A), FlagWhite = Rgb(0xF4F1E8);
    public static readonly uint ContainerYellow = Rgb(0xE5A92B), ContainerDark = Rgb(0xA8741A);
    public static readonly uint Crack = Rgb(0x1E1418);
    public static readonly uint Tape = Rgb(0xB8B8B0), TapeDark = Rgb(0x8A8A82);
    public static readonly uint Rope = Rgb(0xC9A66B);
    public static readonly uint Rock = Rgb(0x5E5550), RockLight = Rgb(0x857A70), RockDark = Rgb(0x3D3634);
    public static readonly uint Ember = Rgb(0xFFB340), EmberDim = Rgb(0xD0602A);
    // ---- meteorite + vehicles ----
    public static readonly uint MeteorCore = Rgb(0xFFF4C8);
    public static readonly uint TruckRed = Rgb(0xC8402F), TruckRedLight = Rgb(0xE9644A), TruckRedDark = Rgb(0x8C2A22);
    public static readonly uint Tire = Rgb(0x2A2626), Hubcap = Rgb(0xA6A6A0);
    public static readonly uint Olive = Rgb(0x5F6B34), OliveLight = Rgb(0x7F8D48), OliveDark = Rgb(0x404826);
    public static readonly uint Camo = Rgb(0x8A7A48);
    // ---- UFO / aliens ----
    public static readonly uint Saucer = Rgb(0xA9B4C2), SaucerLight = Rgb(0xDFE7EE), SaucerDark = Rgb(0x6A7686);
    public static readonly uint Dome = Rgb(0x9FE3D6);
    public static readonly uint Alien = Rgb(0x6FD04A);
    public static readonly uint Laser = Rgb(0xFF4B5C), LaserCore = Rgb(0xFFD6DC);
    /// <summary>
    /// Both beam colors are premultiplied and blend over what is already drawn, the edge more
    /// strongly (alpha 130 against 70).
    /// </summary>
    public static readonly uint TractorBeam = Rgba(0x9DFFB0, 70), TractorEdge = Rgba(0xC8FFD2, 130);
    // ---- soldiers ----
    public static readonly uint UniformRed = Rgb(0xC2303A), UniformRedDark = Rgb(0x87202A);
    public static readonly uint UniformWhite = Rgb(0xEEEAE0);
    public static readonly uint Brass = Rgb(0xE8B83A), BrassLight = Rgb(0xFFF08A), BrassDark = Rgb(0xA87A1C);
    public static readonly uint Plume = Rgb(0xF4F1E8);

    // ---- FX ----
    public static readonly uint Dust = Rgba(0xB8AA94, 170);
    /// <summary>
    /// The three dust shades use different alphas (170, 120, 200), so each covers the background to
    /// a different degree.
    /// </summary>
    public static readonly uint DustLight = Rgba(0xD8CCB6, 120);
    public static readonly uint DustDark = Rgba(0x8F8270, 200);
    public static readonly uint Spark = Rgb(0xFFE07A);
    public static readonly uint Star = Rgb(0xFFE25A);
    /// <summary>
    /// With all channels 0xFF, Rgba yields 140 in all four bytes, which Blend adds over dst scaled
    /// by 115/256.
    /// </summary>
    public static readonly uint HitFlash = Rgba(0xFFFFFF, 140);
    public static readonly uint Bubble = Rgb(0xFBFAF4);
}
