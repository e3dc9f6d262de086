using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;
using Zalbelor.Net.Update;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>下载目录偏好（<c>downloadDirectory</c>）；未设置或不可用时落到系统「下载」目录。</summary>
public sealed class DownloadDestination(SettingsStore settings)
{
    public const string Key = "downloadDirectory";

    public string Current => IsCustom ? settings.GetString(Key, "") : SystemDownloadsDirectory();

    public bool IsCustom => settings.GetString(Key, "") is { Length: > 0 } dir && Path.IsPathFullyQualified(dir);

    public void Set(string directory) => settings.SetString(Key, Path.GetFullPath(directory));

    public void Reset() => settings.SetString(Key, "");

    /// <summary>Windows 已知文件夹；Linux 读 XDG user-dirs 的 XDG_DOWNLOAD_DIR；都没有时为 ~/Downloads。</summary>
    public static string SystemDownloadsDirectory()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (OperatingSystem.IsWindows() && Platform.KnownFolders.WindowsKnownFolders.DownloadsPath() is { Length: > 0 } known)
            return known;
        string? configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string userDirs = Path.Combine(string.IsNullOrEmpty(configHome) ? Path.Combine(home, ".config") : configHome, "user-dirs.dirs");
        try
        {
            foreach (string line in File.Exists(userDirs) ? File.ReadAllLines(userDirs) : [])
            {
                if (!line.StartsWith("XDG_DOWNLOAD_DIR=", StringComparison.Ordinal)) continue;
                string value = line["XDG_DOWNLOAD_DIR=".Length..].Trim().Trim('"').Replace("$HOME", home);
                if (Path.IsPathFullyQualified(value)) return value;
            }
        }
        catch (IOException) { }
        return Path.Combine(home, "Downloads");
    }
}

/// <summary>设置页「下载位置」：选择或恢复默认。</summary>
public sealed class DownloadDirectoryService(DownloadDestination destination, Func<string, Task<string?>> pick)
    : IDownloadDirectoryService
{
    public string DisplayPath => destination.Current;
    public bool IsCustom => destination.IsCustom;

    public async Task<bool> ChooseAsync(CancellationToken ct = default)
    {
        if (await pick(destination.Current).ConfigureAwait(true) is not { Length: > 0 } picked) return false;
        destination.Set(picked);
        return true;
    }

    public void ResetToDefault() => destination.Reset();
}

/// <summary>设置页「视频缓存」：目录（<c>videoCacheDir</c>）与上限（<c>videoCacheLimitGB</c>）。</summary>
public sealed class VideoCacheSettingsService(SettingsStore settings, Func<string, Task<string?>> pick) : IVideoCacheSettings
{
    public string DisplayPath => VideoCachePreferences.CurrentDirectory(settings);
    public string EffectivePath => VideoCachePreferences.EffectiveDirectory(settings);
    public bool IsCustom => VideoCachePreferences.IsCustomDirectory(settings);
    public bool IsUnavailable => VideoCachePreferences.IsConfiguredDirectoryUnavailable(settings);
    public int LimitGB => VideoCachePreferences.ConfiguredLimitGB(settings);

    public async Task<bool> ChooseDirectoryAsync(CancellationToken ct = default)
    {
        if (await pick(DisplayPath).ConfigureAwait(true) is not { Length: > 0 } picked) return false;
        string directory = VideoCachePreferences.CustomDirectoryFor(picked);
        Directory.CreateDirectory(directory);
        settings.SetString("videoCacheDir", directory);
        VideoCachePreferences.RememberVolume(settings, directory);
        Player.AppStreamCache.ApplySettings(settings);
        return true;
    }

    public void ResetDirectory()
    {
        settings.SetString("videoCacheDir", "");
        Player.AppStreamCache.ApplySettings(settings);
    }

    /// <summary>Stores the cap and applies it at once, so a lower cap trims the cache without a player.</summary>
    public void SetLimitGB(int value)
    {
        settings.SetInt("videoCacheLimitGB", VideoCachePreferences.AllowedLimitGB.Contains(value) ? value : 0);
        Player.AppStreamCache.ApplySettings(settings);
    }
}

/// <summary>本程序的缓存目录。</summary>
public static class AppCacheDirectories
{
    public static string ImageCache => Path.Combine(AppPaths.LocalDataDir, "imagecache");
    public static string EbookCache => Path.Combine(AppPaths.LocalDataDir, "ebookcache");

    public static string Video(string localData) => Path.Combine(localData, "streamcache");

    public static string Temporary(string localData) => Path.Combine(localData, "tmp");

    /// <summary>网页缓存：本程序的 web 目录，加上 WebView2 用户数据目录与 WebKitGTK 缓存根。</summary>
    public static IReadOnlyList<string> Web(string localData, string? webViewUserDataFolder, IReadOnlyList<string> webKitGtkCacheRoots) =>
        [Path.Combine(localData, "web"), .. webViewUserDataFolder is null ? [] : new[] { webViewUserDataFolder }, .. webKitGtkCacheRoots];

    /// <summary>WebView2 只在 Windows 上存在；此处无。</summary>
    public static string? CurrentWebViewUserDataFolder() => null;

