/*
 * xUnit tests pinning the rules the app relies on: sunrise and sunset times including polar days,
 * and coordinate parsing from the registry. They also cover the settings migrations in
 * EnsureDefaults, the gamma ramps TintEngine writes, and GPU vendor parsing and adapter matching.
 * xUnit makes a new instance for each test, so the constructor's Profile.Reset runs before every
 * one.
 */
extern alias app;
using app::SaludVisual.Windows;
using Xunit;

namespace SaludVisual.Tests;

/// <summary>The rules the tray app's jobs rest on: sun times, stored settings, ramps, GPU filter.</summary>
public class RulesTests
{
    public RulesTests() => Profile.Reset();

    /// <summary>
    /// Converts the expected UTC instant to the local time of day and accepts up to 4 minutes of
    /// difference, so results are compared in the machine's own zone.
    /// </summary>
    private static void Near(DateTime utc, TimeSpan actualLocal)
    {
        var expected = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.Local).TimeOfDay;
        Assert.True(Math.Abs((expected - actualLocal).TotalMinutes) <= 4, $"{actualLocal} is not near {expected}");
    }

    [Fact]
    public void SunTimesMatchKnownDaysAndPolarCases()
    {
        // Madrid at the June solstice: 04:44 and 19:48 UTC; London at the December one: 08:04 and 15:53.
        var (rise, set) = SunCalculator.GetSunriseSunsetLocal(new DateTime(2024, 6, 21), 40.4168, -3.7038);
        Near(new DateTime(2024, 6, 21, 4, 44, 0, DateTimeKind.Utc), rise);
        Near(new DateTime(2024, 6, 21, 19, 48, 0, DateTimeKind.Utc), set);
        (rise, set) = SunCalculator.GetSunriseSunsetLocal(new DateTime(2024, 12, 21), 51.5074, -0.1278);
        Near(new DateTime(2024, 12, 21, 8, 4, 0, DateTimeKind.Utc), rise);
        Near(new DateTime(2024, 12, 21, 15, 53, 0, DateTimeKind.Utc), set);

        // Tromsø: polar night in December, midnight sun in June.
        Assert.Equal((TimeSpan.FromHours(12), TimeSpan.FromHours(12)), SunCalculator.GetSunriseSunsetLocal(new DateTime(2024, 12, 21), 69.65, 18.96));
        Assert.Equal((TimeSpan.Zero, new TimeSpan(23, 59, 0)), SunCalculator.GetSunriseSunsetLocal(new DateTime(2024, 6, 21), 69.65, 18.96));
    }

    [Fact]
    public void StoredCoordinatesParseWithCommaOrDotAndOnlyInRange()
    {
        // Nothing is stored after the reset, so reading fails.
        Assert.False(RegistryConfig.TryGetCoordinates(out _, out _));
        // expectedLat is checked even when parsing is refused: "91" still yields 91 while
        // returning false, and "abc" yields 0. An in-range latitude with longitude -180.5 fails on
        // the longitude alone. A stored number such as 10 is read like text.
        foreach (var (lat, lon, ok, expectedLat) in new (object, object, bool, double)[]
                 {
                     ("40,4", "-3.7", true, 40.4),
                     (" 12.5 ", "7", true, 12.5),
                     (10, "20", true, 10),
                     ("91", "0", false, 91),
                     ("0", "-180.5", false, 0),
                     ("abc", "0", false, 0),
                 })
        {
            Reg.Set(Reg.ConfigKey, "Latitude", lat);
            Reg.Set(Reg.ConfigKey, "Longitude", lon);
            Assert.Equal(ok, RegistryConfig.TryGetCoordinates(out var parsedLat, out _));
            Assert.Equal(expectedLat, parsedLat, 6);
            // Stored values count as present even when they are invalid.
            Assert.True(RegistryConfig.HasStoredCoordinates());
        }
    }

    [Fact]
    public void MigrationsFillSlidersFromIntensityOnceAndTurnToSolarWithCoordinates()
    {
        string? Config(string name) => Reg.Get(Reg.ConfigKey, name)?.ToString();

        // From intensity 1, the sliders are filled with 38 and 52 and manual tint is left off.
        Reg.Set(Reg.ConfigKey, "Intensity", 1);
        RegistryConfig.EnsureDefaults();
        Assert.Equal(("38", "52", "0"), (Config("ManualStrength"), Config("ManualTemperature"), Config("UseManualTint")));

        // Values already there are kept; manual mode without coordinates stays manual.
        Reg.Set(Reg.ConfigKey, "ManualStrength", 10);
        Reg.Set(Reg.ConfigKey, "UseManualTint", 1);
        RegistryConfig.EnsureDefaults();
        Assert.Equal(("10", "52", "1"), (Config("ManualStrength"), Config("ManualTemperature"), Config("UseManualTint")));
        // The one-time marker is written only once coordinates exist.
        Assert.Null(Config("SolarTintWithCoords_v1"));

        // With coordinates it turns to the solar schedule once; a later manual choice survives.
        RegistryConfig.SetCoordinates(40.4168, -3.7038, "ip");
        RegistryConfig.EnsureDefaults();
        Assert.Equal(("0", "1"), (Config("UseManualTint"), Config("SolarTintWithCoords_v1")));
        RegistryConfig.SetUseManualTint(true);
        // The marker set above stops the migration from switching back to solar.
        RegistryConfig.EnsureDefaults();
        Assert.Equal("1", Config("UseManualTint"));

        // A broken intensity or vendor is put back to the defaults.
        Reg.Set(Reg.ConfigKey, "Intensity", "fuerte");
        Reg.Set(Reg.ConfigKey, "GpuVendor", " ");
        RegistryConfig.EnsureDefaults();
        // "fuerte" is not accepted as text for intensity and becomes 3; a blank vendor becomes
        // Auto.
        Assert.Equal(("3", "Auto"), (Config("Intensity"), Config("GpuVendor")));
    }

    [Fact]
    public void RampsFollowTheProfileAndClampAtTheTop()
    {
        var engine = new TintEngine();
        // Each call appends one line of six numbers to Profile.GammaLog, and the last line is
        // checked. With strength 0, the three values in each half are equal.
        foreach (var (apply, expected) in new (Func<bool>, string)[]
                 {
                     (() => engine.ApplyProfile(true, 1, GpuVendorPreference.Auto), "30146 23592 15728 60057 47001 31334"),
                     (() => engine.ApplyProfile(false, 2, GpuVendorPreference.Auto), "28835 24903 14417 57446 49612 28723"),
                     // Out of range: the strongest night tint.
                     (() => engine.ApplyProfile(false, 0, GpuVendorPreference.Auto), "28835 18350 8519 57446 36556 16972"),
                     (() => engine.ApplyManual(0, 1, GpuVendorPreference.Auto), "32768 32768 32768 65280 65280 65280"),
                     // Full strength at temperature 0 lifts blue past the top, which is clamped.
                     (() => engine.ApplyManual(1, 0, GpuVendorPreference.Auto), "30801 31457 34078 61363 62668 65535"),
                 })
        {
            Assert.True(apply());
            Assert.Equal(expected, File.ReadLines(Profile.GammaLog).Last());
        }

        // With this variable set, applying returns false.
        Environment.SetEnvironmentVariable("SALUDVISUAL_STUB_REFUSE_GAMMA", "1");
        Assert.False(engine.ApplyProfile(true, 3, GpuVendorPreference.Auto));
    }

    [Fact]
    public void VendorsRoundTripAndFilterAdaptersByName()
    {
        // Every enum value must come back unchanged from its registry form.
        foreach (var vendor in Enum.GetValues(typeof(GpuVendorPreference)).Cast<GpuVendorPreference>())
            Assert.Equal(vendor, GpuVendorPreferenceExtensions.Parse(GpuVendorPreferenceExtensions.ToRegistryValue(vendor)));
        Assert.Equal(GpuVendorPreference.Intel, GpuVendorPreferenceExtensions.Parse(" intel "));
        // Null, empty, unknown names and numbers all parse to Auto; parsing trims and ignores
        // case, as " intel " shows.
        Assert.All(new[] { null, "", "Matrox", "1" }, v => Assert.Equal(GpuVendorPreference.Auto, GpuVendorPreferenceExtensions.Parse(v)));

        // Auto accepts any adapter; Amd also matches names carrying only Radeon or ATI, in any
        // case.
        Assert.True(GpuVendorPreference.Auto.MatchesAdapterString("Matrox G200"));
        Assert.True(GpuVendorPreference.Nvidia.MatchesAdapterString("NVIDIA GeForce RTX 4060"));
        Assert.All(new[] { "AMD Radeon(TM) Graphics", "Radeon RX 6600", "ati mobility" }, s => Assert.True(GpuVendorPreference.Amd.MatchesAdapterString(s)));
        Assert.True(GpuVendorPreference.Intel.MatchesAdapterString("intel(r) uhd graphics 620"));
        Assert.False(GpuVendorPreference.Amd.MatchesAdapterString("Intel(R) Corporation HD Graphics"));
        Assert.False(GpuVendorPreference.Nvidia.MatchesAdapterString("AMD Radeon"));
    }
}
