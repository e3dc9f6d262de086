namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// <c>xdg-mime</c> 单次调用的最小封装 —— 用户级"默认应用"的正式 CLI，
/// 属于 <c>xdg-utils</c>。<see cref="LinuxTorrentAssociationRegistrar" /> 用它查询与设置
/// <c>application/x-bittorrent</c> 的默认打开方式。
/// </summary>
public static class XdgMime
{
    /// <summary>
    /// This must stay equal to the DesktopFileName in LinuxTorrentAssociationRegistrar, which
    /// compares query results against it.
    /// </summary>
    private const string DesktopFileName = "talrovik.desktop";

    /// <summary>返回指定 MIME 类型的默认应用 .desktop 文件名。</summary>
    /// <remarks>
    /// 命令失败或标准输出为空白时返回 <c>null</c>（按"未知"处理）。
    /// </remarks>
    public static string? QueryDefault(IExternalCommandRunner runner, string mimeType)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrEmpty(mimeType);

        // Arguments are passed separately, so the MIME type is never re-split or re-parsed by a
        // shell.
        var result = runner.Run("xdg-mime", "query", "default", mimeType);
        if (!result.Succeeded)
        {
            return null;
        }

        // xdg-mime prints the name followed by a newline. Trimming it is what lets the caller do
        // an ordinal comparison against the bare file name.
        var handler = result.StandardOutput.Trim();
        return handler.Length > 0 ? handler : null;
    }

    /// <summary>把 <paramref name="mimeType" /> 的默认应用设为 lanmeTro。</summary>
    /// <remarks>
    /// 返回命令是否执行成功 —— 不抛异常。
    /// </remarks>
    public static bool SetDefault(IExternalCommandRunner runner, string mimeType)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrEmpty(mimeType);

        return runner.Run("xdg-mime", "default", DesktopFileName, mimeType).Succeeded;
    }

    /// <summary>刷新 <c>applications</c> 目录下的 MIME 关联缓存。</summary>
    /// <remarks>
    /// best-effort：不检查命令结果。
    /// </remarks>
    public static void UpdateDesktopDatabase(IExternalCommandRunner runner, string applicationsDirectory)
    {
        ArgumentNullException.ThrowIfNull(runner);
        ArgumentException.ThrowIfNullOrEmpty(applicationsDirectory);

        // The result is ignored. If the database is missing or the refresh fails, the association
        // change made by xdg-mime still stands.
        runner.Run("update-desktop-database", applicationsDirectory);
    }
}
