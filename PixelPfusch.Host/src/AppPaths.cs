using System;
using System.IO;

namespace PixelPfusch.Host;

/// <summary>
/// Where per-user files live, following each platform's conventions
/// (XDG on Linux, Library on macOS, AppData on Windows).
/// </summary>
public static class AppPaths
{
    /// <summary>Settings and similar files the game writes.</summary>
    public static string ConfigDirectory { get; } = Resolve(config: true);

    /// <summary>Log files and round-by-round event histories.</summary>
    public static string LogDirectory { get; } = Resolve(config: false);

    /// <summary>
    /// Config and logs resolve separately only on Windows (Roaming versus Local) and macOS; on
    /// Linux they differ through the two XDG variables.
    /// </summary>
    private static string Resolve(bool config)
    {
        // Settings go to Roaming, logs to Local.
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(
                config ? Environment.SpecialFolder.ApplicationData
                       : Environment.SpecialFolder.LocalApplicationData),
                "PixelPfusch");
        // On non-Windows systems both directories hang off the home folder unless an absolute XDG
        // path overrides it.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsMacOS())
            return Path.Combine(home, "Library", config ? "Application Support" : "Logs", "PixelPfusch");
        return Path.Combine(Xdg(config ? "XDG_CONFIG_HOME" : "XDG_STATE_HOME", home,
                                config ? ".config" : Path.Combine(".local", "state")), "pixelpfusch");
    }

    internal static string Xdg(string variable, string home, string fallback)
    {
        var dir = Environment.GetEnvironmentVariable(variable);
        // A relative or blank variable is ignored and the home fallback is used, so a setting like
        // "state" never resolves against the working directory.
        return string.IsNullOrWhiteSpace(dir) || !Path.IsPathRooted(dir) ? Path.Combine(home, fallback) : dir;
    }
}
