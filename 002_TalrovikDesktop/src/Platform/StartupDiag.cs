using System;
using System.Globalization;
using System.IO;
using Zalbelor.Net.Support;

namespace Talrovik.Desktop.Platform;

/// <summary>
/// Opt-in startup trace for diagnosing silent crashes during startup.
/// Gated on a marker file, so normal users pay one File.Exists call per line
/// and never grow the log.
/// </summary>
internal static class StartupDiag
{
    /// <summary>
    /// Paths are fixed when the type initializes, so creating or deleting the marker later affects
    /// only later lines.
    /// </summary>
    private static readonly string MarkerPath =
        Path.Combine(AppPaths.LocalDataDir, "startupdiag.on");

    private static readonly string LogPath =
        Path.Combine(AppPaths.LocalDataDir, "logs", "startup-diag.log");

    private static readonly object Gate = new();

    public static void Line(string message)
    {
        try
        {
            if (!File.Exists(MarkerPath))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            var line =
                $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)}  {message}{Environment.NewLine}";
            // The lock serializes appends from several threads. The timestamp is taken before the
            // lock, so lines can land slightly out of time order.
            lock (Gate)
                File.AppendAllText(LogPath, line);
        }
        catch
        {
            // Diagnostic aid must never become the new crash.
        }
    }
}
