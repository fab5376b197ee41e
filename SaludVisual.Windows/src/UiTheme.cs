/*
 * Supplies the app's dark palette as static properties; each returns an opaque Color from fixed
 * RGB values, so there is no shared state or required call order.
 */
using System.Drawing;

namespace SaludVisual.Windows;

/// <summary>
/// Tema de la app: tema oscuro azulado.
/// </summary>
internal static class UiTheme {
    public static Color AppBackgroundTop => Color.FromArgb(22, 18, 38);
    public static Color AppBackgroundBottom => Color.FromArgb(10, 12, 24);

    public static Color SidebarBackground => Color.FromArgb(16, 14, 30);
    public static Color ContentBackground => Color.FromArgb(20, 18, 34);

    public static Color CardBackground => Color.FromArgb(28, 26, 48);
    public static Color CardTitle => Color.FromArgb(255, 255, 255);
    public static Color MutedText => Color.FromArgb(160, 168, 195);
    public static Color BodyText => Color.FromArgb(200, 206, 228);

    /// <summary>
    /// Same RGB as SidebarBackground but declared separately, so the idle navigation colour can
    /// change without touching the sidebar.
    /// </summary>
    public static Color NavIdleBack => Color.FromArgb(16, 14, 30);
    public static Color NavIdleFore => Color.FromArgb(210, 215, 235);
    /// <summary>
    /// Selected navigation items get a dark brown back with light orange text, unlike the idle
    /// pair.
    /// </summary>
    public static Color NavSelectedBack => Color.FromArgb(48, 32, 18);
    public static Color NavSelectedFore => Color.FromArgb(255, 190, 110);

    public static Color AccentOrange => Color.FromArgb(245, 130, 48);
    public static Color AccentCyan => Color.FromArgb(72, 198, 239);

    /// <summary>
    /// Follows CardBackground, so editing the card colour also changes the slider track.
    /// </summary>
    public static Color SliderTrack => CardBackground;
    public static Color ComboBackground => Color.FromArgb(36, 34, 58);
    public static Color ComboForeground => Color.FromArgb(235, 237, 250);
    public static Color PreviewChrome => Color.FromArgb(42, 40, 62);
    public static Color PreviewInner => Color.FromArgb(36, 34, 54);
}
