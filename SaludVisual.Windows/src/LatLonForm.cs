/*
 * Modal dialog that prefills two text boxes with the given coordinates, or leaves them empty when
 * null, and checks them when Aceptar is pressed. Only when both pass does OnAcceptClick store them
 * in Latitude and Longitude and set DialogResult.OK, which closes the dialog. Cancelar closes with
 * Cancel and leaves both properties at 0, so callers should read them only after OK.
 */
using System.Globalization;

namespace SaludVisual.Windows;

/// <summary>Diálogo modal para escribir latitud y longitud a mano.</summary>
internal sealed class LatLonForm : Form
{
    private readonly TextBox _latitudeBox = new();
    private readonly TextBox _longitudeBox = new();

    public double Latitude { get; private set; }

    public double Longitude { get; private set; }

    public LatLonForm(double? latitude, double? longitude)
    {
        Text = "Ubicacion manual — SaludVisual";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(380, 200);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 9.75f);
        BackColor = UiTheme.ContentBackground;
        ForeColor = UiTheme.BodyText;
        Icon = AppIcon.LoadTrayIcon();

        // Invariant culture prefills with a dot separator, such as 40.4168, whatever the system
        // locale.
        _latitudeBox.Text = latitude?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        _longitudeBox.Text = longitude?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        AddField("Latitud (-90 a 90)", _latitudeBox, 20);
        AddField("Longitud (-180 a 180)", _longitudeBox, 64);

        Controls.Add(new Label
        {
            Text = "Puedes usar punto o coma como separador decimal.",
            ForeColor = UiTheme.MutedText,
            AutoSize = true,
            Location = new Point(20, 106),
        });

        var accept = new Button { Text = "Aceptar", Location = new Point(168, 150), Size = new Size(92, 30) };
        // Only Cancelar carries a DialogResult, so it closes the dialog at once; Aceptar closes it
        // only when OnAcceptClick sets OK.
        var cancel = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Location = new Point(268, 150), Size = new Size(92, 30) };
        accept.Click += OnAcceptClick;
        foreach (var b in new[] { accept, cancel })
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.ForeColor = Color.White;
            b.BackColor = b == accept ? UiTheme.AccentOrange : UiTheme.PreviewChrome;
            Controls.Add(b);
        }

        // Enter runs the same validation as clicking Aceptar, and Esc cancels.
        AcceptButton = accept;
        CancelButton = cancel;
    }

    private void AddField(string caption, TextBox box, int y)
    {
        Controls.Add(new Label { Text = caption, AutoSize = true, Location = new Point(20, y + 4) });
        box.Location = new Point(190, y);
        box.Width = 170;
        box.BackColor = UiTheme.ComboBackground;
        box.ForeColor = UiTheme.ComboForeground;
        box.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(box);
    }

    /// <summary>A bad field is named in a message and the dialog stays open on it.</summary>
    private void OnAcceptClick(object? sender, EventArgs e)
    {
        // Latitude is checked first, so when both fields are bad only latitude is reported.
        if (!TryParseCoordinate(_latitudeBox.Text, 90, out var latitude))
        {
            RejectField(_latitudeBox, "La latitud debe ser un numero entre -90 y 90.");
            return;
        }

        if (!TryParseCoordinate(_longitudeBox.Text, 180, out var longitude))
        {
            RejectField(_longitudeBox, "La longitud debe ser un numero entre -180 y 180.");
            return;
        }

        Latitude = latitude;
        Longitude = longitude;
        // Setting DialogResult on a modal form closes it.
        DialogResult = DialogResult.OK;
    }

    private void RejectField(TextBox box, string message)
    {
        MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        box.Focus();
        box.SelectAll();
    }

    /// <summary>Reads '.' or ',' as the decimal separator, as RegistryConfig does.</summary>
    private static bool TryParseCoordinate(string text, double limit, out double value)
    {
        // Bounds are inclusive. " 40,4 " is trimmed, becomes 40.4 and passes; 90 passes and 91
        // fails. NaN parses but fails both comparisons, and text with both a comma and a dot, such
        // as 1,234.5, becomes 1.234.5 and fails to parse.
        return double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               && value >= -limit
               && value <= limit;
    }
}
