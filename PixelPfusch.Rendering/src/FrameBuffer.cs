/*
 * Software ARGB raster that draws rectangles, lines and sprites into a flat row-major pixel array
 * and records what each frame touched. Every drawing call clips its area, writes pixels, then
 * passes the clipped rectangle to Mark, which grows this frame's bounding box and, once
 * EnableTileTracking has run, flags 16-pixel tiles. BeginFrame erases what was drawn since the
 * last call and moves the current marks into the previous-frame slots, so DirtyRect and TileDirty
 * report the union of erased and newly drawn areas. Callers therefore call BeginFrame, draw, then
 * query the dirty region.
 */
using System.Runtime.CompilerServices;

namespace PixelPfusch.Rendering;

/// <summary>ARGB (A<<24 | R<<16 | G<<8 | B) software framebuffer.</summary>
public sealed class FrameBuffer
{
    public int Width { get; }
    public int Height { get; }
    public uint[] Pixels { get; }

    // tile grid (16 px)
    public const int Tile = 16;
    /// <summary>
    /// _tiles flags tiles drawn since the last BeginFrame and _prevTiles those drawn in the frame
    /// before; both stay null until EnableTileTracking.
    /// </summary>
    private bool[]? _tiles, _prevTiles;
    private int _tilesX;
    /// <summary>
    /// Bounding box of this frame's drawing with exclusive max; ResetBounds makes it empty by
    /// putting min above max.
    /// </summary>
    private int _minX, _minY, _maxX, _maxY;
    /// <summary>
    /// Previous frame's box, read by DirtyRect and used by non-tiled BeginFrame as the area to
    /// erase.
    /// </summary>
    private int _pMinX, _pMinY, _pMaxX, _pMaxY;

