/*
 * Runs the tray-resident side of a screen tint tool: a timer, the tray menu and a control panel
 * all end in ApplyTint, which reads settings through RegistryConfig and picks a night or day
 * profile or manual values. TintEngine first tries a gamma ramp; when that reports failure,
 * OverlayTintHost draws a per-monitor layer instead, and balloon tips report fallback or total
 * failure once each. Location comes from a background IP lookup or a manual dialog, and results
 * are posted back to the UI thread before the tint is reapplied. Pausing, uninstalling and exiting
 * all restore neutral gamma and clear the overlay.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SaludVisual.Windows;

internal sealed class TrayAppContext : ApplicationContext
{
    /// <summary>
    /// Per-user autostart key; EnsureStartup writes here and Uninstall deletes the same value.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Used as the Run value name and also as the caption of message boxes and the failure balloon.
    /// </summary>
    private const string RunValueName = "SaludVisual";
    /// <summary>
    /// Reports the system DPI, where 96 means 100% scaling; GetPreferredTrayIconSize maps it to an
    /// icon size.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetDpiForSystem();

    private readonly NotifyIcon _trayIcon;
    private readonly TintEngine _tintEngine;
    /// <summary>
    /// Fallback tint layer; it is cleared whenever the gamma path succeeds so the two never stack.
    /// </summary>
    private readonly OverlayTintHost _overlayHost = new();
    private readonly System.Windows.Forms.Timer _timer;
    private readonly ToolStripMenuItem _pauseItem;
    /// <summary>
    /// Assigned inside BuildTrayIcon during construction, hence the null-forgiving initializer.
    /// </summary>
    private ToolStripMenuItem _gpuMenuRoot = null!;
    private ControlPanelForm? _controlPanel;
    private bool _paused;
    /// <summary>
    /// Latches after the fallback balloon is shown; reset on every gamma success so a later
    /// fallback notifies again.
    /// </summary>
    private bool _notifiedOverlayFallback;
    /// <summary>
    /// Latches after the total-failure balloon; reset on any gamma or overlay success.
    /// </summary>
    private bool _warnedTotalFailure;

    public TrayAppContext()
    {
        // Defaults must exist before the engine, menu checks and ApplyTint read settings below.
        RegistryConfig.EnsureDefaults();
        EnsureStartup();
        _tintEngine = new TintEngine();
        // The icon must exist before the first ApplyTint, because the fallback and failure paths
        // show balloon tips on it.
        _trayIcon = BuildTrayIcon(out _pauseItem);
        // Ten minutes is 600000 ms; each tick re-evaluates night versus day, so a sunset is picked
        // up at most ten minutes late.
        _timer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromMinutes(10).TotalMilliseconds };
        _timer.Tick += (_, _) => ApplyTint();
        _timer.Start();
        // The location lookup waits for the message loop to go idle, so a UI
        // SynchronizationContext is available to post back to.
        Application.Idle += OnFirstIdle;
        // First tint uses whatever location is stored, or the 7:00–20:00 fallback when there is
        // none.
        ApplyTint();
        UpdatePauseLabel();
    }

    private void OnFirstIdle(object? sender, EventArgs e)
    {
        // Unsubscribes at once so the lookup runs only on the first idle, not on every idle.
        Application.Idle -= OnFirstIdle;
        // A stored location, manual or from IP, is never overwritten at startup; the menu's
        // refresh item does that explicitly.
        if (RegistryConfig.HasStoredCoordinates())
        {
            return;
        }

        // Captured on the UI thread before Task.Run; the continuation runs on a pool thread
        // because of ConfigureAwait(false).
        var sync = SynchronizationContext.Current;
        _ = Task.Run(async () =>
        {
            try
            {
                var (ok, lat, lon) = await LocationService.TryIpGeolocateAsync().ConfigureAwait(false);
                if (!ok)
                {
                    Log.Write("No se pudo obtener ubicacion por IP.");
                    return;
                }

                RegistryConfig.SetCoordinates(lat, lon, "ip");
                RegistryConfig.SetTimezoneIfEmpty(TimeZoneInfo.Local.Id);
                Log.Write($"Ubicacion por IP: {lat:F4}, {lon:F4}");
                // If no context was captured, nothing is posted and the new location only takes
                // effect on the next timer tick.
                sync?.Post(_ => ApplyTint(), null);
            }
            catch (Exception ex)
            {
                // Failures are only logged here; the user sees no message during this silent
                // startup lookup.
                Log.Write("Ubicacion bootstrap: " + ex.Message);
            }
        });
    }

    private NotifyIcon BuildTrayIcon(out ToolStripMenuItem pauseItem)
    {
        var menu = new ContextMenuStrip();
        // The out parameter lets the constructor store this item in the readonly _pauseItem field.
        pauseItem = new ToolStripMenuItem("Pausar", null, (_, _) => TogglePause());
        var openPanel = new ToolStripMenuItem("Abrir panel principal", null, (_, _) => ShowControlPanel());
        var soft = new ToolStripMenuItem("Intensidad suave", null, (_, _) => SetIntensity(1));
        var medium = new ToolStripMenuItem("Intensidad media", null, (_, _) => SetIntensity(2));
        // Presets 1–3 all go through SetIntensity, which writes a preset into the registry rather
        // than setting the level directly.
        var strong = new ToolStripMenuItem("Intensidad fuerte (v2)", null, (_, _) => SetIntensity(3));
        _gpuMenuRoot = new ToolStripMenuItem("GPU / Multi-monitor");
        // Each vendor item carries its enum in Tag so RefreshGpuMenuChecks can match it against
        // the stored preference.
        _gpuMenuRoot.DropDownItems.Add(new ToolStripMenuItem("Automatico (todos los adaptadores)", null,
            (_, _) => SetGpuVendorPreference(GpuVendorPreference.Auto)) { Tag = GpuVendorPreference.Auto });
        _gpuMenuRoot.DropDownItems.Add(new ToolStripMenuItem("NVIDIA", null,
            (_, _) => SetGpuVendorPreference(GpuVendorPreference.Nvidia)) { Tag = GpuVendorPreference.Nvidia });
        _gpuMenuRoot.DropDownItems.Add(new ToolStripMenuItem("AMD", null,
            (_, _) => SetGpuVendorPreference(GpuVendorPreference.Amd)) { Tag = GpuVendorPreference.Amd });
        _gpuMenuRoot.DropDownItems.Add(new ToolStripMenuItem("Intel", null,
            (_, _) => SetGpuVendorPreference(GpuVendorPreference.Intel)) { Tag = GpuVendorPreference.Intel });
        var manual = new ToolStripMenuItem("Ubicacion manual...", null, (_, _) => ShowManualLocation());
        var refreshIp = new ToolStripMenuItem("Actualizar ubicacion por IP", null, (_, _) => RefreshLocationFromIp());
        var uninstall = new ToolStripMenuItem("Desinstalar", null, (_, _) => Uninstall());
        var quit = new ToolStripMenuItem("Salir", null, (_, _) => ExitThread());

        menu.Items.Add(pauseItem);
        menu.Items.Add(openPanel);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(soft);
        menu.Items.Add(medium);
        menu.Items.Add(strong);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_gpuMenuRoot);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(manual);
        menu.Items.Add(refreshIp);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(uninstall);
        menu.Items.Add(quit);
        menu.Renderer = new ToolStripProfessionalRenderer(new TrayMenuColors());
        menu.ShowImageMargin = false;
        menu.Padding = new Padding(6, 8, 6, 8);
        menu.Font = new Font("Segoe UI", 10, FontStyle.Regular, GraphicsUnit.Point);
        menu.ForeColor = UiTheme.BodyText;
        menu.BackColor = UiTheme.CardBackground;
        // Colors are reapplied on every opening as well as once now, so items keep the theme each
        // time the menu is shown.
        menu.Opening += (_, _) => ApplyTrayMenuItemColors(menu.Items);
        ApplyTrayMenuItemColors(menu.Items);
        // The submenu's drop-down is themed when it opens, copying the root menu's renderer and
        // background.
        _gpuMenuRoot.DropDownOpening += (_, _) =>
        {
            _gpuMenuRoot.DropDown.Renderer = menu.Renderer;
            _gpuMenuRoot.DropDown.BackColor = UiTheme.CardBackground;
            ApplyTrayMenuItemColors(_gpuMenuRoot.DropDownItems);
        };

        // Icon size follows system DPI; the menu built above is attached here and double-click
        // opens the panel.
        var icon = new NotifyIcon
        {
            Icon = AppIcon.LoadTrayIcon(GetPreferredTrayIconSize()),
            Text = "SaludVisual v2.2.8",
            ContextMenuStrip = menu,
            Visible = true
        };
        icon.DoubleClick += (_, _) => ShowControlPanel();
        // Marks the stored GPU preference immediately so the first menu opening already shows a
        // check.
        RefreshGpuMenuChecks();
        return icon;
    }

    /// <summary>
    /// Walks menu items recursively, themes text and background, and skips separators and any
    /// non-menu items.
    /// </summary>
    private static void ApplyTrayMenuItemColors(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripSeparator)
            {
                continue;
            }

            if (item is not ToolStripMenuItem mi)
            {
                continue;
            }

            mi.ForeColor = UiTheme.BodyText;
            mi.BackColor = Color.Transparent;
            if (mi.HasDropDownItems)
            {
                ApplyTrayMenuItemColors(mi.DropDownItems);
            }
        }
    }

    /// <summary>
    /// Persists first, then updates checks and reapplies the tint so the new vendor is used at
    /// once, then syncs the open panel.
    /// </summary>
    private void SetGpuVendorPreference(GpuVendorPreference vendor)
    {
        RegistryConfig.SetGpuVendor(vendor);
        Log.Write($"Preferencia GPU / monitores: {vendor}");
        RefreshGpuMenuChecks();
        ApplyTint();
        _controlPanel?.SyncFromTray();
    }

    /// <summary>
    /// Checks exactly the item whose Tag equals the stored vendor; if the stored value matches none
    /// of the four, all stay unchecked.
    /// </summary>
    private void RefreshGpuMenuChecks()
    {
        var current = RegistryConfig.GetGpuVendor();
        foreach (ToolStripItem child in _gpuMenuRoot.DropDownItems)
        {
            if (child is ToolStripMenuItem mi && mi.Tag is GpuVendorPreference p)
            {
                mi.Checked = p == current;
            }
        }
    }

    private void UpdatePauseLabel()
    {
        _pauseItem.Text = _paused ? "Reanudar" : "Pausar";
    }

    /// <summary>
    /// The flag flips before ApplyTint, so on resume ApplyTint sees it false and actually applies;
    /// while paused it would return early.
    /// </summary>
    private void TogglePause()
    {
        _paused = !_paused;
        if (_paused)
        {
            // Pausing undoes both tint paths: the gamma ramp goes back to neutral and the overlay
            // is removed.
            _tintEngine.RestoreNeutralGamma(RegistryConfig.GetGpuVendor());
            _overlayHost.Clear();
            Log.Write("Filtro pausado.");
        }
        else
        {
            ApplyTint();
            Log.Write("Filtro reanudado.");
        }

        UpdatePauseLabel();
        _controlPanel?.SyncFromTray();
    }

    /// <summary>
    /// Keeps a single panel instance; a closed or disposed panel is replaced by a new one bound to
    /// this context.
    /// </summary>
    private void ShowControlPanel()
    {
        if (_controlPanel is null || _controlPanel.IsDisposed)
        {
            _controlPanel = new ControlPanelForm(this);
            // Clearing the field on close makes the next call create a fresh form instead of
            // touching a disposed one.
            _controlPanel.FormClosed += (_, _) => _controlPanel = null;
        }

        _controlPanel.SyncFromTray();
        if (!_controlPanel.Visible)
        {
            _controlPanel.Show();
        }

        _controlPanel.BringToFront();
    }

    /// <summary>
    /// The Control* members are the surface ControlPanelForm uses; they reuse the same paths as the
    /// tray menu.
    /// </summary>
    internal bool ControlIsPaused() => _paused;
    internal int ControlGetIntensity() => RegistryConfig.GetIntensity();
    internal void ControlSetIntensity(int intensity) => SetIntensity(intensity);
    internal int ControlGetManualStrength() => RegistryConfig.GetManualStrength();

    /// <summary>
    /// Storing a strength also turns manual mode on, so ApplyTint takes the manual branch with the
    /// new value.
    /// </summary>
    internal void ControlSetManualStrength(int percent)
    {
        RegistryConfig.SetManualStrength(percent);
        RegistryConfig.SetUseManualTint(true);
        ApplyTint();
        _controlPanel?.SyncFromTray();
    }

    internal int ControlGetManualTemperature() => RegistryConfig.GetManualTemperature();

    /// <summary>
    /// Same as manual strength: storing a temperature switches ApplyTint to its manual branch.
    /// </summary>
    internal void ControlSetManualTemperature(int percent)
    {
        RegistryConfig.SetManualTemperature(percent);
        RegistryConfig.SetUseManualTint(true);
        ApplyTint();
        _controlPanel?.SyncFromTray();
    }

    internal void ControlTogglePause() => TogglePause();
    internal void ControlApplyTint() => ApplyTint();
    internal GpuVendorPreference ControlGetGpu() => RegistryConfig.GetGpuVendor();
    internal void ControlSetGpu(GpuVendorPreference vendor) => SetGpuVendorPreference(vendor);
    internal void ControlShowManualLocation() => ShowManualLocation();
    internal void ControlRefreshLocationFromIp() => RefreshLocationFromIp();

    /// <summary>
    /// Sunrise and sunset are TimeSpans of the local day, so the colon in hh\:mm must be escaped in
    /// the format.
    /// </summary>
    internal string ControlGetScheduleLine()
    {
        var now = DateTime.Now;
        if (RegistryConfig.TryGetCoordinates(out var lat, out var lon))
        {
            var (rise, set) = SunCalculator.GetSunriseSunsetLocal(now.Date, lat, lon);
            return IsNightSolar(now, lat, lon)
                ? $"Noche · Horario solar local {rise:hh\\:mm}–{set:hh\\:mm}"
                : $"Día · Amanecer {rise:hh\\:mm} · Anochecer {set:hh\\:mm}";
        }

        // Without coordinates the text reflects the fixed 7:00–20:00 day window used by
        // IsNightFallback.
        return IsNightFallback(now.TimeOfDay)
            ? "Noche (sin ubicación: horario aprox. 20:00–7:00)"
            : "Día (sin ubicación: horario aprox. 7:00–20:00)";
    }

    /// <summary>
    /// Picks one of three cases by time of day: before sunrise, before sunset, or after sunset,
    /// which uses tomorrow's sunrise.
    /// </summary>
    internal string ControlGetNextModeHint()
    {
        var now = DateTime.Now;
        if (!RegistryConfig.TryGetCoordinates(out var lat, out var lon))
        {
            return "Configura la ubicación (Configuración) para ver el próximo descanso visual según amanecer o anochecer.";
        }

        var (rise, set) = SunCalculator.GetSunriseSunsetLocal(now.Date, lat, lon);
        var t = now.TimeOfDay;
        if (t < rise)
        {
            // Rounds down and clamps to at least 1; for example 30 seconds before sunrise gives 0,
            // shown as 1 min.
            var mins = Math.Max(1, (int)(rise - t).TotalMinutes);
            return $"Descanso nocturno activo · Amanecer a las {rise:hh\\:mm} (en ~{mins} min). Luego, modo diurno.";
        }

        if (t < set)
        {
            // Example: at 18:30 with sunset 19:45 the difference is 75 minutes.
            var mins = Math.Max(1, (int)(set - t).TotalMinutes);
            return $"Modo diurno · Anochecer a las {set:hh\\:mm} (en ~{mins} min). Luego, descanso nocturno.";
        }

        // After sunset, today's times no longer apply, so the next sunrise is computed for the
        // next date and added to that date.
        var (nextRise, _) = SunCalculator.GetSunriseSunsetLocal(now.Date.AddDays(1), lat, lon);
        var nextStart = now.Date.AddDays(1).Add(nextRise);
        // Example: at 22:00 with tomorrow's sunrise at 07:10 this gives 550 minutes.
        var mins2 = Math.Max(1, (int)(nextStart - now).TotalMinutes);
        return $"Descanso nocturno · Próximo amanecer {nextRise:hh\\:mm} (en ~{mins2} min).";
    }

    private void SetIntensity(int intensity)
    {
        RegistryConfig.ApplyLegacyIntensityPreset(intensity);
        ApplyTint();
        Log.Write($"Preset intensidad (menu): {intensity}.");
        _controlPanel?.SyncFromTray();
    }

    /// <summary>
    /// Prefills the dialog with stored coordinates when present; cancelling leaves settings and
    /// tint unchanged.
    /// </summary>
    private void ShowManualLocation()
    {
        double? initialLat = null;
        double? initialLon = null;
        if (RegistryConfig.TryGetCoordinates(out var lat, out var lon))
        {
            initialLat = lat;
            initialLon = lon;
        }

        using var dlg = new LatLonForm(initialLat, initialLon);
        if (dlg.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        RegistryConfig.SetCoordinates(dlg.Latitude, dlg.Longitude, "manual");
        // Only fills in the timezone when none is stored, so an existing value is kept.
        RegistryConfig.SetTimezoneIfEmpty(TimeZoneInfo.Local.Id);
        Log.Write($"Ubicacion manual: {dlg.Latitude:F4}, {dlg.Longitude:F4}");
        ApplyTint();
        _controlPanel?.SyncFromTray();
    }

    /// <summary>
    /// Same lookup as at startup, but run on demand, overwriting any stored location and reporting
    /// failures in message boxes.
    /// </summary>
    private void RefreshLocationFromIp()
    {
        var sync = SynchronizationContext.Current;
        _ = Task.Run(async () =>
        {
            try
            {
                var (ok, lat, lon) = await LocationService.TryIpGeolocateAsync().ConfigureAwait(false);
                if (!ok)
                {
                    // MessageBox is posted to the UI thread rather than shown from the pool
                    // thread.
                    sync?.Post(_ => MessageBox.Show(
                        "No se pudo obtener la ubicacion por IP.",
                        RunValueName,
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning), null);
                    return;
                }

                RegistryConfig.SetCoordinates(lat, lon, "ip");
                RegistryConfig.SetTimezoneIfEmpty(TimeZoneInfo.Local.Id);
                Log.Write($"Ubicacion IP actualizada: {lat:F4}, {lon:F4}");
                sync?.Post(_ =>
                {
                    ApplyTint();
                    _controlPanel?.SyncFromTray();
                }, null);
            }
            catch (Exception ex)
            {
                Log.Write("Actualizar IP: " + ex.Message);
                sync?.Post(_ => MessageBox.Show(
                    "Error al consultar la ubicacion por IP.",
                    RunValueName,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning), null);
            }
        });
    }

    /// <summary>
    /// Removes autostart and settings, restores the display, then exits; the executable itself
    /// stays on disk.
    /// </summary>
    private void Uninstall()
    {
        var answer = MessageBox.Show(
            "Se quitaran el inicio automatico y la configuracion de SaludVisual. El archivo .exe no se borra solo.\n\nContinuar?",
            "Desinstalar SaludVisual",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        // The timer stops first so a tick cannot reapply the tint after gamma is restored below.
        _timer.Stop();
        _tintEngine.RestoreNeutralGamma(RegistryConfig.GetGpuVendor());
        _overlayHost.Clear();
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // Passing false means a missing Run value is not an error.
            run?.DeleteValue(RunValueName, false);
        }
        catch (Exception ex)
        {
            Log.Write("Quitar Run: " + ex.Message);
        }

        // Each registry removal has its own try, so a failure in one still lets the other run and
        // the app still exits.
        try
        {
            using var soft = Registry.CurrentUser.OpenSubKey(@"Software", writable: true);
            // Deletes the subtree named here under HKCU\Software, ignoring its absence.
            soft?.DeleteSubKeyTree("ScreenTintAuto", throwOnMissingSubKey: false);
        }
        catch (Exception ex)
        {
            Log.Write("Quitar configuracion: " + ex.Message);
        }

        Log.Write("Desinstalacion completada.");
        // ExitThread runs ExitThreadCore, which restores gamma and disposes resources a second
        // time as part of normal shutdown.
        ExitThread();
    }

    /// <summary>
    /// A paused filter ignores timer ticks and settings changes until resumed.
    /// </summary>
    private void ApplyTint()
    {
        if (_paused)
        {
            return;
        }

        var vendor = RegistryConfig.GetGpuVendor();
        // Manual mode bypasses the day/night schedule entirely and uses stored percentages.
        if (RegistryConfig.GetUseManualTint())
        {
            // Stored percentages become fractions; for example 65 becomes 0.65.
            var ms = RegistryConfig.GetManualStrength() / 100.0;
            var mt = RegistryConfig.GetManualTemperature() / 100.0;
            // A true result means the gamma ramp took; the overlay is then removed so the tint is
            // not applied twice.
            if (_tintEngine.ApplyManual(ms, mt, vendor))
            {
                _overlayHost.Clear();
                _notifiedOverlayFallback = false;
                _warnedTotalFailure = false;
                return;
            }

            Log.Write("SetDeviceGammaRamp no disponible en este equipo (habitual en Windows 11, HDR o drivers recientes). Se usara filtro por capa visual en cada monitor.");
            try
            {
                // Gamma failed, so the same values go to the overlay; the flag resets so a later
                // total failure warns again.
                _overlayHost.ApplyManual(ms, mt);
                _warnedTotalFailure = false;
                NotifyOverlayFallbackOnce();
            }
            catch (Exception ex)
            {
                Log.Write("Filtro por capa visual: " + ex);
                // Reached only when both gamma and overlay failed; the user is warned once until
                // some tint succeeds.
                WarnTotalFailureOnce();
            }

            return;
        }

        var intensity = RegistryConfig.GetIntensity();
        var now = DateTime.Now;
        // With no stored coordinates the fixed-hour fallback decides night; otherwise sunrise and
        // sunset for today decide it.
        var night = !RegistryConfig.TryGetCoordinates(out var lat, out var lon)
            ? IsNightFallback(now.TimeOfDay)
            : IsNightSolar(now, lat, lon);

        // Same gamma-first, overlay-second sequence as the manual branch, with profile inputs
        // instead of percentages.
        if (_tintEngine.ApplyProfile(night, intensity, vendor))
        {
            _overlayHost.Clear();
            _notifiedOverlayFallback = false;
            _warnedTotalFailure = false;
            return;
        }

        Log.Write("SetDeviceGammaRamp no disponible en este equipo (habitual en Windows 11, HDR o drivers recientes). Se usara filtro por capa visual en cada monitor.");
        try
        {
            _overlayHost.Apply(night, intensity);
            _warnedTotalFailure = false;
            NotifyOverlayFallbackOnce();
        }
        catch (Exception ex)
        {
            Log.Write("Filtro por capa visual: " + ex);
            WarnTotalFailureOnce();
        }
    }

    /// <summary>
    /// Shown only when the overlay reports itself active and only once per fallback episode.
    /// </summary>
    private void NotifyOverlayFallbackOnce()
    {
        if (_notifiedOverlayFallback || !_overlayHost.IsActive)
        {
            return;
        }

        // The latch is set before showing, so a balloon that throws is not retried on every tick.
        _notifiedOverlayFallback = true;
        try
        {
            _trayIcon.BalloonTipTitle = "SaludVisual · filtro activo";
            _trayIcon.BalloonTipText =
                "Tu descanso visual ya está aplicado. En esta configuración (p. ej. HDR o algunos controladores) SaludVisual refuerza el color con una capa transparente sobre el escritorio cuando la API de gamma no está disponible para la aplicación; el resultado puede combinarse con el ajuste del sistema. Ratón y teclado siguen funcionando con normalidad.";
            _trayIcon.BalloonTipIcon = ToolTipIcon.Info;
            _trayIcon.ShowBalloonTip(6500);
        }
        catch
        {
        }
    }

    /// <summary>
    /// One-time balloon pointing to the log file; reset only when gamma or overlay later succeeds.
    /// </summary>
    private void WarnTotalFailureOnce()
    {
        if (_warnedTotalFailure)
        {
            return;
        }

        _warnedTotalFailure = true;
        try
        {
            _trayIcon.BalloonTipTitle = RunValueName;
            _trayIcon.BalloonTipText =
                "No se pudo aplicar ni la gamma ni el filtro visual. Revisa el log en %LOCALAPPDATA%\\SaludVisual\\salud-visual.log";
            _trayIcon.BalloonTipIcon = ToolTipIcon.Warning;
            _trayIcon.ShowBalloonTip(9000);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: 06:59 and 20:00 count as night, 07:00 and 19:59 as day.
    /// </summary>
    private static bool IsNightFallback(TimeSpan now)
    {
        var dayStart = TimeSpan.FromHours(7);
        var nightStart = TimeSpan.FromHours(20);
        return now < dayStart || now >= nightStart;
    }

    /// <summary>
    /// Uses sunrise and sunset for the date of nowLocal; the sunset instant itself already counts
    /// as night.
    /// </summary>
    private static bool IsNightSolar(DateTime nowLocal, double lat, double lon)
    {
        var (sunrise, sunset) = SunCalculator.GetSunriseSunsetLocal(nowLocal.Date, lat, lon);
        var now = nowLocal.TimeOfDay;
        return now < sunrise || now >= sunset;
    }

    /// <summary>
    /// Runs on every launch, so the Run value always points at the current executable path.
    /// </summary>
    private static void EnsureStartup()
    {
        var exe = Environment.ProcessPath ?? Application.ExecutablePath;
        using var run = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKeyPath);
        // Quoting the path keeps paths with spaces working as one command.
        run?.SetValue(RunValueName, $"\"{exe}\"");
    }

    /// <summary>
    /// Unsubscribes from Idle in case it never fired, stops the timer, closes the panel, and
    /// restores neutral gamma before disposing the overlay and icon.
    /// </summary>
    protected override void ExitThreadCore()
    {
        Application.Idle -= OnFirstIdle;
        _timer.Stop();
        _controlPanel?.ForceClose();
        _tintEngine.RestoreNeutralGamma(RegistryConfig.GetGpuVendor());
        _overlayHost.Dispose();
        // Hiding before Dispose removes the icon from the notification area right away.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _timer.Dispose();
        base.ExitThreadCore();
    }

    /// <summary>
    /// Example: 144 DPI (150%) gives 32, 192 DPI (200%) gives 48, anything lower gives 24; a failed
    /// call also falls back to 24.
    /// </summary>
    private static int GetPreferredTrayIconSize()
    {
        try
        {
            var dpi = GetDpiForSystem();
            if (dpi >= 192) return 48;
            if (dpi >= 144) return 32;
        }
        catch { }
        return 24;
    }

    /// <summary>
    /// Color table for the tray menu's professional renderer; several entries reuse UiTheme values
    /// and the rest are fixed ARGB colors.
    /// </summary>
    private sealed class TrayMenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => UiTheme.CardBackground;
        public override Color ImageMarginGradientBegin => UiTheme.SidebarBackground;
        public override Color ImageMarginGradientMiddle => UiTheme.SidebarBackground;
        public override Color ImageMarginGradientEnd => UiTheme.SidebarBackground;
        public override Color MenuBorder => Color.FromArgb(160, 72, 198, 239);
        public override Color MenuItemBorder => Color.FromArgb(100, 245, 130, 48);
        public override Color MenuItemSelected => Color.FromArgb(88, 58, 52, 92);
        public override Color MenuItemSelectedGradientBegin => Color.FromArgb(100, 62, 54, 98);
        public override Color MenuItemSelectedGradientEnd => Color.FromArgb(100, 48, 44, 82);
        public override Color MenuItemPressedGradientBegin => UiTheme.NavSelectedBack;
        public override Color MenuItemPressedGradientEnd => Color.FromArgb(220, 58, 48, 72);
        public override Color SeparatorDark => Color.FromArgb(110, 55, 52, 88);
        public override Color SeparatorLight => Color.FromArgb(70, 100, 95, 130);
        public override Color ButtonCheckedHighlight => Color.FromArgb(120, 245, 130, 48);
        public override Color ButtonCheckedGradientBegin => Color.FromArgb(90, 72, 58, 110);
        public override Color ButtonCheckedGradientEnd => Color.FromArgb(90, 52, 48, 88);
        public override Color ButtonSelectedBorder => Color.FromArgb(180, 245, 130, 48);
        public override Color ToolStripGradientBegin => UiTheme.CardBackground;
        public override Color ToolStripGradientMiddle => UiTheme.CardBackground;
        public override Color ToolStripGradientEnd => UiTheme.CardBackground;
    }
}
