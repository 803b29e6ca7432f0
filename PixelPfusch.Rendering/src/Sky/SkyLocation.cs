namespace PixelPfusch.Rendering.Sky;

using System;
using System.Collections.Generic;

/// <summary>
/// Infers the observer's position from the local machine's time zone, with no network access.
/// Windows time-zone ids and a few common IANA ids are looked up in built-in tables; other IANA ids are
/// converted to their Windows id where possible, and anything else falls back to the zone's longitude.
/// Within one zone, the nearest city is close enough for painting.
/// </summary>
public static class SkyLocation
{
    /// <summary>
    /// Lookups ignore case. Each Windows zone maps to one representative city, so everyone in a
    /// zone gets the same sky position.
    /// </summary>
    static readonly Dictionary<string, (double Lat, double Lon)> Zones = new(StringComparer.OrdinalIgnoreCase)
    {
        // Europe-Africa
        ["W. Europe Standard Time"] = (52.52, 13.40), ["Central Europe Standard Time"] = (47.50, 19.04),
        ["Central European Standard Time"] = (52.23, 21.01), ["Romance Standard Time"] = (48.86, 2.35),
        ["GMT Standard Time"] = (51.51, -0.13), ["Greenwich Standard Time"] = (64.15, -21.94),
        ["E. Europe Standard Time"] = (47.01, 28.86), ["FLE Standard Time"] = (60.17, 24.94),
        ["GTB Standard Time"] = (37.98, 23.73), ["Russian Standard Time"] = (55.76, 37.62),
        ["Turkey Standard Time"] = (41.01, 28.98), ["Belarus Standard Time"] = (53.90, 27.57),
        ["Kaliningrad Standard Time"] = (54.71, 20.51), ["Morocco Standard Time"] = (34.02, -6.84),
        ["South Africa Standard Time"] = (-26.20, 28.05), ["Egypt Standard Time"] = (30.04, 31.24),
        ["W. Central Africa Standard Time"] = (6.52, 3.38), ["E. Africa Standard Time"] = (-1.29, 36.82),
        // Asia
        ["Israel Standard Time"] = (31.77, 35.21), ["Arab Standard Time"] = (24.71, 46.68),
        ["Arabian Standard Time"] = (25.20, 55.27), ["Iran Standard Time"] = (35.69, 51.39),
        ["India Standard Time"] = (28.61, 77.21), ["Pakistan Standard Time"] = (24.86, 67.01),
        ["Bangladesh Standard Time"] = (23.81, 90.41), ["SE Asia Standard Time"] = (13.76, 100.50),
        ["Singapore Standard Time"] = (1.35, 103.82), ["China Standard Time"] = (39.90, 116.40),
        ["Taipei Standard Time"] = (25.03, 121.57), ["Tokyo Standard Time"] = (35.68, 139.69),
        ["Korea Standard Time"] = (37.57, 126.98),
        // Oceania
        ["AUS Eastern Standard Time"] = (-33.87, 151.21), ["E. Australia Standard Time"] = (-27.47, 153.03),
        ["Cen. Australia Standard Time"] = (-34.93, 138.60), ["W. Australia Standard Time"] = (-31.95, 115.86),
        ["New Zealand Standard Time"] = (-36.85, 174.76),
        // North America
        ["Eastern Standard Time"] = (40.71, -74.01), ["Central Standard Time"] = (41.88, -87.63),
        ["Mountain Standard Time"] = (39.74, -104.99), ["US Mountain Standard Time"] = (33.45, -112.07),
        ["Pacific Standard Time"] = (34.05, -118.24), ["Alaskan Standard Time"] = (61.22, -149.90),
        ["Hawaiian Standard Time"] = (21.31, -157.86), ["Atlantic Standard Time"] = (44.65, -63.57),
        ["Newfoundland Standard Time"] = (47.56, -52.71), ["Central Standard Time (Mexico)"] = (19.43, -99.13),
        // South America
        ["SA Pacific Standard Time"] = (4.71, -74.07), ["SA Western Standard Time"] = (10.48, -66.90),
        ["E. South America Standard Time"] = (-23.55, -46.63), ["Argentina Standard Time"] = (-34.60, -58.38),
        ["Pacific SA Standard Time"] = (-33.45, -70.67),
        ["UTC"] = (51.48, 0.0),
    };

