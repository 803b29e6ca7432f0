/*
 * Runs the screensaver after the settings are loaded. It builds one ScreenWindow per monitor in
 * full-screen mode, or one child window in preview mode, and pairs each window with a SaverSite. A
 * CompositionTarget.Rendering handler ticks every active site and presents its frames. The same
 * handler polls the cursor and the last-input tick, and the window input events lead to Exit,
 * which shuts the application down. App.OnExit then calls Dispose, which unhooks the events,
 * destroys the windows and restores the cursor. ScreensaverInstaller copies the executable to a
 * .scr file and hands it to the display control panel.
 */
using System.Windows.Media;
using PixelPfusch.App.Platform;
using static PixelPfusch.App.Platform.Native;
using PixelPfusch.Host;
using Microsoft.Win32;

namespace PixelPfusch.App.Screensaver;

/// <summary>Runs the screensaver: one window per monitor (or a child window inside the settings dialog's preview area), each with its own site. Exits on key, mouse button or mouse movement beyond a small threshold; a display change rebuilds the screens.</summary>
public sealed class ScreensaverHost : System.IDisposable
{
    /// <summary>
    /// Compared squared against the distance from the start cursor, so the move must exceed 10 px:
    /// dx=6, dy=8 gives 100, which is not greater than 100, so the saver keeps running.
    /// </summary>
    private const double MoveThresholdPx = 10;
    /// <summary>
    /// Measured on _sky.Elapsed; non-key input during the first 0.6 s is ignored by Wire,
    /// CheckCursor and CheckKeys.
    /// </summary>
    private const double InputGraceSeconds = 0.6;

    private readonly ScreensaverArgs _args;
    private readonly ScreensaverSettings _settings;
    private readonly SkyClock _sky;
    private readonly int _baseSeed;
    private readonly double _visitorRate;
    private readonly System.Collections.Generic.List<Screen> _screens = new();

    private POINT _startCursor;
    private bool _cursorKnown;
    private bool _cursorHidden;
    private bool _exiting;
    private bool _rebuilding;
    private double _lastFrame;
    private uint _lastInputTick;
    private POINT _polledCursor;

    public ScreensaverHost(ScreensaverArgs args, ScreensaverSettings settings)
    {
        _args = args;
        _settings = settings;
        // A zero seed means random: TickCount masked to non-negative, then OR 1 (& binds first),
        // so the result is always positive and odd.
        _baseSeed = settings.Seed != 0 ? settings.Seed : System.Environment.TickCount & int.MaxValue | 1;
        _sky = new SkyClock(settings.RealSky, null);
        _visitorRate = SkyClock.VisitorRateOverride ?? settings.VisitorRate;
    }

    public void Start()
    {
        if (_args.Mode == ScreensaverMode.Preview)
        {
            // the window handle arrives from outside — never use an invalid one
            if (_args.Window == System.IntPtr.Zero || !Native.IsWindow(_args.Window))
            {
                AppLog.Info("screensaver preview: no valid parent window, exiting");
                Exit("no preview window");
                return;
            }
            BuildPreview();
        }
        else
        {
            BuildFullScreen();
            Native.ShowCursor(false);
            _cursorHidden = true;
            // If the cursor position cannot be read, _cursorKnown stays false and CheckCursor
            // never fires.
            _cursorKnown = Native.GetCursorPos(out _startCursor);
            // Baseline for CheckKeys, so only input after start counts as new.
            _lastInputTick = Native.LastInputTick();
            _polledCursor = _startCursor;
            // Subscribed only in full-screen mode, because Rebuild only knows how to build
            // full-screen windows.
            Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplayChanged;
        }

        // Both modes share this frame loop; Dispose removes the handler.
        CompositionTarget.Rendering += OnFrame;
        AppLog.Info($"screensaver {_args.Mode} started: screens={_screens.Count} seed={_baseSeed} " +
                    $"workers={_settings.WorkerCount} speed={_settings.Speed} allMonitors={_settings.AllMonitors} " +
                    $"midRound={_settings.StartMidRound} visitors={_visitorRate} realSky={_settings.RealSky} " +
                    $"zone={_sky.ZoneId} location={_sky.Location.Latitude:0.0},{_sky.Location.Longitude:0.0}");
        AppLog.Event($"screensaver started {_args.Mode} {string.Join(' ', System.Linq.Enumerable.Select(_screens, s => $"{s.Window.Handle}"))}");
    }

