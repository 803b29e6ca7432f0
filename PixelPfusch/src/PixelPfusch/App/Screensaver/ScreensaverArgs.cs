namespace PixelPfusch.App.Screensaver;

/// <summary>How Windows launches a saver: fullscreen, tiny preview in the dialog, or the settings window.</summary>
public enum ScreensaverMode { Show, Preview, Configure }

/// <summary>Decoded screensaver command line.</summary>
public readonly record struct ScreensaverArgs(ScreensaverMode Mode, nint Window)
{
    /// <summary>/s, /l:hwnd, /p:hwnd, /c[:hwnd] with either / or - prefix and optional colon/space before the handle, plus the long --screensaver options. Anything unrecognised opens the settings.</summary>
    public static ScreensaverArgs Parse(System.Collections.Generic.IReadOnlyList<string> args)
    {
        for (var i = 0; i < args.Count; i++)
        {
            // Lowercased so "/S" and "/s" match. The handle lookahead reads the raw next argument.
            var a = args[i].Trim().ToLowerInvariant();
            switch (a)
            {
                case "--screensaver": return new(ScreensaverMode.Show, System.IntPtr.Zero);
                case "--screensaver-config": return new(ScreensaverMode.Configure, System.IntPtr.Zero);
                case "--screensaver-preview":
                    // A missing or non-numeric handle yields zero, which Start rejects.
                    return new(ScreensaverMode.Preview, Handle(i + 1 < args.Count ? args[i + 1] : null));
            }
            // Bare tokens such as a handle are skipped, and the first recognised option wins.
            if (a.Length < 2 || (a[0] != '/' && a[0] != '-')) continue;
            // Other long options, e.g. "--events", are skipped so they are not read as option 'e'.
            if (a.StartsWith("--")) continue;
            var opt = a[1];
            // "/p:1234" and "/p 1234" both give rest "1234". "/s" ignores rest.
            var rest = a.Length > 2 ? a.Substring(2).TrimStart(':', ' ') : "";
            // Only a numeric next argument is taken as the handle.
            if (rest.Length == 0 && i + 1 < args.Count && long.TryParse(args[i + 1], out _)) rest = args[i + 1];
            switch (opt)
            {
                case 's': return new(ScreensaverMode.Show, System.IntPtr.Zero);
                case 'l' or 'p': return new(ScreensaverMode.Preview, Handle(rest));
                case 'c': return new(ScreensaverMode.Configure, Handle(rest));  // own settings window
            }
        }
        return new(ScreensaverMode.Configure, System.IntPtr.Zero);
    }

    /// <summary>
    /// Parsed as long so 64-bit handles fit. Null, empty or non-numeric text gives a zero handle.
    /// </summary>
    private static nint Handle(string? s) => long.TryParse(s?.Trim(), out var v) ? new nint(v) : System.IntPtr.Zero;
}
