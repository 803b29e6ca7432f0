/*
 * Tests host-side rules: how command-line switches parse into SaverOptions and override stored
 * settings, and how ScreensaverSettings are loaded and clamped. It also covers the automatic pixel
 * scale, the art-size arithmetic, ArtCompositor's dirty-rectangle reporting and the step cap in
 * GameScene.Advance. Before any test runs, a module initializer points the XDG config and state
 * folders at a new temp directory. The tests that delete and write the settings file therefore
 * only touch that directory.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PixelPfusch.Host;
using PixelPfusch.Rendering;

namespace PixelPfusch.Tests;

public class HostRulesTests
{
    /// <summary>
    /// Before any test runs, settings and logs of this test process are sent to a temp folder, so
    /// nothing is written to the real home.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepHomeClean()
    {
        // Each test run gets its own uniquely named folder, so runs never see each other's files.
        var dir = Directory.CreateTempSubdirectory("pixelpfusch-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(dir, "config"));
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", Path.Combine(dir, "state"));
    }

    [Theory]
    [InlineData("-window")]
    [InlineData("--window")]
    [InlineData("--Window")]
    public void SwitchesTakeOneOrTwoDashesInAnyCase(string arg) =>
        Assert.Equal(SaverMode.Windowed, SaverOptions.Parse([arg]).Mode);

    [Fact]
    public void FirstErrorStopsParsing()
    {
        var o = SaverOptions.Parse(["--seed", "x", "--window", "--bunt"]);
        // Parsing stops at the bad seed value, so --window is never read and the mode stays full
        // screen. The reported error stays the first one and is not replaced by anything about
        // --bunt.
        Assert.Equal(("--seed erwartet eine Zahl", SaverMode.FullScreen), (o.Error, o.Mode));
    }

    [Theory]
    [InlineData("1.5", 1.5)]
    [InlineData("1,5", null)]
    [InlineData("-1", null)]
    public void AfterTakesInvariantNonNegativeSeconds(string value, double? after)
    {
        // A German culture would read "1,5" as 1.5; the switch must not.
        var culture = CultureInfo.CurrentCulture;
        // The culture is switched only for this call, and finally restores it even when an
        // assertion fails.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var o = SaverOptions.Parse(["--after", value]);
            Assert.Equal(after is null ? "--after erwartet Sekunden" : null, o.Error);
            if (after is not null) Assert.Equal(after, o.ScreenshotAfter);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Theory]
    [InlineData("0x2A", 42ul)]
    [InlineData("42", 42ul)]
    [InlineData("0", null)]
    [InlineData("0x0", null)]
    [InlineData("fenster", null)]
    public void WindowIdIsHexOrDecimalAndNeverZero(string id, ulong? window)
    {
        var o = SaverOptions.Parse(["-window-id", id]);
        // Zero, written in hex or in decimal, gives the same error as a non-number. A valid id
        // switches the mode to embedded.
        if (window is null) Assert.Equal("--window-id erwartet eine X11-Fensternummer", o.Error);
        else Assert.Equal((SaverMode.Embedded, window.Value), (o.Mode, o.WindowId));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ kaputt")]
    [InlineData("null")]
    public void UnreadableSettingsFileGivesDefaults(string? json)
    {
        // The folder is created and any old file removed, so the null case tests a missing file.
        Directory.CreateDirectory(Path.GetDirectoryName(ScreensaverSettings.FilePath)!);
        File.Delete(ScreensaverSettings.FilePath);
        if (json is not null) File.WriteAllText(ScreensaverSettings.FilePath, json);
        // Comparing serialised JSON checks every serialised property against a fresh default in
        // one assertion.
        Assert.Equal(JsonSerializer.Serialize(new ScreensaverSettings()), JsonSerializer.Serialize(ScreensaverSettings.Load()));
    }

    [Fact]
    public void SanitizeClampsToTheRanges()
    {
        var s = new ScreensaverSettings { WorkerCount = 99, SpeedIndex = -1, PixelScale = 9, Visitors = 7 }.Sanitize();
        // Each field is clamped into its range: workers at most 16, speed at least 0, scale at
        // most 8 and visitors at most 3.
        Assert.Equal((16, 0, 8, 3), (s.WorkerCount, s.SpeedIndex, s.PixelScale, s.Visitors));
    }

    [Fact]
    public void ApplyPutsTheSwitchesOnTopOfTheSettings()
    {
        var o = SaverOptions.Parse(["--seed", "5", "--workers", "3", "--speed", "9", "--scale", "4", "--primary-only"]);
        var s = o.Apply(new ScreensaverSettings { Visitors = 0 });
        // Switches win over stored values, so seed 5, workers 3 and scale 4 come through, speed 9
        // is clamped to 5, and --primary-only turns AllMonitors off. Visitors is set by no switch,
        // so it keeps the stored 0.
        Assert.Equal((5, 3, 5, 4, false, 0), (s.Seed, s.WorkerCount, s.SpeedIndex, s.PixelScale, s.AllMonitors, s.Visitors));
    }

    /// <summary>
    /// Three pixels per display scale with a floor of two: 0.25 × 3 is below 2 and becomes 2, 1.0
    /// gives 3, and 1.5 × 3 = 4.5 comes out as 5.
    /// </summary>
    [Theory]
    [InlineData(0.25, 2)]
    [InlineData(1.0, 3)]
    [InlineData(1.5, 5)]
    public void AutoScaleIsThreePixelsPerDisplayScaleAtLeastTwo(double displayScale, int scale) =>
        Assert.Equal(scale, PixelScale.Auto(displayScale));

    [Fact]
    public void ArtCoversTheWindowAndCropsSidesAndTop()
    {
        // 1000/3 and 721/3 are taken upward to 334 and 241, so the art covers the window and
        // overshoots by 1002 − 1000 = 2 and 723 − 721 = 2 device pixels.
        var (w, h) = PixelScale.ArtSize(1000, 721, 3);
        Assert.Equal((334, 241), (w, h));
        // The 2-pixel width overshoot is split, 1 cropped on the left. The 2-pixel height
        // overshoot is cropped entirely from the top.
        Assert.Equal((1, 2), PixelScale.CropOffset(w, h, 3, 1000, 721));
    }

    [Fact]
    public void CompositorReportsDirtyTilesAsRectanglesAndAllAfterInvalidate()
    {
        var backdrop = new Backdrop(64, 48, 1);
        var scene = new FrameBuffer(64, 48);
        scene.EnableTileTracking();
        var comp = new ArtCompositor(64, 48);
        var all = new[] { new ArtRect(0, 0, 64, 48) };
        // The first compose reports the whole art as one rectangle.
        Assert.Equal(all, comp.Compose(backdrop, scene));
        scene.BeginFrame();
        // Touches tiles 1–2 in both directions: one 2x2-tile rectangle.
        scene.FillRect(20, 20, 20, 20, Pal.Outline);
        // Columns and rows 20..39 lie in the tiles covering 16..47, which is a 32-pixel square
        // starting at 16,16.
        Assert.Equal(new[] { new ArtRect(16, 16, 32, 32) }, comp.Compose(backdrop, scene));
        comp.Invalidate();
        // After Invalidate the full area is reported again, even though nothing changed.
        Assert.Equal(all, comp.Compose(backdrop, scene));
    }

    [Fact]
    public void AdvanceDropsTheBacklogAtTheStepCap()
    {
        var scene = new GameScene();
        scene.Configure(5, 2);
        scene.Resize(320, 180);
        // Five seconds are 150 steps due; at speed 1 the cap is ceil(7.5) + 2 = 10.
        scene.Advance(5);
        // A call that adds no time must not work off the dropped backlog, so the tick count stays
        // at the cap of 10.
        scene.Advance(0);
        Assert.Equal(10, scene.Simulation!.Ticks);
    }
}