    // ---------------------------------------------------------------- building

    private void BuildPreview()
    {
        var sw = ScreenWindow.CreatePreview(_args.Window);
        int nativeDpi = Native.GetDpiForWindow(_args.Window);
        // Integer scale from window DPI with 96 as base: 144 dpi gives 1.5, which rounds to 2; 120
        // gives 1; a DPI of 0 falls back to 96, giving 1.
        int scale = System.Math.Max(1, (int)System.Math.Round((nativeDpi > 0 ? nativeDpi : 96) / 96.0));
        var screen = new Screen { Window = sw, Name = "preview" };
        Wire(screen);
        _screens.Add(screen);
        // The preview always starts active and uses at most 3 workers.
        Setup(screen, scale, System.Math.Min(_settings.WorkerCount, 3), _baseSeed, active: true);
        sw.Show();  // already a child of the preview area
    }

    private void BuildFullScreen()
    {
        var monitors = MonitorService.GetMonitors();
        for (int i = 0; i < monitors.Count; i++)
        {
            var m = monitors[i];
            var sw = ScreenWindow.CreateFullScreen(m.Bounds);
            var screen = new Screen { Window = sw, Name = m.DeviceName };
            Wire(screen);
            _screens.Add(screen);
            // A PixelScale of zero or less lets the monitor's DPI choose the scale.
            int scale = _settings.PixelScale > 0 ? _settings.PixelScale : PixelScale.Auto(m.DpiScale);
            // Inactive screens still get a window and a site, but OnFrame skips them, so they only
            // show their initial present.
            bool active = _settings.AllMonitors || m.IsPrimary;
            // Each monitor gets a distinct seed: base 1001 gives 1001 for index 0 and 8920 for
            // index 1.
            Setup(screen, scale, _settings.WorkerCount, _baseSeed + i * 7919, active);
            AppLog.Info($"screensaver screen {m.DeviceName} bounds={m.Bounds} dpi={m.DpiScale:0.##} scale={scale} active={active}");
        }
        // OrderBy sorts false before true and is stable, so secondaries keep monitor order and are
        // shown before the primary. A name not found among the monitors counts as non-primary.
        foreach (var s in System.Linq.Enumerable.OrderBy(_screens, s => System.Linq.Enumerable.FirstOrDefault(monitors, m => m.DeviceName == s.Name)?.IsPrimary ?? false))
            s.Window.Show();  // secondaries first, primary last – so it keeps focus
    }

    private void Wire(Screen s)
    {
        // Reasons other than "key" and "close" are ignored while still inside the grace period.
        s.Window.InputDetected += reason =>
        {
            // keys and close always exit; other input only after the grace period
            if ((reason == "key" || reason == "close") || _sky.Elapsed > InputGraceSeconds) Exit(reason);
        };
        s.Window.MouseMoved += CheckCursor;
        // Destruction caused by Rebuild or Dispose is expected and must not end the saver.
        s.Window.Destroyed += () => { if (!_rebuilding) Exit("window destroyed"); };
    }

    private void Setup(Screen screen, int scale, int workers, int seed, bool active)
    {
        // The art resolution comes from the client size divided by the pixel scale.
        var (w, h) = PixelScale.ArtSize(screen.Window.ClientWidth, screen.Window.ClientHeight, scale);
        var site = new SaverSite(screen.Name, w, h, workers, seed, active, _settings, _visitorRate, _sky);
        screen.Site = site;
        screen.Window.Configure(w, h, scale, site.Backdrop);
        // An initial present with no frame; OnFrame also presents null when only the backdrop is
        // dirty.
        screen.Window.Present(null);
    }

