using System.Text.RegularExpressions;

namespace SaludVisual.Windows;

internal static class GpuVendorPreferenceExtensions
{
    /// <summary>The text stored under GpuVendor; <see cref="Parse"/> reads it back.</summary>
    public static string ToRegistryValue(this GpuVendorPreference vendor) => vendor switch
    {
        GpuVendorPreference.Nvidia => "Nvidia",
        GpuVendorPreference.Amd => "Amd",
        GpuVendorPreference.Intel => "Intel",
        _ => "Auto"
    };

    /// <summary>Ignores case and surrounding spaces; anything unknown or missing is Auto.</summary>
    public static GpuVendorPreference Parse(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "nvidia" => GpuVendorPreference.Nvidia,
        "amd" => GpuVendorPreference.Amd,
        "intel" => GpuVendorPreference.Intel,
        _ => GpuVendorPreference.Auto
    };

    /// <summary>
    /// Auto matches every adapter; a vendor matches adapters whose DeviceString carries one of its
    /// names as a word, so "ATI" does not match inside "Corporation".
    /// </summary>
    public static bool MatchesAdapterString(this GpuVendorPreference vendor, string deviceString)
    {
        string[] names = vendor switch
        {
            GpuVendorPreference.Nvidia => ["NVIDIA"],
            GpuVendorPreference.Amd => ["AMD", "Radeon", "ATI"],
            GpuVendorPreference.Intel => ["Intel"],
            _ => []
        };

        return names.Length == 0
               || names.Any(n => Regex.IsMatch(deviceString ?? string.Empty, $@"\b{n}\b", RegexOptions.IgnoreCase));
    }
}
