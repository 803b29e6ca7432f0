/*
 * Tests the sky backdrop drawn for a fixed place and time. Day and night must differ in brightness
 * and in which palette colours appear. Updating the time must move the sun and flag exactly the
 * 16-pixel tiles whose pixels changed, and switching city must redraw only the skyline band. The
 * screensaver site's frame must land on top of the backdrop when composed. The helpers compare a
 * pixel snapshot taken before each change with the backdrop afterwards.
 */
using PixelPfusch.Host;
using PixelPfusch.Rendering;
using PixelPfusch.Rendering.Sky;

namespace PixelPfusch.Tests;

public class BackdropTests
{
    static readonly GeoLocation Berlin = new(52.52, 13.40);
    /// <summary>
    /// A fixed instant near local noon at UTC+1, so the sun stands high over the given coordinates.
    /// </summary>
    static readonly DateTimeOffset Noon = new(2024, 3, 20, 12, 10, 0, TimeSpan.FromHours(1));

    /// <summary>Per tile: do the backdrop's pixels differ from <paramref name="before"/>?</summary>
    static bool[] ChangedTiles(Backdrop b, uint[] before)
    {
        var changed = new bool[b.TilesX * b.TilesY];
        // Maps each pixel index to its tile. For a 320-wide backdrop with TilesX 20, pixel 5000 is
        // row 15, column 200, which gives tile row 0, column 12 and index 12.
        for (int i = 0; i < before.Length; i++)
            if (before[i] != b.Pixels[i]) changed[i / b.Width / 16 * b.TilesX + i % b.Width / 16] = true;
        return changed;
    }

    /// <summary>
    /// Sums R, G and B of each pixel in the top half of the scene and averages over those pixels.
    /// </summary>
    static double SkyBrightness(Backdrop b) =>
        b.Pixels.Take(b.Width * b.SceneHeight / 2).Average(p => (p >> 16 & 0xFF) + (p >> 8 & 0xFF) + (p & 0xFF));

    /// <summary>Mean x of the sun's core, which is drawn in Pal.MeteorCore by day.</summary>
    static double SunX(Backdrop b) =>
        Enumerable.Range(0, b.Pixels.Length).Where(i => b.Pixels[i] == Pal.MeteorCore).Average(i => i % b.Width);

    [Fact]
    public void NoonIsBrighterThanMidnightAndOnlyTheNightHasStarsAndLitWindows()
    {
        var day = new Backdrop(320, 200, 5, Noon, Berlin);
        var night = new Backdrop(320, 200, 5, Noon.AddHours(12), Berlin);

        // A factor of two demands a clear difference rather than a slightly darker night.
        Assert.True(SkyBrightness(day) > 2 * SkyBrightness(night));
        // Stars are drawn in Pal.White, lit windows in Pal.GlassNight.
        Assert.True(night.Pixels.Count(p => p == Pal.White) > 10);
        Assert.True(night.Pixels.Count(p => p == Pal.GlassNight) > 10);
        Assert.DoesNotContain(Pal.White, day.Pixels);
        Assert.DoesNotContain(Pal.GlassNight, day.Pixels);
    }

    [Fact]
    public void MovingSkyMovesTheSunAndMarksExactlyTheChangedTiles()
    {
        var b = new Backdrop(320, 200, 5, Noon, Berlin);
        // Clearing first means DirtyTiles afterwards reflects only the coming update, and the
        // clone is the baseline that ChangedTiles compares against.
        b.ClearDirty();
        var before = (uint[])b.Pixels.Clone();
        double x0 = SunX(b);

        b.Update(Noon.AddMinutes(30), true);
        // After noon the sun heads west, to the right.
        Assert.True(SunX(b) > x0 + 3);
        Assert.Contains(true, b.DirtyTiles);
        // Dirty tiles must equal the changed tiles exactly: no changed tile may be missed and none
        // may be marked without a pixel change.
        Assert.Equal(ChangedTiles(b, before), b.DirtyTiles);

        b.ClearDirty();
        before = (uint[])b.Pixels.Clone();
        // With the second argument false, even a twelve-hour jump must leave both the pixels and
        // the dirty flags untouched.
        b.Update(Noon.AddHours(12), false);
        Assert.Equal(before, b.Pixels);
        Assert.False(b.AnyDirty);
    }

    [Fact]
    public void SetCityChangesTheSkylineAndMarksItDirty()
    {
        var b = new Backdrop(320, 200, 5, Noon, Berlin);
        b.ClearDirty();
        var before = (uint[])b.Pixels.Clone();

        b.SetCity(6);
        var changed = Enumerable.Range(0, before.Length).Where(i => before[i] != b.Pixels[i]).ToList();
        Assert.NotEmpty(changed);
        // Only the lower half of the sky, where the city stands, changes.
        Assert.All(changed, i => Assert.InRange(i / b.Width, b.SceneHeight / 2, b.SceneHeight - 1));
        // The tile of every changed pixel must be flagged, using the same index mapping as
        // ChangedTiles.
        Assert.All(changed, i => Assert.True(b.DirtyTiles[i / b.Width / 16 * b.TilesX + i % b.Width / 16]));
    }

    [Fact]
    public void SaverSiteComposesTheSiteOverTheSky()
    {
        var sky = new SkyClock(realSky: false);
        var site = new SaverSite("test", 320, 200, 4, 3, true, new ScreensaverSettings { StartMidRound = false }, 0, sky);
        // Waits up to 30 seconds for the site to be ready before it is ticked.
        site.WaitReady(TimeSpan.FromSeconds(30));
        Assert.True(site.Tick(1 / 30.0, sky.Now, false));
        var comp = new ArtCompositor(320, 200);
        comp.Compose(site.Backdrop, site.Frame);

        var (art, frame) = (site.Backdrop!.Pixels, site.Frame!.Pixels);
        // Pixels with alpha 255 are those the frame drew, and they must appear unchanged in the
        // composite. Frame pixels that are all zero must show the backdrop instead.
        var drawn = Enumerable.Range(0, frame.Length).Where(i => frame[i] >> 24 == 255).ToList();
        Assert.NotEmpty(drawn);
        Assert.All(drawn, i => Assert.Equal(frame[i], comp.Pixels[i]));
        // The top row is sky only.
        Assert.Equal(art[..320], comp.Pixels[..320]);
        Assert.All(Enumerable.Range(0, frame.Length).Where(i => frame[i] == 0), i => Assert.Equal(art[i], comp.Pixels[i]));
    }
}