    // ---------------------------------------------------------------- input

    /// <summary>Exits in full-screen mode once the cursor has moved beyond the threshold from its start position, after the grace period.</summary>
    private void CheckCursor()
    {
        // Preview mode never exits on cursor movement.
        if (!_cursorKnown || _args.Mode != ScreensaverMode.Show || _sky.Elapsed < InputGraceSeconds) return;
        if (!Native.GetCursorPos(out var p)) return;
        double dx = p.X - _startCursor.X, dy = p.Y - _startCursor.Y;
        if (dx * dx + dy * dy > MoveThresholdPx * MoveThresholdPx) Exit("mouse moved");
    }

    /// <summary>Polls the last-input tick: any key or mouse button exits; new input that did not move the cursor exits too (cursor movement is left to CheckCursor's threshold).</summary>
    private void CheckKeys()
    {
        uint tick = Native.LastInputTick();
        // The cursor is sampled on every poll, even during the grace period, so cursorStill
        // compares consecutive polls.
        Native.GetCursorPos(out var cursor);
        bool cursorStill = cursor.X == _polledCursor.X && cursor.Y == _polledCursor.Y;
        _polledCursor = cursor;
        // An unchanged tick means no input since the previous poll.
        if (tick == _lastInputTick) return;
        _lastInputTick = tick;
        if (_sky.Elapsed < InputGraceSeconds) return;
        if (Native.AnyKeyDown()) { Exit("key or button (polled)"); return; }
        // New input with no key down and no cursor motion between polls still exits; moving input
        // is left to CheckCursor's threshold.
        if (cursorStill) Exit("non-mouse input (polled)");
    }

    // ---------------------------------------------------------------- frame loop

    private void OnFrame(object? sender, System.EventArgs e)
    {
        if (_exiting) return;
        // Wall-clock delta regardless of WPF render throttling.
        double now = _sky.Elapsed;
        double delta = now - _lastFrame;
        // Frames earlier than about 31.7 ms after the last accepted one are skipped without
        // updating _lastFrame, so time accumulates into the next delta.
        if (delta < 0.03166666666666666) return;
        _lastFrame = now;
        // Clamp after stalls: a 2 s pause advances the sites by only 0.25 s.
        if (delta > 0.25) delta = 0.25;

        if (_args.Mode == ScreensaverMode.Preview)
        {
            // The saver exits once the dialog that owns the preview closes.
            if (!Native.IsWindow(_args.Window)) { Exit("preview parent gone"); return; }
        }
        else
        {
            CheckCursor();
            CheckKeys();
        }

        var skyNow = _sky.Now;
        foreach (var screen in _screens)
        {
            var site = screen.Site;
            if (site is null || !site.Active) continue;
            // Tick returns true when a new frame exists; otherwise the backdrop is repainted only
            // if part of it is dirty.
            if (site.Tick(delta, skyNow, _settings.RealSky))
                screen.Window.Present(site.Frame);
            else if (site.Backdrop.AnyDirty)
                screen.Window.Present(null);
        }
    }

