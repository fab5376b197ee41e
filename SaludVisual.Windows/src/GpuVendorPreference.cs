/*
 * GPU adapter choice; its int value is the control panel's list index.
 */
namespace SaludVisual.Windows;

internal enum GpuVendorPreference {
    Auto,
    Nvidia,
    Amd,
    Intel,
}
