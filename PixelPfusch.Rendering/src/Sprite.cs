namespace PixelPfusch.Rendering;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// CPU-side sprite: ARGB pixels (top row first), pivot = rotation center.
/// A visitor draws at (worldX - PivotX, worldY - PivotY) with its SourceRot.
/// </summary>
public sealed class Sprite
{
    public int Width { get; }
    public int Height { get; }
    public uint[] Pixels { get; }
    public int PivotX { get; }
    public int PivotY { get; }

    public Sprite(int width, int height, uint[] pixels, int pivotX, int pivotY)
    {
        Width = width; Height = height; Pixels = pixels; PivotX = pivotX; PivotY = pivotY;
    }

    /// <summary>Parse dot pictures; '.'/' ' are transparent, unknown glyphs transparent.</summary>
    public static Sprite FromAscii(string[] rows, IReadOnlyDictionary<char, uint> palette, int pivotX, int pivotY)
    {
        int h = rows.Length;
        // Rows may be ragged; short rows leave their tail transparent. An empty rows array throws
        // here, because Max has no element.
        int w = rows.Max(static r => r.Length);
        var px = new uint[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < rows[y].Length; x++)
            {
                char c = rows[y][x];
                // '.' and ' ' are skipped before the palette lookup, so a palette entry for them
                // has no effect.
                if (c == ' ' || c == '.') continue;
                if (palette.TryGetValue(c, out uint col)) px[y * w + x] = col;
            }
        return new Sprite(w, h, px, pivotX, pivotY);
    }

    /// <summary>Quarter-turn clockwise, pivot follows (exact, any size).</summary>
    public Sprite Rotate90(int quarterTurns)
    {
        // Brings any int into 0..3, negatives included: -1 gives ((-1 % 4) + 4) % 4 = 3, one
        // counter-clockwise turn.
        int q = ((quarterTurns % 4) + 4) % 4;
        if (q == 0) return this;
        int w = Width, h = Height;
        int nw = (q % 2 == 0) ? w : h, nh = (q % 2 == 0) ? h : w;
        var p = new uint[nw * nh];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                int nx, ny;
                switch (q)
                {
                    case 1: nx = h - 1 - y; ny = x; break;
                    case 2: nx = w - 1 - x; ny = h - 1 - y; break;
                    default: nx = y; ny = w - 1 - x; break;
                }
                // Forward map for each source pixel; every destination index is written exactly
                // once, so the turn is lossless.
                p[ny * nw + nx] = Pixels[y * w + x];
            }
        // The incoming pivot is dropped and the new centre is used instead, so callers that need
        // an off-centre pivot must set it again.
        return new Sprite(nw, nh, p, nw / 2, nh / 2);
    }

    /// <summary>Arbitrary rotation (radians, +clockwise) by nearest-neighbour backmapping.</summary>
    public Sprite RotateNearest(double radians)
    {
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        // The side is the diagonal plus one, so the sprite fits at any angle. For 50x24:
        // sqrt(2500+576) ≈ 55.5, so 56 + 1 = 57 square.
        int s = (int)Math.Ceiling(Math.Sqrt(Width * Width + Height * Height)) + 1;
        var p = new uint[s * s];
        double cx0 = (Width - 1) / 2d, cy0 = (Height - 1) / 2d, cx1 = (s - 1) / 2d, cy1 = (s - 1) / 2d;
        for (int y = 0; y < s; y++)
            for (int x = 0; x < s; x++)
            {
                double dx = x - cx1, dy = y - cy1;
                // Inverse of the +clockwise forward map (y is down).
                int sx = (int)Math.Round(cos * dx + sin * dy + cx0);
                int sy = (int)Math.Round(-sin * dx + cos * dy + cy0);
                // The uint cast catches negative and too-large indices in a single compare.
                if ((uint)sx < (uint)Width && (uint)sy < (uint)Height)
                    p[y * s + x] = Pixels[sy * Width + sx];
            }
        // The pivot becomes the canvas centre, whatever pivot the source had.
        return new Sprite(s, s, p, s / 2, s / 2);
    }
}

