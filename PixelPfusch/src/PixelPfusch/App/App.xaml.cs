using System.Threading;
using PixelPfusch.App.Screensaver;
using PixelPfusch.Host;

namespace PixelPfusch.App;

public partial class App : System.Windows.Application
{
    /// <summary>Second instances find this and exit (only one live saver).</summary>
    public const string ScreensaverMutexName = "PixelPfusch.Screensaver.v1";

    private Mutex? _single;
    private ScreensaverHost? _screensaver;

    private void OnStartup(object sender, System.Windows.StartupEventArgs e)
    {
        // A trailing "--events" with no path after it is ignored, and the event file stays unset.
        var args = e.Args;
        var eventsIndex = System.Array.IndexOf(args, "--events");
        if (eventsIndex >= 0 && eventsIndex + 1 < args.Length)
            AppLog.EventFile = args[eventsIndex + 1];

        // Every unhandled UI exception is logged and marked handled so the saver keeps running.
        DispatcherUnhandledException += (_, ex) =>
        {
            AppLog.Error("unhandled", ex.Exception);
            ex.Handled = true;
        };

        var saverArgs = ScreensaverArgs.Parse(args);
        AppLog.Info($"screensaver mode {saverArgs.Mode} window={saverArgs.Window} (args: {string.Join(' ', args)})");
        var settings = ScreensaverSettings.Load();

        if (saverArgs.Mode == ScreensaverMode.Configure)
        {
            // Configure gets its own modal window.
            new ScreensaverSettingsWindow(settings, saverArgs.Window).ShowDialog();
            // Configure mode never creates a host, so the process ends once the dialog closes.
            Shutdown();
            return;
        }
        if (saverArgs.Mode == ScreensaverMode.Show)
        {
            // Only Show mode takes the mutex. Preview and Configure instances can run alongside a
            // full-screen saver.
            _single = new Mutex(true, ScreensaverMutexName, out var owned);
            if (!owned)
            {
                // a running saver always wins; only one runs at a time
                AppLog.Info("Screensaver already running – exiting.");
                Shutdown();
                return;
            }
        }

        _screensaver = new ScreensaverHost(saverArgs, settings);
        _screensaver.Start();
    }

    private void OnExit(object sender, System.Windows.ExitEventArgs e)
    {
        // The host is disposed first so windows close and the cursor returns before the mutex lets
        // another saver start.
        _screensaver?.Dispose();
        _single?.Dispose();
        AppLog.Event("exit");
    }
}
