/*
 * Sends stderr to a log file under local application data and prefixes each line with the time.
 * EnsureRedirected first renames last session's non-empty logs to .prev.log. It then replaces
 * Console.Error with a TimestampedLineWriter over a newly created file, and empties a second file
 * whose path it publishes in NativeLogPath. Any failure leaves stderr as it was.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Talrovik.Desktop.Platform;

internal static class StdErrorFileLog
{
    private const int StdErrorHandle = -12;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int nStdHandle);

    /// <summary>
    /// Stays null until EnsureRedirected has created and emptied the native log.
    /// </summary>
    public static string? NativeLogPath { get; private set; }

    public static string LogDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Talrovik",
            "logs");

    public static string ManagedLogPath =>
        Path.Combine(LogDirectory, "player-stderr.log");

    /// <summary>
    /// Redirects stderr to a log file: on Windows only when the process has
    /// no usable stderr handle, on Linux always.
    /// </summary>
    public static void EnsureRedirected()
    {
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
            return;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var current = GetStdHandle(StdErrorHandle);
                // A zero or -1 handle means no usable stderr. Any other handle is kept and nothing
                // is redirected.
                if (current != IntPtr.Zero && current != new IntPtr(-1))
                    return;
            }
            var directory = LogDirectory;
            Directory.CreateDirectory(directory);
            var managed = ManagedLogPath;
            var nativePath = Path.Combine(directory, "player-ffcore.log");
            RotatePrevious(managed);
            RotatePrevious(nativePath);
            // FileShare.ReadWrite lets others open the file while it is being written; AutoFlush
            // pushes every write through at once.
            Console.SetError(new TimestampedLineWriter(new StreamWriter(
                new FileStream(managed, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                AutoFlush = true,
            }));
            File.WriteAllText(nativePath, string.Empty);
            NativeLogPath = nativePath;
        }
        catch (Exception)
        {
            // Logging is diagnostic evidence, never startup authority.
        }
    }

    internal static void RotatePrevious(string path)
    {
        try
        {
            var current = new FileInfo(path);
            if (!current.Exists || current.Length == 0)
                return;
            // Example: player-stderr.log becomes player-stderr.prev.log, replacing the older one.
            // Empty or missing files are skipped, so the previous .prev.log survives a blank
            // session.
            var previous = Path.ChangeExtension(path, null) + ".prev.log";
            File.Move(path, previous, overwrite: true);
        }
        catch (Exception)
        {
            // A locked old file should not prevent the new session from logging.
        }
    }
}

internal sealed class TimestampedLineWriter : TextWriter
{
    private readonly TextWriter _inner;
    /// <summary>
    /// True at the start and after every '\n', so the next character gets a timestamp prefix.
    /// </summary>
    private bool _atLineStart = true;

    public TimestampedLineWriter(TextWriter inner) => _inner = inner;

    public override System.Text.Encoding Encoding => _inner.Encoding;

    public override void Write(char value)
    {
        if (_atLineStart)
        {
            _inner.Write(DateTime.Now.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture));
            _atLineStart = false;
        }
        _inner.Write(value);
        if (value == '\n')
            _atLineStart = true;
    }

    /// <summary>
    /// Null or empty strings write nothing. Anything else goes through Write(char), so a "\r\n"
    /// ending resets the flag on '\n'.
    /// </summary>
    public override void Write(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;
        foreach (var c in value)
            Write(c);
    }

    public override void Flush() => _inner.Flush();

    /// <summary>
    /// Disposing this writer also disposes the wrapped writer.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
            _inner.Dispose();
        base.Dispose(disposing);
    }
}
