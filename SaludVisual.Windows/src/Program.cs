/*
 * Starts the desktop app by setting an explicit app user model ID for the process and initializing
 * the WinForms configuration. It then blocks on license activation and exits if that reports
 * false. Only after that does it install exception logging and run the tray application context
 * until it closes.
 */
using System.Runtime.InteropServices;

namespace SaludVisual.Windows;

internal static class Program
{
    private const string AppUserModelId = "SaludVisual.Windows.Desktop";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appID);

    [STAThread]
    static void Main()
    {
        // Any exception from the shell32 call is swallowed so startup continues without the ID,
        // and its int result is ignored.
        try
        {
            SetCurrentProcessExplicitAppUserModelID(AppUserModelId);
        }
        catch
        {
        }

        ApplicationConfiguration.Initialize();

        // Main is synchronous, so the check is blocked on; a false result returns before any
        // handler or UI exists.
        if (!LicenseService.EnsureActivatedAsync().GetAwaiter().GetResult())
        {
            return;
        }

        // Logging failures are swallowed so the error dialog still appears.
        Application.ThreadException += (_, args) =>
        {
            try
            {
                Log.Write("ThreadException: " + args.Exception?.ToString());
            }
            catch
            {
            }

            MessageBox.Show(args.Exception.ToString(), "SaludVisual - error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                try
                {
                    Log.Write("UnhandledException: " + exception);
                }
                catch
                {
                }
            }
        };

        // Application.Run blocks until the tray context ends; an exception escaping it is logged
        // and shown, then Main returns.
        try
        {
            Application.Run(new TrayAppContext());
        }
        catch (Exception exception)
        {
            try
            {
                Log.Write("Main: " + exception);
            }
            catch
            {
            }

            MessageBox.Show(exception.ToString(), "SaludVisual - error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