/// <summary>Mutable RGBA canvas for drawing vector-ish sprites/overlays.</summary>
public sealed class SpriteCanvas
{
    public int Width { get; } public int Height { get; }
    public uint[] Px { get; }
    public SpriteCanvas(int w, int h) { Width = w; Height = h; Px = new uint[w * h]; }

    public void Set(int x, int y, uint c)
    { if ((uint)x < (uint)Width && (uint)y < (uint)Height) Px[y * Width + x] = c; }
    public uint Get(int x, int y) => (uint)x < (uint)Width && (uint)y < (uint)Height ? Px[y * Width + x] : 0;

    public void Rect(int x, int y, int w, int h, uint c)
    {
        // A zero or negative w or h draws nothing. Pixels off the canvas are clipped one by one in
        // Set.
        for (int j = y; j < y + h; j++)
            for (int i = x; i < x + w; i++) Set(i, j, c);
    }

    /// <summary>Bresenham line with optional thickness.</summary>
    public void Line(int x0, int y0, int x1, int y1, uint c, int thick = 1)
    {
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1;
        int dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1;
        // Standard all-octant Bresenham: dy is kept negative so a single error term drives both
        // axes.
        int err = dx + dy;
        while (true)
        {
            // thick grows the pen down and to the right from each point, not around it.
            Rect(x0, y0, thick, thick, c);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    /// <summary>Stamp a pal-keyed dot picture at (x,y) top-left.</summary>
    public void Stamp(int x, int y, string[] rows, IReadOnlyDictionary<char, uint> pal)
    {
        for (int j = 0; j < rows.Length; j++)
            for (int i = 0; i < rows[j].Length; i++)
            {
                char ch = rows[j][i];
                if (ch == ' ' || ch == '.') continue;
                if (pal.TryGetValue(ch, out uint col)) Set(x + i, y + j, col);
            }
    }

    /// <summary>1 px chrome outline: any empty pixel touching coverage becomes <paramref name="color"/>.</summary>
    public void Outline(uint color, bool diagonal = false)
    {
        // Neighbours are read from a snapshot, so outline pixels added during this pass do not
        // count as coverage and the border stays exactly 1 px wide.
        var src = (uint[])Px.Clone();
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                // Any nonzero value counts as coverage, including a colour whose alpha is 0.
                if (src[y * Width + x] != 0) continue;
                bool hit = Filled(src, x - 1, y) || Filled(src, x + 1, y) || Filled(src, x, y - 1) || Filled(src, x, y + 1);
                if (!hit && diagonal) hit = Filled(src, x - 1, y - 1) || Filled(src, x + 1, y - 1) || Filled(src, x - 1, y + 1) || Filled(src, x + 1, y + 1);
                if (hit) Px[y * Width + x] = color;
            }
    }

    private bool Filled(uint[] p, int x, int y)
        => (uint)x < (uint)Width && (uint)y < (uint)Height && p[y * Width + x] != 0;

    public Sprite ToSprite(int pivotX, int pivotY) => new Sprite(Width, Height, (uint[])Px.Clone(), pivotX, pivotY);
}

/// <summary>
/// Procedurally generated visitor sprites (no external assets): construction vehicles,
/// the tank, the UFO and band musicians. Vehicles face LEFT for dir &lt;= 0;
/// dir = +1 is the exact horizontal mirror.
/// All outputs are cached by their call key.
/// </summary>
public static class VisitorSprites
{
    /// <summary>
    /// The key holds only the masked arguments passed by each builder (variant &amp; 3, frame &amp;
    /// 3, and so on), so out-of-range inputs share entries with their wrapped values. The first
    /// field tells the figures apart: 0 truck, 1 mixer, 2 tank, 3 UFO, 4 musician.
    /// </summary>
    private static readonly Dictionary<(int kind, int dir, int variant, int frame, int state), Sprite> Cache = new();

