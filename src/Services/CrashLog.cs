using System.IO;

namespace Belvozo.Services;

/// <summary>
/// Append-only diagnostics log. Called from catch blocks and before the data folder exists,
/// so it never throws.
/// </summary>
public static class CrashLog
{
    private static readonly object Lock = new();

    /// <summary>In the data folder once it is known, else in the temp folder.</summary>
    public static string LogPath => DataDir.CurrentOrNull is { } dir
        ? Path.Combine(dir, "crash.log")
        : Path.Combine(Path.GetTempPath(), "NetConnector-crash.log");

    public static void Write(string text)
    {
        try
        {
            lock (Lock)
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
        }
        catch { }
    }
}
