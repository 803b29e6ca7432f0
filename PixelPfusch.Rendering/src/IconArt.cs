/*
 * Builds a square icon by cropping an 11-by-11 window from one WorkerSprites sprite, starting at
 * its column 5 and row 3, and scaling it by nearest neighbour with factor size / 11 (at least 1),
 * centred; e.g. size 32 gives scale 2 and a 5-pixel margin.
 */
using PixelPfusch.Core.Workers;

namespace PixelPfusch.Rendering;

/// <summary>Worker idle heads at icon sizes.</summary>
public static class IconArt
{
    public static uint[] WorkerHead(int size)
    {
        var s = WorkerSprites.Get(0, WorkerAnim.Idle, 0, CarryKind.None);
        int scale = Math.Max(1, size / 11);
        var pixels = new uint[size * size];
        int ox = (size - 11 * scale) / 2, oy = (size - 11 * scale) / 2;
        for (int yy = 0; yy < 11 * scale; yy++)
        for (int xx = 0; xx < 11 * scale; xx++)
        {
            int sx = 5 + xx / scale, sy = 3 + yy / scale;
            // Window cells outside the sprite become 0.
            uint c = (uint)sx < (uint)s.Width && (uint)sy < (uint)s.Height ? s.Pixels[sy * s.Width + sx] : 0;
            int dx = ox + xx, dy = oy + yy;
            if ((uint)dx < (uint)size && (uint)dy < (uint)size) pixels[dy * size + dx] = c;
        }
        return pixels;
    }
}
