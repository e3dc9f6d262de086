using System.Globalization;
using System.Text;

namespace Talrovik.Desktop.Platform;

/// <summary>
/// Records unhandled exceptions for a build that otherwise has no console:
/// <list type="bullet">
///   <item><description>managed crashes from the .NET host (<see cref="AppDomain.UnhandledException"/>)</description></item>
///   <item><description>exceptions on tasks nobody awaited (<see cref="TaskScheduler.UnobservedTaskException"/>)</description></item>
/// </list>
/// </summary>
/// <remarks>
/// Entries go to <see cref="Console.Error"/> and to <c>Talrovik/logs/app-errors.log</c>
/// under the local application data folder;
/// <list type="bullet">
///   <item><description>Writing is best-effort — a diagnostics file must never add a second failure</description></item>
///   <item><description>An unusable log file still leaves the <see cref="Console.Error"/> echo working</description></item>
///   <item><description>Installed once per process; subsequent calls no-op</description></item>
/// </list>
/// </remarks>
internal static class CrashLog
{
    private static readonly Lock Gate = new();
    private static bool _installed;
    private static string? _filePath;

    /// <summary>Hooks the two process-level handlers.</summary>
    public static void Install()
    {
        // Only the flag check runs under the lock, so concurrent calls still hook the handlers at
        // most once.
        using (Gate.EnterScope())
        {
            if (_installed) return;
            _installed = true;
        }

        // Resolved before the handlers are hooked. A null path disables the file only; entries
        // still reach stderr.
        _filePath = TryPrepareFile();

        // ExceptionObject need not be an Exception. In that case the cast yields null, which is
        // logged as "(no exception)".
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Record("未捕获异常（进程即将终止）", e.ExceptionObject as Exception);

        // Faulted tasks that are never awaited would otherwise vanish silently.
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Record("未观察的任务异常", e.Exception);
            // Marking it observed stops the runtime from escalating it under a policy that treats
            // unobserved task exceptions as fatal.
            e.SetObserved();
        };
    }

    /// <summary>Appends one timestamped entry. Never throws.</summary>
    public static void Record(string area, Exception? error)
    {
        // Runs inside crash handlers, so every failure is swallowed, including a failing stderr
        // write.
        try
        {
            // Invariant culture keeps the timestamp layout fixed whatever the user's locale. It
            // carries milliseconds and the UTC offset.
            var entry = new StringBuilder()
                .Append(DateTimeOffset.Now.ToString(
                    "yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture))
                .Append("  [").Append(area).Append("]  ")
                .AppendLine(error?.ToString() ?? "(no exception)")
                .ToString();

            // stderr is what a developer running the binary actually sees.
            Console.Error.Write(entry);

            // The lock serializes appends from both handlers so entries do not interleave in the
            // file.
            var path = _filePath;
            if (path is not null)
                using (Gate.EnterScope())
                    File.AppendAllText(path, entry);
        }
        catch (Exception)
        {
            // Ignore errors.
        }
    }

    /// <summary>Returns the log path, creating the directory; null on failure.</summary>
    private static string? TryPrepareFile()
    {
        // Any failure here, such as an unwritable profile folder, yields null instead of throwing.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Talrovik", "logs");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "app-errors.log");
        }
        catch (Exception)
        {
            return null;
        }
    }
}
