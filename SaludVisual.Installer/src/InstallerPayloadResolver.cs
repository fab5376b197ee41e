/*
 * Finds the folder holding the SaludVisual.exe payload to install. It prefers the installer's own
 * folder, and otherwise extracts embedded copies of the app and optional uninstaller into a fresh
 * temp folder. Callers should delete the out folder once done; an empty result means no payload
 * exists.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SaludVisual.Installer;

internal static class InstallerPayloadResolver
{
    private const string EmbeddedPayloadAppResource = "SaludVisual.Installer.embedded.payload.SaludVisual.exe";
    private const string EmbeddedPayloadUninstallerResource = "SaludVisual.Installer.embedded.payload.DesinstalarSaludVisual.exe";

    public static string ResolvePayloadDirectory(out string? tempDirectoryToDelete)
    {
        tempDirectoryToDelete = null;

        var executableDirectory = Path.GetDirectoryName(Application.ExecutablePath) ?? string.Empty;
        // An empty directory name skips straight to the embedded resources.
        if (!string.IsNullOrWhiteSpace(executableDirectory)
            && File.Exists(Path.Combine(executableDirectory, "SaludVisual.exe")))
        {
            return executableDirectory;
        }

        var assembly = Assembly.GetExecutingAssembly();
        using var appStream = assembly.GetManifestResourceStream(EmbeddedPayloadAppResource);
        if (appStream is null)
        {
            // Nothing has been created on disk at this point, so the out value stays null.
            return string.Empty;
        }

        var extractDirectory = Path.Combine(
            Path.GetTempPath(),
            "SaludVisualInstallerPayload",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(extractDirectory);

        using (var outputStream = File.Create(Path.Combine(extractDirectory, "SaludVisual.exe")))
        {
            appStream.CopyTo(outputStream);
        }

        using var uninstallerStream = assembly.GetManifestResourceStream(EmbeddedPayloadUninstallerResource);
        // The uninstaller is optional; the payload is still returned without it.
        if (uninstallerStream is not null)
        {
            using var outputStream = File.Create(Path.Combine(extractDirectory, "DesinstalarSaludVisual.exe"));
            uninstallerStream.CopyTo(outputStream);
        }

        // If a copy throws first, the caller never receives the folder and cannot delete it.
        tempDirectoryToDelete = extractDirectory;
        return extractDirectory;
    }
}
