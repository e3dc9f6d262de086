/*
 * Wires up the update feature. A factory builds the check dialog only when an update checker
 * exists. A startup coordinator checks quietly and opens a window for a new version. An HTTP
 * downloader streams the package to disk while reporting progress, and a launcher opens the saved
 * file. The checker is passed as a function and called on each use, so availability is decided at
 * that moment rather than at construction.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Zalbelor.Net.Update;
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Features.Update;

/// <summary>设置页「检查更新」弹窗工厂；无更新服务时返回 null。</summary>
public sealed class UpdateCheckDialogFactory(
    Func<IUpdateChecking?> checker, SettingsStore settings, IUpdatePackageDownloader? downloader,
    IUpdatePackageLauncher? launcher, IAppVersionInfo version) : IUpdateCheckDialogFactory
{
    public Window? CreateUpdateCheckWindow() =>
        checker() is { } c ? new UpdateCheckWindow(c, settings, downloader, launcher, version) : null;
}

/// <summary>启动时按设置自动检查更新；有新版本（且未被跳过）时弹出更新窗。</summary>
public sealed class StartupUpdateCoordinator(
    Func<IUpdateChecking?> checker, SettingsStore settings, Func<UpdateInfo, Window?> createWindow,
    Action<Window> present, Action<Action> dispatch)
{
    /// <summary>返回是否弹出了更新窗。</summary>
    public async Task<bool> RunAsync(CancellationToken ct = default)
    {
        // Returns false without checking when the autoCheckUpdate setting, which defaults to true,
        // is off or no checker is available.
        if (!settings.GetBool("autoCheckUpdate", true) || checker() is not { } c) return false;
        UpdateInfo? info;
        // Errors other than cancellation are logged and treated as no update; cancellation
        // propagates to the caller.
        try { info = await c.CheckForUpdateAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.Error.WriteLine($"[update] 启动检查失败：{ex.GetType().Name}: {ex.Message}");
            return false;
        }
        // A skipped version stays quiet at start, unless the server marks it as forced.
        if (info is null || (info.Urgency != UpdateUrgency.Force
                && settings.GetString(UpdateCheckViewModel.SkippedVersionKey, "") == info.LatestString))
            return false;
        // The window is created and shown through dispatch, so a true result only means a window
        // was requested; createWindow may still return null.
        dispatch(() =>
        {
            if (createWindow(info) is { } window) present(window);
        });
        return true;
    }
}

/// <summary>把安装包以 HTTP GET 下载到指定目录。</summary>
public sealed class HttpUpdatePackageDownloader(HttpClient http, string directory) : IUpdatePackageDownloader
{
    public async Task<string> DownloadAsync(Uri url, Action<double> onProgress, CancellationToken ct = default)
    {
        using HttpResponseMessage resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // The file is named after the last segment of the URL path, so /pkg/app.exe saves as
        // app.exe. File.Create overwrites an existing file with that name.
        string name = Path.GetFileName(url.LocalPath);
        if (string.IsNullOrEmpty(name)) name = "update-package";
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, name);
        long? total = resp.Content.Headers.ContentLength;
        await using (Stream src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        await using (FileStream dst = File.Create(path))
        {
            byte[] buffer = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
                done += n;
                // Progress is reported only when the server sends a positive Content-Length. The
                // final 1 is always sent, after both streams are closed.
                if (total > 0) onProgress((double)done / total.Value);
            }
        }
        onProgress(1);
        return path;
    }
}

/// <summary>用系统默认程序打开下载好的安装包（Linux 走 xdg-open）。</summary>
public sealed class ProcessUpdatePackageLauncher : IUpdatePackageLauncher
{
    public static ProcessUpdatePackageLauncher Default { get; } = new();

    public void Open(string filePath)
    {
        // On Linux, xdg-open receives the path as its own argument; elsewhere the shell opens the
        // file with its associated program. Failures are logged rather than thrown, so the
        // caller's download still counts as done.
        var psi = OperatingSystem.IsLinux()
            ? new ProcessStartInfo("xdg-open") { ArgumentList = { filePath }, UseShellExecute = false }
            : new ProcessStartInfo(filePath) { UseShellExecute = true };
        try { Process.Start(psi)?.Dispose(); }
        catch (Exception ex) { Console.Error.WriteLine($"[update] 打开安装包失败：{ex.Message}"); }
    }
}
