using PixelPfusch.Core.Common;
using PixelPfusch.Rendering.Sky;

namespace PixelPfusch.Rendering;

/// <summary>
/// The picture behind the scene: sky with sun, moon and stars, a distant city on the horizon and the
/// ground strip with the street. Opaque ARGB like FrameBuffer, on the same 16 px tile grid, so that
/// ArtCompositor copies only the tiles that changed.
/// </summary>
public sealed class Backdrop
{
    /// <summary>Rows below world y = 0; the street that vehicles and the band use lies 5–6 rows down.</summary>
    private const int GroundRows = 12;
    private const int SunR = 5, MoonR = 4, Tile = FrameBuffer.Tile;

    /// <summary>The default sky: a June late morning in Berlin.</summary>
    public static DateTimeOffset DefaultTime { get; } = new(2024, 6, 21, 10, 30, 0, TimeSpan.FromHours(2));
    private static readonly GeoLocation DefaultPlace = new(52.52, 13.40);

    /// <summary>Sky colours (top, horizon) at sun altitudes -18, -8, 0 and 10 degrees; in between they are mixed.</summary>
    private static readonly (int Alt, uint Top, uint Horizon)[] SkyKeys =
        [(-18, 0x0B1030, 0x1F2A55), (-8, 0x1E2458, 0x8A4F7A), (0, 0x3E5C9A, 0xF08A4A), (10, 0x4A90D9, 0xAEDCF5)];
    private static readonly uint DimStar = Pal.Rgb(0x8D95BF), Asphalt = Pal.Rgb(0x45434A);

    /// <summary>
    /// All the picture depends on besides the city, quantised to whole pixels and degrees: while it
    /// stays equal nothing visible can change.
    /// </summary>
    private readonly record struct SkyState(int Level, int SunX, int SunY, int MoonX, int MoonY, int Phase, bool Waxing);

    public int Width { get; }
    public int Height { get; }
    public uint[] Pixels { get; }
    public int SceneHeight { get; }
    public int TilesX { get; }
    public int TilesY { get; }
    public bool[] DirtyTiles { get; }
    public bool AnyDirty { get; private set; }

    private readonly GeoLocation _location;
    private readonly FrameBuffer _next;
    private readonly (int X, int Y, bool Bright)[] _stars;
    private SkyState _state;
    private int _citySeed;

    public Backdrop(int width, int height, int citySeed) : this(width, height, citySeed, DefaultTime, DefaultPlace) { }

