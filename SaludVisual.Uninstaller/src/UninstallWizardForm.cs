/*
 * A four-step uninstall wizard: guide, options, progress and done. All four panels fill the same
 * client area, and GoToStep shows one at a time while also setting how the navigation buttons look
 * and behave. Next only advances until the options page, where it checks the checkboxes, asks for
 * confirmation and starts RunUninstallAsync. That method copies the checkbox values on the UI
 * thread and runs the LegacyInstallScanner steps on a worker thread. It then lands on the done
 * page on success or goes back to options on failure. While it runs, _workRunning blocks a second
 * run and makes a user close ask first.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using SaludVisual.SetupCore;

namespace SaludVisual.Uninstaller;

/// <summary>
/// Asistente de desinstalación con pasos, guía y confirmación explícita.
/// </summary>
internal sealed class UninstallWizardForm : Form
{
    /// <summary>
    /// The Back and Next handlers add or subtract one, and GoToStep clamps to StepGuide..StepDone,
    /// so these values must stay consecutive and in this order.
    /// </summary>
    private const int StepGuide = 0;
    private const int StepOptions = 1;
    private const int StepProgress = 2;
    private const int StepDone = 3;

    private readonly Panel _panelGuide;
    private readonly Panel _panelOptions;
    private readonly Panel _panelProgress;
    private readonly Panel _panelDone;

    private readonly CheckBox _chkAutostart = new();
    private readonly CheckBox _chkRegistry = new();
    private readonly CheckBox _chkFolder = new();
    private readonly ListBox _scanList = new();
    private readonly ProgressBar _progressBar = new();
    private readonly Label _progressLabel = new();
    private readonly Label _doneLabel = new();
    private readonly Button _btnBack = new();
    private readonly Button _btnNext = new();
    private readonly Button _btnCancel = new();
    /// <summary>
    /// Assigned by BuildGuidePanel during construction; null! only silences the nullable warning
    /// until then.
    /// </summary>
    private PictureBox _guideBrandPic = null!;

    /// <summary>
    /// Written only by GoToStep; it starts at 0, which equals StepGuide.
    /// </summary>
    private int _step;
    /// <summary>
    /// True from the start of RunUninstallAsync until its finally block; it guards against re-entry
    /// and controls the close prompt in OnFormClosing.
    /// </summary>
    private bool _workRunning;

    public UninstallWizardForm()
    {
        Text = "Desinstalar — SaludVisual";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(620, 520);
        MinimumSize = new Size(620, 520);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Set before the panels are built, because the Build methods derive their bold and title
        // fonts from this Font.
        Font = new Font("Segoe UI", 9.75f);
        Icon = WizardChrome.LoadFormIconSameAsExecutable(Assembly.GetExecutingAssembly());

        _panelGuide = BuildGuidePanel();
        _panelOptions = BuildOptionsPanel();
        _panelProgress = BuildProgressPanel();
        _panelDone = BuildDonePanel();

        // Every panel is docked Fill and starts hidden; GoToStep makes exactly one visible.
        foreach (var p in new[] { _panelGuide, _panelOptions, _panelProgress, _panelDone })
        {
            p.Dock = DockStyle.Fill;
            p.Visible = false;
            Controls.Add(p);
        }

        // The navigation bar is added after the panels, so under WinForms docking order it takes
        // the bottom strip first and the Fill panels share what is left.
        var navBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
            AutoSize = true,
            WrapContents = false
        };

        _btnCancel.Text = "Cancelar";
        _btnCancel.AutoSize = true;
        _btnCancel.Click += (_, _) => Close();

        _btnBack.Text = "Atras";
        _btnBack.AutoSize = true;
        // Back is only enabled on the options step, so in practice this returns to the guide;
        // GoToStep clamps any out-of-range value.
        _btnBack.Click += (_, _) => GoToStep(_step - 1);

        _btnNext.Text = "Siguiente";
        _btnNext.AutoSize = true;
        _btnNext.Click += OnNextClick;

        // With RightToLeft flow the first control added sits at the far right, so the row reads
        // Siguiente, Atras, Cancelar from left to right.
        navBar.Controls.Add(_btnCancel);
        navBar.Controls.Add(_btnBack);
        navBar.Controls.Add(_btnNext);

        Controls.Add(navBar);

        BackColor = WizardChrome.WindowBack;
        foreach (var p in new[] { _panelGuide, _panelOptions, _panelProgress, _panelDone })
            p.BackColor = WizardChrome.PanelBack;

        ApplyWizardButtonChrome(_btnNext, primary: true);
        ApplyWizardButtonChrome(_btnBack, primary: false);
        ApplyWizardButtonChrome(_btnCancel, primary: false);

        // Here prev and the target are both StepGuide, so the scan list is not filled yet.
        GoToStep(StepGuide);
    }

    /// <summary>
    /// UseVisualStyleBackColor must be false for the custom BackColor to show. Hover and pressed
    /// colours are set separately for the primary (accent) style and the neutral style.
    /// </summary>
    private static void ApplyWizardButtonChrome(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 0;
        b.UseVisualStyleBackColor = false;
        if (primary)
        {
            b.BackColor = WizardChrome.Accent;
            b.ForeColor = Color.White;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 150, 75);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(215, 110, 35);
        }
        else
        {
            b.BackColor = Color.FromArgb(48, 46, 72);
            b.ForeColor = WizardChrome.BodyText;
            b.FlatAppearance.MouseOverBackColor = Color.FromArgb(58, 56, 88);
            b.FlatAppearance.MouseDownBackColor = Color.FromArgb(42, 40, 64);
        }
    }

    /// <summary>
    /// Positions are absolute pixels inside a scrolling panel. The title and subtitle start at x =
    /// 104, which is leftMargin 20 + icon 72 + a 12 px gap.
    /// </summary>
    private Panel BuildGuidePanel()
    {
        var p = new Panel { Padding = new Padding(16), AutoScroll = true };

        const int leftMargin = 20;
        const int guideIconSide = 72;

        _guideBrandPic = new PictureBox
        {
            Location = new Point(leftMargin, 12),
            Size = new Size(guideIconSide, guideIconSide),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            TabStop = false
        };

        var brand = WizardChrome.TryLoadBrandLogo(Assembly.GetExecutingAssembly(), 192);
        // If no logo comes back, the picture box keeps a solid frame colour as a placeholder.
        if (brand != null)
            _guideBrandPic.Image = brand;
        else
            _guideBrandPic.BackColor = WizardChrome.PhotoFrame;

        var title = new Label
        {
            Text = "Desinstalar SaludVisual",
            Font = new Font(Font.FontFamily, 15, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(104, 18)
        };

        var sub = new Label
        {
            Text = "Asistente guiado · misma linea visual que la app",
            Font = new Font(Font.FontFamily, 8.85f),
            ForeColor = WizardChrome.MutedText,
            AutoSize = true,
            Location = new Point(104, 46)
        };

        var head = new Label
        {
            Text = "Guia rapida",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(leftMargin, 98),
            AutoSize = true
        };

        // The fixed 560×360 label wraps its text and ends at y = 486 (126 + 360); the panel's
        // AutoScroll shows a scrollbar when less space is visible.
        var body = new Label
        {
            AutoSize = false,
            Width = 560,
            Location = new Point(leftMargin, 126),
            Height = 360,
            ForeColor = WizardChrome.BodyText,
            Text = "1) Cierra la aplicacion\n" +
                   "   • Clic derecho en el icono de SaludVisual en la bandeja del sistema (junto al reloj).\n" +
                   "   • Elige \"Salir\" o \"Cerrar\" para que no quede en segundo plano.\n\n" +
                   "2) Filtro en pantalla (si lo ves activo)\n" +
                   "   • Al cerrar la app, el tinte de color deberia desaparecer. Si no, reinicia el equipo.\n\n" +
                   "3) Que hace este asistente\n" +
                   "   • Opcionalmente quita el inicio automatico (entrada en el registro de Windows).\n" +
                   "   • Opcionalmente borra la configuracion (ubicacion, intensidad, etc.).\n" +
                   "   • Opcionalmente elimina la carpeta de instalacion con el programa y archivos asociados.\n\n" +
                   "4) Carpeta tipica del programa\n" +
                   "   " + LegacyInstallScanner.InstallDirectory + "\n\n" +
                   "5) Despues de desinstalar\n" +
                   "   • Si copiaste el instalador o el .exe en otra carpeta (Escritorio, Descargas), puedes borrarlos a mano.\n" +
                   "   • Este asistente de desinstalacion no elimina copias sueltas que no esten en la carpeta anterior.\n\n" +
                   "Pulsa \"Siguiente\" para elegir que elementos quieres eliminar."
        };

        p.Controls.Add(_guideBrandPic);
        p.Controls.Add(title);
        p.Controls.Add(sub);
        p.Controls.Add(head);
        p.Controls.Add(body);
        return p;
    }

    /// <summary>
    /// All three checkboxes start checked. RunUninstallAsync reads them only at the moment the run
    /// starts.
    /// </summary>
    private Panel BuildOptionsPanel()
    {
        var p = new Panel { Padding = new Padding(16), AutoScroll = true };
        var head = new Label
        {
            Text = "Que deseas eliminar",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(20, 12),
            AutoSize = true
        };

        _chkAutostart.Text = "Quitar inicio automatico (recomendado)";
        _chkAutostart.AutoSize = true;
        _chkAutostart.Location = new Point(20, 44);
        _chkAutostart.Checked = true;
        _chkAutostart.ForeColor = WizardChrome.BodyText;
        _chkAutostart.BackColor = Color.Transparent;

        _chkRegistry.Text = "Borrar configuracion en el registro (HKCU\\Software\\ScreenTintAuto)";
        _chkRegistry.AutoSize = true;
        _chkRegistry.Location = new Point(20, 72);
        _chkRegistry.Checked = true;
        _chkRegistry.ForeColor = WizardChrome.BodyText;
        _chkRegistry.BackColor = Color.Transparent;

        _chkFolder.Text = "Eliminar carpeta de instalacion y todo su contenido (incluye SaludVisual.exe)";
        _chkFolder.AutoSize = true;
        _chkFolder.Location = new Point(20, 100);
        _chkFolder.Checked = true;
        _chkFolder.ForeColor = WizardChrome.BodyText;
        _chkFolder.BackColor = Color.Transparent;

        var sub = new Label
        {
            Text = "Resumen detectado en esta cuenta de usuario:",
            Location = new Point(20, 138),
            AutoSize = true,
            ForeColor = WizardChrome.MutedText
        };
        // Filled by RefreshScanList. With IntegralHeight off, the list keeps exactly 220 px
        // instead of snapping to whole rows.
        _scanList.Location = new Point(20, 162);
        _scanList.Size = new Size(560, 220);
        _scanList.IntegralHeight = false;
        _scanList.BorderStyle = BorderStyle.FixedSingle;
        _scanList.BackColor = WizardChrome.ListBack;
        _scanList.ForeColor = WizardChrome.BodyText;

        p.Controls.Add(head);
        p.Controls.Add(_chkAutostart);
        p.Controls.Add(_chkRegistry);
        p.Controls.Add(_chkFolder);
        p.Controls.Add(sub);
        p.Controls.Add(_scanList);
        return p;
    }

    private Panel BuildProgressPanel()
    {
        var p = new Panel { Padding = new Padding(20) };
        var head = new Label
        {
            Text = "Desinstalando...",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(20, 20)
        };

        _progressBar.Location = new Point(20, 56);
        _progressBar.Size = new Size(560, 22);
        // A marquee is used because the removal steps report text messages, not percentages.
        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.MarqueeAnimationSpeed = 30;

        _progressLabel.Location = new Point(20, 92);
        _progressLabel.Size = new Size(560, 200);
        // Each progress report replaces this text rather than appending to it, so only the latest
        // message is shown.
        _progressLabel.AutoEllipsis = false;
        _progressLabel.ForeColor = WizardChrome.MutedText;

        p.Controls.Add(head);
        p.Controls.Add(_progressBar);
        p.Controls.Add(_progressLabel);
        return p;
    }

    private Panel BuildDonePanel()
    {
        var p = new Panel { Padding = new Padding(20) };
        var head = new Label
        {
            Text = "Desinstalacion finalizada",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(20, 20)
        };

        _doneLabel.AutoSize = false;
        _doneLabel.Width = 560;
        _doneLabel.Height = 200;
        _doneLabel.Location = new Point(20, 52);
        _doneLabel.ForeColor = WizardChrome.BodyText;
        // Static text that does not reflect which options were chosen or how the run went.
        _doneLabel.Text = "Si marcaste eliminar la carpeta de instalacion, SaludVisual ya no deberia estar en tu perfil de usuario.\n\nSi dejaste alguna copia del .exe en otra ubicacion, borrala manualmente si ya no la necesitas.";

        p.Controls.Add(head);
        p.Controls.Add(_doneLabel);
        return p;
    }

    private void OnNextClick(object? sender, EventArgs e)
    {
        // On the guide step Next just advances. On the options step it validates, confirms and
        // starts the run instead of moving a step.
        if (_step == StepOptions)
        {
            // With all three boxes unchecked the user stays on this page. The shortcut and
            // uninstall-entry removals are not tied to these boxes.
            if (!_chkAutostart.Checked && !_chkRegistry.Checked && !_chkFolder.Checked)
            {
                MessageBox.Show(this,
                    "Marca al menos una opcion para realizar cambios en el sistema.",
                    Text,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(this,
                    "Se aplicaran las opciones marcadas. ¿Continuar?",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // The task is discarded so the click handler returns at once. Failures in the removal
            // steps are caught inside RunUninstallAsync.
            _ = RunUninstallAsync();
            return;
        }

        GoToStep(_step + 1);
    }

    private async Task RunUninstallAsync()
    {
        // A second call while a run is active returns immediately.
        if (_workRunning) return;
        _workRunning = true;
        // _workRunning is set first, so GoToStep already disables Back here; the lines below also
        // lock Next and Cancel.
        GoToStep(StepProgress);
        _btnNext.Enabled = false;
        _btnBack.Enabled = false;
        _btnCancel.Enabled = false;
        // The marquee is restarted because the finally block of an earlier, failed run switched it
        // to Blocks with speed 0.
        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.MarqueeAnimationSpeed = 30;
        _progressLabel.Text = string.Empty;

        // A Progress<T> created on the UI thread posts its callbacks through that thread's
        // synchronization context. The InvokeRequired check marshals anyway if a callback arrives
        // on another thread.
        IProgress<string> progress = new Progress<string>(s =>
        {
            if (InvokeRequired)
                BeginInvoke(() => _progressLabel.Text = s);
            else
                _progressLabel.Text = s;
        });

        // Checkbox values are copied here on the UI thread so the worker lambda never touches
        // controls.
        bool wantAutostart = _chkAutostart.Checked;
        bool wantRegistry = _chkRegistry.Checked;
        bool wantFolder = _chkFolder.Checked;

        try
        {
            // The steps run in a fixed order on a thread-pool thread. Any exception skips the
            // remaining steps and is rethrown at this await.
            await Task.Run(() =>
            {
                // The app is stopped first, so its files and registry keys are not held
                // or recreated by the running process.
                LegacyInstallScanner.StopRunningApp(progress);
                if (wantAutostart)
                    LegacyInstallScanner.RemoveAutostart(progress);

                // These two removals run on every run, whichever boxes are checked.
                LegacyInstallScanner.RemoveStartMenuShortcut(progress);
                LegacyInstallScanner.RemoveArpEntry(progress);

                if (wantRegistry)
                    LegacyInstallScanner.DeleteRegistryConfig(progress);

                if (wantFolder)
                    LegacyInstallScanner.DeleteInstallFolder(progress);
                else
                    progress.Report("Carpeta de instalacion no modificada (opcion desmarcada).");
            }).ConfigureAwait(true);

            // ConfigureAwait(true) resumes on the UI thread, so this call and the catch block can
            // update controls. _workRunning is still true here, so Back stays disabled on the done
            // page.
            GoToStep(StepDone);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Error al desinstalar", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Returning from progress does not rerun the scan, because prev is StepProgress, not
            // StepGuide. The list still shows what was found before the run.
            GoToStep(StepOptions);
        }
        finally
        {
            // Runs on success and failure, so Next and Cancel never stay disabled; Back follows
            // the step the run ended on (usable on Options after a failure, not on Done).
            _workRunning = false;
            // The bar is stopped so it does not keep animating after the run; the next run sets it
            // back to Marquee.
            _progressBar.MarqueeAnimationSpeed = 0;
            _progressBar.Style = ProgressBarStyle.Blocks;
            _btnNext.Enabled = true;
            _btnBack.Enabled = _step > StepGuide && _step < StepProgress;
            _btnCancel.Enabled = true;
        }
    }

    private void RefreshScanList()
    {
        // The list is cleared first, so a failed scan leaves only its single error line.
        _scanList.Items.Clear();
        try
        {
            var result = LegacyInstallScanner.Scan();
            foreach (var line in result.Messages)
                _scanList.Items.Add(line);
        }
        catch (Exception ex)
        {
            _scanList.Items.Add("No se pudo analizar: " + ex.Message);
        }
    }

    private void GoToStep(int step)
    {
        int prev = _step;
        // prev is captured before the update so the guide-to-options move can be detected.
        // Clamping turns GoToStep(-1) into StepGuide and GoToStep(4) into StepDone.
        _step = Math.Clamp(step, StepGuide, StepDone);
        _panelGuide.Visible = _step == StepGuide;
        _panelOptions.Visible = _step == StepOptions;
        _panelProgress.Visible = _step == StepProgress;
        _panelDone.Visible = _step == StepDone;

        // Back is usable only on the options step, and not while a run is active.
        _btnBack.Enabled = _step > StepGuide && _step < StepProgress && !_workRunning;
        _btnNext.Visible = _step < StepProgress;
        // Next becomes the Desinstalar button on the options page; from progress onward it is
        // hidden.
        _btnNext.Text = _step == StepOptions ? "Desinstalar" : "Siguiente";
        _btnCancel.Text = _step == StepDone ? "Cerrar" : "Cancelar";

        if (_step == StepProgress) _btnNext.Visible = false;
        if (_step == StepDone) _btnNext.Visible = false;

        // The scan runs each time the user goes from the guide to options, so Back then Next again
        // rescans. Other arrivals at options keep the old list.
        if (_step == StepOptions && prev == StepGuide)
            RefreshScanList();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user-initiated close during a run asks for confirmation; other close reasons go
        // through unprompted. Cancel is disabled during a run, so this mainly covers the title-bar
        // close.
        if (_workRunning && e.CloseReason == CloseReason.UserClosing)
        {
            var r = MessageBox.Show(this,
                "La desinstalacion esta en curso. ¿Seguro que quieres salir?",
                Text,
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            if (r != DialogResult.Yes)
                e.Cancel = true;
        }

        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The PictureBox does not dispose the image it shows. The null checks cover the
        // placeholder case, where no logo was loaded.
        _guideBrandPic?.Image?.Dispose();
        base.OnFormClosed(e);
    }
}
