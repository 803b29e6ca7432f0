using System;
using System.Collections.Generic;
using PixelPfusch.Rendering;

namespace PixelPfusch.Host;

public readonly record struct ArtRect(int X, int Y, int W, int H);

/// <summary>
/// Composes the backdrop with the simulation framebuffer at art resolution
/// and reports the rectangles that changed, so an unchanged frame costs
/// nothing.
/// </summary>
public sealed class ArtCompositor
{
    private const int TileArt = FrameBuffer.Tile;

    public int Width { get; }
    public int Height { get; }
    public uint[] Pixels { get; }

    private readonly List<ArtRect> _rects = new();

    public ArtCompositor(int width, int height)
    {
        Width = width; Height = height;
        Pixels = new uint[width * height];
        Array.Fill(Pixels, 0xFF000000);
    }

    /// <summary>Makes the next Compose redraw and report the whole art.</summary>
    public void Invalidate() => _full = true;

    private bool _full = true;
    private List<(int x, int y, int w, int h)> _open = new();
    private List<(int x, int y, int w, int h)> _next = new();

    /// <summary>Coalesces each row band downwards, since real dirt comes in blobs.</summary>
    public IReadOnlyList<ArtRect> Compose(Backdrop? bd, FrameBuffer? scene)
    {
        _rects.Clear();
        // Without a matching backdrop nothing is composed; only a pending full invalidation is
        // reported, once.
        if (bd == null || bd.Width != Width || bd.Height != Height)
        {
            if (_full) { _rects.Add(new ArtRect(0, 0, Width, Height)); _full = false; }
            return _rects;
        }
        bool full = _full;
        int tiles = bd.TilesX, rows = bd.TilesY;
        // Per-tile scene dirt is usable only when the scene shares the backdrop's tile grid.
        bool sceneTilesMatch = scene != null && scene.TilesX == tiles && scene.TilesY == rows;
        // A scene with another tile layout only reports its dirty rectangle.
        if (!full && !sceneTilesMatch && scene != null)
        {
            var (sx, sy, sw, sh) = scene.DirtyRect;
            if (sw > 0 && sh > 0)
            {
                // This pass runs alongside the tile pass below, so an area can be composed and
                // reported twice.
                ComposeRect(bd, scene, sx, sy, sw, sh);
                _rects.Add(new ArtRect(sx, sy, sw, sh));
            }
        }
        _open.Clear();
        for (int by = 0; by < rows; by++)
        {
            _next.Clear();
            int start = -1;
            // Runs one column past the end so a run reaching the right edge is closed.
            for (int bx = 0; bx <= tiles; bx++)
            {
                bool dirty = bx < tiles && (full || bd.DirtyTiles[by * tiles + bx] || (sceneTilesMatch && scene!.TileDirty(by * tiles + bx)));
                if (dirty) { if (start < 0) start = bx; continue; }
                if (start < 0) continue;
                int x = start * TileArt, y = by * TileArt;
                // Clips the last tile in a row or column, e.g. a width of 100 leaves the final
                // tile 4 pixels wide.
                int w = Math.Min(bx * TileArt, Width) - x, h = Math.Min(TileArt, Height - y);
                ComposeRect(bd, scene, x, y, w, h);
                // Extends only when x and width match exactly; a shifted span starts a new
                // rectangle.
                int o = _open.FindIndex(r => r.x == x && r.w == w);
                if (o >= 0)
                {
                    // Same span as the row above: extend instead of reporting again.
                    var prev = _open[o]; _open.RemoveAt(o);
                    _next.Add((x, prev.y, w, prev.h + h));
                }
                else _next.Add((x, y, w, h));
                start = -1;
            }
            // Rectangles that did not continue are final now.
            foreach (var r in _open) _rects.Add(new ArtRect(r.x, r.y, r.w, r.h));
            (_open, _next) = (_next, _open);
        }
        // Rectangles still open after the last band reach the bottom and are emitted here.
        foreach (var r in _open) _rects.Add(new ArtRect(r.x, r.y, r.w, r.h));
        // Backdrop dirt is cleared only after the pass; the scene's own dirty state is left to its
        // owner.
        bd.ClearDirty();
        _full = false;
        return _rects;
    }

    private void ComposeRect(Backdrop bd, FrameBuffer? scene, int x, int y, int w, int h)
    {
        var art = bd.Pixels;
        var sp = scene?.Pixels;
        int sw = scene?.Width ?? 0, sh = scene?.Height ?? 0;
        int xe = Math.Min(x + w, Width);
        for (int py = y, ye = Math.Min(y + h, Height); py < ye; py++)
        {
            int row = py * Width;
            // The scene may be smaller than the art; pixels outside it show only the backdrop.
            bool sceneRow = sp != null && py < sh;
            int srow = py * sw;
            for (int px = x; px < xe; px++)
            {
                uint c = art[row + px];
                if (sceneRow && px < sw)
                {
                    uint sc = sp![srow + px];
                    // A fully zero scene pixel counts as empty and leaves the backdrop untouched.
                    if (sc != 0) c = FrameBuffer.Blend(c, sc);
                }
                // The composite is always opaque.
                Pixels[row + px] = c | 0xFF000000;
            }
        }
    }
}
