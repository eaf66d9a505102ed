/*
 * Appends timestamped lines to a diagnostics log under the user's local application data folder.
 */
using System.IO;

namespace AudioRoller.Services;

public static class DiagnosticLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        // Every failure is swallowed so logging never throws into the caller; the lock keeps
        // writers in this process from interleaving.
        try
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AudioRoller");
            lock (Gate)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "diagnostics.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {message}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }

    public static void Write(string message, Exception ex) =>
        Write($"{message} {ex.GetType().Name}: {ex.Message}");
}
