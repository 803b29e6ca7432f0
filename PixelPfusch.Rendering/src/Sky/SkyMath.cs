namespace PixelPfusch.Rendering.Sky;

using Math = System.Math;

/// <summary>Observer position in degrees.</summary>
public readonly record struct GeoLocation(double Latitude, double Longitude);

/// <summary>A horizontal sky position: altitude above the horizon and azimuth (north = 0, east = 90), degrees.</summary>
public readonly record struct SkyPosition(double Altitude, double Azimuth);

/// <summary>
/// The Moon's position and illumination. <see cref="Illumination"/> is the phase's share of the disc lit by the
/// sun (0 = new, 1 = full); <see cref="Waxing"/> tells whether it is growing toward the full moon.
/// </summary>
public readonly record struct MoonState(SkyPosition Position, double Illumination, bool Waxing);

/// <summary>
/// Low-precision solar and lunar positions (Meeus). It ignores atmospheric refraction: good enough for
/// painting celestial bodies, which never needs arc-minute precision.
/// </summary>
public static class Astronomy
{
    /// <summary>The J2000.0 epoch, in UT.</summary>
    static readonly System.DateTime J2000 = new(2000, 1, 1, 12, 0, 0, System.DateTimeKind.Utc);

    /// <summary>
    /// Degrees-to-radians factor; dividing by it converts back, as the methods here do on every
    /// result.
    /// </summary>
    const double Rad = Math.PI / 180d;

    /// <summary>Days since the J2000.0 epoch.</summary>
    public static double Days(System.DateTimeOffset t) => (t.UtcDateTime - J2000).TotalDays;

    /// <summary>Wraps an angle into [0, 360) degrees.</summary>
    static double Norm(double deg)
    {
        // C# remainder keeps the sign of the dividend, so -30 % 360 is -30; the next line lifts
        // negatives into range, giving 330.
        deg %= 360d;
        return deg < 0 ? deg + 360d : deg;
    }

    /// <summary>Greenwich mean sidereal time in degrees, corrected to <paramref name="longitude"/> for local.</summary>
    public static double SiderealDegrees(System.DateTimeOffset t, double longitude)
        => Norm(280.46061837 + 360.98564736629 * Days(t) + longitude);

    /// <summary>Sun position: ecliptic longitude (with the equation of the center) and its mean anomaly.</summary>
    static double SunEclipticLongitude(double d, out double meanAnomaly)
    {
        double m = Norm(357.529 + 0.98560028 * d);
        double l = Norm(280.459 + 0.98564736 * d);
        meanAnomaly = m;
        return Norm(l + 1.915 * Math.Sin(m * Rad) + 0.02 * Math.Sin(2 * m * Rad));
    }

    /// <summary>Ecliptic (longitude, latitude) to equatorial (right ascension, declination), in degrees.</summary>
    static (double Ra, double Dec) ToEquatorial(double lon, double lat, double d)
    {
        double e = Obliquity(d) * Rad, l = lon * Rad, b = lat * Rad;
        // Atan2 keeps the quadrant of the right ascension, which a plain Atan of the ratio would
        // lose; the result is wrapped to [0, 360) on return.
        double ra = Math.Atan2(Math.Sin(l) * Math.Cos(e) - Math.Tan(b) * Math.Sin(e), Math.Cos(l));
        double dec = Math.Asin(Math.Sin(b) * Math.Cos(e) + Math.Cos(b) * Math.Sin(e) * Math.Sin(l));
        return (Norm(ra / Rad), dec / Rad);
    }

    /// <summary>
    /// Slowly decreasing obliquity: about 23.439 at J2000, dropping by 0.0146 degrees per century
    /// (36525 days times 4e-7).
    /// </summary>
    static double Obliquity(double d) => 23.439 - 4e-7 * d;

