/*
 * Holds the setup wizard's dark color palette and loads its images. LoadFormIconSameAsExecutable
 * tries, in order, the running exe's icon, an embedded salud-visual.ico, an icon made from the
 * embedded brand PNG, and finally a drawn icon. The other loaders find embedded resources by name
 * suffix and return null on any failure, so callers must handle a missing image. Every returned
 * Icon is a clone and every Bitmap is newly made, so the caller owns and disposes it.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;

namespace SaludVisual.SetupCore;

/// <summary>Paleta del asistente alineada con la app principal (Salud Visual).</summary>
public static class WizardChrome
{
    /// <summary>
    /// Edge length of the form icon in pixels, used by each step of the icon fallback chain.
    /// </summary>
    private const int FormIconPx = 32;

    public static Color WindowBack { get; } = Color.FromArgb(20, 18, 34);
    public static Color PanelBack { get; } = Color.FromArgb(28, 26, 48);
    public static Color MutedText { get; } = Color.FromArgb(160, 168, 195);
    public static Color BodyText { get; } = Color.FromArgb(210, 215, 235);
    public static Color Accent { get; } = Color.FromArgb(245, 130, 48);
    public static Color PhotoFrame { get; } = Color.FromArgb(40, 38, 62);
    public static Color ListBack { get; } = Color.FromArgb(36, 34, 58);

    /// <summary>
    /// Icono del formulario: primero el del ejecutable en curso, luego los recursos embebidos y por último uno dibujado.
    /// </summary>
    public static Icon LoadFormIconSameAsExecutable(Assembly wizardAssembly)
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                using var assoc = Icon.ExtractAssociatedIcon(exePath);
                if (assoc is not null)
                {
                    // The icon is resized to 32 px and then cloned, because both assoc and scaled
                    // are disposed when the method returns.
                    using var scaled = new Icon(assoc, FormIconPx, FormIconPx);
                    return (Icon)scaled.Clone();
                }
            }
        }
        catch
        {
            /* Sigue por recursos embebidos. */
        }

        var ico = TryCloneIconFromEmbeddedIco(wizardAssembly);
        if (ico is not null)
            return ico;

        var embeddedBrand = TryIconFromEmbeddedBrand(wizardAssembly, FormIconPx);
        if (embeddedBrand is not null)
            return embeddedBrand;

        return CreateProductFallbackIcon(FormIconPx);
    }

    /// <summary>
    /// Icono dibujado de respaldo (círculos concéntricos) cuando no hay otro disponible.
    /// </summary>
    public static Icon CreateProductFallbackIcon(int size)
    {
        // With size 32, the outer inset is 6 (ellipse from 6 to 26, 20 px wide) and the inner
        // inset is 10 (12 px wide); size is clamped to 16–256 first.
        size = Math.Clamp(size, 16, 256);
        using var layer = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(layer))
        {
            g.Clear(WindowBack);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            var inset = Math.Max(1, size / 5);
            using (var outer = new SolidBrush(Color.FromArgb(240, Accent)))
                g.FillEllipse(outer, inset, inset, size - 2 * inset, size - 2 * inset);

            var innerInset = Math.Max(1, size / 3);
            using var inner = new SolidBrush(Color.FromArgb(32, 26, 58));
            g.FillEllipse(inner, innerInset, innerInset, size - 2 * innerInset, size - 2 * innerInset);
        }

        return BitmapToClonedIcon(layer);
    }

    private static Icon? TryCloneIconFromEmbeddedIco(Assembly assembly)
    {
        try
        {
            foreach (var name in assembly.GetManifestResourceNames())
            {
                // Only the first resource whose name ends with salud-visual.ico is tried; if it
                // fails to decode, the catch returns null without trying others.
                if (!name.EndsWith("salud-visual.ico", StringComparison.OrdinalIgnoreCase))
                    continue;

                using var stream = assembly.GetManifestResourceStream(name);
                if (stream is null)
                    continue;

                // The resource is copied into memory and rewound to position 0 before it is
                // decoded.
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                buffer.Position = 0;
                using var ico = new Icon(buffer);
                return (Icon)ico.Clone();
            }
        }
        catch
        {
        }

        return null;
    }

    private static Icon? TryIconFromEmbeddedBrand(Assembly assembly, int size)
    {
        try
        {
            // The logo is loaded at no less than 64 px and then scaled down, so a 32 px icon comes
            // from a 64 px logo.
            using var bitmap = TryLoadBrandLogo(assembly, Math.Max(size, 64));
            if (bitmap is null)
                return null;

            using var scaled = new Bitmap(bitmap, new Size(size, size));
            return BitmapToClonedIcon(scaled);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// GetHicon creates a native handle; the managed clone is returned and the handle is destroyed
    /// in finally, even if cloning throws.
    /// </summary>
    private static Icon BitmapToClonedIcon(Bitmap bitmap)
    {
        var hIcon = bitmap.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(hIcon);
            return (Icon)icon.Clone();
        }
        finally
        {
            NativeIconMethods.DestroyIcon(hIcon);
        }
    }

    /// <summary>Recorte centrado 1:1 del logotipo embebido, escalado a <paramref name="edgePx"/>.</summary>
    public static Bitmap? TryLoadBrandLogo(Assembly wizardAssembly, int edgePx)
    {
        // Clamped to 32–512 px. For a 400×300 image the square is 300 px at x 50, y 0, and it is
        // then resized to edgePx.
        edgePx = Math.Clamp(edgePx, 32, 512);
        try
        {
            string? res = null;
            foreach (var name in wizardAssembly.GetManifestResourceNames())
            {
                if (name.EndsWith("salud-visual-brand.png", StringComparison.OrdinalIgnoreCase))
                {
                    res = name;
                    break;
                }
            }

            if (res is null)
                return null;

            using var stream = wizardAssembly.GetManifestResourceStream(res);
            if (stream is null)
                return null;

            using var full = new Bitmap(stream);
            var w = full.Width;
            var h = full.Height;
            var size = Math.Min(w, h);
            var r = new Rectangle((w - size) / 2, (h - size) / 2, size, size);
            using var square = full.Clone(r, full.PixelFormat);
            return new Bitmap(square, new Size(edgePx, edgePx));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Mitad izquierda (índice 0) o derecha (1) de la imagen de marca, escalada para cubrir el tamaño pedido.</summary>
    public static Bitmap? TryLoadBrandWelcomePanelHalf(
        Assembly wizardAssembly,
        int slotIndex,
        int targetWidth,
        int targetHeight)
    {
        // The slot is clamped to 0 or 1 and the target size to 32–1200 by 32–900 px.
        slotIndex = Math.Clamp(slotIndex, 0, 1);
        targetWidth = Math.Clamp(targetWidth, 32, 1200);
        targetHeight = Math.Clamp(targetHeight, 32, 900);
        try
        {
            string? res = null;
            foreach (var name in wizardAssembly.GetManifestResourceNames())
            {
                if (name.EndsWith("salud-visual-brand.png", StringComparison.OrdinalIgnoreCase))
                {
                    res = name;
                    break;
                }
            }

            if (res is null)
                return null;

            using var stream = wizardAssembly.GetManifestResourceStream(res);
            if (stream is null)
                return null;

            using var full = new Bitmap(stream);
            var w = full.Width;
            var hIn = full.Height;
            // Images smaller than 4 px on either side give null.
            if (w < 4 || hIn < 4)
                return null;

            // With an odd width the right half gets the extra column: for width 401 the left part
            // is 200 px and the right part is 201 px.
            var mid = w / 2;
            var part = slotIndex == 0
                ? new Rectangle(0, 0, mid, hIn)
                : new Rectangle(mid, 0, w - mid, hIn);
            using var cropped = full.Clone(part, full.PixelFormat);
            var output = new Bitmap(targetWidth, targetHeight);
            using (var gfx = Graphics.FromImage(output))
            {
                gfx.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gfx.PixelOffsetMode = PixelOffsetMode.HighQuality;
                gfx.SmoothingMode = SmoothingMode.HighQuality;
                gfx.Clear(PhotoFrame);
                var wRatio = targetWidth / (float)cropped.Width;
                var hRatio = targetHeight / (float)cropped.Height;
                // The larger ratio makes the image cover the target. Example: a 200×300 half into
                // 400×300 gives scale 2, 400×600 drawn at dy -150, so 150 px are cut from the top
                // and from the bottom.
                var scale = Math.Max(wRatio, hRatio);
                var scaledW = (int)Math.Round(cropped.Width * scale);
                var scaledH = (int)Math.Round(cropped.Height * scale);
                var dx = (targetWidth - scaledW) / 2;
                var dy = (targetHeight - scaledH) / 2;
                gfx.DrawImage(cropped, new Rectangle(dx, dy, scaledW, scaledH));
            }

            return output;
        }
        catch
        {
            return null;
        }
    }
}
