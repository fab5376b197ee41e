/*
 * Resolves the tray icon and the panel header logo for the app, drawing both from the same brand
 * assets so their colors match. The tray icon looks for a salud-visual.ico file next to the
 * executable, then in the app base directory, then among the embedded resources, and scales it to
 * the requested size. If no icon is found, it converts the embedded brand PNG, and as a last step
 * uses the icon from WizardChrome.CreateProductFallbackIcon. The panel logo tries the PNG first,
 * then the same icon chain. Each private loader catches all exceptions and returns null, so
 * callers simply move on to the next source.
 */
using System.Reflection;
using SaludVisual.SetupCore;

namespace SaludVisual.Windows;

internal static class AppIcon
{
    private const int DefaultTrayIconSize = 32;

    /// <summary>Icono de bandeja a resolución alta para mantener nitidez al dimensionar.</summary>
    public static Icon LoadTrayIcon()
    {
        return LoadTrayIcon(DefaultTrayIconSize);
    }

    /// <summary>
    /// Icono de bandeja en píxeles del panel (derivado de la misma fuente que
    /// <see cref="LoadPanelLogo"/> para mantener colores coherentes).
    /// </summary>
    public static Icon LoadTrayIcon(int size)
    {
        // Requested sizes outside 16 to 256 are pulled into range, so a request for 8 becomes 16
        // and a request for 512 becomes 256.
        size = Math.Clamp(size, 16, 256);

        var embeddedIco = TryLoadAppIcon();
        if (embeddedIco is not null)
        {
            try
            {
                // This constructor picks the image in the .ico that best matches the requested
                // size.
                using var scaled = new Icon(embeddedIco, size, size);
                // The clone outlives the disposed scaled icon and is what the caller owns; the
                // source icon is no longer needed.
                var icon = (Icon)scaled.Clone();
                embeddedIco.Dispose();
                return icon;
            }
            catch
            {
                // If scaling fails, the unscaled source icon is returned, so the caller may get a
                // size other than the one it asked for.
                return embeddedIco;
            }
        }

        // Used only when no .ico was found anywhere.
        return TryIconFromBrandBitmap(size)
            ?? WizardChrome.CreateProductFallbackIcon(size);
    }

    private static Icon? TryIconFromBrandBitmap(int size)
    {
        try
        {
            using var bmp = TryLoadBrandLogoBitmap(size);
            if (bmp is null)
            {
                return null;
            }

            // GetHicon creates an unmanaged handle that Icon.FromHandle does not take ownership
            // of. Cloning copies the icon so the handle can be destroyed in finally without
            // breaking the returned icon.
            var hIcon = bmp.GetHicon();
            try
            {
                using var tempIcon = Icon.FromHandle(hIcon);
                return (Icon)tempIcon.Clone();
            }
            finally
            {
                NativeMethods.DestroyIcon(hIcon);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Logo de la marca para el encabezado del panel (mismo identificador que el setup
    /// y bandeja del asistente).
    /// </summary>
    public static Bitmap LoadPanelLogo(int size)
    {
        size = Math.Clamp(size, 16, 256);
        try
        {
            var fromPng = TryLoadBrandLogoBitmap(size);
            if (fromPng is not null)
            {
                return fromPng;
            }

            // No brand PNG was found, so the icon chain is used instead. The fallback icon means
            // there is always an icon to convert.
            using var icon = TryLoadAppIcon() ?? WizardChrome.CreateProductFallbackIcon(size);
            using var scaledIcon = new Icon(icon, size, size);
            using var bitmap = scaledIcon.ToBitmap();
            // The clone survives the disposal of the intermediate bitmap and icon, and the caller
            // owns it.
            return (Bitmap)bitmap.Clone();
        }
        catch
        {
            // If any exception occurs, a plain dark square of the requested size is returned, so
            // this method never returns null.
            var bmp = new Bitmap(size, size);
            using var g = Graphics.FromImage(bmp);
            g.Clear(Color.FromArgb(32, 28, 52));
            return bmp;
        }
    }

    /// <summary>Recorta el PNG fuente al cuadrado central y lo reescala (sin deformar el logo).</summary>
    private static Bitmap? TryLoadBrandLogoBitmap(int size)
    {
        try
        {
            var asmPng = Assembly.GetExecutingAssembly();
            string? resourcePng = null;
            foreach (var name in asmPng.GetManifestResourceNames())
            {
                if (name.EndsWith("salud-visual-brand.png", StringComparison.OrdinalIgnoreCase))
                {
                    resourcePng = name;
                    break;
                }
            }

            if (resourcePng is null)
            {
                return null;
            }

            using var stream = asmPng.GetManifestResourceStream(resourcePng);
            if (stream is null)
            {
                return null;
            }

            using var source = new Bitmap(stream);
            // Crops to the largest centered square. For a 300x200 source, side is 200, x is 50 and
            // y is 0.
            var side = Math.Min(source.Width, source.Height);
            var x = (source.Width - side) / 2;
            var y = (source.Height - side) / 2;
            var square = new Rectangle(x, y, side, side);
            using var cropped = source.Clone(square, source.PixelFormat);
            // Resizing happens only after cropping, so the logo's aspect ratio is kept.
            return new Bitmap(cropped, new Size(size, size));
        }
        catch
        {
            return null;
        }
    }

    private static Icon? TryLoadAppIcon()
    {
        try
        {
            // The executable's folder is checked first, so a loose file placed there takes
            // priority over the embedded resource.
            var exeDir = Path.GetDirectoryName(Environment.ProcessPath ?? Application.ExecutablePath);
            if (!string.IsNullOrEmpty(exeDir))
            {
                var nextToExe = Path.Combine(exeDir, "salud-visual.ico");
                if (File.Exists(nextToExe))
                {
                    return new Icon(nextToExe);
                }
            }

            var icoPath = Path.Combine(AppContext.BaseDirectory, "salud-visual.ico");
            if (File.Exists(icoPath))
            {
                return new Icon(icoPath);
            }

            var asm = Assembly.GetExecutingAssembly();
            foreach (var name in asm.GetManifestResourceNames())
            {
                if (name.EndsWith("salud-visual.ico", StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = asm.GetManifestResourceStream(name);
                    if (stream is null)
                    {
                        continue;
                    }

                    using var ms = new MemoryStream();
                    stream.CopyTo(ms);
                    ms.Position = 0;
                    using var embeddedIcon = new Icon(ms);
                    // The clone stays valid after the memory stream and the decoded icon are
                    // disposed.
                    return (Icon)embeddedIcon.Clone();
                }
            }
        }
        catch
        {
        }

        // Reached when no source exists, or after any exception is swallowed.
        return null;
    }
}
