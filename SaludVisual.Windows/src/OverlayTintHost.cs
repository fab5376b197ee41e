namespace SaludVisual.Windows;

/// <summary>
/// Velo de color sobre cada monitor cuando la rampa de gamma no está disponible: un
/// <see cref="TintOverlayForm"/> por pantalla.
/// </summary>
internal sealed class OverlayTintHost : IDisposable
{
    private readonly List<TintOverlayForm> _forms = new();

    public bool IsActive => _forms.Any(f => !f.IsDisposed && f.Visible);

    public void Apply(bool isNight, int intensity)
    {
        var (color, alpha) = OverlayTintStyle.Get(isNight, intensity);
        Show(color, alpha);
    }

    public void ApplyManual(double strength01, double temperature01)
    {
        var (color, alpha) = OverlayTintStyle.GetManual(strength01, temperature01);
        Show(color, alpha);
    }

    /// <summary>
    /// Shown forms are updated in place; when the number of screens changed they are rebuilt, one
    /// per screen.
    /// </summary>
    private void Show(Color color, double alpha)
    {
        var screens = Screen.AllScreens;
        if (_forms.Count != screens.Length || _forms.Any(f => f.IsDisposed))
        {
            Clear();
            foreach (var screen in screens)
                _forms.Add(new TintOverlayForm(screen.Bounds, color, alpha));
        }

        for (var i = 0; i < screens.Length; i++)
        {
            var form = _forms[i];
            form.Bounds = screens[i].Bounds;
            form.BackColor = color;
            // OverlayTintStyle keeps alpha within 0.04–0.30, inside the form's own limits.
            form.Opacity = alpha;
            if (!form.Visible)
                form.Show();
        }
    }

    public void Clear()
    {
        foreach (var form in _forms)
        {
            if (!form.IsDisposed)
            {
                form.Close();
                form.Dispose();
            }
        }

        _forms.Clear();
    }

    public void Dispose() => Clear();
}
