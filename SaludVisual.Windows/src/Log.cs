namespace SaludVisual.Windows;

/// <summary>
/// Registro de diagnóstico: una línea con fecha y hora por llamada en
/// %LOCALAPPDATA%\SaludVisual\salud-visual.log.
/// </summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "SaludVisual",
        "salud-visual.log");

    public static void Write(string message)
    {
        // The lookup threads and the UI thread both log, so appends are serialised.
        lock (Gate)
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
    }
}
