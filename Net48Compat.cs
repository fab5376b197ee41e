using System.Reflection;

// The .NET 6+ members the sources call that neither net48, Mono nor the Polyfill package give as
// the sources mean them.

/// <summary>Windows Forms' DPI modes; net48 and Mono have no per-monitor DPI switch to set.</summary>
internal enum HighDpiMode
{
    DpiUnaware,
    SystemAware,
    PerMonitor,
    PerMonitorV2,
    DpiUnawareGdiScaled,
}

internal static class Net48Compat
{
    extension(Application)
    {
        /// <summary>False: nothing here can change the process's DPI mode.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(Environment)
    {
        /// <summary>This program's .exe (under Mono the process itself is the mono binary).</summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }
}
