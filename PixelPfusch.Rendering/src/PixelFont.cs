namespace PixelPfusch.Rendering;

/// <summary>
/// Tiny 3x5 bitmap font for signs and lettering. Each glyph is five rows of three '1'/'0'
/// pixels, top row first; glyphs advance 4 px, so n characters measure n * 4 - 1 px.
/// </summary>
public static class PixelFont
{
    private static readonly Dictionary<char, string> Glyphs = new()
    {
        ['A'] = "010 101 111 101 101", ['B'] = "110 101 110 101 110", ['C'] = "011 100 100 100 011",
        ['D'] = "110 101 101 101 110", ['E'] = "111 100 110 100 111", ['F'] = "111 100 110 100 100",
        ['G'] = "011 100 101 101 011", ['H'] = "101 101 111 101 101", ['I'] = "111 010 010 010 111",
        ['J'] = "001 001 001 101 010", ['K'] = "101 101 110 101 101", ['L'] = "100 100 100 100 111",
        ['M'] = "101 111 111 101 101", ['N'] = "110 101 101 101 101", ['O'] = "111 101 101 101 111",
        ['P'] = "110 101 110 100 100", ['Q'] = "010 101 101 110 011", ['R'] = "110 101 110 101 101",
        ['S'] = "011 100 010 001 110", ['T'] = "111 010 010 010 010", ['U'] = "101 101 101 101 111",
        ['V'] = "101 101 101 101 010", ['W'] = "101 101 111 111 101", ['X'] = "101 101 010 101 101",
        ['Y'] = "101 101 010 010 010", ['Z'] = "111 001 010 100 111", ['Ü'] = "101 000 101 101 111",
        ['0'] = "010 101 101 101 010", ['1'] = "010 110 010 010 111", ['2'] = "110 001 010 100 111",
        ['3'] = "110 001 010 001 110", ['4'] = "101 101 111 001 001", ['5'] = "111 100 110 001 110",
        ['6'] = "011 100 110 101 010", ['7'] = "111 001 010 010 010", ['8'] = "111 101 111 101 111",
        ['9'] = "010 101 011 001 110", ['!'] = "010 010 010 000 010", [':'] = "000 010 000 010 000",
    };

    /// <summary>Width in pixels without trailing spacing: "H2O" is 11, an empty string 0.</summary>
    public static int Measure(string text) => Math.Max(0, text.Length * 4 - 1);

    /// <summary>Draws with the top-left at (x, y), y growing downwards.</summary>
    public static void Draw(FrameBuffer fb, string text, int x, int y, uint c) => Draw(text, x, y, (px, py) => fb.Set(px, py, c));
    public static void Draw(SpriteCanvas sc, string text, int x, int y, uint c) => Draw(text, x, y, (px, py) => sc.Set(px, py, c));

    private static void Draw(string text, int x, int y, Action<int, int> set)
    {
        // Space and unknown characters have no glyph: they draw nothing but still advance.
        for (int i = 0; i < text.Length; i++)
            if (Glyphs.TryGetValue(text[i], out var g))
                for (int k = 0; k < 15; k++)
                    // Row r, column c of the glyph sits at r * 4 + c, skipping the row separators.
                    if (g[k / 3 * 4 + k % 3] == '1') set(x + i * 4 + k % 3, y + k / 3);
    }
}