    /// <summary>
    /// SystemEvents may raise this off the UI thread, so the rebuild is queued on the dispatcher.
    /// </summary>
    private void OnDisplayChanged(object? sender, System.EventArgs e)
    {
        // rebuild on the UI thread at background priority
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new System.Action(Rebuild), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Rebuild()  // full-screen only
    {
        // An exit that happened before the queued rebuild ran wins.
        if (_exiting) return;
        AppLog.Info("screensaver: display settings changed, rebuilding screens");
        // Suppresses the Destroyed handler while the old windows are disposed.
        _rebuilding = true;
        foreach (var s in _screens) s.Window.Dispose();
        _screens.Clear();
        BuildFullScreen();
        // New screens reuse the same seeds and settings, so each monitor index gets the same seed
        // as before.
        _rebuilding = false;
    }

    private void Exit(string reason)
    {
        if (_exiting) return;  // first exit reason wins
        _exiting = true;
        AppLog.Info("screensaver exit: " + reason);
        AppLog.Event("screensaver exit " + reason);
        // Shutdown triggers App.OnExit, which disposes this host.
        System.Windows.Application.Current.Shutdown();
    }

    public void Dispose()
    {
        // Blocks any queued Rebuild or pending frame after disposal starts.
        _exiting = true;
        CompositionTarget.Rendering -= OnFrame;
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        // Left true so windows destroyed during disposal do not call Exit.
        _rebuilding = true;
        foreach (var s in _screens) s.Window.Dispose();
        _screens.Clear();
        // Restores the cursor only if Start hid it; preview mode never hides it.
        if (_cursorHidden) Native.ShowCursor(true);
    }

    /// <summary>
    /// Site stays null between creation and Setup; OnFrame skips such screens.
    /// </summary>
    private sealed class Screen
    {
        public required ScreenWindow Window;
        public required string Name;
        public SaverSite? Site;
    }
}

/// <summary>Installs the program as the Windows screensaver via the display control panel.</summary>
public static class ScreensaverInstaller
{
    /// <summary>
    /// Returns true as soon as rundll32 starts, with the .scr path in message; any exception is
    /// logged and its text returned with false.
    /// </summary>
    public static bool Install(out string message)
    {
        try
        {
            var exe = System.Environment.ProcessPath;
            if (exe is null) { message = "Programmpfad unbekannt."; return false; }
            var scr = PrepareScr(exe);
            // Control panel's InstallScreenSaver entry point, run through rundll32 with the .scr
            // path as its argument.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("rundll32.exe", $"desk.cpl,InstallScreenSaver {scr}") { UseShellExecute = false });
            AppLog.Info("screensaver install requested for " + scr);
            message = scr;
            return true;
        }
        catch (System.Exception ex) { AppLog.Error("screensaver install", ex); message = ex.Message; return false; }
    }

    /// <summary>Returns a .scr copy of the program; a build that already is a .scr is used as it is.</summary>
    private static string PrepareScr(string exe)
    {
        // A build that is already a .scr is not copied.
        if (string.Equals(System.IO.Path.GetExtension(exe), ".scr", System.StringComparison.OrdinalIgnoreCase)) return exe;
        var target = System.IO.Path.ChangeExtension(exe, ".scr");
        try { CopyIfChanged(exe, target); return target; }
        catch (System.Exception ex) when (ex is System.UnauthorizedAccessException or System.IO.IOException)
        {
            // own folder not writable: single-file builds fall back to a stable per-user copy
            // next to the logs; other builds rethrow.
            if (!string.IsNullOrEmpty(System.Reflection.Assembly.GetExecutingAssembly().Location)) throw;
            // Fixed per-user name, so repeated installs overwrite the same copy.
            var alt = System.IO.Path.Combine(AppLog.Directory, "PixelPfusch.scr");
            System.IO.Directory.CreateDirectory(AppLog.Directory);
            CopyIfChanged(exe, alt);
            return alt;
        }
    }

    private static void CopyIfChanged(string from, string to)
    {
        var src = new System.IO.FileInfo(from);
        var dst = new System.IO.FileInfo(to);
        // The copy is skipped when size and write time match.
        if (dst.Exists && dst.Length == src.Length && dst.LastWriteTimeUtc == src.LastWriteTimeUtc) return;
        System.IO.File.Copy(from, to, true);
        // Copies the source timestamp so the next CopyIfChanged sees a match.
        System.IO.File.SetLastWriteTimeUtc(to, src.LastWriteTimeUtc);
    }
}
