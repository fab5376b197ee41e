/*
 * Entry point of the installer: a silent switch on the command line runs an unattended install
 * that writes errors to standard error and reports through the process exit code; otherwise the
 * WinForms wizard is shown. The silent path resolves the payload folder, runs a fixed sequence of
 * LegacyInstallScanner steps, and then removes any temporary extraction folder.
 */
using System.IO;
using SaludVisual.SetupCore;

namespace SaludVisual.Installer;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        if (IsSilentMode(Environment.GetCommandLineArgs()))
        {
            RunSilentInstall();
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new InstallWizardForm());
    }

    private static bool IsSilentMode(IEnumerable<string> args)
    {
        foreach (var raw in args)
        {
            var a = raw.Trim();
            if (a.Equals("/silent", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("--silent", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/quiet", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/q", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/qn", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/s", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("-s", StringComparison.OrdinalIgnoreCase) ||
                a.Equals("/verysilent", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static void RunSilentInstall()
    {
        try
        {
            var payload = InstallerPayloadResolver.ResolvePayloadDirectory(out var tempExtractDir);
            if (String.IsNullOrWhiteSpace(payload))
            {
                Console.Error.WriteLine("ERROR: no se encontro payload SaludVisual.exe.");
                // Exit codes: 2 means no payload was found, 1 means an exception was thrown, and 0
                // means success.
                Environment.ExitCode = 2;
                return;
            }

            try
            {
                // The order matters: the running app is stopped and the old autostart entry,
                // folder and registry config are removed before the payload is copied. If any step
                // throws, the later steps are skipped and the outer catch sets exit code 1.
                LegacyInstallScanner.StopRunningApp(null);
                LegacyInstallScanner.RemoveAutostart(null);
                LegacyInstallScanner.DeleteInstallFolder(null);
                LegacyInstallScanner.DeleteRegistryConfig(null);
                LegacyInstallScanner.CopyPayload(payload, null);
                LegacyInstallScanner.RegisterAutostart(null);
                LegacyInstallScanner.RegisterArpEntry(null);
                LegacyInstallScanner.CreateStartMenuShortcut(null);
                LegacyInstallScanner.TryLaunchInstalledApp(null);
            }
            finally
            {
                TryDeleteDir(tempExtractDir);
            }

            Environment.ExitCode = 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("ERROR: " + ex.Message);
            Environment.ExitCode = 1;
        }
    }

    private static void TryDeleteDir(string? dir)
    {
        if (String.IsNullOrWhiteSpace(dir))
            return;
        try
        {
            // The delete is recursive, and failures are ignored so that cleanup never changes the
            // exit code.
            Directory.Delete(dir, true);
        }
        catch { }
    }
}
