/*
 * Tints the whole display by loading a per-channel gamma ramp through GDI. A day/night profile
 * with an intensity, or a manual strength and temperature, becomes three channel multipliers.
 * BuildRamp turns these into 256 entries per channel. TryApplyRamp tries adapters matching the
 * vendor preference first, then every adapter, then the screen DC and each monitor enumerated from
 * it. The public apply methods repeat that chain up to five times. The fallback hands the ramp and
 * its success flag to the monitor callback through static fields.
 */
using System.Runtime.InteropServices;

namespace SaludVisual.Windows;

/// <summary>Aplica rampas de gamma del sistema. Reintenta varias veces porque al regreso del modo suspender, Windows tarda unos segundos en reasignar dispositivos (DC inválido).</summary>
internal sealed class TintEngine
{
    /// <summary>
    /// Bit in StateFlags that marks an adapter or monitor as part of the desktop; entries without
    /// it are skipped in both enumeration loops.
    /// </summary>
    private const uint DisplayDeviceAttachedToDesktop = 0x1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        /// <summary>
        /// cb must hold the marshalled size of this struct before each EnumDisplayDevices call,
        /// which is why both loops set it on every new instance.
        /// </summary>
        public int cb;
        /// <summary>
        /// The strings are inline fixed-length Unicode buffers, so the struct has a fixed native
        /// size that matches the layout the API fills in.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DeviceKey;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [DllImport("gdi32.dll", EntryPoint = "CreateDCW", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateDC(string? lpszDriver, string? lpszDevice, string? lpszOutput, IntPtr lpInitData);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern bool SetDeviceGammaRamp(IntPtr hdc, ref RAMP lpRamp);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDc);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(IntPtr hdc, IntPtr lprcClip, MonitorEnumProc lpfnEnum, IntPtr dwData);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool MonitorEnumProc(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData);

    private static RAMP s_enumRamp;
    /// <summary>
    /// Set by the callback when any monitor DC accepts the ramp; it is cleared before each
    /// enumeration so an earlier success cannot carry over.
    /// </summary>
    private static bool s_enumAnySuccess;

    private static bool OnMonitorEnum(IntPtr hMonitor, IntPtr hdcMonitor, IntPtr lprcMonitor, IntPtr dwData)
    {
        // Monitors with a zero DC are skipped, and returning true keeps the enumeration going, so
        // a failure on one monitor does not stop the rest.
        if (hdcMonitor != IntPtr.Zero && SetDeviceGammaRamp(hdcMonitor, ref s_enumRamp))
            s_enumAnySuccess = true;
        return true;
    }

    /// <summary>
    /// Holding the delegate in a static field keeps it alive while native code calls it, and one
    /// instance serves every enumeration.
    /// </summary>
    private static readonly MonitorEnumProc EnumMonitorsCallback = OnMonitorEnum;