    /// <summary>A few common IANA ids, for systems not running Windows.</summary>
    static readonly Dictionary<string, (double Lat, double Lon)> IanaZones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Europe/Berlin"] = (52.52, 13.40), ["Europe/Vienna"] = (48.21, 16.37), ["Europe/Zurich"] = (47.37, 8.54),
        ["Europe/Amsterdam"] = (52.37, 4.90), ["Europe/Brussels"] = (50.85, 4.35), ["Europe/Luxembourg"] = (49.61, 6.13),
        ["Europe/Paris"] = (48.86, 2.35), ["Europe/Madrid"] = (40.42, -3.70), ["Europe/Lisbon"] = (38.72, -9.14),
        ["Europe/Rome"] = (41.90, 12.50), ["Europe/London"] = (51.51, -0.13), ["Europe/Dublin"] = (53.35, -6.26),
        ["Europe/Copenhagen"] = (55.68, 12.57), ["Europe/Oslo"] = (59.91, 10.75), ["Europe/Stockholm"] = (59.33, 18.07),
        ["Europe/Helsinki"] = (60.17, 24.94), ["Europe/Warsaw"] = (52.23, 21.01), ["Europe/Prague"] = (50.08, 14.44),
        ["Europe/Budapest"] = (47.50, 19.04), ["Europe/Bratislava"] = (48.15, 17.11), ["Europe/Ljubljana"] = (46.06, 14.51),
        ["Europe/Zagreb"] = (45.81, 15.98), ["Europe/Belgrade"] = (44.79, 20.45), ["Europe/Bucharest"] = (44.43, 26.10),
        ["Europe/Sofia"] = (42.70, 23.32), ["Europe/Athens"] = (37.98, 23.73), ["Europe/Istanbul"] = (41.01, 28.98),
        ["Europe/Kiev"] = (50.45, 30.52), ["Europe/Kyiv"] = (50.45, 30.52), ["Europe/Minsk"] = (53.90, 27.57),
        ["Europe/Moscow"] = (55.76, 37.62), ["Europe/Riga"] = (56.95, 24.11), ["Europe/Vilnius"] = (54.69, 25.28),
        ["Europe/Tallinn"] = (59.44, 24.75), ["Europe/Chisinau"] = (47.01, 28.86), ["Europe/Kaliningrad"] = (54.71, 20.51),
        ["Atlantic/Reykjavik"] = (64.15, -21.94),
        ["Africa/Casablanca"] = (33.57, -7.59), ["Africa/Johannesburg"] = (-26.20, 28.05), ["Africa/Cairo"] = (30.04, 31.24),
        ["Africa/Lagos"] = (6.52, 3.38), ["Africa/Nairobi"] = (-1.29, 36.82),
        ["Asia/Jerusalem"] = (31.77, 35.21), ["Asia/Riyadh"] = (24.71, 46.68), ["Asia/Dubai"] = (25.20, 55.27),
        ["Asia/Tehran"] = (35.69, 51.39), ["Asia/Kolkata"] = (22.57, 88.36), ["Asia/Calcutta"] = (22.57, 88.36),
        ["Asia/Karachi"] = (24.86, 67.01), ["Asia/Dhaka"] = (23.81, 90.41), ["Asia/Bangkok"] = (13.76, 100.50),
        ["Asia/Jakarta"] = (-6.21, 106.85), ["Asia/Singapore"] = (1.35, 103.82), ["Asia/Shanghai"] = (31.23, 121.47),
        ["Asia/Hong_Kong"] = (22.32, 114.17), ["Asia/Taipei"] = (25.03, 121.57), ["Asia/Tokyo"] = (35.68, 139.69),
        ["Asia/Seoul"] = (37.57, 126.98), ["Asia/Manila"] = (14.60, 120.98),
        ["Australia/Sydney"] = (-33.87, 151.21), ["Australia/Melbourne"] = (-37.81, 144.96),
        ["Australia/Brisbane"] = (-27.47, 153.03), ["Australia/Adelaide"] = (-34.93, 138.60),
        ["Australia/Perth"] = (-31.95, 115.86), ["Pacific/Auckland"] = (-36.85, 174.76),
        ["America/New_York"] = (40.71, -74.01), ["America/Toronto"] = (43.65, -79.38), ["America/Chicago"] = (41.88, -87.63),
        ["America/Denver"] = (39.74, -104.99), ["America/Phoenix"] = (33.45, -112.07), ["America/Los_Angeles"] = (34.05, -118.24),
        ["America/Vancouver"] = (49.28, -123.12), ["America/Anchorage"] = (61.22, -149.90), ["Pacific/Honolulu"] = (21.31, -157.86),
        ["America/Halifax"] = (44.65, -63.57), ["America/St_Johns"] = (47.56, -52.71), ["America/Mexico_City"] = (19.43, -99.13),
        ["America/Bogota"] = (4.71, -74.07), ["America/Caracas"] = (10.48, -66.90), ["America/Lima"] = (-12.05, -77.04),
        ["America/Sao_Paulo"] = (-23.55, -46.63), ["America/Argentina/Buenos_Aires"] = (-34.60, -58.38), ["America/Santiago"] = (-33.45, -70.67),
        ["Etc/UTC"] = (51.48, 0.0), ["Etc/GMT"] = (51.48, 0.0), ["UTC"] = (51.48, 0.0),
    };

    /// <summary>The observer position for a time zone: a listed city center, else its longitude at a mid latitude.</summary>
    public static GeoLocation FromTimeZone(TimeZoneInfo tz) => FromZoneId(tz.Id, tz.BaseUtcOffset);

    /// <summary>
    /// Never fails for any id: a table hit, a converted Windows id, or the offset fallback always
    /// yields a location.
    /// </summary>
    internal static GeoLocation FromZoneId(string id, TimeSpan baseUtcOffset)
    {
        // Built-in tables are tried before any conversion, so a listed IANA id keeps its own city
        // even when its Windows zone lists another (Europe/Vienna gives Vienna, not Berlin).
        if (Zones.TryGetValue(id, out var place) || IanaZones.TryGetValue(id, out place))
            return new GeoLocation(place.Lat, place.Lon);
        // Map an IANA id (Europe/Berlin, America/New_York, ...) to its Windows equivalent, where one exists.
        if (TryIanaToWindows(id, out var windowsId) && Zones.TryGetValue(windowsId, out place))
            return new GeoLocation(place.Lat, place.Lon);
        // ~15 degrees of longitude per hour of the standard offset, at a mid-latitude: the best generic guess.
        double lon = Math.Clamp(baseUtcOffset.TotalHours * 15d, -180, 180);
        // Latitude 45 is a fixed mid-latitude guess; an offset of +5:30 gives longitude 82.5, and
        // offsets beyond ±12 hours are clamped to ±180.
        return new GeoLocation(45, lon);
    }

    /// <summary>
    /// Maps an IANA time zone id (Region/City) onto its Windows time zone id; false when it is not one (a Windows id,
    /// a POSIX "EST5EDT", or an unknown region) — all of which then fall to the longitude-derived position.
    /// </summary>
    static bool TryIanaToWindows(string id, out string windowsId)
    {
        // Set before every exit so the out parameter is assigned even on the false and exception
        // paths.
        windowsId = "";
        // Only Region/City ids are attempted; Windows ids and POSIX forms such as EST5EDT have no
        // slash and go straight to the fallback.
        if (!id.Contains('/')) return false;
        try
        {
            // Both the return value and a non-null result are required before the converted id is
            // used.
            if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var converted) && converted is not null)
            {
                windowsId = converted;
                return true;
            }
        }
        catch (Exception)
        {
            // Unknown IANA id: leave it to the longitude fallback.
        }
        // Reached when conversion fails or throws; the caller then falls back to the
        // offset-derived longitude.
        return false;
    }
}
