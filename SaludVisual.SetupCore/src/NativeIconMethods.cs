/*
 * Imports user32 DestroyIcon so the native handles created by Bitmap.GetHicon can be freed.
 */
using System.Runtime.InteropServices;

namespace SaludVisual.SetupCore;

internal static class NativeIconMethods
{
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    internal static extern bool DestroyIcon(IntPtr hIcon);
}
