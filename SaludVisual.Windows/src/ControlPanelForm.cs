/*
 * Builds the tray app's settings window. A sidebar holds four navigation buttons, each paired with
 * a page panel docked into one shared content area, and SelectSection shows only the chosen page.
 * Controls talk to the tray context in both directions: user actions call its ControlSet, Toggle
 * and Apply methods, while SyncFromTray reads every value back and writes it into the controls. It
 * raises _syncing while doing so, so the change handlers do not echo those values to the tray. The
 * controls kept in fields are created with the form and laid out by the page builders inside the
 * constructor, so SyncFromTray relies on construction having finished. A user close only hides the
 * window; ForceClose is the path to a real close.
 */
using System.Globalization;

namespace SaludVisual.Windows;

/// <summary>
/// Panel principal: estado, intensidad, ajustes manuales, GPU y ubicación. Cerrar lo oculta (la
/// app sigue en la bandeja); solo <see cref="ForceClose"/> lo cierra de verdad.
/// </summary>
internal sealed class ControlPanelForm : Form
{
    /// <summary>
    /// Index i stands for intensity i + 1 in both directions: SyncFromTray checks button i when the
    /// intensity equals i + 1, and button i reports i + 1 when picked. The array length also sizes
    /// _presetButtons.
    /// </summary>
    private static readonly string[] PresetNames = ["Suave", "Media", "Fuerte"];
    /// <summary>
    /// Entry order must follow GpuVendorPreference, because the combo's SelectedIndex is cast
    /// straight to and from the enum: index 2 is Amd.
    /// </summary>
    private static readonly string[] GpuNames = ["Automatico (todos los adaptadores)", "NVIDIA", "AMD", "Intel"];

    private readonly TrayAppContext _tray;
    /// <summary>
    /// One pair per AddSection call, in call order; a pair's position in this list is the section
    /// index that SelectSection takes.
    /// </summary>
    private readonly List<(Button nav, Panel page)> _sections = new();
    private readonly Label _stateLabel = new();
    private readonly Label _scheduleLabel = new();
    private readonly Label _hintLabel = new();
    private readonly Label _locationLabel = new();
    private readonly Button _pauseButton = new();
    /// <summary>
    /// Filled by BuildSettingsPage during construction; slot i holds the radio for preset i + 1.
    /// </summary>
    private readonly RadioButton[] _presetButtons = new RadioButton[PresetNames.Length];
    private readonly TrackBar _strengthBar = new();
    private readonly TrackBar _temperatureBar = new();
    private readonly Label _strengthValue = new();
    private readonly Label _temperatureValue = new();
    private readonly ComboBox _gpuCombo = new();

    /// <summary>Set while SyncFromTray writes the controls, so their handlers do not call the tray back.</summary>
    private bool _syncing;
    /// <summary>
    /// Set only by ForceClose; it lets OnFormClosing pass a user-reason close through instead of
    /// hiding the form.
    /// </summary>
    private bool _forceClose;

    public ControlPanelForm(TrayAppContext tray)
    {
        _tray = tray;
        Text = "SaludVisual";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 480);
        MinimumSize = new Size(760, 480);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = UiTheme.ContentBackground;
        ForeColor = UiTheme.BodyText;
        Icon = AppIcon.LoadTrayIcon();