    /// <summary>Converts an equatorial position to horizontal coordinates for <paramref name="loc"/> at <paramref name="t"/>.</summary>
    public static SkyPosition Horizontal(double raDeg, double decDeg, System.DateTimeOffset t, GeoLocation loc)
        => Horizontal(raDeg, decDeg, SiderealDegrees(t, loc.Longitude), loc.Latitude);

    /// <summary>
    /// Converts an equatorial position (right ascension, declination) to horizontal coordinates (altitude,
    /// azimuth), given the local sidereal time and the latitude. It does not depend on the instant beyond the
    /// sidereal time.
    /// </summary>
    public static SkyPosition Horizontal(double raDeg, double decDeg, double lstDeg, double latitude)
    {
        double h = (lstDeg - raDeg) * Rad;
        double dec = decDeg * Rad;
        double lat = latitude * Rad;
        // Clamped because rounding can push the sum just past ±1, where Asin would return NaN.
        double sinAlt = Math.Clamp(Math.Sin(lat) * Math.Sin(dec) + Math.Cos(lat) * Math.Cos(dec) * Math.Cos(h), -1, 1);
        double alt = Math.Asin(sinAlt);
        // Azimuth measured from north through east; the negated sine term makes a body west of the
        // meridian (positive hour angle) land above 180.
        double az = Math.Atan2(-Math.Cos(dec) * Math.Sin(h), Math.Sin(dec) * Math.Cos(lat) - Math.Cos(dec) * Math.Cos(h) * Math.Sin(lat));
        return new SkyPosition(alt / Rad, Norm(az / Rad));
    }

    /// <summary>The Sun's horizontal position for <paramref name="loc"/> at <paramref name="t"/>.</summary>
    public static SkyPosition Sun(System.DateTimeOffset t, GeoLocation loc)
    {
        double d = Days(t);
        // Ecliptic latitude is passed as 0 below, since the sun stays on the ecliptic at this
        // precision.
        double lon = SunEclipticLongitude(d, out _);
        var (ra, dec) = ToEquatorial(lon, 0, d);
        return Horizontal(ra, dec, t, loc);
    }

    /// <summary>The Moon's horizontal position and its illumination/waxing for <paramref name="loc"/> at <paramref name="t"/>.</summary>
    public static MoonState Moon(System.DateTimeOffset t, GeoLocation loc)
    {
        double d = Days(t);
        double sunLon = SunEclipticLongitude(d, out double sunAnomaly);
        double l0 = Norm(218.316 + 13.176396 * d);   // mean longitude
        double m = Norm(134.963 + 13.064993 * d);    // mean anomaly
        double f = Norm(93.272 + 13.229350 * d);     // argument of latitude
        double dd = Norm(297.850 + 12.190749 * d);   // mean elongation
        // Mean longitude plus the largest periodic terms; the sum may leave [0, 360) and is
        // wrapped when passed on.
        double lon = l0
            + 6.289 * Math.Sin(m * Rad)
            + 1.274 * Math.Sin((2 * dd - m) * Rad)
            + 0.658 * Math.Sin(2 * dd * Rad)
            + 0.214 * Math.Sin(2 * m * Rad)
            - 0.186 * Math.Sin(sunAnomaly * Rad)
            - 0.114 * Math.Sin(2 * f * Rad);
        double lat = 5.128 * Math.Sin(f * Rad);
        var (ra, dec) = ToEquatorial(Norm(lon), lat, d);
        // Elongation is the moon's ecliptic longitude minus the sun's, wrapped: below 180 the moon
        // is east of the sun and its phase grows toward full.
        double elongation = Norm(lon - sunLon);
        // Lit fraction from the phase angle: elongation 0 gives 0, 90 gives 0.5, 180 gives 1, with
        // the small latitude term keeping an eclipse-free new moon just above 0.
        double illumination = (1 - Math.Cos(lat * Rad) * Math.Cos(elongation * Rad)) / 2;
        return new MoonState(Horizontal(ra, dec, t, loc), illumination, elongation < 180);
    }
}
