/*
 * Turns the screensaver's command line into an immutable options record and applies its overrides
 * to loaded settings. Parse walks the arguments once. It strips one or two leading dashes, matches
 * the rest case-insensitively, and builds each new state with a with-expression. Switches that
 * take a value consume the next argument through Next. The first error stops parsing and is
 * returned in Error instead of being thrown, so callers must check it. Apply then copies only the
 * given overrides into a ScreensaverSettings and clamps them through Sanitize.
 */
using System.Globalization;

namespace PixelPfusch.Host;

/// <summary>How the screensaver attaches to the display.</summary>
public enum SaverMode
{
    /// <summary>Borderless full-screen window on every monitor – any input quits (the default).</summary>
    FullScreen,

    /// <summary>An ordinary resizable window — handy for testing.</summary>
    Windowed,

    /// <summary>Draw inside an existing X11 window (xscreensaver <c>-root</c> / <c>-window-id</c>).</summary>
    Embedded
}

/// <summary>
/// Command-line contract shared by screensaver hosts (xscreensaver conventions):
/// <list type="bullet">
/// <item><description>(no picture switch) → full screen on all displays, exits on any input</description></item>
/// <item><description><c>-window</c> → plain window</description></item>
/// <item><description><c>-root</c> → draw into the window from <c>$XSCREENSAVER_WINDOW</c></description></item>
/// <item><description><c>-window-id &lt;n&gt;</c> → draw inside an existing X11 window</description></item>
/// </list>
/// Own switches support screenshots for verification and headless testing.
/// </summary>
public sealed record SaverOptions
{
    /// <summary>
    /// German help text. It does not list the help, visual, fps, no-fps and install switches that
    /// Parse also accepts.
    /// </summary>
    public const string Usage = """
        PixelPfusch – Bildschirmschoner (macOS/Linux)

          pixelpfusch                 Vollbild auf allen Bildschirmen, beliebige Eingabe beendet
          pixelpfusch --window        im Fenster ausprobieren (Esc beendet)
          pixelpfusch -root           als xscreensaver-Hack ($XSCREENSAVER_WINDOW bzw. Root-Fenster)
          pixelpfusch -window-id ID   in ein vorhandenes X11-Fenster zeichnen

          --seed N  --workers N  --speed 0-5  --scale N  --visitors 0-3  --primary-only
                                      Einstellungen nur für diesen Start überschreiben
          --config                    Pfad der Einstellungsdatei ausgeben (legt sie bei Bedarf an)
          --screenshot DATEI.png [--after SEK]
                                      Prüfwerkzeug: Bildschirminhalt nach SEK Sekunden speichern, dann beenden
        """;

    /// <summary>
    /// When several picture switches are given, the last one wins, because each case replaces Mode.
    /// </summary>
    public SaverMode Mode { get; init; } = SaverMode.FullScreen;
    /// <summary>
    /// Stays 0 when -root finds no usable window id, because Parse falls back to 0 instead of
    /// reporting an error.
    /// </summary>
    public ulong WindowId { get; init; }
    /// <summary>
    /// These nullable values are null when the switch is absent, and Apply then keeps the file
    /// value. Their ranges are not checked here.
    /// </summary>
    public int? Seed { get; init; }
    public int? Workers { get; init; }
    public int? SpeedIndex { get; init; }
    public int? Scale { get; init; }
    public int? Visitors { get; init; }
    public bool PrimaryOnly { get; init; }
    public bool ShowConfig { get; init; }
    public bool Help { get; init; }
    public string? Screenshot { get; init; }
    /// <summary>
    /// Seconds before the screenshot. --after accepts any non-negative number in invariant culture,
    /// such as "1.5".
    /// </summary>
    public double ScreenshotAfter { get; init; } = 3;
    /// <summary>
    /// Non-null means parsing stopped at the first bad argument, and later arguments were not read.
    /// </summary>
    public string? Error { get; init; }

