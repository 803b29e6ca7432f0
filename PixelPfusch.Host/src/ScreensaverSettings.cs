/*
 * Holds the screensaver preferences, stored as indented JSON in screensaver.json. Load returns
 * defaults when the file is missing, null or unreadable, logging any exception. Sanitize clamps
 * values into the ranges the lookup arrays expect. Save writes the whole object back.
 */
using System.Text.Json;

namespace PixelPfusch.Host;

/// <summary>
/// Screensaver configuration, stored in its own file.
/// </summary>
public sealed class ScreensaverSettings
{
    /// <summary>
    /// Indexed by SpeedIndex. SpeedLabels runs parallel with six entries, so both arrays must keep
    /// the same length.
    /// </summary>
    public static readonly double[] SpeedSteps = { 0.5, 1, 2, 4, 10, 30 };

    public static readonly string[] SpeedLabels =
        { "0,5× (gemütlich)", "1× (normal)", "2×", "4×", "10× (Entwicklung)", "30× (Turbo-Entwicklung)" };

    /// <summary>
    /// Indexed by Visitors, from 0 to 3.
    /// </summary>
    public static readonly string[] VisitorLabels = { "Aus", "Selten (alle ~10 min)", "Normal (alle ~5 min)", "Oft (alle ~2,5 min)" };
    public int WorkerCount { get; set; } = 6;
    public int SpeedIndex { get; set; } = 1;
    public int PixelScale { get; set; }
    public bool AllMonitors { get; set; } = true;
    public bool StartMidRound { get; set; } = true;

    /// <summary>0 = none, 1 = occasional, 2 = normal, 3 = often.</summary>
    public int Visitors { get; set; } = 2;

    /// <summary>Day/night and seasons follow the real time and place.</summary>
    public bool RealSky { get; set; } = true;

    /// <summary>
    /// Not clamped by Sanitize; any int is kept.
    /// </summary>
    public int Seed { get; set; }

    /// <summary>
    /// Level 2 and any unsanitized out-of-range value both map to 1.0.
    /// </summary>
    public double VisitorRate => Visitors switch
    {
        0 => 0,
        1 => 0.5,
        3 => 2.0,
        _ => 1.0
    };

    /// <summary>
    /// Clamps again, so an unsanitized index of 9 still gives 30.
    /// </summary>
    public double Speed => SpeedSteps[Math.Clamp(SpeedIndex, 0, SpeedSteps.Length - 1)];

    public static string FilePath => Path.Combine(AppPaths.ConfigDirectory, "screensaver.json");

    public static ScreensaverSettings Load()
    {
        try
        {
            // A file containing JSON null deserializes to null and falls through to the defaults.
            if (File.Exists(FilePath) &&
                JsonSerializer.Deserialize<ScreensaverSettings>(File.ReadAllText(FilePath)) is { } loaded)
                return loaded.Sanitize();
        }
        catch (Exception ex) { AppLog.Error("screensaver settings load", ex); }

        return new ScreensaverSettings();
    }

    /// <summary>
    /// Modifies this instance in place and returns it so callers can chain the call.
    /// </summary>
    public ScreensaverSettings Sanitize()
    {
        WorkerCount = Math.Clamp(WorkerCount, 1, 16);
        SpeedIndex = Math.Clamp(SpeedIndex, 0, SpeedSteps.Length - 1);
        PixelScale = Math.Clamp(PixelScale, 0, 8);
        Visitors = Math.Clamp(Visitors, 0, 3);
        return this;
    }

    public void Save()
    {
        try
        {
            // Creates the config directory first, because WriteAllText fails when it does not
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { AppLog.Error("screensaver settings save", ex); }
    }
}
