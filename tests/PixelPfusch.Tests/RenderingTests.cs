/*
 * Tests the renderer and the image output. A seeded simulation, run for 1800 steps, is drawn and
 * checked for the depot label and for hit boxes that match the drawn workers and accept a poke.
 * The icon head and every frame of every worker animation are checked for opaque pixels. The PNG
 * writer's output is read chunk by chunk, its CRCs are recomputed, and its image data is inflated
 * back to the expected bytes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using PixelPfusch.Core;
using PixelPfusch.Core.Workers;
using PixelPfusch.Rendering;

namespace PixelPfusch.Tests;

public class RenderingTests
{
    [Fact]
    public void SceneRendererDrawsRunningSimulationWithDepotSign()
    {
        var sim = new Simulation(new SimConfig { Seed = 4 }, 640, 300);
        for (int i = 0; i < 1800; i++) sim.Step();
        const int ground = 12;
        // The frame adds the ground rows to the 300-row world, and Render gets the same count.
        var fb = new FrameBuffer(640, 300 + ground);
        new SceneRenderer().Render(sim, fb, ground);

        Assert.True(fb.Pixels.Count(p => p != 0) > 2000);
        // "LAGER" stands on the depot board, in the board's text colour, where PixelFont puts it.
        int px = (int)Math.Round(sim.DepotX), by = 300 - 1;
        var text = new FrameBuffer(640, 300 + ground);
        // Drawing the label alone into an empty buffer gives the mask of glyph pixels to look up
        // in the real frame.
        PixelFont.Draw(text, "LAGER", px + 8, by - 19, Pal.HazardBlack);
        var glyph = Enumerable.Range(0, text.Pixels.Length).Where(i => text.Pixels[i] != 0).ToList();
        Assert.NotEmpty(glyph);
        Assert.All(glyph, i => Assert.Equal(Pal.HazardBlack, fb.Pixels[i]));
    }

    [Fact]
    public void HitBoxesCoverTheDrawnWorkersAndPokeThem()
    {
        var sim = new Simulation(new SimConfig { Seed = 4 }, 640, 300);
        for (int i = 0; i < 1800; i++) sim.Step();
        var fb = new FrameBuffer(640, 300);
        new SceneRenderer().Render(sim, fb);

        var boxes = SceneRenderer.HitBoxes(sim, fb.Height).ToList();
        Assert.Equal(sim.Workers.Count, boxes.Count);
        foreach (var (x, y, w, h) in boxes)
        {
            int drawn = 0;
            for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
                if ((uint)xx < 640 && (uint)yy < 300 && fb.Pixels[yy * 640 + xx] != 0) drawn++;
            // A box counts as covering its worker when more than a quarter of its area is drawn.
            Assert.True(drawn > w * h / 4, $"box at {x},{y}: {drawn} drawn pixels");
        }

        var (bx, by, bw, bh) = boxes[0];
        var worker = sim.Workers[0];
        // Hit boxes use frame rows counted from the top, so the box centre is flipped with Height
        // − 1 − y into simulation height, and the worker's jump offset is subtracted.
        Assert.True(sim.PokeAt(bx + bw / 2.0, fb.Height - 1 - (by + bh / 2.0) - worker.JumpOffset));
        Assert.Equal(1, sim.Stats.Pokes);
    }

    [Fact]
    public void WorkerHeadIsCentredInTheIcon()
    {
        var px = IconArt.WorkerHead(24);
        Assert.Equal(24 * 24, px.Length);
        // Scale 2 gives a 22-px head at offset 1: the outer rows and columns stay empty.
        for (int i = 0; i < 24; i++)
            Assert.All(new[] { px[i], px[23 * 24 + i], px[i * 24], px[i * 24 + 23] }, p => Assert.Equal(0u, p));
        // The centre pixel must be fully opaque.
        Assert.Equal(0xFFu, px[12 * 24 + 12] >> 24);
        // An 8-pixel icon still yields an 8×8 array.
        Assert.Equal(64, IconArt.WorkerHead(8).Length);
    }

    [Fact]
    public void EveryWorkerAnimComposesASprite()
    {
        foreach (var anim in Enum.GetValues<WorkerAnim>())
            for (int f = 0; f < WorkerSprites.FrameCount(anim); f++)
            {
                var s = WorkerSprites.Get(1, anim, f, CarryKind.Beam);
                Assert.True(s.Pixels.Count(p => p >> 24 == 0xFF) > 30, $"{anim} frame {f}");
            }
    }

    [Fact]
    public void PngWriterWritesValidChunksAndThePixels()
    {
        // Six ARGB pixels, three per row; the third is fully transparent.
        uint[] px = [0xFF102030, 0xFFFFFFFF, 0x00000000, 0xFF00FF00, 0xFFAA5500, 0xFF000000];
        string path = Path.GetTempFileName();
        PngWriter.Write(path, px, 3, 2);
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);

        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, bytes[..8]);
        var idat = new MemoryStream();
        var types = new List<string>();
        for (int o = 8; o < bytes.Length;)
        {
            // Each chunk is a big-endian length, four type bytes, the data and a CRC over type and
            // data, so the next chunk begins 12 + len bytes further on.
            int len = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(o));
            var typeAndData = bytes.AsSpan(o + 4, 4 + len);
            types.Add(System.Text.Encoding.ASCII.GetString(typeAndData[..4]));
            Assert.Equal(BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(o + 8 + len)), Crc32(typeAndData));
            if (types[^1] == "IDAT") idat.Write(typeAndData[4..]);
            o += 12 + len;
        }
        Assert.Equal(["IHDR", "IDAT", "IEND"], types);

        idat.Position = 0;
        var raw = new MemoryStream();
        new ZLibStream(idat, CompressionMode.Decompress).CopyTo(raw);
        // Each row starts with filter byte 0 and then holds RGBA per pixel. 0xFF102030 becomes 10
        // 20 30 FF, with alpha moved from the top byte to the end.
        byte[] row0 = [0, 0x10, 0x20, 0x30, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0];
        byte[] row1 = [0, 0, 0xFF, 0, 0xFF, 0xAA, 0x55, 0, 0xFF, 0, 0, 0, 0xFF];
        Assert.Equal(row0.Concat(row1), raw.ToArray());
    }

    static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            // Bitwise CRC-32 with the reflected polynomial 0xEDB88320 that PNG uses, starting from
            // all ones and inverted at the end.
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return crc ^ 0xFFFFFFFF;
    }
}
