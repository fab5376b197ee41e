/*
 * Persists tint settings as values under one current-user subkey, and each getter or setter opens
 * its own handle. Readers open the key read-only and fall back to defaults when the key or value
 * is missing, not a DWORD, or out of range. Writers create the key when absent and clamp their
 * input. EnsureDefaults seeds intensity and GPU vendor, then runs the slider migration before the
 * one-time solar migration. Coordinates are written as invariant-culture strings and read back by
 * a parser that also accepts numeric values and comma decimals.
 */
using Microsoft.Win32;

namespace SaludVisual.Windows;

internal static class RegistryConfig
{
    private const string Root = @"Software\ScreenTintAuto";

    private const string IntensityName = "Intensity";
    private const string LatitudeName = "Latitude";
    private const string LongitudeName = "Longitude";
    private const string LocationSourceName = "LocationSource";
    private const string TimezoneName = "Timezone";
    private const string GpuVendorName = "GpuVendor";
    private const string UseManualTintName = "UseManualTint";
    private const string ManualStrengthName = "ManualStrength";
    private const string ManualTemperatureName = "ManualTemperature";
    private const string SolarTintCoordsMigrationFlag = "SolarTintWithCoords_v1";

    public static void EnsureDefaults()
    {
        // OpenSubKey returns null when the subkey does not exist, so CreateSubKey makes it; the
        // result stays nullable, hence every later access uses ?.
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(Root);

        // A value stored with another type, such as a string "2", does not match int and is
        // overwritten with 3.
        if (key?.GetValue(IntensityName) is not int)
        {
            key?.SetValue(IntensityName, 3, RegistryValueKind.DWord);
        }

        if (string.IsNullOrWhiteSpace(key?.GetValue(GpuVendorName) as string))
        {
            key?.SetValue(GpuVendorName, GpuVendorPreferenceExtensions.ToRegistryValue(GpuVendorPreference.Auto), RegistryValueKind.String);
        }

        // Order matters: the slider migration writes UseManualTint=0 when it is missing, so the
        // solar migration only has to clear an explicit 1.
        MigrateManualSlidersIfNeeded(key);
        MigrateSolarTintWhenCoordinates(key);
    }

    /// <summary>
    /// Si ya hay coordenadas (geoip/editar) y el modo manual aún no se configuró de forma explícita,
    /// el filtro solar es la opción por defecto. Una sola vez por instalación.
    /// </summary>
    private static void MigrateSolarTintWhenCoordinates(RegistryKey? key)
    {
        if (key == null)
        {
            return;
        }

        // A value of any type under the flag name marks the migration as done.
        if (key.GetValue(SolarTintCoordsMigrationFlag) != null)
        {
            return;
        }

        // Without valid coordinates the flag is not written, so the check repeats on every later
        // EnsureDefaults until coordinates exist.
        if (!TryGetCoordinates(out _, out _))
        {
            return;
        }

        // Only an exact 1 is cleared; other nonzero values, which GetUseManualTint still reads as
        // on, are left alone.
        if (key.GetValue(UseManualTintName) is int v && v == 1)
        {
            key.SetValue(UseManualTintName, 0, RegistryValueKind.DWord);
        }

        key.SetValue(SolarTintCoordsMigrationFlag, 1, RegistryValueKind.DWord);
    }

    /// <summary>
    /// Migración una vez: convierte Intensity 1–3 en par S/T manual; UseManual queda en 0 si no existía.
    /// Quien ya tenga ManualStrength/Temperature (p. ej. tras instalador anterior) conserva sus valores.
    /// </summary>
    private static void MigrateManualSlidersIfNeeded(RegistryKey? key)
    {
        if (key == null)
        {
            return;
        }

        if (key.GetValue(UseManualTintName) == null)
        {
            key.SetValue(UseManualTintName, 0, RegistryValueKind.DWord);
        }

        // Both values must exist to skip; if only one exists, both are overwritten from the
        // intensity preset.
        if (key.GetValue(ManualStrengthName) != null && key.GetValue(ManualTemperatureName) != null)
        {
            return;
        }

        // GetIntensity opens its own read-only handle and gives 3 for a missing or invalid value.
        // For example, Intensity 2 seeds strength 58 and temperature 66, while a missing intensity
        // seeds 78 and 80.
        int i = GetIntensity();
        int s = i switch
        {
            <= 1 => 38,
            2 => 58,
            _ => 78
        };
        int t = i switch
        {
            <= 1 => 52,
            2 => 66,
            _ => 80
        };

        key.SetValue(ManualStrengthName, s, RegistryValueKind.DWord);
        key.SetValue(ManualTemperatureName, t, RegistryValueKind.DWord);
    }