        var content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.ContentBackground };
        var sidebar = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = UiTheme.SidebarBackground };
        sidebar.Controls.Add(new PictureBox
        {
            Image = AppIcon.LoadPanelLogo(48),
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(16, 18),
            Size = new Size(48, 48),
        });
        sidebar.Controls.Add(new Label
        {
            Text = "SaludVisual",
            Font = new Font(Font.FontFamily, 12f, FontStyle.Bold),
            ForeColor = UiTheme.CardTitle,
            AutoSize = true,
            Location = new Point(72, 30),
        });

        // One font object is shared by every navigation icon label.
        var navFont = AppGlyphs.CreateNavIconFont(18, Font.FontFamily);
        // Call order fixes both the sidebar position and the section index: Inicio is 0 and Info
        // is 3.
        AddSection(sidebar, content, navFont, AppGlyphs.Home, "Inicio", BuildHomePage());
        AddSection(sidebar, content, navFont, AppGlyphs.Settings, "Configuración", BuildSettingsPage());
        AddSection(sidebar, content, navFont, AppGlyphs.Calendar, "Calendario", BuildCalendarPage());
        AddSection(sidebar, content, navFont, AppGlyphs.Info, "Info", BuildInfoPage());

        // The sidebar is added after the filled content so it is docked first.
        Controls.Add(content);
        Controls.Add(sidebar);
        // NewPage creates every page hidden, so without this call the content area would show no
        // page.
        SelectSection(0);
    }

    /// <summary>Refreshes every shown value from the tray without firing back into it.</summary>
    public void SyncFromTray()
    {
        // The finally block clears the flag even if a tray getter throws, so later user changes
        // still reach the tray.
        _syncing = true;
        try
        {
            var paused = _tray.ControlIsPaused();
            _stateLabel.Text = paused ? "Filtro en pausa" : "Filtro activo";
            _pauseButton.Text = paused ? "Reanudar" : "Pausar";
            _scheduleLabel.Text = _tray.ControlGetScheduleLine();
            _hintLabel.Text = _tray.ControlGetNextModeHint();

            var intensity = _tray.ControlGetIntensity();
            // Exactly one radio ends up checked for intensity 1 to 3; for example, 2 checks Media
            // only. Any other value leaves all three unchecked.
            for (var i = 0; i < _presetButtons.Length; i++)
                _presetButtons[i].Checked = i + 1 == intensity;

            // TrackBar.Value throws ArgumentOutOfRangeException outside Minimum..Maximum, so the
            // tray getters must return 0 to 100, the range AddSlider sets.
            _strengthBar.Value = _tray.ControlGetManualStrength();
            _temperatureBar.Value = _tray.ControlGetManualTemperature();
            // The enum value becomes the list index directly; a value beyond the four entries
            // would make SelectedIndex throw.
            _gpuCombo.SelectedIndex = (int)_tray.ControlGetGpu();

            // Coordinates are read from RegistryConfig rather than the tray and formatted
            // invariantly with up to four decimals: 40.41683 shows as 40.4168, and 12.5 as 12.5.
            _locationLabel.Text = RegistryConfig.TryGetCoordinates(out var lat, out var lon)
                ? $"Ubicacion: {lat.ToString("0.####", CultureInfo.InvariantCulture)}, {lon.ToString("0.####", CultureInfo.InvariantCulture)} (origen: {RegistryConfig.GetLocationSource()})"
                : "Ubicacion: sin configurar";
        }
        finally
        {
            _syncing = false;
        }
    }

    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>
    /// Any other close reason, such as application exit or Windows shutting down, goes straight to
    /// the base handler.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The user's close only hides the panel; the app lives on in the tray.
        if (!_forceClose && e.CloseReason == CloseReason.UserClosing)
        {
            // Cancelling and hiding keeps this instance and its controls alive for the next time
            // the panel is shown.
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }

    private Panel BuildHomePage()
    {
        var page = NewPage("Inicio");
        _stateLabel.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);
        _stateLabel.ForeColor = UiTheme.AccentOrange;
        // Its text is written only by SyncFromTray.
        PlaceLabel(page, _stateLabel, 64, 28);
        // The click only asks the tray to toggle; the button's caption changes when SyncFromTray
        // next runs.
        AddButton(page, _pauseButton, "Pausar", 110, (_, _) => _tray.ControlTogglePause());
        // AddButton puts every button at x 24, so this one is moved to the right of the pause
        // button on the same row.
        AddButton(page, new Button(), "Aplicar ahora", 110, (_, _) => _tray.ControlApplyTint()).Left = 170;
        return page;
    }

    private Panel BuildSettingsPage()
    {
        var page = NewPage("Configuración");
        PlaceLabel(page, new Label { Text = "Intensidad" }, 60, 22);
        for (var i = 0; i < PresetNames.Length; i++)
        {
            // A per-iteration copy is needed because a for loop's variable is shared by all
            // closures. Capturing i would give every handler i + 1 = 4 once the loop ends.
            var preset = i + 1;
            var radio = new RadioButton
            {
                Text = PresetNames[i],
                AutoSize = true,
                Location = new Point(24 + i * 110, 84),
                ForeColor = UiTheme.BodyText,
            };
            // Checking one radio unchecks its sibling in the same panel, and both fire
            // CheckedChanged; the Checked test lets only the newly chosen one reach the tray.
            radio.CheckedChanged += (_, _) =>
            {
                if (!_syncing && radio.Checked)
                    _tray.ControlSetIntensity(preset);
            };
            _presetButtons[i] = radio;
            page.Controls.Add(radio);
        }

        // Each slider uses space from its y downward: caption at y, bar at y + 24, value label at
        // y + 30. The second slider therefore starts at 196.
        AddSlider(page, "Fuerza del filtro", _strengthBar, _strengthValue, 124, v => _tray.ControlSetManualStrength(v));
        AddSlider(page, "Temperatura de color", _temperatureBar, _temperatureValue, 196, v => _tray.ControlSetManualTemperature(v));

        PlaceLabel(page, new Label { Text = "GPU / Multi-monitor" }, 272, 22);
        // DropDownList allows no typed text, so SelectedIndex is always one of the four entries or
        // -1.
        _gpuCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        _gpuCombo.Items.AddRange(GpuNames);
        _gpuCombo.Location = new Point(24, 296);
        _gpuCombo.Width = 300;
        _gpuCombo.BackColor = UiTheme.ComboBackground;
        _gpuCombo.ForeColor = UiTheme.ComboForeground;
        _gpuCombo.SelectedIndexChanged += (_, _) =>
        {
            // -1 means nothing is selected and is not sent to the tray.
            if (!_syncing && _gpuCombo.SelectedIndex >= 0)
                _tray.ControlSetGpu((GpuVendorPreference)_gpuCombo.SelectedIndex);
        };
        page.Controls.Add(_gpuCombo);

        // The next-mode hint sends the user here to set the location.
        PlaceLabel(page, _locationLabel, 340, 24);
        // Widened to 190, this button ends at x 214, which is why the next button is placed at
        // 224.
        AddButton(page, new Button(), "Ubicacion manual...", 368, (_, _) => _tray.ControlShowManualLocation()).Width = 190;
        var refresh = AddButton(page, new Button(), "Actualizar ubicacion por IP", 368, (_, _) => _tray.ControlRefreshLocationFromIp());
        refresh.Left = 224;
        refresh.Width = 230;
        return page;
    }

    private Panel BuildCalendarPage()
    {
        var page = NewPage("Calendario");
        PlaceLabel(page, _scheduleLabel, 64, 24);
        PlaceLabel(page, _hintLabel, 94, 48);
        _hintLabel.ForeColor = UiTheme.MutedText;
        return page;
    }

    private Panel BuildInfoPage()
    {
        var page = NewPage("Info");
        PlaceLabel(page, new Label { Text = "SaludVisual v" + Application.ProductVersion }, 64, 24);
        // The label is 48 high so the path can sit on the line after the caption.
        PlaceLabel(page, new Label { Text = "Registro de diagnostico:\n" + Log.FilePath, ForeColor = UiTheme.MutedText }, 100, 48);
        return page;
    }

    private void AddSection(Panel sidebar, Panel content, Font navFont, char glyph, string title, Panel page)
    {
        // Taken before the pair is appended, so it equals this section's position in _sections and
        // is captured by both click handlers.
        var index = _sections.Count;
        var nav = new Button
        {
            Text = title,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(44, 0, 0, 0),
            FlatStyle = FlatStyle.Flat,
            Location = new Point(0, 90 + index * 46),
            Size = new Size(200, 42),
        };
        nav.FlatAppearance.BorderSize = 0;
        // The button's 44 pixel left padding keeps its caption clear of this 32 pixel icon placed
        // at x 12.
        var icon = new Label
        {
            Text = glyph.ToString(),
            Font = navFont,
            AutoSize = false,
            Size = new Size(32, 32),
            Location = new Point(12, 5),
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.Transparent,
        };
        nav.Click += (_, _) => SelectSection(index);
        // The icon label sits on top of the button and receives its own clicks, so it needs the
        // same handler.
        icon.Click += (_, _) => SelectSection(index);
        nav.Controls.Add(icon);
        sidebar.Controls.Add(nav);
        // All pages fill the same content panel on top of one another; only the Visible flag set
        // by SelectSection decides which one shows.
        content.Controls.Add(page);
        _sections.Add((nav, page));
    }

    private void SelectSection(int index)
    {
        for (var i = 0; i < _sections.Count; i++)
        {
            var (nav, page) = _sections[i];
            var selected = i == index;
            page.Visible = selected;
            nav.BackColor = selected ? UiTheme.NavSelectedBack : UiTheme.NavIdleBack;
            nav.ForeColor = selected ? UiTheme.NavSelectedFore : UiTheme.NavIdleFore;
            // The icon label takes the button's colour so the glyph follows the selected or idle
            // state.
            foreach (Control c in nav.Controls)
                c.ForeColor = nav.ForeColor;
        }
    }

    private Panel NewPage(string title)
    {
        // Pages start hidden; SelectSection makes one of them visible.
        var page = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.CardBackground, Visible = false };
        PlaceLabel(page, new Label { Text = title, Font = new Font(Font.FontFamily, 15f, FontStyle.Bold), ForeColor = UiTheme.CardTitle }, 18, 34);
        return page;
    }

    private static void PlaceLabel(Panel page, Label label, int y, int height)
    {
        // With AutoSize off, the label keeps a fixed 500 pixel width and wraps longer text within
        // the given height.
        label.AutoSize = false;
        label.Location = new Point(24, y);
        label.Size = new Size(500, height);
        page.Controls.Add(label);
    }

    /// <summary>
    /// Returns the button so callers can shift or widen it after the default 130 by 32 placement at
    /// x 24.
    /// </summary>
    private static Button AddButton(Panel page, Button button, string text, int y, EventHandler onClick)
    {
        button.Text = text;
        button.Location = new Point(24, y);
        button.Size = new Size(130, 32);
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = UiTheme.AccentOrange;
        button.ForeColor = Color.White;
        button.Click += onClick;
        page.Controls.Add(button);
        return button;
    }

    private void AddSlider(Panel page, string caption, TrackBar bar, Label valueLabel, int y, Action<int> store)
    {
        PlaceLabel(page, new Label { Text = caption }, y, 22);
        bar.Minimum = 0;
        bar.Maximum = 100;
        bar.TickFrequency = 10;
        bar.Location = new Point(24, y + 24);
        bar.Width = 360;
        bar.BackColor = UiTheme.SliderTrack;
        valueLabel.AutoSize = true;
        valueLabel.Location = new Point(394, y + 30);
        // The percentage label is updated even while syncing, so it reflects values pushed from
        // the tray; only user moves are stored. For example, dragging to 38 shows "38 %" and calls
        // store(38).
        bar.ValueChanged += (_, _) =>
        {
            valueLabel.Text = bar.Value + " %";
            if (!_syncing)
                store(bar.Value);
        };
        page.Controls.Add(bar);
        page.Controls.Add(valueLabel);
    }
}
