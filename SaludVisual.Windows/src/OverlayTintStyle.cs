using System.Drawing;

namespace SaludVisual.Windows;

/// <summary>
/// Color y alpha máximo del velo. 1-3: más cálido al aumentar intensidad.
/// Manual: interpolado entre blanco frío y naranja intenso.
/// </summary>
internal static class OverlayTintStyle
{
    /// <summary>
    /// Any night intensity other than 1 or 2 gets the strongest night tint. By day, values outside
    /// 1–3 get that same night tint.
    /// </summary>
    public static (Color color, double maxAlpha) Get(bool isNight, int intensity)
    {
        if (isNight)
        {
            return intensity switch
            {
                1 => (Color.FromArgb(255, 220, 90, 50), 0.08),
                2 => (Color.FromArgb(255, 200, 60, 35), 0.12),
                _ => (Color.FromArgb(255, 170, 40, 25), 0.16)
            };
        }

        return intensity switch
        {
            1 => (Color.FromArgb(255, 255, 228, 165), 0.10),
            2 => (Color.FromArgb(255, 255, 200, 95), 0.15),
            3 => (Color.FromArgb(255, 255, 175, 45), 0.22),
            _ => (Color.FromArgb(255, 170, 40, 25), 0.16)
        };
    }

    /// <summary>
    /// <paramref name="strength01"/>: 0 muy suave, 1 opacidad máxima.
    /// <paramref name="temperature01"/>: 0 velo blanco frío, 1 naranja intenso.
    /// </summary>
    public static (Color color, double maxAlpha) GetManual(double strength01, double temperature01)
    {
        // Clamping keeps alpha within 0.04–0.30 and each channel between the cool and warm
        // endpoints.
        double s = Math.Clamp(strength01, 0, 1);
        double t = Math.Clamp(temperature01, 0, 1);
        var cool = Color.FromArgb(255, 220, 235, 255);
        var warm = Color.FromArgb(255, 255, 150, 40);
        // Linear blend per channel. For example, t = 0.5 gives (237, 192, 147), and the (int) cast
        // truncates the fractions.
        int r = (int)(cool.R + (warm.R - cool.R) * t);
        int g = (int)(cool.G + (warm.G - cool.G) * t);
        int b = (int)(cool.B + (warm.B - cool.B) * t);
        Color c = Color.FromArgb(255, r, g, b);
        // Strength maps linearly onto alpha. s = 0 gives 0.04, so the tint never fully vanishes,
        // and s = 1 gives 0.30.
        double alpha = 0.04 + 0.26 * s;
        return (c, alpha);
    }
}
