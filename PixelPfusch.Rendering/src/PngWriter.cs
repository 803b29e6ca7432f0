/*
 * Saves a premultiplied ARGB pixel array as an 8-bit RGBA PNG, optionally upscaled by an integer
 * factor and composited onto a background color. Pixels are first turned into filtered scanlines
 * in memory, then written as signature, IHDR, zlib-compressed IDAT and IEND chunks, each followed
 * by a CRC-32.
 */
using System.IO.Compression;
using System.Linq;

namespace PixelPfusch.Rendering;

/// <summary>Minimal dependency-free PNG (RGBA) writer.</summary>
public static class PngWriter
{
    public static void Write(string path, uint[] pixels, int width, int height, int scale = 1, uint? background = null)
    {
        int w = width * scale, h = height * scale;
        var raw = new byte[(w * 4 + 1) * h];
        int o = 0;
        for (int y = 0; y < h; y++)
        {
            // Each scanline starts with filter type 0, meaning no filtering.
            raw[o++] = 0;
            int sy = y / scale;
            for (int x = 0; x < w; x++)
            {
                // Integer division by scale repeats each source pixel scale times in both
                // directions.
                uint p = pixels[sy * width + x / scale];
                if (background is uint bg) p = FrameBuffer.Blend(bg, p);
                uint a = p >> 24, r = p >> 16 & 0xFF, g = p >> 8 & 0xFF, b = p & 0xFF;
                // Un-premultiplies color for PNG's straight alpha; Min clamps channels that exceed
                // alpha.
                if (a is > 0 and < 255) { r = r * 255 / a; g = g * 255 / a; b = b * 255 / a; }
                raw[o++] = (byte)Math.Min(255, r);
                raw[o++] = (byte)Math.Min(255, g);
                raw[o++] = (byte)Math.Min(255, b);
                raw[o++] = (byte)a;
            }
        }
        using var fs = File.Create(path);
        fs.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var ihdr = new byte[13];
        WriteBE(ihdr, 0, (uint)w); WriteBE(ihdr, 4, (uint)h);
        // Bit depth 8, color type 6 (RGBA), default compression and filter method, no interlace.
        ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = ihdr[11] = ihdr[12] = 0;
        Chunk(fs, "IHDR", ihdr);
        using var ms = new MemoryStream();
        // The zlib stream is disposed before ToArray so all compressed data is flushed; leaveOpen
        // keeps ms usable afterwards.
        using (var z = new ZLibStream(ms, CompressionLevel.Optimal, true)) z.Write(raw);
        Chunk(fs, "IDAT", ms.ToArray());
        Chunk(fs, "IEND", []);
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4]; WriteBE(len, 0, (uint)data.Length); s.Write(len);
        var t = System.Text.Encoding.ASCII.GetBytes(type); s.Write(t); s.Write(data);
        // The checksum covers chunk type and data but not the length field.
        uint crc = Crc(t, 0xFFFFFFFF); crc = Crc(data, crc) ^ 0xFFFFFFFF;
        var cb = new byte[4]; WriteBE(cb, 0, crc); s.Write(cb);
    }
    private static void WriteBE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

    private static uint[]? _table;
    private static uint Crc(byte[] data, uint crc)
    {
        // Standard CRC-32 lookup table, built once on first use.
        _table ??= Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; return c; }).ToArray();
        foreach (byte b in data) crc = _table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