    /// <param name="gpuVendor">Preferencia de adaptador (p. ej. Intel en laptops híbridas).</param>
    public bool ApplyProfile(bool isNight, int intensity, GpuVendorPreference gpuVendor)
    {
        var (rMul, gMul, bMul) = GetMultipliers(isNight, intensity);
        // There are five attempts with a 150 ms sleep after each failure, including the last, so a
        // total failure blocks the caller for about 750 ms plus the apply time.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (TryApplyRamp(rMul, gMul, bMul, gpuVendor))
                return true;
            Thread.Sleep(150);
        }
        return false;
    }

    /// <summary>Aplica tinte manual usando fuerza y temperatura en escala 0-1.</summary>
    public bool ApplyManual(double strength01, double temperature01, GpuVendorPreference gpuVendor)
    {
        var (rMul, gMul, bMul) = GetManualMultipliers(strength01, temperature01);
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (TryApplyRamp(rMul, gMul, bMul, gpuVendor))
                return true;
            Thread.Sleep(150);
        }
        return false;
    }

    private static (double rMul, double gMul, double bMul) GetManualMultipliers(double strength01, double temperature01)
    {
        var s = Math.Clamp(strength01, 0, 1);
        // Both inputs are clamped, so out-of-range values behave as 0 or 1.
        var t = Math.Clamp(temperature01, 0, 1);

        // The neutral end is not exactly 1.0, and its blue is above 1.0. At s = 1 and t = 0, blue
        // is therefore boosted and the highest ramp entries clamp at 65535.
        var neutral = (r: 0.94, g: 0.96, b: 1.04);
        var warm = (r: 0.82, g: 0.68, b: 0.36);

        // Temperature interpolates linearly from neutral to warm: at t = 0.5, r = 0.94 + (0.82 -
        // 0.94) * 0.5 = 0.88, g = 0.82 and b = 0.70. Strength then pulls each channel toward 1.0,
        // so s = 0.5 gives r = 1 + (0.88 - 1) * 0.5 = 0.94, and s = 0 gives 1.0 for all three
        // whatever t is.
        var rRaw = neutral.r + (warm.r - neutral.r) * t;
        var gRaw = neutral.g + (warm.g - neutral.g) * t;
        var bRaw = neutral.b + (warm.b - neutral.b) * t;

        // Multiplicador neutro = 1.0, aplicando solo la fuerza elegida por el usuario.
        return (
            1.0 + (rRaw - 1.0) * s,
            1.0 + (gRaw - 1.0) * s,
            1.0 + (bRaw - 1.0) * s);
    }

    /// <summary>
    /// This makes a single attempt and discards the result; multipliers of 1.0 build the identity
    /// ramp i * 256.
    /// </summary>
    public void RestoreNeutralGamma(GpuVendorPreference gpuVendor)
        => TryApplyRamp(1.0, 1.0, 1.0, gpuVendor);

    private static (double rMul, double gMul, double bMul) GetMultipliers(bool isNight, int intensity)
    {
        // Day intensities 1 to 3 are progressively warmer. Any other value, including 0 or
        // negatives, gets the strongest tint, the same one as the night default.
        if (!isNight)
        {
            return intensity switch
            {
                1 => (0.92, 0.82, 0.54),
                2 => (0.88, 0.76, 0.44),
                3 => (0.84, 0.70, 0.34),
                _ => (0.88, 0.56, 0.26)
            };
        }

        // Night has two named levels; 3 and every other value use the strongest tint.
        return intensity switch
        {
            1 => (0.92, 0.72, 0.48),
            2 => (0.90, 0.64, 0.36),
            _ => (0.88, 0.56, 0.26)
        };
    }

    private static bool TryApplyRamp(double rMul, double gMul, double bMul, GpuVendorPreference gpuVendor)
    {
        // The ramp is built once and reused by all three stages.
        var ramp = BuildRamp(rMul, gMul, bMul);
        if (TryApplyViaDisplayDevices(ref ramp, gpuVendor))
            return true;

        // Auto has already covered every adapter, so the unfiltered retry runs only when a
        // specific vendor was requested.
        if (gpuVendor != GpuVendorPreference.Auto)
        {
            Log.Write($"GPU {gpuVendor}: sin exito con filtro; probando todos los adaptadores (Automatico).");
            if (TryApplyViaDisplayDevices(ref ramp, GpuVendorPreference.Auto))
                return true;
        }

        return ApplyRampFallback(ref ramp);
    }

    /// <summary>Filtra por nombre de adaptador (gráfica) y aplica gamma en cada monitor.</summary>
    private static bool TryApplyViaDisplayDevices(ref RAMP ramp, GpuVendorPreference vendorFilter)
    {
        var ok = false;
        var cb = Marshal.SizeOf<DISPLAY_DEVICE>();
        uint deviceIndex = 0;

        while (true)
        {
            var adapter = new DISPLAY_DEVICE { cb = cb };
            if (!EnumDisplayDevices(null, deviceIndex, ref adapter, 0))
                break;
            // Incrementing before the skip checks keeps a continue from revisiting the same index.
            deviceIndex++;
            if ((adapter.StateFlags & DisplayDeviceAttachedToDesktop) == 0)
                continue;
            if (!vendorFilter.MatchesAdapterString(adapter.DeviceString))
                continue;

            uint monIdx = 0;
            while (true)
            {
                var mon = new DISPLAY_DEVICE { cb = cb };
                // Passing the adapter name lists the monitors attached to it; the loop ends when
                // the index runs past the last one.
                if (!EnumDisplayDevices(adapter.DeviceName, monIdx, ref mon, 0))
                    break;
                monIdx++;
                if ((mon.StateFlags & DisplayDeviceAttachedToDesktop) == 0)
                    continue;
                if (string.IsNullOrEmpty(mon.DeviceName))
                    continue;

                // The DC is made for the display (the adapter's name); a monitor's name gives none.
                var hdc = CreateDC(null, adapter.DeviceName, null, IntPtr.Zero);
                // A zero handle skips only this monitor and does not end the pass.
                if (hdc == IntPtr.Zero)
                    continue;
                try
                {
                    // A DC is created for each attached monitor, so an adapter driving two
                    // monitors has its ramp set twice. ok becomes true if any of those calls
                    // succeeds.
                    if (SetDeviceGammaRamp(hdc, ref ramp))
                        ok = true;
                }
                finally
                {
                    // The DC is deleted even if the gamma call throws, so each created DC is
                    // released once.
                    DeleteDC(hdc);
                }
            }
        }

        return ok;
    }

    private static bool ApplyRampFallback(ref RAMP ramp)
    {
        var ok = false;
        // GetDC with a zero window returns a DC for the whole screen, which is paired with
        // ReleaseDC rather than DeleteDC.
        var screen = GetDC(IntPtr.Zero);
        if (screen != IntPtr.Zero)
        {
            try
            {
                if (SetDeviceGammaRamp(screen, ref ramp))
                    ok = true;

                // The fallback succeeds if either the screen DC or any single monitor accepts the
                // ramp. Each monitor's DC comes from the screen DC; a null DC would give none.
                s_enumRamp = ramp;
                s_enumAnySuccess = false;
                EnumDisplayMonitors(screen, IntPtr.Zero, EnumMonitorsCallback, IntPtr.Zero);
                if (s_enumAnySuccess)
                    ok = true;
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, screen);
            }
        }

        return ok;
    }

    private static RAMP BuildRamp(double rMul, double gMul, double bMul)
    {
        var ramp = new RAMP
        {
            Red = new ushort[256],
            Green = new ushort[256],
            Blue = new ushort[256]
        };

        // The identity value is i * 256, so entry 255 is 65280 rather than 65535. A multiplier
        // scales it: i = 128 with 0.5 gives 32768 * 0.5 = 16384.
        for (var i = 0; i < 256; i++)
        {
            var baseValue = i * 256.0;
            ramp.Red[i] = ClampToUShort(baseValue * rMul);
            ramp.Green[i] = ClampToUShort(baseValue * gMul);
            ramp.Blue[i] = ClampToUShort(baseValue * bMul);
        }

        return ramp;
    }

    private static ushort ClampToUShort(double value)
    {
        // Values above 65535 saturate, such as 255 * 256 * 1.04 = 67891, and the cast truncates
        // fractions.
        if (value < 0)
            return 0;
        if (value > ushort.MaxValue)
            return ushort.MaxValue;
        return (ushort)value;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RAMP
    {
        /// <summary>
        /// The three consecutive 256-entry arrays form the 3 x 256 WORD block that
        /// SetDeviceGammaRamp reads. BuildRamp always allocates exactly 256 entries per channel.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public ushort[] Red;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public ushort[] Green;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public ushort[] Blue;
    }
}
