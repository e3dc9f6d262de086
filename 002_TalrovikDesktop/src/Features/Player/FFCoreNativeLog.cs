/*
 * Redirects native FFCore logging to a file path once per process. The first caller claims the
 * Interlocked flag even if the path is null or the export is missing, so every later call does
 * nothing until ResetForTests clears it.
 */
using System;
using System.Threading;
using Zalbelor.Net.Player.Native;
using Talrovik.Desktop.Platform;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 把 FFCore 的 native 侧日志改向到 <see cref="StdErrorFileLog.NativeLogPath"/>。进程内只触发一次；
/// 路径为空或旧版核不含导出时宽容返回。
/// </summary>
internal static class FFCoreNativeLog
{
    /// <summary>只触发一次的标记（`Interlocked.Exchange` 原子置 1）。</summary>
    private static int _wired;

    /// <summary>以生产路径与 <see cref="FFCoreHandle.SetLogPath"/> 触发改向。</summary>
    internal static void EnsureRedirected()
        => EnsureRedirected(() => StdErrorFileLog.NativeLogPath, FFCoreHandle.SetLogPath);

    /// <summary>
    /// 可注入路径来源与改向动作的形式，供测试使用。
    /// </summary>
    internal static void EnsureRedirected(Func<string?> pathProvider, Action<string> setLogPath)
    {
        // Exchange returns the previous value, so only the caller that saw 0 continues.
        if (Interlocked.Exchange(ref _wired, 1) != 0) return; // 只触发一次
        string? path = pathProvider();
        // A null path leaves the flag set, so no later call retries.
        if (path is null) return;
        try { setLogPath(path); }
        catch (EntryPointNotFoundException)
        {
            // A missing export is logged through the player diagnostics rather than thrown.
            FFCoreVideoPlayerEngine.PlayerDiag("核不含 set_log_path 导出（旧版 ffcore.dll）——核侧诊断行将缺失");
        }
        catch (Exception) { /* 日志改向失败不致命 */ }
    }

    /// <summary>测试专用：复位触发标记。</summary>
    internal static void ResetForTests() => Interlocked.Exchange(ref _wired, 0);
}
