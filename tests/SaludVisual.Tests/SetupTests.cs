/*
 * Tests for the installer and uninstaller. Silent runs start the copied executables as separate
 * processes against a fresh profile home and check the files, registry values and shortcuts left
 * behind. The wizard tests drive the forms in-process through their buttons, waiting on
 * asynchronous steps with Ui.Until and answering message boxes with Ui.AnswerBox. The legacy
 * scanner's report and the silent-switch parser, reached by reflection, are checked directly. The
 * extern aliases keep the two setup assemblies' types apart.
 */
extern alias installer;
extern alias uninstaller;
using System.Diagnostics;
using System.Reflection;
using Xunit;
using InstallWizardForm = installer::SaludVisual.Installer.InstallWizardForm;
using LegacyInstallScanner = uninstaller::SaludVisual.SetupCore.LegacyInstallScanner;
using UninstallWizardForm = uninstaller::SaludVisual.Uninstaller.UninstallWizardForm;

namespace SaludVisual.Tests;

public class SetupTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Profile.Reset runs before every one.
    /// </summary>
    public SetupTests() => Profile.Reset();

    /// <summary>
    /// Runs once with the installer alone and once with the app and uninstaller copied beside it;
    /// both must end the same way.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void SilentInstallPutsTheAppInPlaceAndClearsTheOlderOne(bool payloadBeside)
    {
        var home = Profile.NewHome();
        Reg.SeedOlderInstall(home);
        var setup = payloadBeside
            ? Exe.CopyTo(Path.Combine(home, "dl"), "InstalarSaludVisual.exe", "SaludVisual.exe", "DesinstalarSaludVisual.exe")
            : Exe.CopyTo(Path.Combine(home, "dl"), "InstalarSaludVisual.exe");
        try
        {
            // A successful silent install exits with 0.
            Assert.Equal(0, Exe.Run(setup, home, "/silent"));

            var dir = Profile.InstallDirOf(home);
            var uninstaller = Path.Combine(dir, "DesinstalarSaludVisual.exe");
            Assert.True(File.Exists(Path.Combine(dir, "SaludVisual.exe")));
            Assert.True(File.Exists(uninstaller));
            // The Run value is the installed exe path in quotes.
            Assert.Equal($"\"{Path.Combine(dir, "SaludVisual.exe")}\"", Reg.Get(home, Reg.RunKey, "SaludVisual"));
            // The uninstall entry's name, publisher, version and location must match these exact
            // values.
            Assert.Equal("Salud Visual", Reg.Get(home, Reg.UninstallKey, "DisplayName"));
            Assert.Equal("Laura Mendez Soto", Reg.Get(home, Reg.UninstallKey, "Publisher"));
            Assert.Equal("2.2.8", Reg.Get(home, Reg.UninstallKey, "DisplayVersion"));
            Assert.Equal(dir, Reg.Get(home, Reg.UninstallKey, "InstallLocation"));
            // The uninstall command quotes the uninstaller path and adds /silent.
            Assert.Equal($"\"{uninstaller}\" /silent", Reg.Get(home, Reg.UninstallKey, "UninstallString"));
            // Both traces of the seeded older install, its settings key and its ScreenTintAuto Run
            // value, must be gone.
            Assert.False(Reg.Exists(home, Reg.ConfigKey));
            Assert.Null(Reg.Get(home, Reg.RunKey, "ScreenTintAuto"));
        }
        finally
        {
            // Ends whatever processes were started under this home, even when an assertion failed.
            Exe.EndAppsOf(home);
        }
    }

    [Fact]
    public void SilentUninstallRemovesEverything()
    {
        var home = Profile.NewHome();
        try
        {
            Assert.Equal(0, Exe.Run(Exe.CopyTo(Path.Combine(home, "dl"), "InstalarSaludVisual.exe"), home, "/silent"));
            // The older install and the shortcuts are seeded after installing, so the uninstaller
            // must also clear them.
            Reg.SeedOlderInstall(home);
            Profile.PutShortcuts(home);

            var dir = Profile.InstallDirOf(home);
            // The switch in upper case must still select silent mode.
            Assert.Equal(0, Exe.Run(Path.Combine(dir, "DesinstalarSaludVisual.exe"), home, "/SILENT"));

            Assert.False(Directory.Exists(dir));
            Assert.Null(Reg.Get(home, Reg.RunKey, "SaludVisual"));
            Assert.Null(Reg.Get(home, Reg.RunKey, "ScreenTintAuto"));
            Assert.False(Reg.Exists(home, Reg.UninstallKey));
            Assert.False(Reg.Exists(home, Reg.ConfigKey));
            Assert.All(Profile.ShortcutsOf(home), lnk => Assert.False(File.Exists(lnk)));
        }
        finally
        {
            Exe.EndAppsOf(home);
        }
    }

    [Fact]
    public void InstallWizardWalksThroughItsStepsAndInstalls() => Ui.Run(async () =>
    {
        // Seeding the settings key gives the scan an older configuration to find.
        Reg.Set(Reg.ConfigKey, "Intensity", 2);
        var form = new InstallWizardForm();
        form.Show();
        var next = Ui.Find<Button>(form, "Siguiente");
        var back = Ui.Find<Button>(form, "Atras");
        // Gallery pictures are picked out by their 276 pixel width and load asynchronously, hence
        // the wait.
        var pictures = Ui.FindAll<PictureBox>(form).Where(p => p.Width == 276).ToList();
        await Ui.Until(() => pictures.All(p => p.Image is not null), "the gallery");
        Ui.Find<Label>(form, "Salud Visual — mitad izquierda del arte de marca");
        Assert.False(back.Enabled);

        // Next, Back, then Next twice: Back is disabled again on the first step, and two steps on
        // the wizard reaches the scan step.
        next.PerformClick();
        Assert.True(Ui.Shown(Ui.Find<Label>(form, "Gracias de Corazon")));
        back.PerformClick();
        Assert.False(back.Enabled);
        next.PerformClick();
        next.PerformClick();

        var findings = Ui.FindAll<ListBox>(form).Single();
        await Ui.Until(() => findings.Items.Contains("Configuracion anterior: HKCU\\Software\\ScreenTintAuto"), "the scan");
        // The list shows exactly the scanner's messages, in the same order.
        Assert.Equal(LegacyInstallScanner.Scan().Messages, findings.Items.Cast<string>());
        Assert.Equal("Instalar", next.Text);
        // Unchecked, the older settings stay.
        Ui.FindAll<CheckBox>(form).First(c => c.Text.StartsWith("Eliminar configuracion")).Checked = false;
        next.PerformClick();

        var done = Ui.Find<Label>(form, "Instalacion completada");
        // The install runs asynchronously and gets a longer wait limit than the default.
        await Ui.Until(() => Ui.Shown(done), "the Done step", 60);
        Assert.False(next.Visible);
        Assert.True(File.Exists(Path.Combine(Profile.InstallDir, "SaludVisual.exe")));
        Assert.Equal($"\"{Path.Combine(Profile.InstallDir, "SaludVisual.exe")}\"", Reg.Get(Reg.RunKey, "SaludVisual"));
        Assert.True(Reg.Exists(Reg.UninstallKey));
        Assert.True(Reg.Exists(Reg.ConfigKey));

        // Cleared so that closing the wizard does not launch the app.
        Ui.Find<CheckBox>(form, "Iniciar SaludVisual ahora").Checked = false;
        Ui.Find<Button>(form, "Cerrar").PerformClick();
        Assert.True(form.IsDisposed);
        // A completed install leaves ExitCode at 0, while a cancelled one sets 1602.
        Assert.Equal(0, Environment.ExitCode);
    });

    [Fact]
    public void InstallWizardClosedWithoutInstallingEndsWith1602() => Ui.Run(async () =>
    {
        var form = new InstallWizardForm();
        form.Show();
        await Ui.Pump();
        Ui.Find<Button>(form, "Cancelar").PerformClick();
        Assert.Equal(1602, Environment.ExitCode);
        Assert.False(Directory.Exists(Profile.InstallDir));
        // ExitCode is process-wide, so it is put back for the tests that follow.
        Environment.ExitCode = 0;
    });

    [Fact]
    public void UninstallWizardRemovesOnlyTheCheckedItems() => Ui.Run(async () =>
    {
        // Builds an existing installation in-process, so the uninstall wizard has a folder,
        // autostart, uninstall entry, settings and shortcuts to offer.
        LegacyInstallScanner.CopyPayload(AppContext.BaseDirectory, null);
        LegacyInstallScanner.RegisterAutostart(null);
        LegacyInstallScanner.RegisterArpEntry(null);
        Reg.Set(Reg.ConfigKey, "Intensity", 2);
        Profile.PutShortcuts(Profile.Home);

        var form = new UninstallWizardForm();
        form.Show();
        var next = Ui.Find<Button>(form, "Siguiente");
        next.PerformClick();
        Assert.Equal("Desinstalar", next.Text);
        var scan = Ui.FindAll<ListBox>(form).Single();
        Assert.Contains(scan.Items.Cast<string>(), l => l.StartsWith("Carpeta de instalacion existente"));

        var boxes = Ui.FindAll<CheckBox>(form).ToList();
        boxes.ForEach(b => b.Checked = false);
        // The answer is registered before the click because the message box is modal and appears
        // during PerformClick; awaiting it yields the box's text.
        var refusal = Ui.AnswerBox("OK");
        next.PerformClick();
        Assert.Equal("Marca al menos una opcion para realizar cambios en el sistema.", await refusal);
        // With nothing checked, nothing is removed.
        Assert.True(Reg.Exists(Reg.UninstallKey));
        Assert.All(Profile.ShortcutsOf(Profile.Home), lnk => Assert.True(File.Exists(lnk)));

        // With only this box checked, the Run value, uninstall key and shortcuts go, while the
        // settings key and the installed exe stay.
        boxes.First(b => b.Text.StartsWith("Quitar inicio")).Checked = true;
        var confirm = Ui.AnswerBox("Yes");
        next.PerformClick();
        await confirm;
        await Ui.Until(() => Ui.Shown(Ui.Find<Label>(form, "Desinstalacion finalizada")), "the Done step", 30);
        // Back stays disabled once uninstalling has finished.
        Assert.False(Ui.Find<Button>(form, "Atras").Enabled);

        Assert.Null(Reg.Get(Reg.RunKey, "SaludVisual"));
        Assert.False(Reg.Exists(Reg.UninstallKey));
        Assert.All(Profile.ShortcutsOf(Profile.Home), lnk => Assert.False(File.Exists(lnk)));
        Assert.True(Reg.Exists(Reg.ConfigKey));
        Assert.True(File.Exists(Path.Combine(Profile.InstallDir, "SaludVisual.exe")));
        form.Close();
    });

    [Fact]
    public void ScanReportsWhatIsLeftAndOneLineWhenClean()
    {
        // A clean profile yields exactly one line.
        Assert.Equal(["No se detectaron restos de instalaciones anteriores en esta cuenta de usuario."], LegacyInstallScanner.Scan().Messages);

        var home = Profile.NewHome();
        // A running process under the SaludVisual name must be reported with its PID, and
        // HasRunningProcess must be set.
        using var app = Exe.StartNamedSaludVisual(home);
        try
        {
            LegacyInstallScanner.CopyPayload(AppContext.BaseDirectory, null);
            Reg.Set(Reg.RunKey, "SaludVisual", "\"/x/SaludVisual.exe\"");
            Reg.Set(Reg.RunKey, "ScreenTintAuto", "/old/ScreenTintAuto.exe");
            Reg.Set(Reg.ConfigKey, "Intensity", 2);

            var result = LegacyInstallScanner.Scan();
            Assert.True(result.HasRunningProcess);
            Assert.Contains($"Aplicacion en ejecucion (PID {app.Id}). Se cerrara antes de instalar.", result.Messages);
            Assert.Contains("Inicio automatico \"SaludVisual\": /x/SaludVisual.exe", result.Messages);
            Assert.Contains("Inicio automatico \"ScreenTintAuto\": /old/ScreenTintAuto.exe", result.Messages);
            // The folder line includes a count of its items.
            Assert.Contains($"Carpeta de instalacion existente: {Profile.InstallDir} (2 elementos)", result.Messages);
            Assert.Contains("Configuracion anterior: HKCU\\Software\\ScreenTintAuto", result.Messages);
        }
        finally
        {
            Exe.EndAppsOf(home);
        }
    }

    [Theory]
    [InlineData(typeof(InstallWizardForm))]
    [InlineData(typeof(UninstallWizardForm))]
    public void SilentSwitchesAreRecognisedAnywhereIgnoringCaseAndSpaces(Type wizard)
    {
        // IsSilentMode is private static on each assembly's Program type, so it is reached by
        // reflection; both assemblies must accept the same switches.
        var isSilent = wizard.Assembly.GetType(wizard.Namespace + ".Program")!
            .GetMethod("IsSilentMode", BindingFlags.NonPublic | BindingFlags.Static)!;
        bool Silent(params string[] args) => (bool)isSilent.Invoke(null, [args])!;

        // A listed switch is recognised in any argument position, in any case and with surrounding
        // spaces.
        foreach (var s in new[] { "/silent", "--silent", "/QUIET", "/q", "/qn", " /s ", "-s", "/VerySilent" })
            Assert.True(Silent("setup.exe", "/x", s), s);
        // Rejected: no prefix, a truncated word, a single dash before a long word, and two
        // switches run together.
        foreach (var s in new[] { "silent", "/sil", "-silent", "/s/q" })
            Assert.False(Silent("setup.exe", s), s);
    }
}
