/*
 * Parses the command line together with the XSCREENSAVER_WINDOW variable and handles help (exit
 * 0), errors (exit 2) and the config-path request before anything starts. Otherwise it applies the
 * options over the loaded settings and runs SdlSaver, returning 1 if anything throws.
 */
using System;
using PixelPfusch.Host;
using PixelPfusch.Saver;

/// <summary>
/// Bildschirmschoner-Einstieg: <c>pixelpfusch</c> = Vollbild bis zur Eingabe,
/// <c>--window</c> = im Fenster, <c>-window-id N</c> = in ein vorhandenes Fenster.
/// </summary>
internal class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        var options = SaverOptions.Parse(args, Environment.GetEnvironmentVariable("XSCREENSAVER_WINDOW"));
        if (options.Help)
        {
            Console.WriteLine(SaverOptions.Usage);
            return 0;
        }
        if (options.Error is not null)
        {
            Console.Error.WriteLine(options.Error);
            Console.Error.WriteLine(SaverOptions.Usage);
            return 2;
        }
        if (options.ShowConfig)
        {
            // A default settings file is written only when none exists, so the printed path points
            // to a real file.
            if (!File.Exists(ScreensaverSettings.FilePath)) ScreensaverSettings.Load().Save();
            Console.WriteLine(ScreensaverSettings.FilePath);
            return 0;
        }
        var settings = options.Apply(ScreensaverSettings.Load());
        AppLog.Info($"PixelPfusch screensaver starting on {Environment.OSVersion} (args: {string.Join(' ', args)})");
        try
        {
            // The using sits inside try, so Dispose frees the windows, shows the cursor and quits
            // SDL before the catch runs.
            using var saver = new SdlSaver(options, settings);
            return saver.Run();
        }
        catch (Exception e)
        {
            AppLog.Error("screensaver", e);
            Console.Error.WriteLine("PixelPfusch: " + e.Message);
            return 1;
        }
    }
}
