/*
 * Drives TrayAppContext end to end through its tray menu, its control panel and its dialogs. It
 * then checks what results: registry values, the ramps appended to the gamma log, the log text and
 * the open forms. The helpers reach the private tray icon by reflection and flatten its context
 * menu recursively, so any item, nested or not, is found by its text. Each test builds its own
 * context and ends it with ExitThread or the Salir item. Expected ramps depend on the wall clock
 * through NowProfile.
 */
extern alias app;
using System.Reflection;
using app::SaludVisual.Windows;
using Xunit;

namespace SaludVisual.Tests;

/// <summary>
/// The tray app behind its licence check: each test builds TrayAppContext itself, in this
/// process's profile, with the display stand-in answering its gamma calls.
/// </summary>
public class TrayTests
{
    /// <summary>
    /// Expected gamma log lines. Each is compared as a whole string against one log line, so order
    /// and spacing must match exactly.
    /// </summary>
    private const string Neutral = "32768 32768 32768 65280 65280 65280";
    private const string Day3 = "27525 22937 11141 54835 45696 22195";
    private const string Night3 = "28835 18350 8519 57446 36556 16972";

    /// <summary>
    /// xUnit builds a new instance for every test, so the profile reset and the location setting
    /// apply before each test.
    /// </summary>
    public TrayTests()
    {
        Profile.Reset();
        // No coordinates and no location service: the fixed 07:00–20:00 schedule decides.
        Environment.SetEnvironmentVariable("SALUDVISUAL_GEOIP_URL", "http://127.0.0.1:9/");
    }

    /// <summary>
    /// Mirrors the fixed schedule: hours 0–6 and 20–23 give Night3, and hours 7–19 give Day3. For
    /// example, 06:59 gives Night3 and 07:00 gives Day3. The hour is read when the assertion runs.
    /// </summary>
    private static string NowProfile => DateTime.Now.Hour is < 7 or >= 20 ? Night3 : Day3;

    /// <summary>
    /// Most recent ramp written. It throws when the log is missing, because File.ReadLines needs
    /// the file, and it also throws when the log is empty.
    /// </summary>
    private static string LastRamp => File.ReadLines(Profile.GammaLog).Last();

    private static string LogText => File.ReadAllText(Path.Combine(Profile.InstallDir, "salud-visual.log"));

    /// <summary>
    /// Yields null for an absent value, so a string assertion fails rather than throwing.
    /// </summary>
    private static string? Config(string name) => Reg.Get(Reg.ConfigKey, name)?.ToString();

