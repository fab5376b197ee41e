using System.Drawing;
using System.IO;
using System.Reflection;

namespace SaludVisual.Installer;

/// <summary>
/// Carga de bitmaps para el instalador sin obligar a incluir JPG/PNG en el exe:
/// 1) Archivos junto al instalador (mismo nombre que los recursos, distintas extensiones).
/// 2) Recursos embebidos (opcional si el compilador incluye instalador/.png).
/// </summary>
internal static class PartnerImageLoader
{
    /// <summary>Orden de prioridad de extensiones al buscar archivos locales.</summary>
    private static readonly string[] LocalImageExtensions = [".jpg", ".jpeg", ".png", ".bmp"];

    /// <summary>
    /// Carpeta donde esta el ejecutable del instalador (la misma del payload / SaludVisual.exe).
    /// </summary>
    public static string GetInstallerDirectory()
    {
        // Each fallback is wrapped so a failure in one lookup never stops the next; the last
        // resort always returns a path.
        try
        {
            var p = Environment.ProcessPath;
            if (!String.IsNullOrEmpty(p))
            {
                var d = Path.GetDirectoryName(p);
                if (!String.IsNullOrEmpty(d))
                    return d;
            }
        }
        catch { }

        try
        {
            var exe = Application.ExecutablePath;
            if (!String.IsNullOrEmpty(exe))
            {
                var d = Path.GetDirectoryName(exe);
                if (!String.IsNullOrEmpty(d))
                    return d;
            }
        }
        catch { }

        // Trailing separators are trimmed so this result has the same shape as the
        // Path.GetDirectoryName results above.
        return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>Abre y libera el archivo (copia en memoria).</summary>
    public static Image? TryLoadLocalFile(string absolutePath)
    {
        try
        {
            if (!File.Exists(absolutePath))
                return null;
            using var fs = File.OpenRead(absolutePath);
            using var src = Image.FromStream(fs);
            // Copying into a new Bitmap lets both the stream and the source image be disposed
            // here, so the file is not held open after loading.
            return new Bitmap(src);
        }
        catch
        {
            // Missing, locked or undecodable files all yield null, so callers treat any failure as
            // "no image".
            return null;
        }
    }

    /// <summary>Prueba nombre base con cada extensión común.</summary>
    public static Image? TryLoadBesideInstaller(string directory, string fileNameWithoutExtension)
    {
        // The first extension that loads wins, so a .jpg beside the installer takes priority over
        // a .png with the same base name.
        foreach (var ext in LocalImageExtensions)
        {
            var p = Path.Combine(directory, fileNameWithoutExtension + ext);
            var img = TryLoadLocalFile(p);
            if (img != null)
                return img;
        }
        return null;
    }

    /// <summary>Recurso embebido tipo install_welcome_1.png (caso-insensible en el nombre del manifiesto).</summary>
    public static Image? TryLoadEmbeddedInstallerWelcome(Assembly asm, int slot1Or2)
    {
        // Only slots 1 and 2 exist; any other value returns null without looking at resources.
        if (slot1Or2 != 1 && slot1Or2 != 2)
            return null;

        var suffix = $"install_welcome_{slot1Or2}.png";
        try
        {
            string? resName = null;
            foreach (var n in asm.GetManifestResourceNames())
            {
                // Matching on the suffix ignores the namespace prefix in manifest names; the first
                // match is used if several end the same way.
                if (n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    resName = n;
                    break;
                }
            }

            if (resName == null)
                return null;

            using var stream = asm.GetManifestResourceStream(resName);
            if (stream == null)
                return null;
            using var src = Image.FromStream(stream);
            return new Bitmap(src);
        }
        catch
        {
            return null;
        }
    }

}
