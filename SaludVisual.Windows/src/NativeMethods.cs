/*
 * Imports user32 DestroyIcon to free native icon handles from managed code.
 */
using System;
using System.Runtime.InteropServices;

namespace SaludVisual.Windows;

internal static class NativeMethods {
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    internal static extern bool DestroyIcon(nint hIcon);
}
