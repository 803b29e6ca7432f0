using PixelPfusch.Core.Effects;

namespace PixelPfusch.Rendering;

public sealed partial class SceneRenderer
{
    // ---- particles -----------------------------------------------------
    void DrawParticles()
    {
        foreach (ref readonly var p in _sim.Particles.All)
        {
            // The span holds every slot, dead ones included.
            if (!p.Alive) continue;
            // The seed picks one of a few shades, so a burst is not a single flat colour.
            uint c = p.Kind switch
            {
                ParticleKind.Dust => (p.Seed % 3) switch { 0 => Pal.Dust, 1 => Pal.DustLight, _ => Pal.DustDark },
                ParticleKind.Smoke => Fade(p.Seed % 2 == 0 ? Pal.Concrete : Pal.ConcreteDark, 0.5),
                ParticleKind.Spark => Pal.Spark,
                ParticleKind.Chip => p.Seed % 2 == 0 ? Pal.Rock : Pal.RockLight,
                ParticleKind.Splash => p.Seed % 2 == 0 ? Pal.Water : Pal.WaterLight,
                ParticleKind.Leaf => p.Seed % 2 == 0 ? Pal.Leaf : Pal.LeafLight,
                ParticleKind.Star => Pal.Star,
                _ => Pal.HazardBlack,
            };
            // Every kind fades out as its life runs down.
            c = Fade(c, p.Life / p.MaxLife);
            int x = SX(p.X), y = SY(p.Y);
            switch (p.Kind)
            {
                case ParticleKind.Star:
                    // a small plus, like the cheer stars
                    _fb.HLine(x - 1, x + 1, y, c);
                    _fb.Set(x, y - 1, c); _fb.Set(x, y + 1, c);
                    break;
                case ParticleKind.Note:
                    // an eighth note like the music emote: stem, head and flag
                    _fb.VLine(x + 1, y - 3, y, c);
                    _fb.FillRect(x - 1, y, 2, 2, c);
                    _fb.Set(x + 2, y - 3, c);
                    break;
                default:
                    // A square of Size pixels centred on the particle: one pixel for most kinds,
                    // 2 to 4 for smoke.
                    int s = Math.Max(1, p.Size);
                    _fb.FillRect(x - s / 2, y - s / 2, s, s, c);
                    break;
            }
        }
    }

    /// <summary>
    /// Scales all four channels of a premultiplied colour by f (0..1), so opaque and translucent
    /// colours fade alike.
    /// </summary>
    static uint Fade(uint c, double f)
    {
        uint k = (uint)(Math.Clamp(f, 0, 1) * 255);
        return (c >> 24) * k / 255 << 24 | (c >> 16 & 0xFF) * k / 255 << 16 | (c >> 8 & 0xFF) * k / 255 << 8 | (c & 0xFF) * k / 255;
    }
}
