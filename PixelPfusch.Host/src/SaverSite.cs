using System.Diagnostics;
using PixelPfusch.Core.Common;
using PixelPfusch.Rendering;

namespace PixelPfusch.Host;

/// <summary>One running sky+city pair bound to a display area of a given size.</summary>
public sealed class SaverSite
{
    private readonly Task<(GameScene Scene, double Ms)>? _prewarm;
    private readonly double _prewarmSeconds;
    public string Name { get; }
    public int ArtWidth { get; }
    public int ArtHeight { get; }
    public int Seed { get; }

    /// <summary>City seed for a given round.</summary>
    public static int CitySeed(int seed, int round) => seed * 31 + round * 1009;

    /// <summary>Null when the site is inactive.</summary>
    public Backdrop? Backdrop { get; }

    /// <summary>Null until the background prewarm has finished.</summary>
    public GameScene? Scene { get; private set; }

    /// <summary>Null until the prewarm completes; then drawable.</summary>
    public FrameBuffer? Frame { get; private set; }

    private int _cityRound = 1;

    public SaverSite(string name, int artW, int artH, int workers, int seed, bool active,
        ScreensaverSettings settings, double visitorRate, SkyClock sky)
    {
        Name = name;
        ArtWidth = artW;
        ArtHeight = artH;
        Seed = seed;
        // An inactive site has no backdrop and no prewarm, so Active, Ready and Tick all stay
        // false.
        if (!active) return;
        var backdrop = sky.CreateBackdrop(artW, artH, CitySeed(seed, 1));
        Backdrop = backdrop;

        // The Rng is seeded by the site seed, so the same seed always gives the same warm-up
        // length, which is either 0 or in the 150–780 range.
        _prewarmSeconds = settings.StartMidRound ? new Rng(seed).Range(150, 780) : 0;
        // Settings values are copied to locals so the background task doesn't read the mutable
        // settings object.
        var prewarm = _prewarmSeconds;
        var speed = settings.Speed;
        // Rows below the scene height are left for the ground, e.g. art height 200 with a scene
        // height 150 gives 50 ground rows.
        var ground = artH - backdrop.SceneHeight;
        var sceneH = backdrop.SceneHeight;
        _prewarm = Task.Run(() =>
        {
            var scene = new GameScene { Speed = speed, VisitorRate = visitorRate, GroundRows = ground };
            scene.Configure(seed, workers);
            scene.Resize(artW, sceneH);
            var sw = Stopwatch.GetTimestamp();
            scene.Prewarm(prewarm);
            return (scene, Stopwatch.GetElapsedTime(sw).TotalMilliseconds);
        });
    }

    public bool Active => Backdrop != null;
    public bool Ready => Frame != null;

    /// <summary>One UI tick: updates the sky, advances and renders the scene; false while nothing is drawable.</summary>
    public bool Tick(double dt, DateTimeOffset skyNow, bool moveSky)
    {
        var backdrop = Backdrop;
        if (backdrop == null) return false;
        // The sky is updated even while the prewarm runs, so the backdrop is drawable before the
        // city appears.
        AdoptPrewarm();
        backdrop.Update(skyNow, moveSky);
        if (Scene == null || Frame == null) return false;
        Scene.Advance(dt);
        var round = Scene.Simulation?.Round ?? 1;
        // A new simulation round swaps the city silhouette in the backdrop, using the same seed
        // formula as round 1.
        if (round != _cityRound)
        {
            _cityRound = round;
            backdrop.SetCity(CitySeed(Seed, round));
        }
        Frame.BeginFrame();
        Scene.Render(Frame);
        return true;
    }

    private void AdoptPrewarm()
    {
        // Adopts at most once; a task that hasn't finished is checked again on the next tick.
        if (Scene != null || _prewarm == null || !_prewarm.IsCompleted) return;
        if (_prewarm.IsFaulted || _prewarm.IsCanceled)
        {
            // A faulted prewarm is logged every time this is called, and the site never becomes
            // ready.
            if (_prewarm.Exception != null) AppLog.Error("screensaver prewarm", _prewarm.Exception);
            return;
        }
        Scene = _prewarm.Result.Scene;
        // The frame covers the full art size, not just the scene height.
        Frame = new FrameBuffer(ArtWidth, ArtHeight);
        Frame.EnableTileTracking();
        AppLog.Info($"screensaver {Name}: art {ArtWidth}x{ArtHeight} scene height {Backdrop!.SceneHeight}, " +
                    $"prewarm {_prewarmSeconds:0}s in {_prewarm.Result.Ms:0} ms");
    }

    /// <summary>For screenshots and headless runs: block until the prewarm is done.</summary>
    public void WaitReady(TimeSpan timeout)
    {
        if (_prewarm == null) return;
        // A timeout or fault is not rethrown; callers must check Ready afterward.
        try { _prewarm.Wait(timeout); } catch (AggregateException) { }
        AdoptPrewarm();
    }
}

/// <summary>
/// Clock the screensaver runs its picture on: the real local time by default (day, night and seasons
/// follow the location and zone via SkyLocation.FromTimeZone), or the backdrop's default time. Env overrides for
/// testing: PIXELPFUSCH_SKY_TIME (fixed start, ISO local) and PIXELPFUSCH_SKY_SPEED.
/// </summary>
public sealed class SkyClock
{
    private readonly DateTimeOffset _start;
    private readonly Stopwatch _clock = Stopwatch.StartNew();

    public bool RealSky { get; }
    public double Speed { get; } = 1;

    public SkyClock(bool realSky, TimeZoneInfo? zone = null)
    {
        RealSky = realSky;
        var z = zone ?? TimeZoneInfo.Local;
        ZoneId = z.Id;
        Location = Rendering.Sky.SkyLocation.FromTimeZone(z);
        // Wall-clock start; with the fixed-time variable set, the local time is reinterpreted with
        // that zone's offset at that moment.
        _start = DateTimeOffset.Now;
        if (Environment.GetEnvironmentVariable("PIXELPFUSCH_SKY_TIME") is { } fixedTime && fixedTime.Length > 0 &&
            DateTime.TryParse(fixedTime, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var local))
            _start = new DateTimeOffset(local, z.GetUtcOffset(local));
        // Only positive speeds are accepted; anything else keeps real-time speed 1.
        if (double.TryParse(Environment.GetEnvironmentVariable("PIXELPFUSCH_SKY_SPEED"),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var s) && s > 0) Speed = s;
    }

    public double Elapsed => _clock.Elapsed.TotalSeconds;
    /// <summary>
    /// The speed factor applies only to the real sky; the default sky always runs at real-time
    /// speed from Backdrop.DefaultTime.
    /// </summary>
    public DateTimeOffset Now => RealSky
        ? _start.AddSeconds(_clock.Elapsed.TotalSeconds * Speed)
        : Backdrop.DefaultTime.AddSeconds(_clock.Elapsed.TotalSeconds);

    /// <summary>A backdrop following this clock's time and place, or the default sky when the real sky is off.</summary>
    public Backdrop CreateBackdrop(int artW, int artH, int citySeed) => RealSky
        ? new Backdrop(artW, artH, citySeed, Now, Location)
        : new Backdrop(artW, artH, citySeed);

    public string ZoneId { get; }
    public Rendering.Sky.GeoLocation Location { get; }

    /// <summary>Visitor rate override for screenshots/testing (env), null = settings decide.</summary>
    public static double? VisitorRateOverride =>
        double.TryParse(Environment.GetEnvironmentVariable("PIXELPFUSCH_VISITOR_RATE"),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var r) && r >= 0
            ? r
            : null;
}