    /// <summary>WebKitGTK 的默认缓存根：$XDG_CACHE_HOME/&lt;程序名&gt;。</summary>
    public static IReadOnlyList<string> CurrentWebKitGtkCacheRoots()
    {
        if (!OperatingSystem.IsLinux()) return [];
        string? cacheHome = Environment.GetEnvironmentVariable("XDG_CACHE_HOME");
        if (string.IsNullOrEmpty(cacheHome))
            cacheHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cache");
        return [Path.Combine(cacheHome, "Talrovik")];
    }
}

/// <summary>
/// 按目录统计与清理缓存。正在被播放缓存使用的文件不删；缓存根目录本身保留。
/// </summary>
public sealed class DirectoryCacheMaintenance(
    string video, IReadOnlyList<string> web, string temporary,
    Func<IReadOnlyCollection<string>> activeCachePaths, Func<IReadOnlyList<string>> protectedCacheRoots) : ICacheMaintenance
{
    public Task<CacheSizes> ComputeSizesAsync(CancellationToken ct = default) =>
        Task.Run(() => new CacheSizes(Size([video]), Size(web), Size([temporary])), ct);

    public Task ClearVideoCacheAsync(CancellationToken ct = default) => Task.Run(() => Clear([video]), ct);
    public Task ClearWebCacheAsync(CancellationToken ct = default) => Task.Run(() => Clear(web), ct);
    public Task ClearTemporaryFilesAsync(CancellationToken ct = default) => Task.Run(() => Clear([temporary]), ct);

    private static long Size(IEnumerable<string> roots) =>
        roots.Where(Directory.Exists).Sum(r =>
            new DirectoryInfo(r).EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                .Sum(f => f.Length));

    private void Clear(IEnumerable<string> roots)
    {
        var active = new HashSet<string>(activeCachePaths().Select(Path.GetFullPath), StringComparer.OrdinalIgnoreCase);
        var keep = new HashSet<string>(protectedCacheRoots().Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p))), StringComparer.OrdinalIgnoreCase);
        foreach (string root in roots.Where(Directory.Exists))
            ClearDirectory(root, active, keep);
    }

    /// <summary>删除目录下的文件与空子目录；返回目录是否已清空。</summary>
    private static bool ClearDirectory(string dir, HashSet<string> active, HashSet<string> keep)
    {
        bool empty = true;
        foreach (string file in Directory.EnumerateFiles(dir))
        {
            if (active.Contains(Path.GetFullPath(file))) { empty = false; continue; }
            try { File.Delete(file); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { empty = false; }
        }
        foreach (string sub in Directory.EnumerateDirectories(dir))
        {
            if (!ClearDirectory(sub, active, keep) || keep.Contains(Path.TrimEndingDirectorySeparator(Path.GetFullPath(sub))))
            {
                empty = false;
                continue;
            }
            try { Directory.Delete(sub); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { empty = false; }
        }
        return empty;
    }
}

/// <summary>「最新动态」页地址；未配置客户端类型时不可用。</summary>
public sealed class VersionAboutLink(ApiClient client, string appVersion, string? clientType) : IVersionAboutLink
{
    public Task<Uri> ResolveAsync(CancellationToken ct = default) =>
        clientType is { Length: > 0 } type
            ? new VersionAboutService(client, appVersion, type).VersionAboutUrlAsync(ct)
            : throw new NotSupportedException(L10n.Instance["Settings_About_Unavailable"]);
}

/// <summary>
/// 「关于」页隐藏的开发者开关：环境开关作用到 API 客户端选项并存入设置（AppServices 启动时读回）；日志开关存入设置。
/// </summary>
public sealed class DeveloperEnvironmentAdapter(
    SettingsStore settings, ApiClientOptions options, Action revealLogs,
    Action<bool> setFailureLoggingEnabled, Action readLog, Action openLocation) : IDeveloperEnvironment
{
    public bool IsGrayEnvironment => options.GrayEnvironment;
    public void SetGrayEnvironment(bool enabled)
    {
        settings.SetBool("grayEnvironment", enabled);
        options.GrayEnvironment = enabled;
    }

    public bool IsEc115Enabled => options.Ec115Enabled;
    public void SetEc115Enabled(bool enabled)
    {
        settings.SetBool("ec115Enabled", enabled);
        options.Ec115Enabled = enabled;
    }

    public bool IsIntranetEnvironment => options.IntranetEnvironment;
    public void SetIntranetEnvironment(bool enabled)
    {
        settings.SetBool("intranetEnvironment", enabled);
        options.IntranetEnvironment = enabled;
    }

    public bool IsTransferFailureLogEnabled => settings.GetBool("transferFailureLogEnabled", false);
    public void SetTransferFailureLogEnabled(bool enabled)
    {
        settings.SetBool("transferFailureLogEnabled", enabled);
        setFailureLoggingEnabled(enabled);
    }

    public bool IsPlayerDiagLogEnabled => settings.GetBool("playerDiagLogEnabled", false);
    public void SetPlayerDiagLogEnabled(bool enabled) => settings.SetBool("playerDiagLogEnabled", enabled);
    public bool IsAudioDebugLogEnabled => settings.GetBool("audioDebugLogEnabled", false);
    public void SetAudioDebugLogEnabled(bool enabled) => settings.SetBool("audioDebugLogEnabled", enabled);

    public void RevealTransferFailureLogs() => revealLogs();
    public void RevealPlayerDiagLog() => readLog();
    public void RevealAudioDebugLog() => openLocation();
}
