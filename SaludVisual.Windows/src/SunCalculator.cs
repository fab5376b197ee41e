/*
 * Estimates local sunrise and sunset times of day for a date and coordinates from a solar-position
 * approximation. GetSunriseSunsetLocal turns local noon into UTC and a Julian day, takes the
 * equation of time and declination from SunPosition, and solves the hour angle for a fixed zenith.
 * It then converts the UTC minutes back to the machine's local time zone. Longitude counts east as
 * positive, because a larger value moves the UTC event earlier.
 */
namespace SaludVisual.Windows;

internal static class SunCalculator
{
    public static (TimeSpan sunrise, TimeSpan sunset) GetSunriseSunsetLocal(DateTime localDate, double latitudeDeg, double longitudeDeg)
    {
        var tz = TimeZoneInfo.Local;
        // Anchoring on local noon keeps the UTC date equal to the local date for offsets within
        // ±12 hours.
        var noonUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(new DateTime(localDate.Year, localDate.Month, localDate.Day, 12, 0, 0), DateTimeKind.Local), tz);
        var jd = JulianDayUtc(noonUtc);
        var (eqTime, decl) = SunPosition(jd);
        const double zenith = 90.833;
        var latRad = latitudeDeg * Math.PI / 180.0;
        var zenithRad = zenith * Math.PI / 180.0;
        // Declination arrives in radians and the equation of time in minutes; cosOmega is the
        // cosine of the hour angle from solar noon to sunrise.
        var cosOmega = (Math.Cos(zenithRad) - Math.Sin(latRad) * Math.Sin(decl)) / (Math.Cos(latRad) * Math.Cos(decl));

        // Noche polar o sol de medianoche: no hay orto/ocaso ese día.
        if (cosOmega > 1.0)
        {
            // The sun never reaches the zenith angle that day, so a zero-length day is returned
            // with sunrise equal to sunset.
            return (TimeSpan.FromHours(12), TimeSpan.FromHours(12));
        }

        if (cosOmega < -1.0)
        {
            // The sun stays up all day; like the case above, these times are returned as is,
            // without time-zone conversion.
            return (TimeSpan.Zero, TimeSpan.FromHours(23).Add(TimeSpan.FromMinutes(59)));
        }

        var omega = Math.Acos(cosOmega) * 180.0 / Math.PI;
        // Each degree is 4 minutes: longitude 0, omega 90 and eqTime 0 give sunrise at 360 and
        // sunset at 1080, that is 06:00 and 18:00 UTC.
        var sunriseMinutes = 720.0 - 4.0 * (longitudeDeg + omega) - eqTime;
        var sunsetMinutes = 720.0 - 4.0 * (longitudeDeg - omega) - eqTime;
        // Wrapping can put sunset before sunrise: at longitude -150 with omega 90, sunrise is 960
        // and sunset 1680 wraps to 240, which the check below moves to the next day.
        sunriseMinutes = NormalizeMinutes(sunriseMinutes);
        sunsetMinutes = NormalizeMinutes(sunsetMinutes);
        var utcMidnight = new DateTime(noonUtc.Year, noonUtc.Month, noonUtc.Day, 0, 0, 0, DateTimeKind.Utc);
        var sunriseUtc = utcMidnight.AddMinutes(sunriseMinutes);
        var sunsetUtc = utcMidnight.AddMinutes(sunsetMinutes);
        // Si el ocaso queda antes del orto en UTC, pasa al día siguiente.
        if (sunsetUtc <= sunriseUtc)
        {
            sunsetUtc = sunsetUtc.AddDays(1);
        }

        // Only TimeOfDay is kept, so the date of each converted instant is dropped.
        var sunrise = TimeZoneInfo.ConvertTimeFromUtc(sunriseUtc, tz).TimeOfDay;
        var sunset = TimeZoneInfo.ConvertTimeFromUtc(sunsetUtc, tz).TimeOfDay;
        return (sunrise, sunset);
    }

    private static double NormalizeMinutes(double minutes)
    {
        while (minutes < 0)
        {
            minutes += 1440.0;
        }

        while (minutes >= 1440.0)
        {
            minutes -= 1440.0;
        }

        return minutes;
    }

    private static double JulianDayUtc(DateTime utc)
    {
        var year = utc.Year;
        var month = utc.Month;
        // January and February count as months 13 and 14 of the previous year, and b applies the
        // Gregorian correction.
        if (month <= 2)
        {
            year -= 1;
            month += 12;
        }

        var a = Math.Floor(year / 100.0);
        var b = 2 - a + Math.Floor(a / 4.0);
        // The fractional day uses hours, minutes and seconds and ignores milliseconds.
        var day = utc.Day + (utc.Hour + (utc.Minute + (utc.Second / 60.0)) / 60.0) / 24.0;
        return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;
    }

    /// <summary>
    /// Angles are kept in degrees and converted at each trigonometric call, except the declination,
    /// which is returned in radians from Asin.
    /// </summary>
    private static (double eq, double decl) SunPosition(double jd)
    {
        var t = (jd - 2451545.0) / 36525.0;
        // The % operator keeps the sign, so a negative t can leave l0 negative; the check below
        // brings it back into 0–360.
        var l0 = (280.46646 + t * (36000.76983 + t * 0.0003032)) % 360;
        if (l0 < 0)
        {
            l0 += 360;
        }

        var m = 357.52911 + t * (35999.05029 - 0.0001537 * t);
        var e = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
        var c = Math.Sin(DegToRad(m)) * (1.914602 - t * (0.004817 + 0.000014 * t))
                + Math.Sin(DegToRad(2 * m)) * (0.019993 - 0.000101 * t)
                + Math.Sin(DegToRad(3 * m)) * 0.000289;
        var sunTrueLong = l0 + c;
        var omega = 125.04 - 1934.136 * t;
        var lambda = sunTrueLong - 0.00569 - 0.00478 * Math.Sin(DegToRad(omega));
        var meanObliq = 23 + (26 + ((21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60)) / 60;
        var obliq = meanObliq + 0.00256 * Math.Cos(DegToRad(omega));
        var decl = Math.Asin(Math.Sin(DegToRad(obliq)) * Math.Sin(DegToRad(lambda)));
        var y = Math.Tan(DegToRad(obliq / 2)) * Math.Tan(DegToRad(obliq / 2));
        var eqTime = 4 * RadToDeg(y * Math.Sin(2 * DegToRad(l0)) - 2 * e * Math.Sin(DegToRad(m))
                                 + 4 * e * y * Math.Sin(DegToRad(m)) * Math.Cos(2 * DegToRad(l0))
                                 - 0.5 * y * y * Math.Sin(4 * DegToRad(l0)) - 1.25 * e * e * Math.Sin(2 * DegToRad(m)));
        return (eqTime, decl);
    }

    private static double DegToRad(double d) => d * Math.PI / 180.0;

    private static double RadToDeg(double r) => r * 180.0 / Math.PI;
}
