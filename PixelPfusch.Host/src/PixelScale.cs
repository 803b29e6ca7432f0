using System;

namespace PixelPfusch.Host;

/// <summary>
/// Maps the window onto a grid of art pixels, each the same whole number of
/// screen pixels. The grid size is rounded up, so it always covers the window.
/// </summary>
public static class PixelScale
{
    /// <summary>Three screen pixels per art pixel at display scale 1, never below 2.</summary>
    public static int Auto(double displayScale) =>
        Math.Max(2, (int)Math.Round(3.0 * displayScale, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Ceiling division, e.g. 1001 px at scale 3 gives 334 art pixels, 1002 screen pixels.
    /// </summary>
    public static (int w, int h) ArtSize(int clientW, int clientH, int scale) =>
        ((clientW + scale - 1) / scale, (clientH + scale - 1) / scale);

    /// <summary>The grid's overhang beyond the window: centred horizontally,
    /// cropped at the top vertically.</summary>
    public static (int x, int y) CropOffset(int artW, int artH, int scale, int clientW, int clientH) =>
        (Math.Max(0, (artW * scale - clientW) / 2), Math.Max(0, artH * scale - clientH));
}