    /// <summary>
    /// Depth-first: each item comes before its drop-down items, so First in Item returns the
    /// topmost match when texts repeat. OfType skips entries that are not menu items, such as
    /// separators.
    /// </summary>
    private static IEnumerable<ToolStripMenuItem> Items(ToolStripItemCollection items) =>
        items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(Items(i.DropDownItems)));

    private static ToolStripMenuItem Item(TrayAppContext tray, string text)
    {
        // The null-forgiving operators make a renamed or missing field throw here instead of
        // failing later.
        var icon = (NotifyIcon)typeof(TrayAppContext).GetField("_trayIcon", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(tray)!;
        return Items(icon.ContextMenuStrip!.Items).First(i => i.Text == text);
    }

    [Fact]
    public void StartWritesDefaultsAndRunValueAndTintsByTheClock() => Ui.Run(async () =>
    {
        // A stale Run value pointing elsewhere shows that start-up overwrites an existing value
        // rather than keeping it.
        Reg.Set(Reg.RunKey, "SaludVisual", "\"/old/place/SaludVisual.exe\"");
        var tray = new TrayAppContext();
        await Ui.Pump();

        Assert.Equal("3", Config("Intensity"));
        Assert.Equal("Auto", Config("GpuVendor"));
        Assert.Equal("0", Config("UseManualTint"));
        Assert.Equal("78", Config("ManualStrength"));
        Assert.Equal("80", Config("ManualTemperature"));
        // In a test the running program is the test host.
        Assert.Equal($"\"{Application.ExecutablePath}\"", Reg.Get(Reg.RunKey, "SaludVisual"));
        // Uses First rather than LastRamp because the start-up tint is the first ramp written.
        Assert.Equal(NowProfile, File.ReadLines(Profile.GammaLog).First());
        tray.ExitThread();
    });

    [Fact]
    public void TrayMenuPausesPresetsPicksTheGpuAndQuits() => Ui.Run(async () =>
    {
        // Sets the adapter name against which each vendor filter is matched later in this test.
        Environment.SetEnvironmentVariable("SALUDVISUAL_STUB_ADAPTER", "NVIDIA GeForce RTX 4060");
        var tray = new TrayAppContext();
        var ended = false;
        tray.ThreadExit += (_, _) => ended = true;

        // Pausing writes the neutral ramp. Resuming restores the clock profile and sets the item's
        // text back to Pausar.
        Item(tray, "Pausar").PerformClick();
        Assert.Equal(Neutral, LastRamp);
        Item(tray, "Reanudar").PerformClick();
        Assert.Equal(NowProfile, LastRamp);
        Assert.Equal("Pausar", Item(tray, "Pausar").Text);

        // Each preset stores its intensity, strength and temperature and turns manual tint on. The
        // ramp written then follows those values rather than the clock profile.
        foreach (var (item, preset, strength, temperature, ramp) in new[]
                 {
                     ("Intensidad suave", 1, 38, 52, "31243 30456 28863 62243 60675 57500"),
                     ("Intensidad media", 2, 58, 66, "30122 28495 24998 60009 56768 49801"),
                     ("Intensidad fuerte (v2)", 3, 78, 80, "28780 26020 19886 57336 51837 39617"),
                 })
        {
            Item(tray, item).PerformClick();
            Assert.Equal(($"{preset}", "1", $"{strength}", $"{temperature}"),
                (Config("Intensity"), Config("UseManualTint"), Config("ManualStrength"), Config("ManualTemperature")));
            Assert.Equal(ramp, LastRamp);
        }

        // The drop-down entries are zipped in order with their stored names, so the menu must list
        // Auto first and then the three vendors in this order.
        var gpuItems = Item(tray, "GPU / Multi-monitor").DropDownItems.Cast<ToolStripMenuItem>().ToList();
        foreach (var (item, stored) in gpuItems.Zip(new[] { "Auto", "Nvidia", "Amd", "Intel" }, (i, s) => (i, s)))
        {
            item.PerformClick();
            Assert.Equal(stored, Config("GpuVendor"));
            // After each click exactly one entry is checked, the one just clicked.
            Assert.Equal([item], gpuItems.Where(i => i.Checked));
        }

        // The adapter is an NVIDIA one: AMD and Intel miss it and retry over all adapters.
        Assert.DoesNotContain("GPU Nvidia: sin exito con filtro", LogText);
        Assert.Contains("GPU Intel: sin exito con filtro; probando todos los adaptadores", LogText);

        // Quitting ends the thread, which sets ended, and the last ramp written is the neutral
        // one.
        Item(tray, "Salir").PerformClick();
        await Ui.Pump();
        Assert.True(ended);
        Assert.Equal(Neutral, LastRamp);
    });

    [Fact]
    public void RefusedRampsFallBackToAnOverlayOnEachScreen() => Ui.Run(async () =>
    {
        // With ramps refused, the tint goes through overlay forms instead, and no gamma log file
        // is created.
        Environment.SetEnvironmentVariable("SALUDVISUAL_STUB_REFUSE_GAMMA", "1");
        var tray = new TrayAppContext();
        await Ui.Pump();

        var (color, alpha) = OverlayTintStyle.Get(NowProfile == Night3, 3);
        var overlays = Application.OpenForms.OfType<TintOverlayForm>().ToList();
        // One overlay per screen, in the order of Screen.AllScreens, each covering that screen's
        // bounds. Each overlay's colour and opacity match OverlayTintStyle for the current night
        // or day state at intensity 3.
        Assert.Equal(Screen.AllScreens.Select(s => s.Bounds), overlays.Select(o => o.Bounds));
        Assert.All(overlays, o => Assert.True(o.Visible && o.BackColor == color && Math.Abs(o.Opacity - alpha) < 0.01));
        Assert.False(File.Exists(Profile.GammaLog));

        // Clearing the refusal and reapplying closes every overlay and writes the ramp to the log
        // again.
        Environment.SetEnvironmentVariable("SALUDVISUAL_STUB_REFUSE_GAMMA", null);
        tray.ControlApplyTint();
        await Ui.Pump();
        Assert.Empty(Application.OpenForms.OfType<TintOverlayForm>());
        Assert.Equal(NowProfile, LastRamp);
        tray.ExitThread();
    });

    [Fact]
    public void LocationComesFromTheIpServiceAtStartAndOnRequest() => Ui.Run(async () =>
    {
        var table = Path.Combine(Profile.Home, "geoip.txt");
        File.WriteAllText(table, "127.0.0.1 40.4168 -3.7038\n");
        using var geo = new StandIn("geoip_server.py", table);
        Environment.SetEnvironmentVariable("SALUDVISUAL_GEOIP_URL", geo.Url + "json");

        var tray = new TrayAppContext();
        // The lookup result is stored after construction, so the test waits for it instead of
        // asserting at once.
        await Ui.Until(() => Config("Latitude") == "40.4168", "the first lookup");
        Assert.Equal(("-3.7038", "ip"), (Config("Longitude"), Config("LocationSource")));

        // Overwriting latitude and source shows that the menu item fetches again and replaces a
        // manual source with ip.
        Reg.Set(Reg.ConfigKey, "Latitude", "1");
        Reg.Set(Reg.ConfigKey, "LocationSource", "manual");
        Item(tray, "Actualizar ubicacion por IP").PerformClick();
        await Ui.Until(() => Config("Latitude") == "40.4168", "the refresh");
        Assert.Equal("ip", Config("LocationSource"));

        // This machine's address is no longer in the service's table.
        File.WriteAllText(table, "192.0.2.7 10 20\n");
        Reg.Set(Reg.ConfigKey, "Latitude", "1");
        var warning = Ui.AnswerBox("OK");
        Item(tray, "Actualizar ubicacion por IP").PerformClick();
        Assert.Equal("No se pudo obtener la ubicacion por IP.", await warning);
        // A failed lookup leaves the stored coordinates as they were: the latitude keeps the 1 set
        // just before, and the longitude keeps the earlier value.
        Assert.Equal(("1", "-3.7038"), (Config("Latitude"), Config("Longitude")));
        tray.ExitThread();
    });

    [Fact]
    public void ProgramEndsWhenTheLicenceServerRefuses() => Ui.Run(async () =>
    {
        using var licence = new StandIn("license_server.py");
        Environment.SetEnvironmentVariable("SALUDVISUAL_LICENSE_URL", licence.Url + "activacion");
        // Main is static and non-public, so it is reached by reflection.
        var main = typeof(TrayAppContext).Assembly.GetType("SaludVisual.Windows.Program")!
            .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;

        var box = Ui.AnswerBox("OK");
        // As in the program, Main runs where no synchronization context is installed yet.
        await Task.Run(() => main.Invoke(null, null));
        // A refused licence shows this message and leaves neither a Run value nor a config key
        // behind.
        Assert.StartsWith("El servidor de licencias no confirma la activacion", await box);
        Assert.Null(Reg.Get(Reg.RunKey, "SaludVisual"));
        Assert.False(Reg.Exists(Reg.ConfigKey));
    });

    [Fact]
    public void TrayUninstallAsksAndOnYesRemovesAutostartAndSettings() => Ui.Run(async () =>
    {
        // A Run value under another name. Afterwards only the SaludVisual value and the config key
        // are checked.
        Reg.Set(Reg.RunKey, "ScreenTintAuto", "/old/ScreenTintAuto.exe");
        var tray = new TrayAppContext();
        var ended = false;
        tray.ThreadExit += (_, _) => ended = true;

        // Answering No leaves autostart, settings and the running context untouched. Yes removes
        // both, ends the thread and writes the neutral ramp.
        var no = Ui.AnswerBox("No");
        Item(tray, "Desinstalar").PerformClick();
        await no;
        Assert.NotNull(Reg.Get(Reg.RunKey, "SaludVisual"));
        Assert.True(Reg.Exists(Reg.ConfigKey));
        Assert.False(ended);

        var yes = Ui.AnswerBox("Yes");
        Item(tray, "Desinstalar").PerformClick();
        await yes;
        Assert.Null(Reg.Get(Reg.RunKey, "SaludVisual"));
        Assert.False(Reg.Exists(Reg.ConfigKey));
        Assert.True(ended);
        Assert.Equal(Neutral, LastRamp);
    });

    [Fact]
    public void PanelControlsChangeWhatTheyName() => Ui.Run(async () =>
    {
        var tray = new TrayAppContext();
        Item(tray, "Abrir panel principal").PerformClick();
        var panel = Application.OpenForms.OfType<ControlPanelForm>().Single();
        await Ui.Pump();
        Assert.True(panel.Visible);
        Assert.True(Ui.Shown(Ui.Find<Label>(panel, "Filtro activo")));
        Ui.Find<Button>(panel, "Calendario").PerformClick();
        // These labels are found by the text the tray reports, so the panel must show exactly the
        // tray's wording.
        Assert.True(Ui.Shown(Ui.Find<Label>(panel, tray.ControlGetScheduleLine())));
        Assert.True(Ui.Shown(Ui.Find<Label>(panel, tray.ControlGetNextModeHint())));

        Ui.Find<Button>(panel, "Configuración").PerformClick();
        var strength = Ui.FindAll<TrackBar>(panel).First();
        Assert.True(Ui.Shown(strength));
        // Moving the strength slider switches to manual tint and writes a ramp at once.
        strength.Value = 30;
        Assert.Equal(("30", "1"), (Config("ManualStrength"), Config("UseManualTint")));
        Assert.Equal("31234 30172 27813 62224 60109 55409", LastRamp);

        // A preset overwrites strength and temperature and moves the slider to match; for example,
        // Media gives 58.
        Ui.Find<RadioButton>(panel, "Media").PerformClick();
        Assert.Equal(("2", "58", "66"), (Config("Intensity"), Config("ManualStrength"), Config("ManualTemperature")));
        Assert.Equal(58, strength.Value);

        // The index is cast from the enum, so the combo order must follow GpuVendorPreference. The
        // tray menu's checks follow the panel's choice.
        Ui.FindAll<ComboBox>(panel).Single().SelectedIndex = (int)GpuVendorPreference.Intel;
        Assert.Equal("Intel", Config("GpuVendor"));
        Assert.True(Item(tray, "Intel").Checked);
        Assert.False(Item(tray, "Automatico (todos los adaptadores)").Checked);

        Ui.Find<Button>(panel, "Inicio").PerformClick();
        // Pausing from the panel changes the tray item's text and writes the neutral ramp.
        Ui.Find<Button>(panel, "Pausar").PerformClick();
        Assert.Equal("Reanudar", Item(tray, "Reanudar").Text);
        Assert.Equal(Neutral, LastRamp);
        Ui.Find<Label>(panel, "Filtro en pausa");

        // Closing hides the panel without disposing it, so reopening shows the same instance.
        // Quitting disposes it.
        panel.Close();
        Assert.False(panel.Visible || panel.IsDisposed);
        Item(tray, "Abrir panel principal").PerformClick();
        Assert.Same(panel, Application.OpenForms.OfType<ControlPanelForm>().Single());
        Assert.True(panel.Visible);

        Item(tray, "Salir").PerformClick();
        Assert.True(panel.IsDisposed);
    });

    [Fact]
    public void ManualLocationDialogChecksAndStoresCoordinates() => Ui.Run(async () =>
    {
        var tray = new TrayAppContext();
        Item(tray, "Abrir panel principal").PerformClick();
        var panel = Application.OpenForms.OfType<ControlPanelForm>().Single();
        Task<string>? refusal = null;

        // The handler first enters an out-of-range latitude, which is refused and keeps the dialog
        // open. It then enters a valid latitude with a comma decimal.
        var dialog = Ui.OnForm<LatLonForm>(dlg =>
        {
            var fields = Ui.FindAll<TextBox>(dlg).ToList();
            fields[0].Text = "200";
            fields[1].Text = "-3,7038";
            refusal = Ui.AnswerBox("OK");
            Ui.Find<Button>(dlg, "Aceptar").PerformClick();
            Assert.True(dlg.Visible);
            fields[0].Text = "40,4168";
            Ui.Find<Button>(dlg, "Aceptar").PerformClick();
        });
        Ui.Find<Button>(panel, "Configuración").PerformClick();
        Ui.Find<Button>(panel, "Ubicacion manual...").PerformClick();
        await dialog;
        Assert.Equal("La latitud debe ser un numero entre -90 y 90.", await refusal!);
        // Comma input is stored with a dot as the decimal separator.
        Assert.Equal(("40.4168", "-3.7038", "manual"), (Config("Latitude"), Config("Longitude"), Config("LocationSource")));
        var schedule = tray.ControlGetScheduleLine();
        // With coordinates set, the schedule line uses either its night wording with the solar
        // schedule or its dawn wording.
        Assert.Contains(schedule.StartsWith("Noche") ? "Horario solar" : "Amanecer", schedule);
        Ui.Find<Label>(panel, schedule);
        Assert.StartsWith("Ubicacion: 40.4168, -3.7038 (origen: manual)", Ui.FindAll<Label>(panel).Where(Ui.Shown).Select(l => l.Text).Single(t => t.StartsWith("Ubicacion:")));

        // The dialog opens prefilled with the stored latitude. Cancel discards the typed values,
        // so the stored coordinates stay.
        var cancelled = Ui.OnForm<LatLonForm>(dlg =>
        {
            Assert.Equal("40.4168", Ui.FindAll<TextBox>(dlg).First().Text);
            Ui.FindAll<TextBox>(dlg).ToList().ForEach(f => f.Text = "5");
            Ui.Find<Button>(dlg, "Cancelar").PerformClick();
        });
        Item(tray, "Ubicacion manual...").PerformClick();
        await cancelled;
        Assert.Equal(("40.4168", "-3.7038"), (Config("Latitude"), Config("Longitude")));
        tray.ExitThread();
    });
}
