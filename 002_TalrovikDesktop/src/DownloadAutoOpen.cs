using Talrovik.Desktop.Features.Transfer;
using Zalbelor.Net.Transfer;

namespace Talrovik.Desktop;

/// <summary>经系统默认程序打开（Windows 外壳 / macOS open / xdg-open）。</summary>
public sealed class ProcessDownloadCompletionShell : IDownloadCompletionShell
{
    /// <summary>
    /// A new revealer is created for each call; nothing is kept between calls.
    /// </summary>
    public void OpenFile(string path) => new TransferFileRevealer().OpenFile(path);
    public void OpenDirectory(string path) => new TransferFileRevealer().OpenDirectory(path);
}

/// <summary>设置「下载成功后自动打开文件」(autoOpenAfterDownload) 打开时，单个文件下载完成后用外壳打开它。</summary>
public sealed class DownloadCompletionAutoOpener(SettingsStore settings, IDownloadCompletionShell shell)
{
    public void HandleDownloadCompleted(DownloadTaskState task)
    {
        // Members of a folder download are not opened one by one.
        if (task.GroupId is not null || !settings.GetBool("autoOpenAfterDownload", false)) return;
        // A file moved or deleted before completion handling is not opened.
        if (File.Exists(task.DestinationPath)) shell.OpenFile(task.DestinationPath);
    }
}

/// <summary>把自动打开挂到传输宿主的下载完成事件（与完成通知分开）。</summary>
public static class DownloadAutoOpenWiring
{
    public static void Attach(DownloadCompletionAutoOpener opener, TransferHost host)
    {
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(host);
        // Each Attach adds another handler; attaching twice opens every file twice.
        host.DownloadCompleted += opener.HandleDownloadCompleted;
    }
}
