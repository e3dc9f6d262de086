/*
 * Shows or opens transfer targets in the platform file manager by launching an external process.
 * Windows, macOS and every other platform each get their own command, and the last group opens the
 * parent folder instead of selecting the file. Every launch goes through TryStart, which swallows
 * four known process-start exceptions. A missing command or path therefore fails silently, while
 * any other exception still propagates.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 跨平台的文件揭示实现。Windows：<c>explorer.exe /select,"path"</c>；macOS：<c>open -R path</c>；
/// Linux：<c>xdg-open</c> 父目录（XDG 没有标准的"选中文件"协议）。
/// 打开失败时静默忽略，由调用方决定是否先 <see cref="FileExists"/> 检查。
/// </summary>
public sealed class TransferFileRevealer : IBlockingTransferFileRevealer, ITransferFileRevealer
{
    /// <summary>文件或目录是否存在；调用方在展示前调一次。</summary>
    public bool FileExists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>在文件管理器中定位下载目标。</summary>
    public void RevealFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (OperatingSystem.IsWindows())
        {
            // explorer takes /select and the path as one raw argument string, so the quotes around
            // the path are added by hand here instead of using ArgumentList.
            TryStart(new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = "/select,\"" + path + "\"",
            });
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            TryStart(new ProcessStartInfo
            {
                FileName = "open",
                ArgumentList = { "-R", path },
            });
            return;
        }

        // 没有通用的"选中文件"协议，退而求其次打开父目录。
        TryStart(new ProcessStartInfo
        {
            FileName = "xdg-open",
            ArgumentList = { ParentDirectoryOrSelf(path) },
        });
    }

    /// <summary>用操作系统默认关联打开文件。</summary>
    public void OpenFile(string path) => OpenWithShell(path);

    /// <summary>用操作系统打开目录。</summary>
    public void OpenDirectory(string path) => OpenWithShell(path);

    private static void OpenWithShell(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // On Windows the shell resolves the file association for FileName; elsewhere the path is
        // passed as an argument to open or xdg-open.
        if (OperatingSystem.IsWindows())
        {
            TryStart(new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            });
            return;
        }

        TryStart(new ProcessStartInfo
        {
            FileName = OperatingSystem.IsMacOS() ? "open" : "xdg-open",
            ArgumentList = { path },
        });
    }

    /// <summary>
    /// Example: "/home/x/a.bin" gives "/home/x". A bare name such as "a.bin" has an empty parent
    /// and falls back to the name itself, and a root path gives null and is returned unchanged.
    /// </summary>
    private static string ParentDirectoryOrSelf(string path)
    {
        string? parent = Path.GetDirectoryName(path);
        return string.IsNullOrEmpty(parent) ? path : parent;
    }

    private static void TryStart(ProcessStartInfo startInfo)
    {
        // The started process is disposed at once without waiting for it, so only the launch
        // itself can fail here.
        try
        {
            using Process? process = Process.Start(startInfo);
        }
        catch (Win32Exception)
        {
            // 命令不存在或没有可用的文件管理器 —— 静默忽略。
        }
        catch (InvalidOperationException)
        {
            // 进程状态冲突（罕见）。
        }
        catch (PlatformNotSupportedException)
        {
            // 当前平台没有可用的揭示命令。
        }
        catch (FileNotFoundException)
        {
            // 文件/目录已不存在 —— 调用方应该先看 FileExists 自行兜底。
        }
    }
}
