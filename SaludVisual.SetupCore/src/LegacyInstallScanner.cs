/*
 * Supports per-user install and removal of the tray app under LocalApplicationData\SaludVisual.
 * Scan only reads: it looks for running SaludVisual processes, the Run values, the install folder
 * and the HKCU\Software\ScreenTintAuto key, and records flags and Spanish messages in a
 * LegacyScanResult. The removal steps (StopRunningApp, RemoveAutostart, DeleteInstallFolder,
 * DeleteRegistryConfig, RemoveArpEntry, RemoveStartMenuShortcut) undo what Scan finds. The install
 * steps all build their paths from InstallDirectory, and those that need SaludVisual.exe there
 * (ARP icon and version, shortcuts, launch) quietly skip their work when it is missing, so
 * CopyPayload must run first for them to take effect. All registry work is under
 * HKEY_CURRENT_USER, and most steps swallow exceptions, while CopyPayload and DeleteInstallFolder
 * report failure by throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SaludVisual.SetupCore;

/// <summary>
/// What Scan found: one flag per kind of leftover, the Run values read, and a message for each
/// finding.
/// </summary>
public sealed class LegacyScanResult
{
    /// <summary>
    /// Scan always leaves at least one line here, because when nothing is detected it adds a single
    /// "nothing found" message.
    /// </summary>
    public List<string> Messages { get; } = new();

    public bool HasRunningProcess { get; set; }

    public bool HasLocalInstallFolder { get; set; }

    public bool HasRegistryConfig { get; set; }

    /// <summary>Lista de (nombreValor, línea completa del Run) antes de borrar.</summary>
    public List<(string ValueName, string CommandLine)> RunEntries { get; } = new();

    /// <summary>
    /// Run entries have no flag of their own, so their count is checked directly; any single
    /// finding makes this true.
    /// </summary>
    public bool HasAnythingToClean =>
        HasRunningProcess || HasLocalInstallFolder || HasRegistryConfig || RunEntries.Count > 0;
}

/// <summary>
/// Detecta instalaciones previas, procesos en ejecución y claves <c>Run</c> (nombres actuales y legados).
/// </summary>
public static class LegacyInstallScanner
{
    /// <summary>
    /// Event id and flags passed to SHChangeNotify in NotifyShellIconRefresh; with ShcnfIdList both
    /// item pointers are passed as zero.
    /// </summary>
    private const uint ShcneAssocChanged = 0x0800_0000;
    private const uint ShcnfIdList = 0;
    /// <summary>
    /// Scan and RemoveAutostart go through both names, while RegisterAutostart writes only
    /// "SaludVisual".
    /// </summary>
    private static readonly string[] RunValueNames = { "SaludVisual", "ScreenTintAuto" };

    /// <summary>
    /// Computed again on every access and shared by every install and removal step, for example
    /// %LOCALAPPDATA%\SaludVisual.
    /// </summary>
    public static string InstallDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SaludVisual");

    /// <summary>
    /// Written by RegisterArpEntry; RemoveArpEntry deletes the same "SaludVisual" subkey through
    /// its parent Uninstall key.
    /// </summary>
    private const string UninstallKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SaludVisual";

    private const string StartMenuShortcutFileName = "Salud Visual.lnk";

    private const string FallbackDisplayName = "Salud Visual";

    private const string FallbackPublisher = "Laura Mendez Soto";

    /// <summary>
    /// Reads processes, registry and file system without changing anything, so it can run before
    /// the user confirms a cleanup.
    /// </summary>
    public static LegacyScanResult Scan()
    {
        var r = new LegacyScanResult();

        // Every matching process sets the flag and adds its own message, so two instances give two
        // lines.
        foreach (var p in Process.GetProcessesByName("SaludVisual"))
        {
            r.HasRunningProcess = true;
            // If reading the process Id throws, a message without the PID is used.
            try
            {
                r.Messages.Add($"Aplicacion en ejecucion (PID {p.Id}). Se cerrara antes de instalar.");
            }
            catch
            {
                r.Messages.Add("Aplicacion SaludVisual en ejecucion. Se cerrara antes de instalar.");
            }
        }

        // Opened read-only; when the Run key does not exist, no entries are recorded.
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", false))
        {
            if (run is not null)
            {
                foreach (var valueName in RunValueNames)
                {
                    var o = run.GetValue(valueName);
                    // Values that are not strings, or are blank, are skipped and add nothing to
                    // RunEntries.
                    if (o is not string s || string.IsNullOrWhiteSpace(s))
                        continue;

                    // The unquoted path is used only in the message; RunEntries keeps the command
                    // line exactly as stored.
                    var path = Unquote(s);
                    r.RunEntries.Add((valueName, s));
                    r.Messages.Add($"Inicio automatico \"{valueName}\": {path}");
                }
            }
        }

        var dir = InstallDirectory;
        if (Directory.Exists(dir))
        {
            r.HasLocalInstallFolder = true;
            try
            {
                // Counts files and subfolders recursively; if listing fails partway (for example
                // on a folder it cannot read), the message is written without a count.
                var n = Directory.GetFileSystemEntries(dir, "*", SearchOption.AllDirectories).Length;
                r.Messages.Add($"Carpeta de instalacion existente: {dir} ({n} elementos)");
            }
            catch
            {
                r.Messages.Add($"Carpeta de instalacion existente: {dir}");
            }
        }

        // Only the key's existence matters; its values are not read.
        using (var cfg = Registry.CurrentUser.OpenSubKey(@"Software\ScreenTintAuto", false))
        {
            if (cfg is not null)
            {
                r.HasRegistryConfig = true;
                r.Messages.Add("Configuracion anterior: HKCU\\Software\\ScreenTintAuto");
            }
        }

        // Only reached with an empty list when none of the checks above found anything.
        if (r.Messages.Count == 0)
            r.Messages.Add("No se detectaron restos de instalaciones anteriores en esta cuenta de usuario.");

        return r;
    }

    /// <summary>
    /// Registro de Agregar/Quitar programas en HKCU.
    /// </summary>
    public static void RegisterArpEntry(IProgress<string> progress)
    {
        // Fills the Uninstall key so the app appears in Add/Remove Programs for the current user.
        progress?.Report("Registrando entrada en Agregar/Quitar programas...");
        var main = Path.Combine(InstallDirectory, "SaludVisual.exe");
        var uninstaller = Path.Combine(InstallDirectory, "DesinstalarSaludVisual.exe");

        // CreateSubKey opens the key if it already exists, so running this again overwrites the
        // values instead of adding a second entry.
        using var k = Registry.CurrentUser.CreateSubKey(UninstallKeyPath, true);
        if (k is null)
            return;

        k.SetValue("DisplayName", FallbackDisplayName, RegistryValueKind.String);
        k.SetValue("Publisher", FallbackPublisher, RegistryValueKind.String);
        // Taken from the installed exe's version resource, or a fixed fallback string when that
        // cannot be read.
        k.SetValue("DisplayVersion", ResolveDisplayVersion(), RegistryValueKind.String);
        k.SetValue("InstallLocation", InstallDirectory, RegistryValueKind.String);
        // Eight digits, year then month then day, taken from UTC time.
        k.SetValue("InstallDate", DateTime.UtcNow.ToString("yyyyMMdd"), RegistryValueKind.String);
        // NoModify and NoRepair set to 1 hide the Change and Repair actions; WindowsInstaller 0
        // marks the entry as not an MSI install.
        k.SetValue("NoModify", 1, RegistryValueKind.DWord);
        k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        k.SetValue("WindowsInstaller", 0, RegistryValueKind.DWord);

        // Both uninstall commands are written only when the uninstaller was copied beside the app,
        // and both pass /silent with the path quoted.
        if (File.Exists(uninstaller))
        {
            k.SetValue(
                "UninstallString",
                $"\"{uninstaller}\" /silent",
                RegistryValueKind.String);
            k.SetValue(
                "QuietUninstallString",
                $"\"{uninstaller}\" /silent",
                RegistryValueKind.String);
        }

        // The icon points at the exe itself and is set only if the exe is present.
        if (File.Exists(main))
            k.SetValue("DisplayIcon", main, RegistryValueKind.String);
    }

    /// <summary>
    /// Accesos al menú Inicio y al escritorio (.lnk). Preferimos API oficial del shell con fallback a WSH.
    /// </summary>
    public static void CreateStartMenuShortcut(IProgress<string> progress)
    {
        progress?.Report("Creando accesos directos para iniciar Salud Visual...");

        var main = Path.Combine(InstallDirectory, "SaludVisual.exe");

        // Without the copied exe, no shortcut is created and the icon refresh is skipped too.
        if (!File.Exists(main))
            return;

        // Per-user Start Menu Programs folder, built from roaming AppData.
        var programsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft",
            "Windows",
            "Start Menu",
            "Programs");
        // Creating the folder first prevents a failed save when the Programs folder is absent.
        Directory.CreateDirectory(programsDir);

        // The same file name is used in the Start Menu and on the desktop, which
        // RemoveStartMenuShortcut relies on to find both.
        TryCreateShortcut(Path.Combine(programsDir, StartMenuShortcutFileName), main);

        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!string.IsNullOrWhiteSpace(desktop))
            TryCreateShortcut(Path.Combine(desktop, StartMenuShortcutFileName), main);

        // Sent once after both shortcuts so Explorer picks up the new icons.
        NotifyShellIconRefresh();
    }

    /// <summary>
    /// Inicia la aplicación instalada (queda en la bandeja). Los errores se ignoran.
    /// </summary>
    public static void TryLaunchInstalledApp(IProgress<string> progress)
    {
        progress?.Report("Iniciando Salud Visual (bandeja)...");
        try
        {
            var main = Path.Combine(InstallDirectory, "SaludVisual.exe");
            if (!File.Exists(main))
                return;

            // Started through the shell as a separate process with the install folder as its
            // working directory; a missing exe or any start failure is ignored.
            Process.Start(new ProcessStartInfo(main)
            {
                UseShellExecute = true,
                WorkingDirectory = InstallDirectory,
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tras instalar o desinstalar accesos directos, Explorador y menú Inicio suelen
    /// seguir mostrando el icono en caché hasta reiniciar sesión. Notificar evita tener que cerrar sesión.
    /// </summary>
    private static void NotifyShellIconRefresh()
    {
        // Any failure here is ignored; the refresh only affects how icons are shown.
        try
        {
            /* SHCNF_IDLIST + PIDL null: solo SHCNE_ASSOCCHANGED. */
            SHChangeNotify(ShcneAssocChanged, ShcnfIdList, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Vínculo real (IShellLink) cuando existe; <c>WScript.Shell</c> como respaldo.
    /// </summary>
    private static void TryCreateShortcut(string shortcutPath, string exePath)
    {
        try
        {
            // The copied .ico is used only if it exists; otherwise each path falls back to the
            // exe's own icon.
            var iconIco = Path.Combine(InstallDirectory, "salud-visual.ico");
            var description = "Salud Visual — proteccion visual y luz azul";
            // The IShellLink path is tried first; it returns true only when the .lnk file exists
            // after saving, and anything else falls through to WScript.Shell.
            if (ShellLinkShortcut.TryCreate(
                    shortcutPath,
                    targetPath: exePath,
                    workingDirectory: InstallDirectory,
                    description: description,
                    iconPathOrExeFallback: File.Exists(iconIco) ? iconIco : null))
            {
                return;
            }

            // Late-bound COM through its ProgID; when it is not registered, no shortcut is made
            // and nothing is reported.
            var wshShellType = Type.GetTypeFromProgID("WScript.Shell");
            if (wshShellType is null)
                return;

            object? shellInst = Activator.CreateInstance(wshShellType);
            try
            {
                // Every member is called through reflection; CreateShortcut returns the shortcut
                // object, whose properties are set next.
                var lnk = wshShellType.InvokeMember(
                    "CreateShortcut",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    shellInst!,
                    [shortcutPath]);
                if (lnk is null)
                    return;

                var lnkType = lnk.GetType();
                // Unlike the first path, the description here begins with the exe's ProductName,
                // or "Salud Visual" when that is not available.
                var baseDesc = ResolveDisplayName();
                lnkType.InvokeMember(
                    "TargetPath",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    lnk,
                    [exePath]);
                lnkType.InvokeMember(
                    "WorkingDirectory",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    lnk,
                    [InstallDirectory]);
                lnkType.InvokeMember(
                    "Description",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    lnk,
                    [baseDesc + " — proteccion visual y luz azul"]);
                // IconLocation takes "path,index"; ",0" selects the first icon in the exe.
                lnkType.InvokeMember(
                    "IconLocation",
                    System.Reflection.BindingFlags.SetProperty,
                    null,
                    lnk,
                    [File.Exists(iconIco) ? iconIco : exePath + ",0"]);
                // Nothing is written to disk until Save is called.
                lnkType.InvokeMember(
                    "Save",
                    System.Reflection.BindingFlags.InvokeMethod,
                    null,
                    lnk,
                    null);
                if (Marshal.IsComObject(lnk))
                    Marshal.FinalReleaseComObject(lnk);
            }
            finally
            {
                // Runs even when a step above throws, so the WScript.Shell object is always
                // released.
                if (Marshal.IsComObject(shellInst!))
                    Marshal.FinalReleaseComObject(shellInst!);
            }
        }
        catch
        {
        }
    }

    public static void RemoveStartMenuShortcut(IProgress<string> progress)
    {
        progress?.Report("Quitando accesos directos de Salud Visual...");
        try
        {
            // Same paths as CreateStartMenuShortcut; missing files are skipped, and any exception
            // ends the method silently.
            var lnk = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft",
                "Windows",
                "Start Menu",
                "Programs",
                StartMenuShortcutFileName);
            if (File.Exists(lnk))
                File.Delete(lnk);

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrWhiteSpace(desktop))
            {
                var onDesktop = Path.Combine(desktop, StartMenuShortcutFileName);
                if (File.Exists(onDesktop))
                    File.Delete(onDesktop);
            }
        }
        catch
        {
        }
    }

    public static void RemoveArpEntry(IProgress<string> progress)
    {
        progress?.Report("Eliminando entrada en Agregar/Quitar programas...");
        try
        {
            using var arp = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall",
                writable: true);

            // Passing false makes a missing SaludVisual subkey a no-op; a missing Uninstall key
            // leaves arp null and skips the call.
            arp?.DeleteSubKeyTree("SaludVisual", false);
        }
        catch
        {
            // Debe seguir removiendo el resto de ítems de desinstalación aun sin privilegios suficientes.
        }
    }

    /// <summary>
    /// Trims the label and returns fallback when it is blank or equals one of the three bare exe
    /// names, ignoring case; for example " saludvisual " gives fallback, while "Salud Visual" is
    /// returned as is.
    /// </summary>
    private static string NormalizeArpLabel(string? fromExe, string fallback)
    {
        var t = (fromExe ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(t)
            || t.Equals("SaludVisual", StringComparison.OrdinalIgnoreCase)
            || t.Equals("InstalarSaludVisual", StringComparison.OrdinalIgnoreCase)
            || t.Equals("DesinstalarSaludVisual", StringComparison.OrdinalIgnoreCase))
            return fallback;

        return t;
    }

    /// <summary>
    /// Removes only one pair of quotes that wrap the whole trimmed value: "\"C:\\a.exe\"" becomes
    /// C:\a.exe, while "\"C:\\a.exe\" /x" stays unchanged because it does not end with a quote.
    /// </summary>
    private static string Unquote(string value)
    {
        var v = value.Trim();
        if (v.Length >= 2 && v[0] == '"' && v[^1] == '"')
            v = v[1..^1];
        return v;
    }

    /// <summary>
    /// ProductVersion comes first, then FileVersion, then the fixed string; errors reading the file
    /// lead to the fixed string.
    /// </summary>
    private static string ResolveDisplayVersion()
    {
        try
        {
            var pathToSaludVisual = Path.Combine(InstallDirectory, "SaludVisual.exe");
            if (File.Exists(pathToSaludVisual))
            {
                var info = FileVersionInfo.GetVersionInfo(pathToSaludVisual);
                if (!string.IsNullOrWhiteSpace(info.ProductVersion))
                    return info.ProductVersion;
                if (!string.IsNullOrWhiteSpace(info.FileVersion))
                    return info.FileVersion;
            }
        }
        catch
        {
        }

        return "2.2.8";
    }

    /// <summary>
    /// ProductName of the installed exe, otherwise FallbackDisplayName.
    /// </summary>
    private static string ResolveDisplayName()
    {
        try
        {
            var pathToSaludVisual = Path.Combine(InstallDirectory, "SaludVisual.exe");
            if (File.Exists(pathToSaludVisual))
            {
                var info = FileVersionInfo.GetVersionInfo(pathToSaludVisual);
                if (!string.IsNullOrWhiteSpace(info.ProductName))
                    return info.ProductName;
            }
        }
        catch
        {
        }

        return FallbackDisplayName;
    }

    public static void StopRunningApp(IProgress<string> progress)
    {
        progress?.Report("Cerrando Salud Visual si esta abierta...");
        foreach (var p in Process.GetProcessesByName("SaludVisual"))
        {
            try
            {
                // First asks the main window to close and waits up to 2.5 s; a tray app without a
                // main window will usually still be running afterwards.
                p.CloseMainWindow();
                p.WaitForExit(2500);
            }
            catch
            {
            }

            try
            {
                // Only still-running processes are killed, together with their child processes,
                // with up to 3 s more to exit.
                if (!p.HasExited)
                {
                    p.Kill(entireProcessTree: true);
                    p.WaitForExit(3000);
                }
            }
            catch
            {
            }
            finally
            {
                // Each Process object is disposed whether closing or killing succeeded.
                p.Dispose();
            }
        }

        // A fixed 400 ms pause follows, even when no process was found.
        Thread.Sleep(400);
    }

    /// <summary>
    /// Quita de la clave <c>Run</c> las entradas de inicio automático (nombres actuales y legados).
    /// </summary>
    public static void RemoveAutostart(IProgress<string> progress)
    {
        progress?.Report("Eliminando entradas de inicio automatico antiguas...");
        // When the Run key does not exist, run is null and every delete is skipped.
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true);

        foreach (var valueName in RunValueNames)
        {
            try
            {
                // A missing value is not an error, and each name is tried on its own, so a failure
                // on one name does not stop the other.
                run?.DeleteValue(valueName, throwOnMissingValue: false);
            }
            catch
            {
            }
        }
    }

    public static void DeleteInstallFolder(IProgress<string> progress)
    {
        progress?.Report("Eliminando archivos de la instalacion anterior...");
        var dir = InstallDirectory;

        // Up to eight attempts, with 350 ms after each failure, about 2.8 s of waiting in all; a
        // folder that does not exist returns at once.
        for (var i = 0; i < 8; i++)
        {
            try
            {
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);

                return;
            }
            catch
            {
                Thread.Sleep(350);
            }
        }

        // Reached only after all eight attempts failed; the message includes the folder path.
        throw new IOException("No se pudo borrar por completo la carpeta:" + Environment.NewLine + dir);
    }

    public static void DeleteRegistryConfig(IProgress<string> progress)
    {
        progress?.Report("Eliminando configuracion en el registro (ScreenTintAuto)...");
        try
        {
            // Deletes the whole ScreenTintAuto tree; a missing key or any failure is ignored.
            using var sw = Registry.CurrentUser.OpenSubKey(
                "Software",
                writable: true);

            sw?.DeleteSubKeyTree("ScreenTintAuto", false);
        }
        catch
        {
        }
    }

    public static void CopyPayload(string installerDirectory, IProgress<string> progress)
    {
        progress?.Report("Copiando Salud Visual...");
        // Only SaludVisual.exe is required beside the installer; the icon and the uninstaller are
        // copied only if present.
        var src = Path.Combine(installerDirectory, "SaludVisual.exe");
        if (!File.Exists(src))
        {
            throw new FileNotFoundException(
                "No se encontro SaludVisual.exe en la misma carpeta que este instalador.",
                src);
        }

        var dir = InstallDirectory;
        // Creating a folder that already exists does nothing, and overwrite true replaces files
        // left by an earlier install.
        Directory.CreateDirectory(dir);
        var dest = Path.Combine(dir, "SaludVisual.exe");
        File.Copy(src, dest, true);

        var icon = Path.Combine(installerDirectory, "salud-visual.ico");
        if (File.Exists(icon))
            File.Copy(icon, Path.Combine(dir, "salud-visual.ico"), overwrite: true);

        var uninstaller = Path.Combine(installerDirectory, "DesinstalarSaludVisual.exe");
        if (File.Exists(uninstaller))
            File.Copy(uninstaller, Path.Combine(dir, "DesinstalarSaludVisual.exe"), overwrite: true);
    }

    public static void RegisterAutostart(IProgress<string> progress)
    {
        progress?.Report("Registrando inicio automatico...");
        var exe = Path.Combine(InstallDirectory, "SaludVisual.exe");
        // Opens the Run key for writing or creates it if it is missing.
        using var parent =
            Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run",
                writable: true)
            ?? Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");

        if (parent is null)
            return;

        // The path is quoted so that a path containing spaces is read as a single program.
        parent.SetValue(
            "SaludVisual",
            "\"" + exe + "\"",
            RegistryValueKind.String);
    }

    /// <summary>
    /// Shell notification used by NotifyShellIconRefresh.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
}
