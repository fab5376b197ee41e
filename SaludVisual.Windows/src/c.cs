using System;
using System.Runtime.InteropServices;

namespace SaludVisual.Windows;

internal enum GpuVendorPreference {
    Auto,
    Nvidia,
    Amd,
    Intel,
}

/// <summary>
/// The caller owns each icon handle passed here and must free it once.
/// </summary>
internal static class NativeMethods {
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    internal static extern bool DestroyIcon(nint hIcon);
}
