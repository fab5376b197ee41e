using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SaludVisual.SetupCore;

/// <summary>
/// Accesos directos del shell Windows: COM + interfaces mínimas para metadatos y guardado IPersistFile.
/// </summary>
internal static class ShellLinkShortcut
{
    /// <summary>
    /// Returns true only if the .lnk file exists after saving. Any COM or IO error returns false,
    /// so the caller can try another method.
    /// </summary>
    public static bool TryCreate(
        string shortcutPath,
        string targetPath,
        string workingDirectory,
        string description,
        string? iconPathOrExeFallback)
    {
        IShellLinkW? sl = null;
        try
        {
            var clsid = new Guid("00021401-0000-0000-C000-000000000046");
            // throwOnError false gives null instead of an exception when the class cannot be
            // resolved.
            var shellLinkType = Type.GetTypeFromCLSID(clsid, throwOnError: false);
            if (shellLinkType is null)
                return false;

            sl = (IShellLinkW)Activator.CreateInstance(shellLinkType)!;
            sl.SetPath(targetPath);
            sl.SetWorkingDirectory(workingDirectory);
            sl.SetDescription(description);

            // If the icon file is missing, the icon comes from the target exe at index 0.
            if (!string.IsNullOrWhiteSpace(iconPathOrExeFallback) && File.Exists(iconPathOrExeFallback))
                sl.SetIconLocation(iconPathOrExeFallback, 0);
            else
                sl.SetIconLocation(targetPath + ",0", 0);

            var dir = Path.GetDirectoryName(shortcutPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // An existing shortcut is deleted first, so the file is rewritten rather than merged.
            if (File.Exists(shortcutPath))
                File.Delete(shortcutPath);

            IPersistFile ipf = (IPersistFile)sl;
            // The HRESULT from Save is not checked; success is judged by whether the file exists.
            ipf.Save(shortcutPath, true);
            return File.Exists(shortcutPath);
        }
        catch
        {
            return false;
        }
        finally
        {
            // Released in finally so the COM object is freed even when an error occurs midway.
            if (sl is not null && Marshal.IsComObject(sl))
                Marshal.FinalReleaseComObject(sl);
        }
    }
}

/// <summary>
/// Methods are declared in vtable order, and that order must not change; the PreserveSig members
/// return HRESULTs instead of throwing.
/// </summary>
[ComImport]
[Guid("0000010B-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IPersistFile
{
    void GetClassID(out Guid pClassId);

    [PreserveSig]
    int IsDirty();

    [PreserveSig]
    int Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);

    [PreserveSig]
    int Save([MarshalAs(UnmanagedType.LPWStr)] string? pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);

    void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string? pszFileName);

    void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
}
