using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Compression;
using PixelPfusch.Rendering;

namespace PixelPfusch.Tests;

/// <summary>
/// Starts the built saver (PixelPfusch) as its own process. The runs that draw need xvfb-run
/// and fail where it is missing.
/// </summary>
public sealed class SaverProgramTests : IDisposable
{
    // The saver is built beside the tests: tests/PixelPfusch.Tests/bin/… → PixelPfusch/bin/….
    private static readonly string Saver = Path.Combine(
        AppContext.BaseDirectory.Replace(Path.Combine("tests", "PixelPfusch.Tests"), "PixelPfusch"), "pixelpfusch.dll");

    // HOME and the XDG folders of the child point here, so nothing is written to the real home.
    private readonly string _home = Directory.CreateTempSubdirectory("pixelpfusch-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public void WindowScreenshotShowsSkyAndSite()
    {
        var shot = Path.Combine(_home, "shot.png");
        var (code, output) = Run("--window --screenshot " + shot + " --after 2 --seed 5", screen: "1600x900x24");
        Assert.True(code == 0, output);
        var (w, h, px) = ReadPng(shot);
        Assert.Equal((1280, 720), (w, h));
        // Blue sky at the top, and the workers' outline colour from the site below it.
        Assert.True((px[0] & 0xFF) > (px[0] >> 16 & 0xFF), $"sky {px[0]:x8}");
        Assert.Contains(Pal.Outline, px);
    }

    [Theory]
    [InlineData("")]
    [InlineData("-root")]
    public void FillsTheScreen(string mode)
    {
        var shot = Path.Combine(_home, "shot.png");
        var (code, output) = Run(mode + " --screenshot " + shot + " --after 1", screen: "800x600x24");
        Assert.True(code == 0, output);
        var (w, h, _) = ReadPng(shot);
        Assert.Equal((800, 600), (w, h));
    }

    [Fact]
    public void RebuildsItsScreensWhenTheDisplayModeChanges()
    {
        // After the start's grace period the display is switched to 640x480; the rebuilt screen
        // must still take the screenshot.
        var shot = Path.Combine(_home, "shot.png");
        var (code, output) = Run("--screenshot " + shot + " --after 6", screen: "800x600x24",
            meanwhile: "sleep 3; xrandr --newmode m640 23.75 640 664 720 800 480 483 487 500 -hsync +vsync"
                + " && xrandr --addmode screen m640 && xrandr --output screen --mode m640");
        Assert.True(code == 0, output);
        Assert.True(File.Exists(shot), output);
        var (w, h, _) = ReadPng(shot);
        Assert.Equal((640, 480), (w, h));
    }

    [Theory]
    [InlineData("--help", 0, "pixelpfusch -root")]
    [InlineData("-window-id 0", 2, "--window-id erwartet eine X11-Fensternummer")]
    [InlineData("--bunt", 2, "unbekanntes Argument: --bunt")]
    public void AnswersWithoutDrawing(string args, int exit, string message)
    {
        var (code, output) = Run(args);
        Assert.Equal(exit, code);
        Assert.Contains(message, output);
        Assert.Contains("pixelpfusch --window", output);
    }

    [Theory]
    [InlineData("{home}/cfg", "cfg")]
    [InlineData("cfg", ".config")]
    [InlineData(" ", ".config")]
    public void ConfigPrintsAndCreatesTheSettingsFile(string configHome, string dir)
    {
        var (code, output) = Run("--config", configHome: configHome.Replace("{home}", _home));
        var file = Path.Combine(_home, dir, "pixelpfusch", "screensaver.json");
        Assert.Equal((0, file), (code, output.Trim()));
        Assert.True(File.Exists(file));
    }

    /// <summary>
    /// Runs the saver, under a fresh Xvfb screen of the given size when one is named, with a shell
    /// command running meanwhile on that screen.
    /// </summary>
    private (int Code, string Output) Run(string args, string? screen = null, string? configHome = null, string? meanwhile = null)
    {
        var psi = new ProcessStartInfo(screen is null ? "dotnet" : "xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        if (screen is not null) foreach (var a in new[] { "-a", "-s", "-screen 0 " + screen }) psi.ArgumentList.Add(a);
        if (screen is not null && meanwhile is not null) foreach (var a in new[] { "sh", "-c", "(" + meanwhile + ") & exec \"$0\" \"$@\"" }) psi.ArgumentList.Add(a);
        if (screen is not null) psi.ArgumentList.Add("dotnet");
        psi.ArgumentList.Add(Saver);
        foreach (var a in args.Split(' ', StringSplitOptions.RemoveEmptyEntries)) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = _home;
        psi.Environment["XDG_CONFIG_HOME"] = configHome ?? Path.Combine(_home, "config");
        psi.Environment["XDG_STATE_HOME"] = Path.Combine(_home, "state");
        // Noon, so the sky is blue; -root must find the root window itself.
        psi.Environment["PIXELPFUSCH_SKY_TIME"] = "2025-06-21T12:00";
        psi.Environment.Remove("XSCREENSAVER_WINDOW");
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        if (!p.WaitForExit(60_000)) p.Kill(true);
        p.WaitForExit();
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    /// <summary>Reads a PNG as PngWriter writes it: RGBA, one IDAT chunk, unfiltered rows.</summary>
    private static (int W, int H, uint[] Px) ReadPng(string file)
    {
        var b = File.ReadAllBytes(file);
        int w = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(16)), h = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(20));
        // The IDAT chunk follows the signature (8 bytes) and IHDR (25 bytes).
        using var z = new ZLibStream(new MemoryStream(b, 41, BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(33))), CompressionMode.Decompress);
        var raw = new byte[(w * 4 + 1) * h];
        z.ReadExactly(raw);
        var px = new uint[w * h];
        for (int i = 0; i < px.Length; i++)
        {
            int o = i / w * (w * 4 + 1) + 1 + i % w * 4;
            px[i] = 0xFF000000u | (uint)raw[o] << 16 | (uint)raw[o + 1] << 8 | raw[o + 2];
        }
        return (w, h, px);
    }
}
