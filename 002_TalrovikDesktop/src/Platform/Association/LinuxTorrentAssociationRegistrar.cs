/*
 * Makes the app's desktop entry the user-level default for the BitTorrent MIME type, running xdg
 * commands through IExternalCommandRunner. Register writes the desktop entry, saves any other
 * current default to a file, then sets the default and refreshes the desktop database. Relinquish
 * acts only while the app is still the default: it restores the saved handler or strips the app's
 * mimeapps entry, then removes the file. That saved-handler file is the only state shared between
 * the two calls.
 */
using System.IO;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// 将 lanmeTro 注册为 Linux 桌面上 <c>.torrent</c> 文件的默认打开方式。
/// <para>
/// 通过 <c>xdg-mime default talrovik.desktop application/x-bittorrent</c> 设置
/// <c>application/x-bittorrent</c> 的用户级默认应用，随后刷新 <c>update-desktop-database</c>。
/// </para>
/// <para>
/// <c>xdg-mime default</c> 会<b>覆盖</b>前一个默认应用，因此在改写前先把原始默认应用
/// 记到 <see cref="LinuxAssociationPaths.PreviousHandlerFilePath" />，
/// <see cref="Relinquish" /> 时再恢复。无法确认前一个默认应用时，
/// 退而求其次从 mimeapps 列表中移除本应用的条目，让下一个应用接手。
/// </para>
/// </summary>
public sealed class LinuxTorrentAssociationRegistrar : IFileAssociationRegistrar
{
    private const string TorrentMimeType = "application/x-bittorrent";
    private const string DesktopFileName = "talrovik.desktop";

    private readonly LinuxAssociationPaths _paths;
    private readonly IExternalCommandRunner _runner;

    public LinuxTorrentAssociationRegistrar(
        LinuxAssociationPaths paths,
        IExternalCommandRunner runner)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(runner);

        _paths = paths;
        _runner = runner;
    }

    public string Extension => ".torrent";

    /// <summary>
    /// A failed or empty query yields null, which reports NotDefault. This registrar returns only
    /// Default or NotDefault.
    /// </summary>
    public FileAssociationStatus GetStatus()
    {
        // 本应用是否为 application/x-bittorrent 的默认打开方式。
        return string.Equals(
            XdgMime.QueryDefault(_runner, TorrentMimeType),
            DesktopFileName,
            StringComparison.Ordinal)
            ? FileAssociationStatus.Default
            : FileAssociationStatus.NotDefault;
    }

    public void Register(string executablePath)
    {
        ArgumentException.ThrowIfNullOrEmpty(executablePath);

        // 注册先于改默认：.desktop 不存在时 xdg-mime default 找不到可执行项，
        // 会直接失败；而 .desktop 存在但默认应用还没改，只是文件打不开，可重试。
        LinuxDesktopEntry.EnsureWritten(_paths.ApplicationsDirectory, executablePath);

        var current = XdgMime.QueryDefault(_runner, TorrentMimeType);
        // Only a handler that is neither empty nor this app is saved. Re-registering while already
        // the default therefore keeps the earlier backup instead of recording this app as its own
        // predecessor. An empty query leaves any existing backup file in place.
        if (!string.IsNullOrEmpty(current) &&
            !string.Equals(current, DesktopFileName, StringComparison.Ordinal))
        {
            WritePreviousHandler(current);
        }

        XdgMime.SetDefault(_runner, TorrentMimeType);
        XdgMime.UpdateDesktopDatabase(_runner, _paths.ApplicationsDirectory);
    }

    public void Relinquish()
    {
        var current = XdgMime.QueryDefault(_runner, TorrentMimeType);
        if (!string.Equals(current, DesktopFileName, StringComparison.Ordinal))
        {
            // 不是我们的默认应用 —— 不属于我们该动的，原样保留。
            return;
        }

        // The trimmed file text, or null when no backup file exists.
        var previous = ReadPreviousHandler();
        if (!string.IsNullOrEmpty(previous) &&
            !string.Equals(previous, DesktopFileName, StringComparison.Ordinal))
        {
            _runner.Run("xdg-mime", "default", previous!, TorrentMimeType);
        }
        else
        {
            // 没有可恢复的前一个默认应用：把本应用从 mimeapps 列表中移除，
            // 让下一个支持该 MIME 类型的应用接手。
            LinuxDesktopEntry.RemoveDefaultApplication(_paths.MimeAppsListPath, TorrentMimeType);
        }

        // The backup is deleted on both branches, so a later Register starts without a stale
        // handler.
        DeletePreviousHandler();
        XdgMime.UpdateDesktopDatabase(_runner, _paths.ApplicationsDirectory);
    }

    // -- 前一个默认应用 ---------------------------------------------------------------

    private void WritePreviousHandler(string handler)
    {
        // The parent folder is created when the path has one, so the first backup can be written.
        var directory = Path.GetDirectoryName(_paths.PreviousHandlerFilePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(_paths.PreviousHandlerFilePath, handler);
    }

    private string? ReadPreviousHandler()
    {
        if (!File.Exists(_paths.PreviousHandlerFilePath))
        {
            return null;
        }

        return File.ReadAllText(_paths.PreviousHandlerFilePath).Trim();
    }

    private void DeletePreviousHandler()
    {
        if (File.Exists(_paths.PreviousHandlerFilePath))
        {
            File.Delete(_paths.PreviousHandlerFilePath);
        }
    }
}