    public static bool GetUseManualTint()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: false);
        // A missing key, a missing value or a non-int value reads as off; any nonzero DWORD reads
        // as on.
        return key?.GetValue(UseManualTintName) is int v && v != 0;
    }

    public static void SetUseManualTint(bool value)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(Root);
        key?.SetValue(UseManualTintName, value ? 1 : 0, RegistryValueKind.DWord);
    }

    public static int GetManualStrength()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: false);
        // Out-of-range stored values are not clamped here; they fall back to 65, while the setter
        // clamps before writing.
        if (key?.GetValue(ManualStrengthName) is int v && v >= 0 && v <= 100)
        {
            return v;
        }

        return 65;
    }

    public static void SetManualStrength(int percent)
    {
        int p = Math.Clamp(percent, 0, 100);
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(Root);
        key?.SetValue(ManualStrengthName, p, RegistryValueKind.DWord);
    }

    public static int GetManualTemperature()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: false);
        // Same rule as strength, with 70 as the fallback.
        if (key?.GetValue(ManualTemperatureName) is int v && v >= 0 && v <= 100)
        {
            return v;
        }

        return 70;
    }

    public static void SetManualTemperature(int percent)
    {
        int p = Math.Clamp(percent, 0, 100);
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(Root);
        key?.SetValue(ManualTemperatureName, p, RegistryValueKind.DWord);
    }

    /// <summary>Activa el modo manual y fija S/T según el preset de intensidad 1–3.</summary>
    public static void ApplyLegacyIntensityPreset(int intensity1to3)
    {
        SetUseManualTint(true);
        // Values outside 1–3 take the third preset, but SetIntensity clamps separately, so 0
        // stores strength 78 and temperature 80 together with Intensity 1.
        int s = intensity1to3 switch
        {
            1 => 38,
            2 => 58,
            _ => 78
        };
        int t = intensity1to3 switch
        {
            1 => 52,
            2 => 66,
            _ => 80
        };
        SetManualStrength(s);
        SetManualTemperature(t);
        SetIntensity(intensity1to3);
    }

    public static GpuVendorPreference GetGpuVendor()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: false);
        // Interpretation of the string, including a null for a missing value, is left to
        // GpuVendorPreferenceExtensions.Parse.
        return GpuVendorPreferenceExtensions.Parse(key?.GetValue(GpuVendorName) as string);
    }

    public static void SetGpuVendor(GpuVendorPreference vendor)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(Root);
        key?.SetValue(GpuVendorName, GpuVendorPreferenceExtensions.ToRegistryValue(vendor), RegistryValueKind.String);
    }

    public static int GetIntensity()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: false);
        // 0, 4, or a non-DWORD value all read as 3.
        if (key?.GetValue(IntensityName) is int value && value >= 1 && value <= 3)
        {
            return value;
        }

        return 3;
    }

    public static void SetIntensity(int intensity)
    {
        int clamped = Math.Clamp(intensity, 1, 3);
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(Root);
        key?.SetValue(IntensityName, clamped, RegistryValueKind.DWord);
    }

    public static bool HasStoredCoordinates()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: false);
        // Only presence is checked, so unparseable or out-of-range coordinates still count here,
        // unlike in TryGetCoordinates.
        return key?.GetValue(LatitudeName) != null && key?.GetValue(LongitudeName) != null;
    }

    public static bool TryGetCoordinates(out double latitude, out double longitude)
    {
        // After a false return the outs can still hold a parsed latitude or out-of-range values,
        // so callers should use them only on true.
        latitude = 0;
        longitude = 0;
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: false);
        if (key == null)
        {
            return false;
        }

        if (!TryParseRegistryDouble(key.GetValue(LatitudeName), out latitude))
        {
            return false;
        }

        if (!TryParseRegistryDouble(key.GetValue(LongitudeName), out longitude))
        {
            return false;
        }

        // Both ranges must hold: latitude 95 with longitude 10 returns false, and a parsed "NaN"
        // fails the comparisons as well.
        return latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180;
    }

    public static string GetLocationSource()
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: false);
        return key?.GetValue(LocationSourceName) as string ?? string.Empty;
    }

    public static void SetCoordinates(double latitude, double longitude, string source)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(Root);
        // Invariant culture always writes '.' as the separator whatever the user locale, matching
        // how TryParseRegistryDouble reads the value back.
        key?.SetValue(LatitudeName, latitude.ToString(System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
        key?.SetValue(LongitudeName, longitude.ToString(System.Globalization.CultureInfo.InvariantCulture), RegistryValueKind.String);
        key?.SetValue(LocationSourceName, source, RegistryValueKind.String);
    }

    public static void SetTimezoneIfEmpty(string timeZoneId)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Root, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(Root);
        // A stored non-blank timezone is never replaced here; only a missing, non-string or
        // whitespace value is filled.
        if (string.IsNullOrWhiteSpace(key?.GetValue(TimezoneName) as string))
        {
            key?.SetValue(TimezoneName, timeZoneId, RegistryValueKind.String);
        }
    }

    /// <summary>Registry may hold real numbers as numeric values or as REG_SZ with '.' or ',' as decimal separator.</summary>
    private static bool TryParseRegistryDouble(object? value, out double result)
    {
        result = 0;
        switch (value)
        {
            case int i:
                result = i;
                return true;
            case long l:
                result = l;
                return true;
            case double d:
                result = d;
                return true;
            case float f:
                result = f;
                return true;
            // Swapping ',' for '.' makes "40,5" parse as 40.5, but a grouped value such as
            // "1.234,5" becomes "1.234.5" and fails.
            case string s when double.TryParse(s.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Float,
                              System.Globalization.CultureInfo.InvariantCulture, out result):
                return true;
            default:
                return false;
        }
    }
}