    /// <summary>Texts painted on the selectable truck bellies (variant 0–3).</summary>
    public static readonly string[] TruckTexts = ["PFUSCH", "KIES", "BAU 24", "STAHL"];

    private static Sprite Cached((int kind, int dir, int variant, int frame, int state) key, Func<Sprite> make)
    {
        // The factory runs inside the lock, so one key is never built twice, but every other
        // lookup waits while a sprite is drawn. Returned sprites are shared instances; anything
        // that changes Pixels changes every later hit too.
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var s)) return s;
            s = make();
            Cache[key] = s;
            return s;
        }
    }

    /// <summary>Wheel: black disc with a spoke dot that rotates with frame.</summary>
    private static void Wheel(Mirror m, int cx, int cy, int frame)
    {
        m.Disc(cx, cy, 3, Pal.Tire);
        m.R(cx - 1, cy - 1, 3, 3, Pal.Hubcap);
        m.P(cx, cy, Pal.SteelDark);
        // Moves the spoke dot a quarter turn per frame (top, right, bottom, left), with a 4-frame
        // period.
        var (dx, dy) = (frame & 3) switch { 0 => (0, -2), 1 => (2, 0), 2 => (0, 2), _ => (-2, 0) };
        m.P(cx + dx, cy + dy, Pal.SteelDark);
    }

    /// <summary>Generic cab block: glass + windshield stripe + sign text.</summary>
    private static void Cab(Mirror m, int x0, int y0, int ground, uint body, uint light, uint dark, int variant)
    {
        int w = 13;
        // Height reaches from y0 to 4 px above the ground line; the door seam and the step below
        // use the same ground offset.
        m.R(x0, y0, w, ground - 4 - y0, body);
        m.R(x0, y0, w - 1, 1, light);
        m.Clear(x0 + w - 1, y0);        // nosed-off front corner
        m.R(x0 + 4, y0 + 2, 7, 5, Pal.Glass);
        m.P(x0 + 9, y0 + 2, Pal.GlassLight); m.P(x0 + 10, y0 + 3, Pal.GlassLight);
        // driver face near the windshield; sun-visor stripe
        m.R(x0 + 5, y0 + 4, 2, 2, WorkerSprites.Looks[variant % WorkerSprites.Looks.Length].Skin);
        m.R(x0 + 5, y0 + 3, 3, 1, variant % 2 == 0 ? Pal.SignYellow : Pal.Primer);
        m.P(x0 + 6, y0 + 4, Pal.Eye);
        m.R(x0 + 3, y0 + 8, 1, ground - 13 - y0, dark);     // door seam
        m.P(x0 + 5, y0 + 9, Pal.Hubcap);                     // door handle
        // step + light
        m.R(x0 + w - 1, y0 + 8, 2, ground - 12 - y0, Pal.SteelLight);
        m.P(x0 + w, y0 + 7, Pal.Spark);
        // bumper
        m.R(x0 + w - 2, ground - 5, 4, 2, Pal.SteelDark);
    }

    /// <summary>
    /// Red truck with a lettered box. dir: -1 faces left, +1 faces right.
    /// </summary>
    public static Sprite Truck(int dir, int variant, int frame)
    {
        return Cached((0, dir, variant & 3, frame & 3, 0), () =>
        {
            var m = new Mirror(50, 24, dir);
            m.R(1, 1, 32, 16, Pal.White); m.R(1, 1, 32, 1, Pal.SteelLight);
            m.R(1, 13, 32, 2, Pal.TruckRed);
            // belly cargo netting
            for (int i = 4; i < 31; i += 9) m.R(i, 15, 1, 2, Pal.Tape);
            // headline on the side
            string text = TruckTexts[variant & 3];
            // Centres the text over the 32 px box; if the text is wider than 32, the start moves
            // left of x=1.
            m.Text(1 + (32 - PixelFont.Measure(text)) / 2, 5, text, Pal.TruckRedDark);
            m.R(1, 17, 46, 2, Pal.HazardBlack);
            Cab(m, 34, 5, 22, Pal.TruckRed, Pal.TruckRedLight, Pal.TruckRedDark, variant);
            Wheel(m, 8, 19, frame); Wheel(m, 16, 19, frame); Wheel(m, 40, 19, frame);
            m.C.Outline(Pal.Outline);
            return m.C.ToSprite(25, 22);
        });
    }

    /// <summary>
    /// Concrete mixer truck. The drum carries two-colour diagonal stripes that shift
    /// with the frame, so the drum appears to turn.
    /// </summary>
    public static Sprite Mixer(int dir, int variant, int frame)
    {
        return Cached((1, dir, variant & 3, frame & 3, 0), () =>
        {
            // Drum: tilted ellipse with striped fill and darker rim bands.
            const int drumLeft = 1, drumW = 48;
            const double tilt = 0.45;

            var m = new Mirror(drumW + 6, 26, dir);
            // Chassis rear quarter: axle tube + fender behind the barrel.
            m.R(drumLeft, 19, drumW, 2, Pal.HazardBlack);
            m.R(7, 15, 2, 4, Pal.SteelDark);
            m.R(30, 15, 2, 4, Pal.SteelDark);
            m.Line(1, 9, 4, 12, Pal.SteelLight, 2);      // quarter panel slanting down

            double cx = 19, cy = 10, a = 16, b = 7;
            for (int y = 2; y <= 17; y++)
            {
                double v = (y - cy) / b;
                if (Math.Abs(v) > 1) continue;
                double half = a * Math.Sqrt(1 - v * v);
                double tiltOff = (cy - y) * tilt;          // counter-tilt: top leans right
                int x0 = (int)Math.Round(cx + tiltOff - half);
                int x1 = (int)Math.Round(cx + tiltOff + half);
                for (int x = x0; x <= x1; x++)
                {
                    // diagonal stripe phase, shifted by the frame
                    bool stripe = ((x + y * 2 + frame * 2) / 4 & 1) == 0;
                    uint col = stripe ? Pal.ContainerYellow : Pal.White;
                    // With cy=10 and b=7 the top band covers y 2..4 and the bottom band y 16..17.
                    // The bottom test comes second, so it wins.
                    if (y == 2 || y <= cy - b + 1) col = stripe ? Pal.SignYellow : Pal.White;      // top rim band
                    if (y >= cy + b - 1) col = stripe ? Pal.ContainerDark : Pal.Tape;              // bottom rim band
                    m.P(x, y, col);
                }
            }
            // loading hopper + driver cab
            m.R(34, 8, 3, 3, Pal.SteelDark);
            // variant + 1 gives the mixer driver a different look and visor colour from a truck
            // with the same variant.
            Cab(m, 38, 7, 24, Pal.ContainerYellow, Pal.SignYellow, Pal.ContainerDark, variant + 1);
            m.R(38, 13, 13, 1, Pal.HazardBlack);
            Wheel(m, 9, 21, frame); Wheel(m, 17, 21, frame); Wheel(m, 44, 21, frame);
            m.C.Outline(Pal.Outline);
            return m.C.ToSprite(27, 24);
        });
    }

    /// <summary>
    /// Battle tank. state: 0 driving, 1 turret aiming, 2 firing flash, 3 aiming with
    /// recoiled barrel. Hull and turret are drawn as one unit.
    /// </summary>
    public static Sprite Tank(int dir, int variant, int frame, int state)
    {
        // State is not masked, so any value besides 0-3 gets its own entry. Such a value draws as
        // aiming, because only 0, 2 and 3 are checked.
        return Cached((2, dir, variant & 3, frame & 3, state), () =>
        {
            var m = new Mirror(140, 38, dir);
            // Tracks: dark rim (chamfered corners) + treads moving with the frame.
            m.R(48, 30, 44, 6, Pal.Tire); m.Clear(48, 30); m.Clear(91, 30); m.Clear(48, 35); m.Clear(91, 35);
            // The top and bottom tread dots start from opposite ends with the same frame offset,
            // so they run in opposite directions, like a track going round.
            for (int x = 49 + (frame & 3); x < 91; x += 4)
            { m.P(x, 30, Pal.SteelDark); m.P(92 - (x - 47), 35, Pal.SteelDark); }
            for (int i = 0; i < 5; i++)
            {
                int x = 54 + i * 8;
                m.Disc(x, 33, 2, Pal.OliveDark);
                m.P(x, 33, Pal.Hubcap);            // centre cap
            }
            // Hull: top surface, toe plate, camo stampings.
            m.R(47, 25, 46, 5, Pal.Olive);
            m.R(47, 25, 46, 1, Pal.OliveLight);
            m.Clear(92, 25); m.Clear(92, 26); m.Clear(91, 25);
            m.R(52, 27, 5, 2, Pal.Camo);
            m.R(71, 26, 6, 2, Pal.OliveDark);
            m.R(83, 28, 4, 1, Pal.Camo);
            // Turret + gun barrel (raised unless driving).
            m.R(61, 20, 17, 5, Pal.Olive);
            m.R(62, 20, 15, 1, Pal.OliveLight);
            m.Clear(61, 20); m.Clear(77, 20);
            m.R(66, 24, 4, 1, Pal.Camo);
            m.R(64, 19, 5, 1, Pal.OliveDark);   // open hatch rim
            // Commander with cap in the open hatch on even variants.
            if ((variant & 1) == 0)
            {
                m.R(65, 17, 3, 2, WorkerSprites.Looks[(variant + 3) % WorkerSprites.Looks.Length].Skin);
                m.R(64, 15, 5, 2, Pal.OliveDark);     // cap band
                m.P(67, 17, Pal.Eye);
            }
            // In state 3 only the barrel base and its tip shift back 2 px, to show recoil; the
            // level barrel of state 0 never shifts.
            int recoil = state == 3 ? -2 : 0;
            if (state == 0)
            {
                m.R(78 + recoil, 21, 17, 2, Pal.OliveDark);      // barrel level
                m.R(93, 20, 3, 4, Pal.OliveDark);
            }
            else
            {
                m.Line(78 + recoil, 21, 93 + recoil, 14, Pal.OliveDark, 2);       // aim: slight up tilt
                m.R(93 + recoil, 12, 3, 3, Pal.OliveDark);
            }
            if (state == 2)
            {
                // muzzle flash + "PENG!" sign
                m.Line(95, 12, 99, 8, Pal.WoodDark, 1);
                int signX = 99;
                int signY = 0;
                // The sign is placed after the barrel tip at y 0..8 and sits inside the 140 px
                // canvas.
                m.R(signX, signY, 25, 9, Pal.White);
                m.R(signX, signY, 25, 1, Pal.FlagRed);
                m.R(signX, signY + 8, 25, 1, Pal.FlagRed);
                m.Text(signX + 3, signY + 2, "PENG!", Pal.FlagRed);
            }
            m.C.Outline(Pal.Outline);
            // Pivot at the bottom of the hull centre.
            return m.C.ToSprite(70, 36);
        });
    }

    /// <summary>UFO: classic lens dome + saucer with porthole lights; beam lights the belly glow.</summary>
    public static Sprite Ufo(int frame, bool beam)
    {
        // The UFO has no facing; dir is fixed at 1 and beam goes in the variant slot.
        return Cached((3, 1, beam ? 1 : 0, frame & 3, 0), () =>
        {
            var m = new SpriteCanvas(33, 17);
            // Lens dome.
            for (int y = 1; y <= 7; y++)
                for (int x = 10; x <= 22; x++)
                {
                    double xn = x - 16, yn = y - 7.5;
                    // Weighting y by 1.3 squashes the circle of radius 6 into a dome that is wider
                    // than it is tall.
                    if (xn * xn + yn * yn * 1.3 <= 36) m.Set(x, y, Pal.Dome);
                }
            // Alien head + antenna, glass glint.
            m.Rect(15, 4, 3, 3, Pal.Alien); m.Set(15, 5, Pal.Eye); m.Set(17, 5, Pal.Eye);
            m.Set(16, 2, Pal.Alien); m.Set(16, 3, Pal.Alien);
            m.Set(16, 1, Pal.FlowerRed);
            m.Set(13, 3, Pal.GlassLight); m.Set(12, 4, Pal.GlassLight);
            // Saucer body (ellipse 31×6) with highlight strips.
            for (int y = 7; y <= 12; y++)
            {
                double yn = (y - 9.5) / 3.2;
                // Max(0, …) keeps Sqrt off negative values on rows where |yn| > 1.
                int half = (int)Math.Round(15.5 * Math.Sqrt(Math.Max(0, 1 - yn * yn)));
                uint c = y <= 8 ? Pal.SaucerLight : y <= 10 ? Pal.Saucer : Pal.SaucerDark;
                m.Rect(16 - half, y, 2 * half + 1, 1, c);
            }
            m.Rect(3, 10, 27, 1, Pal.SaucerDark);
            // Five porthole lights cycling through four colours.
            uint[] lamps = [Pal.FlowerRed, Pal.Spark, Pal.Alien, Pal.Water];
            for (int i = 0; i < 5; i++)
                m.Set(4 + i * 6, 10, lamps[(i + frame) & 3]);
            // Engine glow in the belly.
            m.Rect(12, 13, 9, 2, Pal.SaucerDark);
            m.Rect(13, 14, 7, 1, beam ? Pal.GlassLight : Pal.Dome);
            m.Outline(Pal.Outline);
            return m.ToSprite(16, 10);
        });
    }

    /// <summary>Instrument role of a band member: index 0 stays 0, the others cycle through 1–6.</summary>
    public static int Role(int index) => index != 0 ? ((index - 1) % 6) + 1 : 0;

    /// <summary>
    /// Marching band musician. role: 0 horn, 1 trombone, 2 flugelhorn, 3 sousaphone,
    /// 4 trumpet, 5 cornetto, anything else timpani. step (0/1) alternates the legs,
    /// play (0/1) animates the instrument, spin (0–3) turns the horn.
    /// </summary>
    public static Sprite Musician(int role, int look, int step, int play, int spin)
    {
        // Musicians put role in the dir slot and pack step, play and spin into one 4-bit frame
        // field (bit 0 step, bit 1 play, bits 2-3 spin), so the combinations cannot collide. Role
        // itself is not masked, so each distinct out-of-range role gets its own cache entry. The
        // image is drawn from the same masked values as the key.
        step &= 1; play &= 1; spin &= 3;
        return Cached((4, role, look & 7, ((step & 1) | ((play & 1) << 1) | ((spin & 3) << 2)), 0), () =>
        {
            var m = new SpriteCanvas(24, 32);
            uint skin = WorkerSprites.Looks[look % WorkerSprites.Looks.Length].Skin;
            // The coil is drawn first, so the body and legs painted later cover the part of it
            // behind the figure.
            if (role == 3)  // marching sousaphone: the tuba wraps the body (bell at top)
                for (int i = 0; i < 32; i++)
                {
                    double t = i * Math.PI / 16;
                    m.Set(8 + (int)Math.Round(Math.Cos(t) * 5), 17 + (int)Math.Round(Math.Sin(t) * 4), Pal.BrassDark);
                }
            // marching legs (step frames alternate)
            Leg(6, step == 1);
            Leg(8, step == 0);
            // uniform + red breast sash + braid + arm + hand
            m.Rect(5, 13, 6, 9, Pal.UniformRed); m.Rect(5, 21, 6, 1, Pal.UniformRedDark);
            m.Rect(5, 20, 6, 1, Pal.UniformWhite);
            for (int i = 0; i < 5; i++) m.Set(6 + i, 14 + i, Pal.UniformWhite);
            m.Set(10, 15, Pal.Brass); m.Set(10, 17, Pal.Brass);
            m.Rect(5, 13, 2, 1, Pal.Brass);
            m.Rect(6, 9, 4, 4, skin);
            m.Set(9, 10, Pal.Eye);
            // The hand pixel at (10,11) can be overdrawn by an instrument drawn later, such as the
            // flugelhorn bell.
            m.Set(10, 11, skin);                       // hand at the arm end
            // instrument headgear / shape
            if (role == 0)                              // hunting horn: hat + spiral coil
            {
                m.Rect(5, 1, 6, 8, Pal.Black); m.Set(5, 1, 0); m.Set(10, 1, 0);
                m.Rect(4, 3, 1, 4, Pal.UniformRed);
                m.Rect(7, 7, 3, 1, Pal.Brass);
            }
            else                                        // valved brass: round hat
            {
                m.Rect(6, 4, 5, 5, Pal.Black);
                m.Rect(9, 8, 3, 1, Pal.HazardBlack);
                m.Set(9, 6, Pal.Brass);
                // bandsman's plume standing up behind the middle
                m.Rect(7, 1, 2, 3, Pal.Plume); m.Set(7, 0, Pal.UniformRed);
            }
            int flap = play;
            switch (role)
            {
                case 0: // horn — spins around the hand
                {
                    m.Rect(10, 16, 2, 2, skin);         // hand holding the bell
                    double a0 = -Math.PI / 2 + spin * Math.PI / 4;
                    int bx = 11 + (int)Math.Round(Math.Cos(a0) * 8), by = 16 + (int)Math.Round(Math.Sin(a0) * 8);
                    int mx = 11 - (int)Math.Round(Math.Cos(a0) * 2), my = 16 - (int)Math.Round(Math.Sin(a0) * 2);
                    m.Line(mx, my, bx, by, Pal.WoodDark);      // mouthpipe
                    m.Rect(bx - 1, by - 1, 3, 3, Pal.Brass); m.Set(bx, by - 1, Pal.BrassLight);  // flared bell
                    break;
                }
                case 1: // trombone — slide snaps out/in
                {
                    m.Rect(10, 14, 2, 2, skin);          // lower hand holds the bell
                    m.Rect(11, 11 - flap, 6, 1, Pal.Brass);
                    m.Rect(12, 12 - flap, 3, 1, Pal.BrassDark);   // inner slide
                    m.Rect(17, 10 - flap, 1, 3, Pal.BrassLight);  // flare
                    break;
                }
                case 2: // flugelhorn — valve pump (larger/smaller bell)
                {
                    int bw = flap == 0 ? 6 : 10;
                    m.Rect(10, 14, 2, 2, skin);          // below the bell
                    m.Rect(11, 11, 4, 1, Pal.Brass);
                    m.Rect(11, 12, bw, 1, Pal.BrassDark);
                    m.Rect(11, 10, bw, 1, Pal.Brass);
                    m.Rect(10 + bw, 10, 1, 3, Pal.Brass);
                    m.Rect(7, 9, 2, 4, Pal.BrassLight);    // mouthpiece
                    break;
                }
                case 3: // sousaphone — bell-to-mouth pump (tuba wrapped around the body)
                {
                    m.Rect(11, 2 - flap, 6, 6, Pal.Brass); m.Rect(12, 3 - flap, 4, 4, Pal.BrassDark);
                    m.Rect(11, 2 - flap, 6, 1, Pal.BrassLight);
                    m.Line(10, 12, 12, 8 - flap, Pal.Brass);     // shoulder brace
                    m.Rect(10, 15, 2, 2, skin);          // mouthpiece hand
                    break;
                }
                case 4: // trumpet — angled wave above the hand
                {
                    m.Rect(10, 16, 2, 2, skin);
                    m.Line(11, 15, 13, 9, Pal.WoodDark);
                    m.Rect(12, 3, 1, 7, Pal.Brass); m.Rect(16, 3, 1, 7, Pal.Brass);
                    m.Rect(12, 9, 5, 1, Pal.Brass);
                    for (int y = 4; y < 9; y += 2) m.Rect(13, y, 3, 1, Pal.SteelLight);
                    m.Set(14, 2, Pal.BrassLight);
                    m.Set(14 + (flap == 0 ? -1 : 1), 3 + flap * 2, Pal.FlowerRed);
                    break;
                }
                case 5: // cornetto — spine thrusting up from behind the hand
                {
                    m.Rect(10, 17, 5, 4, Pal.White); m.Rect(10, 17, 5, 1, Pal.UniformRed);
                    m.Rect(10, 20, 5, 1, Pal.UniformRed);
                    m.Rect(10, 15, 2, 2, skin);
                    if (flap == 0) m.Line(11, 15, 14, 16, Pal.WoodLight);
                    else m.Line(11, 15, 14, 12, Pal.WoodLight);
                    break;
                }
                default: // timpani — mallet raps down onto the hand-held drum at step beat
                {
                    for (int dy = -5; dy <= 5; dy++)
                        for (int dx = -5; dx <= 5; dx++)
                        {
                            int d2 = dx * dx + dy * dy;
                            // Pixels with d2 ≤ 18 form the white head, and those with 18 < d2 ≤ 27
                            // form the red rim ring.
                            if (d2 > 27) continue;
                            m.Set(14 + dx, 16 + dy, d2 > 18 ? Pal.UniformRed : Pal.White);
                        }
                    m.Rect(13, 15, 3, 3, Pal.Brass); m.Set(14, 16, Pal.BrassDark);
                    // mallet head raised while playing
                    int hx = play == 0 ? 17 : 20, hy = play == 0 ? 17 : 13;
                    m.Line(11, 18, hx, hy, Pal.WoodDark);
                    m.Rect(hx, hy - 1, 2, 2, Pal.Plume);
                    break;
                }
            }
            m.Outline(Pal.Outline);
            return m.ToSprite(8, 29);

            // one leg: straight with a red stripe, or lifted and bent forward
            void Leg(int x, bool lifted)
            {
                if (!lifted)
                {
                    m.Rect(x, 22, 2, 7, Pal.UniformWhite);
                    m.Rect(x, 29, 3, 1, Pal.Black);
                    m.Set(x, 25, Pal.UniformRed);
                    return;
                }
                m.Rect(x, 22, 2, 2, Pal.UniformWhite);
                m.Rect(x + 1, 23, 3, 2, Pal.UniformWhite);
                m.Rect(x + 3, 25, 2, 2, Pal.UniformWhite);
                m.Rect(x + 3, 27, 3, 1, Pal.Black);
            }
        });
    }

    /// <summary>Canvas wrapper that mirrors x coordinates when dir &lt;= 0.</summary>
    private sealed class Mirror
    {
        public readonly SpriteCanvas C;
        private readonly int _dir;

        public Mirror(int w, int h, int dir) { C = new SpriteCanvas(w, h); _dir = dir; }

        /// <summary>
        /// Mirrors a span of width w, so its left edge lands where its right edge would be: with
        /// width 50, a 4-wide rect at x=2 maps to 50-2-4=44 and covers 44..47, the mirror of 2..5.
        /// Faces left for dir &lt;= 0, so dir 0 draws like -1.
        /// </summary>
        private int MX(int x, int w) => _dir <= 0 ? C.Width - x - w : x;

        public void R(int x, int y, int w, int h, uint c) => C.Rect(MX(x, w), y, w, h, c);
        public void P(int x, int y, uint c) => C.Set(MX(x, 1), y, c);
        public void Clear(int x, int y) => C.Set(MX(x, 1), y, 0);

        public void Line(int x0, int y0, int x1, int y1, uint c, int thick = 1)
            => C.Line(MX(x0, thick), y0, MX(x1, thick), y1, c, thick);

        public void Disc(int cx, int cy, int r, uint c)
        {
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                    if (dx * dx + dy * dy <= r * r + r / 2) P(cx + dx, cy + dy, c);
        }

        public void Text(int x, int y, string text, uint c)
            => PixelFont.Draw(C, text, MX(x, PixelFont.Measure(text)), y, c);
    }
}