    public FrameBuffer(int width, int height)
    {
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);
        Pixels = new uint[Width * Height];
        ResetBounds();
        // Previous bounds start as the whole buffer so the first DirtyRect covers everything.
        _pMinX = 0; _pMinY = 0; _pMaxX = Width; _pMaxY = Height;
    }

    private void ResetBounds() { _minX = Width; _minY = Height; _maxX = 0; _maxY = 0; }

    public void EnableTileTracking()
    {
        // Ceiling division, e.g. width 100 gives 7 tiles across, the last only 4 pixels wide.
        _tilesX = (Width + Tile - 1) / Tile;
        int n = _tilesX * ((Height + Tile - 1) / Tile);
        _tiles = new bool[n];
        _prevTiles = new bool[n];
        // Marking every previous tile makes the first TileDirty pass report the whole screen.
        Array.Fill(_prevTiles, true);
    }

    /// <summary>Clear exactly the regions that were drawn since the previous call.</summary>
    public void BeginFrame()
    {
        if (_tiles != null)
        {
            int tilesY = TilesY;
            for (int ty = 0; ty < tilesY; ty++)
            for (int tx = 0; tx < _tilesX; tx++)
                if (_tiles[ty * _tilesX + tx])
                {
                    int x0 = tx * Tile, w = Math.Min(Tile, Width - x0), y0 = ty * Tile;
                    int y1 = Math.Min(Height, y0 + Tile);
                    for (int y = y0; y < y1; y++)
                        Array.Clear(Pixels, y * Width + x0, w);
                }
            (_prevTiles, _tiles) = (_tiles, _prevTiles);
            // After the swap this frame's marks become the previous set, and the old previous
            // array is emptied and reused for the new frame.
            Array.Clear(_tiles!);
            _pMinX = _minX; _pMinY = _minY; _pMaxX = _maxX; _pMaxY = _maxY;
            ResetBounds();
            return;
        }
        _pMinX = _minX; _pMinY = _minY; _pMaxX = _maxX; _pMaxY = _maxY;
        // Skipped when nothing was drawn, because the reset bounds have min above max.
        if (_pMaxX > _pMinX && _pMaxY > _pMinY)
            for (int y = _pMinY; y < _pMaxY; y++)
                Array.Clear(Pixels, y * Width + _pMinX, _pMaxX - _pMinX);
        ResetBounds();
    }

    public int TilesX => _tilesX;
    public int TilesY => (Height + Tile - 1) / Tile;
    /// <summary>
    /// Without tiling every tile counts as dirty; otherwise a tile is dirty if drawn this frame or
    /// erased at its start.
    /// </summary>
    public bool TileDirty(int index) => _tiles == null || _tiles[index] || _prevTiles![index];

    public void ClearAll()
    {
        Array.Clear(Pixels);
        ResetBounds();
        if (_tiles != null)
        {
            Array.Clear(_tiles);
            Array.Fill(_prevTiles!, true);
        }
        // A full clear forces a full repaint: every previous tile and the previous box cover the
        // whole buffer.
        _pMinX = 0; _pMinY = 0; _pMaxX = Width; _pMaxY = Height;
    }

    /// <summary>Changed region = union of current and previous frame's drawn area.</summary>
    public (int X, int Y, int W, int H) DirtyRect
    {
        get
        {
            int minX = Math.Min(_minX, _pMinX), minY = Math.Min(_minY, _pMinY);
            int maxX = Math.Max(_maxX, _pMaxX), maxY = Math.Max(_maxY, _pMaxY);
            if (maxX <= minX || maxY <= minY) return (0, 0, 0, 0);
            return (minX, minY, maxX - minX, maxY - minY);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Mark(int x0, int y0, int x1, int y1)
    {
        if (x0 < _minX) _minX = x0;
        if (y0 < _minY) _minY = y0;
        if (x1 > _maxX) _maxX = x1;
        if (y1 > _maxY) _maxY = y1;
        // Coordinates arrive already clipped to the buffer, with x1 and y1 exclusive.
        if (_tiles != null) MarkTiles(x0, y0, x1, y1);
    }

    private void MarkTiles(int x0, int y0, int x1, int y1)
    {
        // The last tile uses x1 - 1 because the end is exclusive, e.g. x0 = 14, x1 = 18 flags tile
        // columns 0 and 1.
        int tx1 = (x1 - 1) / Tile, ty1 = (y1 - 1) / Tile;
        for (int ty = y0 / Tile; ty <= ty1; ty++)
        {
            int row = ty * _tilesX;
            for (int tx = x0 / Tile; tx <= tx1; tx++)
                _tiles![row + tx] = true;
        }
    }

    /// <summary>Set a single pixel; non-opaque colors are blended.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Set(int x, int y, uint c)
    {
        // Casting to uint turns negative coordinates into large values, so one compare per axis
        // rejects both sides.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height) return;
        if (c >> 24 == 255) Pixels[y * Width + x] = c;
        else Pixels[y * Width + x] = Blend(Pixels[y * Width + x], c);
        Mark(x, y, x + 1, y + 1);
    }

    /// <summary>Premultiplied-style "over" without division: exact for opaque/transparent.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Blend(uint dst, uint src)
    {
        // The source is added unscaled while all four dst channels are scaled by (255 - a)/256.
        uint a = src >> 24;
        if (a == 255) return src;
        if (a == 0) return dst;
        uint ia = 255 - a;
        // Red and blue are scaled in one multiply, each in its own 16-bit lane; the shift and mask
        // drop the fractional bytes, e.g. a = 128 takes 255 to 126.
        uint rb = (dst & 0xFF00FFu) * ia >> 8 & 0xFF00FFu;
        // Shifting dst right by 8 puts alpha and green in the same two lanes, and masking the
        // product at each lane's high byte both divides by 256 and moves them back into place.
        uint g = (dst >> 8 & 0xFF00FFu) * ia & 0xFF00FF00u;
        return src + (rb | g);
    }

    public void FillRect(int x, int y, int w, int h, uint c)
    {
        int x0 = Math.Max(0, x), y0 = Math.Max(0, y), x1 = Math.Min(Width, x + w), y1 = Math.Min(Height, y + h);
        if (x1 <= x0 || y1 <= y0) return;
        bool opaque = c >> 24 == 255;
        for (int yy = y0; yy < y1; yy++)
        {
            int row = yy * Width;
            if (opaque) Array.Fill(Pixels, c, row + x0, x1 - x0);
            else for (int xx = x0; xx < x1; xx++) Pixels[row + xx] = Blend(Pixels[row + xx], c);
        }
        Mark(x0, y0, x1, y1);
    }

    /// <summary>
    /// Endpoints are inclusive, so HLine(3, 5, ...) fills three pixels.
    /// </summary>
    public void HLine(int x0, int x1, int y, uint c) { if (x1 < x0) (x0, x1) = (x1, x0); FillRect(x0, y, x1 - x0 + 1, 1, c); }
    public void VLine(int x, int y0, int y1, uint c) { if (y1 < y0) (y0, y1) = (y1, y0); FillRect(x, y0, 1, y1 - y0 + 1, c); }

    public void Line(int x0, int y0, int x1, int y1, uint c, int thickness = 1)
    {
        // Integer Bresenham for every direction: dy is kept negative so err = dx + dy tracks the
        // error for both axes.
        int dx = Math.Abs(x1 - x0), sx = x0 < x1 ? 1 : -1, dy = -Math.Abs(y1 - y0), sy = y0 < y1 ? 1 : -1, err = dx + dy;
        while (true)
        {
            // Thick lines stamp a thickness-sized square whose top-left corner sits on each point.
            if (thickness <= 1) Set(x0, y0, c);
            else FillRect(x0, y0, thickness, thickness, c);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }

    /// <summary>Draw sprite with pivot offset; coordinates give the pivot position.</summary>
    public void Draw(Sprite s, int x, int y, bool flipX = false)
    {
        // When flipped the pivot mirrors across the sprite: width 10, PivotX 2, x 50 gives px 43,
        // and source column 2 is read at xx 7, landing at x 50.
        int px = flipX ? x - (s.Width - 1 - s.PivotX) : x - s.PivotX;
        int py = y - s.PivotY;
        int x0 = Math.Max(0, -px), y0 = Math.Max(0, -py);
        int x1 = Math.Min(s.Width, Width - px), y1 = Math.Min(s.Height, Height - py);
        if (x1 <= x0 || y1 <= y0) return;
        var src = s.Pixels;
        var dst = Pixels;
        for (int yy = y0; yy < y1; yy++)
        {
            int dstRow = (py + yy) * Width + px;
            int srcRow = yy * s.Width;
            for (int xx = x0; xx < x1; xx++)
            {
                uint c = src[srcRow + (flipX ? s.Width - 1 - xx : xx)];
                // Pixels equal to zero are skipped as fully transparent.
                if (c == 0) continue;
                int d = dstRow + xx;
                dst[d] = (c >> 24) == 255 ? c : Blend(dst[d], c);
            }
        }
        // The whole clipped sprite rectangle is marked, including skipped pixels.
        Mark(px + x0, py + y0, px + x1, py + y1);
    }

    public void DrawSilhouette(Sprite s, int x, int y, uint color, bool flipX = false)
    {
        int px = flipX ? x - (s.Width - 1 - s.PivotX) : x - s.PivotX;
        int py = y - s.PivotY;
        // Each non-zero sprite pixel goes through Set, which clips, blends a non-opaque color and
        // marks that single pixel.
        for (int yy = 0; yy < s.Height; yy++)
            for (int xx = 0; xx < s.Width; xx++)
                if (s.Pixels[yy * s.Width + (flipX ? s.Width - 1 - xx : xx)] != 0)
                    Set(px + xx, py + yy, color);
    }
}