    public static SaverOptions Parse(IReadOnlyList<string> args, string? xscreensaverWindow = null)
    {
        var o = new SaverOptions();
        for (var i = 0; i < args.Count; i++)
        {
            var raw = args[i].Trim();
            // For example, "--Window" becomes "Window" and then "window", and "-root" becomes
            // "root". A word without dashes, such as "seed", also matches a switch.
            var bare = raw.StartsWith("--") ? raw[2..] : raw.StartsWith('-') ? raw[1..] : raw;
            string? err = null;

            switch (bare.ToLowerInvariant())
            {
                case "window":
                    o = o with { Mode = SaverMode.Windowed };
                    break;
                case "root":
                    // The window id comes from the caller rather than from the argument list, so
                    // -root consumes no extra argument.
                    o = o with { Mode = SaverMode.Embedded, WindowId = ParseWindowId(xscreensaverWindow) ?? 0 };
                    break;
                case "window-id":
                    // A missing value makes Next return null, which ParseWindowId turns into the
                    // error branch.
                    var wid = ParseWindowId(Next(args, ref i));
                    o = wid is { } w ? o with { Mode = SaverMode.Embedded, WindowId = w }
                        : o with { Error = "--window-id erwartet eine X11-Fensternummer" };
                    break;
                // On failure NextInt sets err and returns null. The error is copied into the
                // record after the switch statement.
                case "seed": o = o with { Seed = NextInt(args, ref i, "seed", ref err) }; break;
                case "workers": o = o with { Workers = NextInt(args, ref i, "workers", ref err) }; break;
                case "speed": o = o with { SpeedIndex = NextInt(args, ref i, "speed", ref err) }; break;
                case "scale": o = o with { Scale = NextInt(args, ref i, "scale", ref err) }; break;
                case "visitors": o = o with { Visitors = NextInt(args, ref i, "visitors", ref err) }; break;
                case "primary-only": o = o with { PrimaryOnly = true }; break;
                case "config": o = o with { ShowConfig = true }; break;
                case "screenshot":
                    var shot = Next(args, ref i);
                    o = shot is { Length: > 0 } ? o with { Screenshot = shot }
                        : o with { Error = "--screenshot erwartet einen Dateinamen" };
                    break;
                case "after":
                    // TryParse fails on a missing (null) value, and negative values are rejected,
                    // so both produce the error.
                    o = double.TryParse(Next(args, ref i), NumberStyles.Float, CultureInfo.InvariantCulture, out var after) && after >= 0
                        ? o with { ScreenshotAfter = after }
                        : o with { Error = "--after erwartet Sekunden" };
                    break;
                case "help" or "?" or "h":
                    o = o with { Help = true };
                    break;
                // accepted but have no effect
                case "visual":
                    // The value is consumed and discarded so it is not read as another switch.
                    _ = Next(args, ref i);
                    break;
                case "no-fps" or "install" or "fps":
                    break;
                default:
                    // The message quotes the trimmed argument as written, with its dashes and
                    // case.
                    o = o with { Error = "unbekanntes Argument: " + raw };
                    break;
            }
            if (err != null) o = o with { Error = err };
            // Returns at the first error, leaving the remaining arguments unparsed.
            if (o.Error != null) return o;
        }
        return o;
    }

    /// <summary>Accepts decimal or 0x-hex window ids.</summary>
    public static ulong? ParseWindowId(string? s)
    {
        // Zero is rejected in both forms. "0x1a" gives 26, while "0", "0x0" and a bare "0x" give
        // null.
        if (string.IsNullOrWhiteSpace(s)) return null;
        s = s.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return ulong.TryParse(s[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex) && hex != 0
                ? hex : null;
        return ulong.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var dec) && dec != 0 ? dec : null;
    }

    /// <summary>Settings for this run: the loaded file plus command-line overrides (not persisted).</summary>
    public ScreensaverSettings Apply(ScreensaverSettings s)
    {
        // Writes into the passed instance and returns that same instance, so the caller's object
        // changes too.
        if (Seed is { } seed) s.Seed = seed;
        if (Workers is { } workers) s.WorkerCount = workers;
        if (SpeedIndex is { } speed) s.SpeedIndex = speed;
        if (Scale is { } scale) s.PixelScale = scale;
        if (Visitors is { } visitors) s.Visitors = visitors;
        // Can only turn AllMonitors off. Without the switch the file value stays.
        if (PrimaryOnly) s.AllMonitors = false;
        // Clamps the overrides, so --speed 9 becomes SpeedIndex 5 and --workers 0 becomes 1.
        return s.Sanitize();
    }

    /// <summary>
    /// Moves i onto the consumed value so the loop skips it. At the end of the list it returns null
    /// and leaves i unchanged.
    /// </summary>
    private static string? Next(IReadOnlyList<string> a, ref int i) => i + 1 < a.Count ? a[++i] : null;

    private static int? NextInt(IReadOnlyList<string> a, ref int i, string name, ref string? error)
    {
        // A non-numeric value such as "--seed abc" is still consumed before the error is set.
        if (Next(a, ref i) is { } s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
            return v;
        error = "--" + name + " erwartet eine Zahl";
        return null;
    }
}
