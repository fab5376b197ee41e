/*
 * Runs a five-step Windows Forms wizard (welcome, credits, scan of earlier installs, progress,
 * done) that installs SaludVisual into the user's profile. The constructor builds one full-size
 * panel per step and a shared Back/Next/Cancel bar. GoToStep is the only place that picks the
 * visible panel and sets button state. Entering the scan step starts RefreshScanAsync, and Next on
 * that step starts RunInstallAsync instead of advancing. RunInstallAsync does the
 * remove-then-install sequence on a worker thread and then moves the wizard to Done, or back to
 * the scan step on failure. The flags it sets decide the process exit code when the form closes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using SaludVisual.SetupCore;

namespace SaludVisual.Installer;

internal sealed class InstallWizardForm : Form
{
    /// <summary>
    /// Step indexes run 0 to 4 and follow the panel order. GoToStep compares against these ranges,
    /// for example "below StepProgress" means the wizard is still on a step the user can navigate.
    /// </summary>
    private const int StepWelcome = 0;
    private const int StepCredits = 1;
    private const int StepAnalyze = 2;
    private const int StepProgress = 3;
    private const int StepDone = 4;

    private readonly Panel _panelWelcome;
    private readonly Panel _panelCredits;
    private readonly Panel _panelAnalyze;
    private readonly Panel _panelProgress;
    private readonly Panel _panelDone;

    private readonly PictureBox _picVelleria1 = new();
    private readonly PictureBox _picVelleria2 = new();
    private readonly Label _lblPhotoCaption1 = new();
    private readonly Label _lblPhotoCaption2 = new();

    private readonly ListBox _findingsList = new();
    private readonly CheckBox _cleanRegistryCheck = new();
    private readonly ProgressBar _progressBar = new();
    private readonly Label _progressLabel = new();
    private readonly CheckBox _launchCheck = new();

    private readonly Button _btnBack = new();
    private readonly Button _btnNext = new();
    private readonly Button _btnCancel = new();
    private PictureBox? _headerBrandPic;

    /// <summary>
    /// Index of the current step. GoToStep is the only code that writes it, and it always clamps
    /// the value into StepWelcome..StepDone.
    /// </summary>
    private int _step;
    /// <summary>
    /// Last result from LegacyInstallScanner.Scan. It stays null until the first scan completes and
    /// is replaced on every rescan.
    /// </summary>
    private LegacyScanResult? _scan;
    /// <summary>
    /// True from the moment the install starts until its finally block runs. It blocks a second
    /// install, keeps Back disabled, and makes closing the window ask for confirmation.
    /// </summary>
    private bool _installRunning;
    /// <summary>
    /// These two flags are reset at the start of each install attempt and read only in OnFormClosed
    /// to choose the exit code.
    /// </summary>
    private bool _installFinishedSuccessfully;
    private bool _installAttemptFailed;

    public InstallWizardForm()
    {
        Text = "Instalador — SaludVisual";
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimizeBox = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 620);
        MinimumSize = new Size(640, 620);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        DoubleBuffered = true;

        // The window icon is taken from the installer's own executable, so the title bar and the
        // file share one icon.
        Icon = WizardChrome.LoadFormIconSameAsExecutable(Assembly.GetExecutingAssembly());

        _panelWelcome = BuildWelcomePanel();
        _panelCredits = BuildCreditsPanel();
        _panelAnalyze = BuildAnalyzePanel();
        _panelProgress = BuildProgressPanel();
        _panelDone = BuildDonePanel();

        // Every step panel starts hidden; GoToStep then shows exactly one of them.
        foreach (var p in new[] { _panelWelcome, _panelCredits, _panelAnalyze, _panelProgress, _panelDone })
        {
            p.Dock = DockStyle.Fill;
            p.Visible = false;
            Controls.Add(p);
        }

        // The bar is added to Controls after the Fill panels. WinForms docks controls in reverse
        // order of addition, so the bar claims the bottom strip first and the visible panel fills
        // the rest.
        var navPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8),
            AutoSize = true,
            WrapContents = false,
        };

        // With RightToLeft flow, the first control added sits at the right edge. Adding Cancel,
        // Back, Next in that order puts them, from left to right, as Next, Back, Cancel.
        _btnCancel.Text = "Cancelar";
        _btnCancel.AutoSize = true;
        _btnCancel.Click += (_, _) => Close();
        _btnBack.Text = "Atras";
        _btnBack.AutoSize = true;
        // No lower-bound check is needed because GoToStep clamps, and Back is disabled on the
        // welcome step anyway.
        _btnBack.Click += (_, _) => GoToStep(_step - 1);
        _btnNext.Text = "Siguiente";
        _btnNext.AutoSize = true;
        _btnNext.Click += OnNextClick;

        navPanel.Controls.Add(_btnCancel);
        navPanel.Controls.Add(_btnBack);
        navPanel.Controls.Add(_btnNext);
        Controls.Add(navPanel);

        BackColor = WizardChrome.WindowBack;
        foreach (var p in new[] { _panelWelcome, _panelCredits, _panelAnalyze, _panelProgress, _panelDone })
            p.BackColor = WizardChrome.PanelBack;

        ApplyInstallerButtonChrome(_btnNext, true);
        ApplyInstallerButtonChrome(_btnBack, false);
        ApplyInstallerButtonChrome(_btnCancel, false);

        // The gallery photos are loaded on Shown, after the window is first displayed, rather than
        // during construction.
        Shown += (_, _) => LoadWelcomeGalleryImages();

        // At this point _step is still 0, so "previous" equals StepWelcome and no scan is started.
        GoToStep(StepWelcome);
    }

    /// <summary>
    /// The primary button uses the accent color and the other buttons a dark fill. Both get fixed
    /// hover and pressed colors. Turning off UseVisualStyleBackColor is what makes the flat
    /// BackColor take effect.
    /// </summary>
    private static void ApplyInstallerButtonChrome(Button b, bool primary)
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
    /// Opens a URL through the shell's default handler. Any exception is swallowed, so a failed
    /// launch leaves the wizard running with no message.
    /// </summary>
    private static void OpenUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Ignore.
        }
    }

    private static string InstagramHandleFromUrl(string url)
    {
        try
        {
            var u = new Uri(url);
            if (!u.Host.Contains("instagram.com", StringComparison.OrdinalIgnoreCase))
                return url;
            var parts = u.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return url;
            var first = parts[0];
            if (first.Equals("p", StringComparison.OrdinalIgnoreCase)
                || first.Equals("reel", StringComparison.OrdinalIgnoreCase)
                || first.Equals("stories", StringComparison.OrdinalIgnoreCase))
                return url;
            return "@" + first;
        }
        catch
        {
            return url;
        }
    }

    /// <summary>Fotos junto al ejecutable instalador (install-welcome-1 e install-welcome-2) o embebidas.</summary>
    private void LoadWelcomeGalleryImages()
    {
        try
        {
            // Each photo slot is filled from the first source that yields an image: a file beside
            // the installer, then a resource embedded in the assembly, then one half of the brand
            // artwork. The half is requested at 276x208, which is the size of the picture box.
            var installerDir = PartnerImageLoader.GetInstallerDirectory();
            var asm = Assembly.GetExecutingAssembly();

            var from1 = PartnerImageLoader.TryLoadBesideInstaller(installerDir, "install-welcome-1");
            var from2 = PartnerImageLoader.TryLoadBesideInstaller(installerDir, "install-welcome-2");
            // The embedded lookup runs only when the file beside the installer was not found. That
            // keeps embed1 or embed2 null whenever a file was used, and the caption logic below
            // depends on this.
            var embed1 = from1 == null
                ? PartnerImageLoader.TryLoadEmbeddedInstallerWelcome(asm, 1)
                : null;
            var embed2 = from2 == null
                ? PartnerImageLoader.TryLoadEmbeddedInstallerWelcome(asm, 2)
                : null;

            var img1 = from1 ?? embed1 ?? WizardChrome.TryLoadBrandWelcomePanelHalf(asm, 0, 276, 208);
            var img2 = from2 ?? embed2 ?? WizardChrome.TryLoadBrandWelcomePanelHalf(asm, 1, 276, 208);

            // If the form was disposed before loading finished, the new images have no owner, so
            // they are disposed here instead of being assigned.
            if (IsDisposed)
            {
                img1?.Dispose();
                img2?.Dispose();
                return;
            }

            // A null result leaves the picture box as it was. A non-null result replaces the old
            // image, and the old one is disposed first so its GDI handle is released.
            if (img1 != null)
            {
                _picVelleria1.Image?.Dispose();
                _picVelleria1.Image = img1;
            }

            if (img2 != null)
            {
                _picVelleria2.Image?.Dispose();
                _picVelleria2.Image = img2;
            }

            // Real photos count only when they came from a file or a resource. When only the
            // brand-art fallback was tried, the caption switches to the brand-art text, whether or
            // not that fallback produced an image.
            var gotPhotos1 = from1 != null || embed1 != null;
            var gotPhotos2 = from2 != null || embed2 != null;
            _lblPhotoCaption1.Text = gotPhotos1
                ? "Gafas con filtro de color — Velleria"
                : "Salud Visual — mitad izquierda del arte de marca";
            _lblPhotoCaption2.Text = gotPhotos2
                ? "Dieta Solar — Lucia Fernandez Ortiz"
                : "Salud Visual — mitad derecha del arte de marca";
        }
        catch
        {
            // Sin fotos.
        }
    }

    private Panel BuildWelcomePanel()
    {
        // Controls are placed with absolute coordinates. AutoScroll adds scrollbars when the
        // client area is smaller than the laid-out content, which ends at about y=616.
        var p = new Panel { Padding = new Padding(16), AutoScroll = true };

        const int leftCol = 20;
        // The right column starts at 308, which is 20 + 276 + 12, leaving a 12-pixel gap between
        // the two 276-pixel photos.
        const int rightCol = 308;
        const int colW = 276;
        const int imgH = 208;
        const int cy = 108;

        _headerBrandPic = new PictureBox
        {
            Location = new Point(leftCol, 8),
            Size = new Size(88, 88),
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
            TabStop = false,
        };

        // When no logo can be loaded, the header box keeps its size and shows the photo-frame
        // color as a placeholder.
        var brandLogo = WizardChrome.TryLoadBrandLogo(Assembly.GetExecutingAssembly(), edgePx: 256);
        if (brandLogo != null)
            _headerBrandPic.Image = brandLogo;
        else
            _headerBrandPic.BackColor = WizardChrome.PhotoFrame;

        var headerTitle = new Label
        {
            Text = "SaludVisual",
            Font = new Font(Font.FontFamily, 16f, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(118, 18),
        };
        var headerTag = new Label
        {
            Text = "Filtro inteligente · Proteccion visual",
            Font = new Font(Font.FontFamily, 9.25f),
            ForeColor = WizardChrome.MutedText,
            AutoSize = true,
            Location = new Point(118, 50),
        };

        _picVelleria1.Location = new Point(leftCol, cy);
        _picVelleria1.Size = new Size(colW, imgH);
        _picVelleria1.SizeMode = PictureBoxSizeMode.Zoom;
        _picVelleria1.BorderStyle = BorderStyle.FixedSingle;
        _picVelleria1.BackColor = WizardChrome.PhotoFrame;

        _picVelleria2.Location = new Point(rightCol, cy);
        _picVelleria2.Size = new Size(colW, imgH);
        _picVelleria2.SizeMode = PictureBoxSizeMode.Zoom;
        _picVelleria2.BorderStyle = BorderStyle.FixedSingle;
        _picVelleria2.BackColor = WizardChrome.PhotoFrame;

        _lblPhotoCaption1.Text = "Gafas con filtro de color — Velleria";
        _lblPhotoCaption1.Font = new Font(Font.FontFamily, 8.5f, FontStyle.Regular);
        _lblPhotoCaption1.ForeColor = WizardChrome.MutedText;
        _lblPhotoCaption1.TextAlign = ContentAlignment.TopCenter;
        _lblPhotoCaption1.AutoSize = false;
        _lblPhotoCaption1.Size = new Size(colW, 36);
        // Captions sit 2 pixels under the photos, at 108 + 208 + 2 = 318.
        _lblPhotoCaption1.Location = new Point(leftCol, cy + imgH + 2);

        _lblPhotoCaption2.Text = "Dieta Solar — Lucia Fernandez Ortiz";
        _lblPhotoCaption2.Font = new Font(Font.FontFamily, 8.5f, FontStyle.Regular);
        _lblPhotoCaption2.ForeColor = WizardChrome.MutedText;
        _lblPhotoCaption2.TextAlign = ContentAlignment.TopCenter;
        _lblPhotoCaption2.AutoSize = false;
        _lblPhotoCaption2.Size = new Size(colW, 36);
        _lblPhotoCaption2.Location = new Point(rightCol, cy + imgH + 2);

        // The partner block starts at 108 + 208 + 42 = 358, below the 36-pixel-high captions.
        var yInfo = cy + imgH + 42;
        var lblPartner = new Label
        {
            Text = "Partner principal — Velleria",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(leftCol, yInfo),
            AutoSize = true,
        };
        var partnerLink = new LinkLabel
        {
            Text = "velleria.example — Filtra la luz azul y verde · Lentes certificadas en laboratorio espanol",
            Location = new Point(leftCol, yInfo + 26),
            Width = 584,
            AutoSize = false,
            Height = 44,
            LinkColor = WizardChrome.Accent,
            ActiveLinkColor = Color.FromArgb(255, 170, 90),
            VisitedLinkColor = WizardChrome.Accent,
            DisabledLinkColor = WizardChrome.MutedText,
            BackColor = Color.Transparent,
        };
        // The handler is on Click rather than LinkClicked, so a click anywhere on the label opens
        // the site.
        partnerLink.Click += (_, _) => OpenUrl("https://velleria.example/");

        // The welcome text starts at 358 + 78 = 436, and its body at 466.
        var yWelcome = yInfo + 78;
        var welcomeLabel = new Label
        {
            Text = "Bienvenido al instalador de SaludVisual",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(leftCol, yWelcome),
            AutoSize = true,
        };
        var body = new Label
        {
            Text = "Este asistente instalara SaludVisual en tu perfil de usuario (sin administrador).\n" +
                   "Se analizaran instalaciones anteriores para una instalacion limpia.\n\n" +
                   "El instalador usa SaludVisual.exe junto al instalador si existe.\n" +
                   "Si no existe, usa una copia embebida automaticamente.\n" +
                   "salud-visual.ico es opcional.",
            AutoSize = false,
            Width = 584,
            Height = 150,
            Location = new Point(leftCol, yWelcome + 30),
            ForeColor = WizardChrome.BodyText,
        };

        p.Controls.Add(_headerBrandPic);
        p.Controls.Add(headerTitle);
        p.Controls.Add(headerTag);
        p.Controls.Add(_picVelleria1);
        p.Controls.Add(_picVelleria2);
        p.Controls.Add(_lblPhotoCaption1);
        p.Controls.Add(_lblPhotoCaption2);
        p.Controls.Add(lblPartner);
        p.Controls.Add(partnerLink);
        p.Controls.Add(welcomeLabel);
        p.Controls.Add(body);
        return p;
    }

    private Panel BuildCreditsPanel()
    {
        var p = new Panel { Padding = new Padding(16), AutoScroll = true };
        var title = new Label
        {
            Text = "Gracias de Corazon",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            Location = new Point(20, 12),
            AutoSize = true,
        };
        var msg = new Label
        {
            Text = "Queremos dar las gracias de corazon a Dani y a Irene de Raices Activas por la inspiracion, el apoyo y el trabajo que hacen con las personas.\n\nGracias tambien a Lucia Fernandez Ortiz y al equipo de Velleria, nuestro partner principal, por impulsar la salud visual y la conciencia sobre la luz artificial.\n\nEn Instagram puedes visitar a Velleria, Lucia, Dani e Irene (clic en cada enlace):",
            Location = new Point(20, 42),
            Width = 560,
            Height = 140,
            AutoSize = false,
            ForeColor = WizardChrome.BodyText,
        };

        // AddLink advances y by 30 for each call, so the four links land at 190, 220, 250 and 280,
        // below the 140-pixel message that starts at 42.
        var y = 190;
        AddLink($"Instagram — Velleria ({InstagramHandleFromUrl("https://www.instagram.com/velleria/")})", "https://www.instagram.com/velleria/", ref y, p);
        AddLink($"Instagram — Lucia Fernandez Ortiz ({InstagramHandleFromUrl("https://www.instagram.com/lucia_fernandez_demo/")})", "https://www.instagram.com/lucia_fernandez_demo/", ref y, p);
        AddLink($"Instagram — Dani ({InstagramHandleFromUrl("https://www.instagram.com/dani_raices/")})", "https://www.instagram.com/dani_raices/", ref y, p);
        AddLink($"Instagram — Irene ({InstagramHandleFromUrl("https://www.instagram.com/irene_raices/")})", "https://www.instagram.com/irene_raices/", ref y, p);

        p.Controls.Add(title);
        p.Controls.Add(msg);
        return p;
    }

    private Panel BuildAnalyzePanel()
    {
        var p = new Panel { Padding = new Padding(20) };
        var title = new Label
        {
            Text = "Instalaciones detectadas",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(20, 16),
        };
        _findingsList.Location = new Point(20, 48);
        _findingsList.Size = new Size(560, 220);
        // With IntegralHeight off, the list keeps exactly 220 pixels instead of shrinking to a
        // whole number of rows.
        _findingsList.IntegralHeight = false;
        _findingsList.BorderStyle = BorderStyle.FixedSingle;
        _findingsList.BackColor = WizardChrome.ListBack;
        _findingsList.ForeColor = WizardChrome.BodyText;

        _cleanRegistryCheck.Text = "Eliminar configuracion guardada (ubicacion, intensidad, etc.) — recomendado para instalacion limpia";
        _cleanRegistryCheck.AutoSize = true;
        _cleanRegistryCheck.Location = new Point(20, 278);
        _cleanRegistryCheck.Width = 560;
        // The checkbox is checked by default. RunInstallAsync reads it once, just before the
        // install starts.
        _cleanRegistryCheck.Checked = true;
        _cleanRegistryCheck.ForeColor = WizardChrome.BodyText;
        _cleanRegistryCheck.BackColor = Color.Transparent;

        p.Controls.Add(title);
        p.Controls.Add(_findingsList);
        p.Controls.Add(_cleanRegistryCheck);
        return p;
    }

    private Panel BuildProgressPanel()
    {
        var p = new Panel { Padding = new Padding(20) };
        var title = new Label
        {
            Text = "Instalando...",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(20, 20),
        };
        _progressBar.Location = new Point(20, 60);
        _progressBar.Size = new Size(560, 22);
        // The progress bar is indeterminate while installing. RunInstallAsync sets it to marquee
        // again at start and switches it to Blocks with speed 0 when it finishes.
        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.MarqueeAnimationSpeed = 30;

        _progressLabel.Location = new Point(20, 95);
        _progressLabel.Size = new Size(560, 140);
        _progressLabel.AutoEllipsis = false;
        _progressLabel.ForeColor = WizardChrome.MutedText;

        p.Controls.Add(title);
        p.Controls.Add(_progressBar);
        p.Controls.Add(_progressLabel);
        return p;
    }

    private Panel BuildDonePanel()
    {
        var p = new Panel { Padding = new Padding(20) };
        var title = new Label
        {
            Text = "Instalacion completada",
            Font = new Font(Font, FontStyle.Bold),
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(20, 20),
        };
        var lblPath = new Label
        {
            Text = $"SaludVisual se ha instalado en:\n{LegacyInstallScanner.InstallDirectory}",
            AutoSize = false,
            Width = 560,
            Height = 60,
            Location = new Point(20, 55),
            ForeColor = WizardChrome.BodyText,
        };
        var lblTag = new Label
        {
            Text = "Gracias por confiar en SaludVisual. Recuerda visitar velleria.example para proteccion optica profesional.",
            Location = new Point(20, 118),
            Width = 560,
            Height = 44,
            AutoSize = false,
            ForeColor = WizardChrome.MutedText,
        };
        _launchCheck.Text = "Iniciar SaludVisual ahora";
        _launchCheck.AutoSize = true;
        _launchCheck.Checked = true;
        _launchCheck.Location = new Point(20, 175);
        _launchCheck.ForeColor = WizardChrome.BodyText;
        _launchCheck.BackColor = Color.Transparent;

        p.Controls.Add(title);
        p.Controls.Add(lblPath);
        p.Controls.Add(lblTag);
        p.Controls.Add(_launchCheck);
        return p;
    }

    /// <summary>
    /// On the scan step, Next (labelled "Instalar" there) starts the install without awaiting it.
    /// The install then moves the wizard itself. Every other step simply advances by one.
    /// </summary>
    private void OnNextClick(object? sender, EventArgs e)
    {
        if (_step == StepAnalyze)
        {
            _ = RunInstallAsync();
            return;
        }

        GoToStep(_step + 1);
    }

    /// <summary>
    /// Lists the scan findings in the list box. Both buttons are disabled while the scan runs. The
    /// scan runs on a worker thread, and ConfigureAwait(true) resumes on the UI thread, so the list
    /// can be updated directly. A scan failure replaces the list with a single error line and
    /// leaves _scan as it was.
    /// </summary>
    private async Task RefreshScanAsync()
    {
        _btnNext.Enabled = false;
        _btnBack.Enabled = false;
        _findingsList.Items.Clear();
        _findingsList.Items.Add("Analizando instalaciones anteriores...");

        try
        {
            _scan = await Task.Run(LegacyInstallScanner.Scan).ConfigureAwait(true);
            _findingsList.Items.Clear();
            foreach (var line in _scan.Messages)
                _findingsList.Items.Add(line);
        }
        catch (Exception ex)
        {
            _findingsList.Items.Clear();
            _findingsList.Items.Add($"Error al analizar: {ex.Message}");
        }
        finally
        {
            // Buttons are re-enabled according to the step that is current when the scan ends. The
            // user may have moved on while the scan was running, so the step at start cannot be
            // used; Next is usable on every step that shows it.
            _btnNext.Enabled = _step < StepProgress;
            _btnBack.Enabled = _step > StepWelcome && _step < StepProgress && !_installRunning;
        }
    }

    /// <summary>
    /// Runs one install attempt. Two preconditions are checked first, and either one stops the
    /// attempt with a message box before any state changes. After that, the removal and copy steps
    /// run on a worker thread, and the wizard lands on Done on success or returns to the scan step
    /// on failure.
    /// </summary>
    private async Task RunInstallAsync()
    {
        // This guard ignores a second call while an install is running.
        if (_installRunning)
            return;

        // Both paths are made absolute and compared without regard to case. The sequence below
        // deletes the install folder, so an installer started from inside that folder is refused.
        var installTarget = Path.GetFullPath(LegacyInstallScanner.InstallDirectory);
        var installerFolder = Path.GetFullPath(Path.GetDirectoryName(Application.ExecutablePath)!);
        if (string.Equals(installTarget, installerFolder, StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(
                this,
                "No ejecutes el instalador desde la carpeta de instalacion de Salud Visual.\n\n" +
                "Copia \"InstalarSaludVisual.exe\", \"SaludVisual.exe\" y (opcional) \"salud-visual.ico\" al Escritorio u otra carpeta e intentalo de nuevo.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        // tempPayloadDir is non-empty when the payload had to be extracted to a temporary folder.
        // The finally block deletes that folder after either outcome.
        var payloadDir = InstallerPayloadResolver.ResolvePayloadDirectory(out var tempPayloadDir);
        if (string.IsNullOrWhiteSpace(payloadDir))
        {
            MessageBox.Show(
                this,
                "No se encontro SaludVisual.exe para instalar.\n\n" +
                "El instalador busca primero el archivo junto a InstalarSaludVisual.exe y, si no esta, una copia embebida dentro del instalador.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            return;
        }

        _installRunning = true;
        GoToStep(StepProgress);
        _btnNext.Enabled = false;
        _btnBack.Enabled = false;
        // Cancel is disabled as well. During the install, the only way to close is the title-bar
        // button, which OnFormClosing turns into a confirmation prompt.
        _btnCancel.Enabled = false;

        _progressBar.Style = ProgressBarStyle.Marquee;
        _progressBar.MarqueeAnimationSpeed = 30;
        _progressLabel.Text = string.Empty;

        // Progress<T> posts its callback to the context it was created on, here the UI thread. The
        // InvokeRequired branch also marshals the update if it is ever raised on another thread.
        var progress = new Progress<string>(s =>
        {
            if (InvokeRequired)
                BeginInvoke(new Action(() => _progressLabel.Text = s));
            else
                _progressLabel.Text = s;
        });

        try
        {
            _installFinishedSuccessfully = false;
            _installAttemptFailed = false;
            // The checkbox is read on the UI thread and captured in a local, so the worker lambda
            // never touches a control.
            var cleanRegistry = _cleanRegistryCheck.Checked;
            await Task.Run(() =>
            {
                // Order matters here. The running app is stopped and its autostart removed before
                // its folder is deleted. Saved configuration is removed only when the checkbox was
                // checked. Only then are the new files copied and autostart and the uninstall
                // entry registered. An exception at any step skips the remaining steps and goes to
                // the catch.
                LegacyInstallScanner.StopRunningApp(progress);
                LegacyInstallScanner.RemoveAutostart(progress);
                LegacyInstallScanner.DeleteInstallFolder(progress);
                if (cleanRegistry)
                    LegacyInstallScanner.DeleteRegistryConfig(progress);
                LegacyInstallScanner.CopyPayload(payloadDir!, progress);
                LegacyInstallScanner.RegisterAutostart(progress);
                LegacyInstallScanner.RegisterArpEntry(progress);
            }).ConfigureAwait(true);

            // The shortcut is created after the await, on the UI thread. A failure here still
            // counts as a failed attempt.
            LegacyInstallScanner.CreateStartMenuShortcut(progress);

            _installFinishedSuccessfully = true;
            GoToStep(StepDone);
        }
        catch (Exception ex)
        {
            _installAttemptFailed = true;
            MessageBox.Show(this, ex.ToString(), "Error de instalacion", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // previous is StepProgress here, so GoToStep starts a fresh scan. Back stays disabled
            // until the finally block clears _installRunning.
            GoToStep(StepAnalyze);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(tempPayloadDir))
            {
                try
                {
                    Directory.Delete(tempPayloadDir, true);
                }
                catch
                {
                    // Ignore temp cleanup issues.
                }
            }

            _installRunning = false;
            _progressBar.MarqueeAnimationSpeed = 0;
            _progressBar.Style = ProgressBarStyle.Blocks;
            _btnNext.Enabled = true;
            // Back is enabled only when the wizard ended on a navigable step, which after a
            // failure is the scan step. On Done it stays disabled.
            _btnBack.Enabled = _step > StepWelcome && _step < StepProgress;
            _btnCancel.Enabled = true;
        }
    }

    /// <summary>
    /// Clamping makes any out-of-range request safe. For example, GoToStep(-1) lands on StepWelcome
    /// and GoToStep(7) lands on StepDone. Next is hidden from the progress step onward, and Cancel
    /// becomes "Cerrar" on Done.
    /// </summary>
    private void GoToStep(int step)
    {
        var previous = _step;
        _step = Math.Clamp(step, StepWelcome, StepDone);

        _panelWelcome.Visible = _step == StepWelcome;
        _panelCredits.Visible = _step == StepCredits;
        _panelAnalyze.Visible = _step == StepAnalyze;
        _panelProgress.Visible = _step == StepProgress;
        _panelDone.Visible = _step == StepDone;

        _btnBack.Enabled = _step > StepWelcome && _step < StepProgress && !_installRunning;
        _btnNext.Visible = _step < StepProgress;
        _btnNext.Text = _step == StepAnalyze ? "Instalar" : "Siguiente";
        _btnCancel.Text = _step == StepDone ? "Cerrar" : "Cancelar";

        if (_step == StepProgress)
            _btnNext.Visible = false;
        if (_step == StepDone)
            _btnNext.Visible = false;

        // A rescan starts only when the scan step is entered from Credits, going forward or after
        // Back from Progress's neighbours, or from Progress after a failed install. So each return
        // to the scan step from Credits scans again.
        if (_step == StepAnalyze && (previous == StepCredits || previous == StepProgress))
            _ = RefreshScanAsync();
    }

    /// <summary>
    /// The confirmation applies only to a user close while the install is running. Declining sets
    /// e.Cancel and returns before any cleanup. After the checks, the app is launched when closing
    /// from Done with the launch box checked, and the gallery images are disposed.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (_installRunning && e.CloseReason == CloseReason.UserClosing)
        {
            if (MessageBox.Show(
                    this,
                    "La instalacion esta en curso. ¿Seguro que quieres cancelar?",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }
        }

        if (_step == StepDone && _launchCheck.Checked)
        {
            try
            {
                // The app is launched only if its executable exists in the install directory.
                // Launch errors are ignored so the close still completes.
                var exe = Path.Combine(LegacyInstallScanner.InstallDirectory, "SaludVisual.exe");
                if (File.Exists(exe))
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            }
            catch
            {
                // Ignore launch issues.
            }
        }

        _picVelleria1.Image?.Dispose();
        _picVelleria2.Image?.Dispose();

        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The exit code is 0 after a successful install and 1 after a failed attempt. Any other
        // case, such as closing before Install was pressed, gives 1602. Each attempt resets both
        // flags, so only the last attempt counts.
        if (_installFinishedSuccessfully)
            Environment.ExitCode = 0;
        else if (_installAttemptFailed)
            Environment.ExitCode = 1;
        else
            Environment.ExitCode = 1602;

        _headerBrandPic?.Image?.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// Adds one link at yPos and moves yPos down 30 pixels for the next caller. The Click handler
    /// uses the captured url; Tag holds the same value but is not read here.
    /// </summary>
    private static void AddLink(string lineText, string url, ref int yPos, Panel panel)
    {
        var link = new LinkLabel
        {
            Text = lineText,
            Location = new Point(20, yPos),
            AutoSize = true,
            Tag = url,
            LinkColor = WizardChrome.Accent,
            ActiveLinkColor = Color.FromArgb(255, 170, 90),
            VisitedLinkColor = WizardChrome.Accent,
            BackColor = Color.Transparent,
        };
        link.Click += (_, _) => OpenUrl(url);
        panel.Controls.Add(link);
        yPos += 30;
    }
}
