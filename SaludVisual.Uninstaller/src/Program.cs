/*
 * Entry point that chooses between an unattended uninstall and the interactive wizard based on
 * command-line switches. In silent mode all six removal steps run with no progress reporter,
 * whatever the user would have picked in the wizard. The result is reported only through the
 * process exit code and standard error.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SaludVisual.SetupCore;

namespace SaludVisual.Uninstaller;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // GetCommandLineArgs also returns the program path as its first element, and that element
        // is scanned like the others.
        if (IsSilentMode(Environment.GetCommandLineArgs()))
        {
            RunSilentUninstall();
            return;
        }

        // Window setup happens only on the interactive path, because the silent path never creates
        // a form.
        ApplicationConfiguration.Initialize();
        Application.Run(new UninstallWizardForm());
    }

    private static bool IsSilentMode(IEnumerable<string> args)
    {
        foreach (var raw in args)
        {
            var a = raw.Trim();
            // Each argument is trimmed and then compared exactly, ignoring case. So " /S "
            // matches, but "/silent=1" does not.
            if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase)
                || a.Equals("--silent", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/quiet", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/q", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/qn", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/s", StringComparison.OrdinalIgnoreCase)
                || a.Equals("-s", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/verysilent", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static void RunSilentUninstall()
    {
        // The first step that throws skips every later step and sets exit code 1. Steps that
        // already ran are not undone.
        try
        {
            LegacyInstallScanner.StopRunningApp(null);
            LegacyInstallScanner.RemoveAutostart(null);
            LegacyInstallScanner.RemoveStartMenuShortcut(null);
            LegacyInstallScanner.RemoveArpEntry(null);
            LegacyInstallScanner.DeleteRegistryConfig(null);
            LegacyInstallScanner.DeleteInstallFolder(null);
            Environment.ExitCode = 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERROR: " + ex.Message);
            Environment.ExitCode = 1;
        }
    }
}
