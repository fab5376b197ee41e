/*
 * Creates a .lnk file through the shell's link COM object: TryCreate sets the target, working
 * folder, description and icon through IShellLinkW, then casts the same object to IPersistFile and
 * saves it to the shortcut path. Success means only that the file exists after the save, and every
 * exception turns into false, so the caller can try another method. The COM object is released in
 * finally on every path. Both interfaces are declared by hand, and each slot position must match
 * the native layout.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace SaludVisual.SetupCore;

/// <summary>
/// Accesos directos del shell Windows: COM + interfaces mínimas para metadatos y guardado IPersistFile.
/// </summary>
internal static class ShellLinkShortcut
{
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
            // throwOnError false makes a class that cannot be resolved return null, and so false,
            // instead of throwing.
            var clsid = new Guid("00021401-0000-0000-C000-000000000046");
            var shellLinkType = Type.GetTypeFromCLSID(clsid, throwOnError: false);
            if (shellLinkType is null)
                return false;

            sl = (IShellLinkW)Activator.CreateInstance(shellLinkType)!;
            sl.SetPath(targetPath);
            sl.SetWorkingDirectory(workingDirectory);
            sl.SetDescription(description);

            // Uses the given icon only if that file exists; otherwise it uses icon index 0 of the
            // target exe.
            if (!string.IsNullOrWhiteSpace(iconPathOrExeFallback) && File.Exists(iconPathOrExeFallback))
                sl.SetIconLocation(iconPathOrExeFallback, 0);
            else
                sl.SetIconLocation(targetPath, 0);

            // Makes sure the parent folder exists before saving, because Save does not create it.
            var dir = Path.GetDirectoryName(shortcutPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            // Deleting an old file first means the existence check below reflects this save and
            // not a leftover shortcut.
            if (File.Exists(shortcutPath))
                File.Delete(shortcutPath);

            ((IPersistFile)sl).Save(shortcutPath, true);
            return File.Exists(shortcutPath);
        }
        catch
        {
            return false;
        }
        finally
        {
            // Releases the COM object whether saving succeeded, failed or threw.
            if (sl is not null && Marshal.IsComObject(sl))
                Marshal.FinalReleaseComObject(sl);
        }
    }
}

/// <summary>
/// The shell's link object (IShellLinkW). Every method is declared in vtable order, including the
/// ones nothing calls, because the slot of each call depends on all earlier members.
/// </summary>
[ComImport]
[Guid("000214F9-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IShellLinkW
{
    void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);

    void GetIDList(out IntPtr ppidl);

    void SetIDList(IntPtr pidl);

    void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);

    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

    void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);

    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);

    void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);

    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

    void GetHotkey(out ushort pwHotkey);

    void SetHotkey(ushort wHotkey);

    void GetShowCmd(out int piShowCmd);

    void SetShowCmd(int iShowCmd);

    void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);

    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);

    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);

    void Resolve(IntPtr hwnd, uint fFlags);

    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
}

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

    /// <summary>
    /// With PreserveSig, a failing HRESULT comes back as this int rather than as an exception.
    /// </summary>
    [PreserveSig]
    int Save([MarshalAs(UnmanagedType.LPWStr)] string? pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);

    void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string? pszFileName);

    void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string ppszFileName);
}
