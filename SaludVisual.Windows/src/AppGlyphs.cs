using System.Drawing.Text;

namespace SaludVisual.Windows;

/// <summary>
/// Caracteres y fuentes para iconografía nativa en WinForms (GDI+).
/// Similar a FontAwesome / Segoe MDL2 en WPF.
/// </summary>
internal static class AppGlyphs
{
    /// <summary>Inicio — "House" (Segoe MDL2 Assets).</summary>
    public const char Home = '\uE80F';

    /// <summary>Configuración — "Settings" (Segoe MDL2 Assets).</summary>
    public const char Settings = '\uE713';

    /// <summary>Calendario — "Calendar" (Segoe MDL2 Assets).</summary>
    public const char Calendar = '\uE163';

    /// <summary>Info — "Info" (Segoe MDL2 Assets).</summary>
    public const char Info = '\uE946';

    /// <summary>
    /// Crea fuente de iconos rasterizada; si no hay familia de iconos instalada,
    /// usa la familia de texto indicada.
    /// </summary>
    public static Font CreateNavIconFont(float sizePx, FontFamily textFamily)
    {
        // Tried in order; the first installed family wins, otherwise the text family is used.
        foreach (var family in new[] { "Segoe MDL2 Assets", "Segoe Fluent Icons" })
        {
            try
            {
                var font = new Font(family, sizePx, FontStyle.Regular, GraphicsUnit.Pixel);
                // A missing family is replaced by a default one without an exception.
                if (font.Name == family)
                    return font;
                font.Dispose();
            }
            catch (ArgumentException)
            {
                // Familia no instalada en el equipo
            }
        }

        // Último recurso: fuente de texto
        return new Font(
            textFamily,
            sizePx * 0.9f,
            FontStyle.Regular,
            GraphicsUnit.Pixel);
    }
}
