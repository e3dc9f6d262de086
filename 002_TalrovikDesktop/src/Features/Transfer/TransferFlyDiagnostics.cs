/*
 * Appends timestamped diagnostic lines for the fly animation to flydiag.log under the local data
 * folder. It does this only if a flydiag.on file existed when the class was first initialized;
 * otherwise Log returns immediately and no log file is created.
 */
using System;
using System.IO;
using Zalbelor.Net.Support;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 飞行动画诊断日志。默认安静：只有 <c>flydiag.on</c>
/// 开关文件存在时才把带时间戳的行写到 AppPaths.LocalDataDir 下的 flydiag.log。
/// </summary>
internal static class TransferFlyDiagnostics
{
    /// <summary>
    /// One process-wide lock keeps concurrent appends from interleaving their lines.
    /// </summary>
    private static readonly object Sync = new();

    /// <summary>开关文件探针是否命中（启动时读一次）。</summary>
    public static bool IsEnabled => Enabled;
    /// <summary>
    /// This is evaluated once during static initialization, so adding or deleting the switch file
    /// takes effect only after a restart.
    /// </summary>
    private static readonly bool Enabled = ProbeEnabled();

    private static readonly string LogPath =
        Path.Combine(AppPaths.LocalDataDir, "flydiag.log");

    /// <summary>
    /// 探开关文件：不存在时本类是纯 no-op（不建 flydiag.log）。
    /// </summary>
    private static bool ProbeEnabled()
    {
        try
        {
            // An IO or permission error while probing counts as switched off.
            return File.Exists(Path.Combine(AppPaths.LocalDataDir, "flydiag.on"));
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>写一行带 HH:mm:ss.fff 前缀的诊断文本；关着时什么都不做。</summary>
    public static void Log(string message)
    {
        if (!Enabled)
        {
            return;
        }
        try
        {
            lock (Sync)
            {
                // Write failures are swallowed, so a locked or unwritable log never breaks the
                // animation that is logging.
                File.AppendAllText(LogPath,
                    $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
