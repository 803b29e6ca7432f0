/*
 * Tests that the pixel font measures glyph widths correctly and draws only inside the measured
 * box.
 */
using PixelPfusch.Rendering;

namespace PixelPfusch.Tests;

public class PixelFontTests
{
    [Fact]
    public void Measure_CountsFourPixelsPerGlyphWithoutTrailingGap()
    {
        // "H2O" fits the 12 px tank, "PFUSCH" the 32 px truck box.
        Assert.Equal(11, PixelFont.Measure("H2O"));
        // Six glyphs at four pixels each, minus the gap after the last, give 6 × 4 − 1 = 23. "H2O"
        // gives 3 × 4 − 1 = 11.
        Assert.Equal(23, PixelFont.Measure("PFUSCH"));
        Assert.Equal(0, PixelFont.Measure(""));
    }

    [Fact]
    public void Draw_SetsPixelsOnlyInsideMeasuredBox()
    {
        var fb = new FrameBuffer(60, 12);
        uint c = Pal.White;
        PixelFont.Draw(fb, "TAGE: 0 BÜRO!", 2, 3, c);
        int w = PixelFont.Measure("TAGE: 0 BÜRO!"), hits = 0;
        for (int y = 0; y < fb.Height; y++)
            for (int x = 0; x < fb.Width; x++)
            {
                // Glyphs are five pixels tall, so the box spans rows 3 to 7 and starts at column 2
                // for the measured width.
                bool inside = x >= 2 && x < 2 + w && y >= 3 && y < 3 + 5;
                uint p = fb.Pixels[y * fb.Width + x];
                if (p == c) hits++;
                Assert.True(inside ? p == c || p == 0 : p == 0, $"pixel {x},{y}");
            }
        Assert.True(hits > 20);
    }
}