    public Backdrop(int width, int height, int citySeed, DateTimeOffset now, GeoLocation location)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        // Very small arts give at most half their height to the ground.
        SceneHeight = Height - Math.Min(GroundRows, Height / 2);
        Pixels = new uint[Width * Height];
        _next = new FrameBuffer(Width, Height);
        TilesX = (Width + Tile - 1) / Tile;
        TilesY = (Height + Tile - 1) / Tile;
        DirtyTiles = new bool[TilesX * TilesY];
        _location = location;
        // The stars are the same on every night, one per 300 px of sky, in its upper three quarters.
        var rng = new Rng(7);
        _stars = new (int, int, bool)[Width * SceneHeight / 300];
        for (int i = 0; i < _stars.Length; i++) _stars[i] = (rng.Next(Width), rng.Next(SceneHeight * 3 / 4), rng.Chance(0.2));
        _state = StateAt(now);
        SetCity(citySeed);
    }

    public void ClearDirty()
    {
        Array.Clear(DirtyTiles);
        AnyDirty = false;
    }

    /// <summary>With <paramref name="moveSky"/> the picture follows <paramref name="now"/>; it is redrawn only when its state changes.</summary>
    public void Update(DateTimeOffset now, bool moveSky)
    {
        if (!moveSky) return;
        var state = StateAt(now);
        // Most frames end here: the sun needs a quarter minute or so per pixel.
        if (state == _state) return;
        _state = state;
        Redraw();
    }

    /// <summary>A new skyline; all tiles count as dirty afterwards.</summary>
    public void SetCity(int citySeed)
    {
        _citySeed = citySeed;
        Redraw();
        Array.Fill(DirtyTiles, true);
        AnyDirty = true;
    }

    private SkyState StateAt(DateTimeOffset now)
    {
        var sun = Astronomy.Sun(now, _location);
        var moon = Astronomy.Moon(now, _location);
        var (sx, sy) = ToScreen(sun, SunR);
        var (mx, my) = ToScreen(moon.Position, MoonR);
        return new SkyState((int)Math.Round(Math.Clamp(sun.Altitude, -18, 10)), sx, sy, mx, my,
            (int)Math.Round(moon.Illumination * 16), moon.Waxing);
    }

    /// <summary>Azimuth 90..270 (east..west) spans the width, altitude 0..90 the sky from horizon to top.</summary>
    private (int X, int Y) ToScreen(SkyPosition p, int r)
    {
        int horizon = SceneHeight - 1;
        int x = (int)Math.Round((p.Azimuth - 90) / 180 * (Width - 1));
        int y = horizon - (int)Math.Round(p.Altitude / 90 * (horizon - r));
        // Bodies out of view all share one position, so their motion causes no redraws.
        return x < -r || x > Width + r || y > horizon + r ? (-99, -99) : (x, y);
    }

    /// <summary>Draws the state into the scratch buffer, then copies and marks dirty the tiles that differ.</summary>
    private void Redraw()
    {
        var s = _state;
        var (top, horizon) = SkyColours(s.Level);
        var px = _next.Pixels;
        for (int y = 0; y < SceneHeight; y++)
        {
            // Eight flat bands from top to horizon, checker-dithered where they meet.
            double t = 7.0 * y / Math.Max(1, SceneHeight - 1);
            int band = (int)t;
            uint a = Mix(top, horizon, band / 7.0), b = Mix(top, horizon, Math.Min(7, band + 1) / 7.0);
            for (int x = 0; x < Width; x++) px[y * Width + x] = t - band > 0.75 && (x + y) % 2 == 0 ? b : a;
        }
        bool night = s.Level < -6;
        if (night)
            foreach (var (x, y, bright) in _stars) _next.Set(x, y, bright ? Pal.White : DimStar);
        DrawMoon(s);
        bool low = s.Level < 5;
        Disc(s.SunX, s.SunY, SunR, low ? Pal.Ember : Pal.Spark);
        Disc(s.SunX, s.SunY, SunR - 2, low ? Pal.Spark : Pal.MeteorCore);
        DrawCity(night, horizon);
        DrawGround();

        for (int ty = 0; ty < TilesY; ty++)
            for (int tx = 0; tx < TilesX; tx++)
            {
                int x0 = tx * Tile, w = Math.Min(Tile, Width - x0), y1 = Math.Min(Height, ty * Tile + Tile);
                bool changed = false;
                for (int y = ty * Tile; y < y1 && !changed; y++)
                    changed = !px.AsSpan(y * Width + x0, w).SequenceEqual(Pixels.AsSpan(y * Width + x0, w));
                if (!changed) continue;
                for (int y = ty * Tile; y < y1; y++) Array.Copy(px, y * Width + x0, Pixels, y * Width + x0, w);
                DirtyTiles[ty * TilesX + tx] = AnyDirty = true;
            }
    }

    private void Disc(int cx, int cy, int r, uint c)
    {
        for (int dy = -r; dy <= r; dy++)
            for (int dx = -r; dx <= r; dx++)
                if (dx * dx + dy * dy <= r * r + r) _next.Set(cx + dx, cy + dy, c);
    }

    /// <summary>Only the lit part is drawn: waxing lights the right side first, waning keeps the left.</summary>
    private void DrawMoon(SkyState s)
    {
        double k = s.Phase / 16.0;
        for (int dy = -MoonR; dy <= MoonR; dy++)
            for (int dx = -MoonR; dx <= MoonR; dx++)
            {
                int r2 = MoonR * MoonR + MoonR;
                if (dx * dx + dy * dy > r2) continue;
                // The terminator is a half ellipse across the disc, from the lit edge (k = 0) to the far one (k = 1).
                double half = Math.Sqrt(r2 - dy * dy);
                if ((s.Waxing ? dx : -dx) > half * (1 - 2 * k) || s.Phase == 16)
                    _next.Set(s.MoonX + dx, s.MoonY + dy, (dx, dy) is (-1, -1) or (1, 2) ? Pal.Mortar : Pal.Bubble);
            }
    }

    /// <summary>
    /// Distant buildings standing on the horizon, hazed toward the horizon colour, with a window every
    /// 3 px of which about a third are lit at night. The seed alone decides the layout.
    /// </summary>
    private void DrawCity(bool night, uint horizon)
    {
        var rng = new Rng(_citySeed);
        int baseY = SceneHeight - 1, maxH = Math.Max(5, SceneHeight / 6);
        uint far = Mix(horizon, 0x2E3450, 0.5), near = Mix(horizon, 0x2E3450, 0.7);
        for (int x = rng.Next(6) - 6; x < Width;)
        {
            int w = rng.Range(6, 18), h = rng.Range(4, maxH);
            uint body = rng.Chance(0.5) ? far : near;
            _next.FillRect(x, baseY - h + 1, w, h, body);
            if (rng.Chance(0.25)) _next.VLine(x + w / 2, baseY - h - 2, baseY - h, body); // antenna
            for (int wy = baseY - h + 3; wy < baseY - 1; wy += 3)
                for (int wx = x + 2; wx < x + w - 2; wx += 3)
                {
                    // Drawn by day too, so the layout does not depend on the time.
                    bool lit = rng.Chance(0.3);
                    _next.Set(wx, wy, !night ? Mix(body, horizon, 0.3) : lit ? Pal.GlassNight : Mix(body, 0, 0.3));
                }
            // Neighbours overlap by up to 3 px or leave a gap of up to 2.
            x += w + rng.Range(-3, 2);
        }
    }

    /// <summary>Pavement, the street (wheels on its row 5, the band's feet on row 4), kerb and soil.</summary>
    private void DrawGround()
    {
        for (int r = 0; SceneHeight + r < Height; r++)
            _next.HLine(0, Width - 1, SceneHeight + r, r switch
            {
                0 => Pal.ConcreteLight, 1 => Pal.Concrete, 2 or 9 => Pal.ConcreteDark, <= 8 => Asphalt, _ => Pal.Soil,
            });
        for (int x = 0; x < Width; x += 8) _next.HLine(x, x + 3, SceneHeight + 7, Pal.ConcreteLight);
    }

    private static (uint Top, uint Horizon) SkyColours(int level)
    {
        int i = 0;
        while (i < SkyKeys.Length - 2 && level > SkyKeys[i + 1].Alt) i++;
        var (a, b) = (SkyKeys[i], SkyKeys[i + 1]);
        double t = Math.Clamp((level - a.Alt) / (double)(b.Alt - a.Alt), 0, 1);
        return (Mix(a.Top, b.Top, t), Mix(a.Horizon, b.Horizon, t));
    }

    /// <summary>Opaque mix of two RGB colours, <paramref name="t"/> = 0 gives <paramref name="a"/>.</summary>
    private static uint Mix(uint a, uint b, double t)
    {
        uint Ch(int s) => (uint)Math.Round((a >> s & 0xFF) * (1 - t) + (b >> s & 0xFF) * t) << s;
        return 0xFF000000u | Ch(16) | Ch(8) | Ch(0);
    }
}
