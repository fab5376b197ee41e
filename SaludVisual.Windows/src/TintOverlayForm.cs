/*
 * A borderless, topmost, semi-transparent colored window over the given bounds that tints what
 * lies beneath it without taking focus or mouse input.
 */
using WinForms = System.Windows.Forms;

namespace SaludVisual.Windows;

internal sealed class TintOverlayForm : WinForms.Form
{
    private const int WM_NCHITTEST = 0x0084;
    private const int WS_EX_TRANSPARENT = 0x20;
    private const int WS_EX_NOACTIVATE = 0x08000000;
    private static readonly IntPtr HTTRANSPARENT = new(-1);

    public TintOverlayForm(Rectangle bounds, Color backColor, double opacity)
    {
        FormBorderStyle = WinForms.FormBorderStyle.None;
        ShowInTaskbar = false;
        StartPosition = WinForms.FormStartPosition.Manual;
        Bounds = bounds;
        TopMost = true;
        BackColor = backColor;
        // Opacity is held between 0.02 and 0.45, so 0.8 becomes 0.45 and 0 becomes 0.02.
        Opacity = Math.Clamp(opacity, 0.02, 0.45);
        Cursor = WinForms.Cursors.Default;
        Icon = AppIcon.LoadTrayIcon();
    }

    protected override WinForms.CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            // WS_EX_TRANSPARENT lets clicks pass through to the windows below, and
            // WS_EX_NOACTIVATE keeps the overlay from taking focus.
            cp.ExStyle |= WS_EX_TRANSPARENT | WS_EX_NOACTIVATE;
            return cp;
        }
    }

    protected override bool ShowWithoutActivation => true;

    protected override void WndProc(ref WinForms.Message m)
    {
        // Every hit test is answered with HTTRANSPARENT, which sends mouse input to the window
        // underneath.
        if (m.Msg == WM_NCHITTEST)
        {
            m.Result = HTTRANSPARENT;
            return;
        }
        base.WndProc(ref m);
    }
}
