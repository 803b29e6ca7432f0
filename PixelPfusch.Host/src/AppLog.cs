using System;
using System.IO;

namespace PixelPfusch.Host;

/// <summary>
/// Logging in the player's home: log files and the round-by-round event
/// history. Every write is best-effort; logging must never be what crashes
/// the game.
/// </summary>
public static class AppLog
{
    /// <summary>
    /// Read once at type load; changes to the log directory after that are not seen.
    /// </summary>
    public static string Directory { get; } = AppPaths.LogDirectory;
    public static string FilePath { get; } = Path.Combine(Directory, "pixelpfusch.log");
    public static string? EventFile { get; set; }
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Error(string where, Exception ex) => Write("ERROR", where + ": " + ex);
    public static void Event(string message)
    {
        Write("EVENT", message);
        if (EventFile == null) return;
        // The event history shares the gate with the main log, so lines from different threads
        // never interleave.
        try { lock (Gate) File.AppendAllText(EventFile, message + Environment.NewLine); }
        catch { /* best effort */ }
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(Directory);
                var info = new FileInfo(FilePath);
                // Once the file passes about 2 MB it is deleted and restarted rather than rotated,
                // so older lines are lost.
                if (info.Exists && info.Length > 2_000_000) info.Delete();
                File.AppendAllText(FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never be what crashes the game */ }
    }
}
