using System.IO;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 视频流缓存目录的维护：按文件（pickcode）与码率分子目录存 HLS 分片；超出上限时从最久未用的
/// 子目录删起，正在播放（已激活）的子目录不删。
/// </summary>
public sealed class StreamCacheMaintenance
{
    /// <summary>未配置上限时的默认上限：10 GB。</summary>
    public const long DefaultLimitBytes = 10L * 1024 * 1024 * 1024;

    private readonly object _gate = new();
    private readonly Dictionary<string, int> _active = new(StringComparer.OrdinalIgnoreCase);
    private long? _configuredLimitBytes;
    private int _running;

    public StreamCacheMaintenance(string directory, long? configuredLimitBytes = null)
    {
        CacheDirectory = directory;
        _configuredLimitBytes = configuredLimitBytes;
    }

    public string CacheDirectory { get; }

    public long LimitBytes => _configuredLimitBytes ?? DefaultLimitBytes;

    /// <summary>换上限；有变化时返回 true。</summary>
    public bool SetConfiguredLimit(long? limit)
    {
        lock (_gate)
        {
            if (_configuredLimitBytes == limit) return false;
            _configuredLimitBytes = limit;
            return true;
        }
    }

    public IReadOnlyCollection<string> ActiveCachePathsSnapshot()
    {
        lock (_gate) return [.. _active.Keys];
    }

    /// <summary>某文件某码率的分片目录；无缓存标识时为 null。</summary>
    public string? HlsSegmentDirFor(string? cacheKey, int bitrate)
    {
        if (string.IsNullOrWhiteSpace(cacheKey)) return null;
        var safe = string.Concat(cacheKey.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_'));
        return Path.Combine(CacheDirectory, "hls", safe + "_" + bitrate);
    }

    /// <summary>一次会话可用的字节数：上限减去其它子目录已占用的大小；不足时为 null（不缓存）。</summary>
    public long? SessionBudget(string dir)
    {
        long others = 0;
        foreach (var sub in SegmentDirs())
            if (!PathEquals(sub.FullName, dir)) others += DirSize(sub);
        long budget = LimitBytes - others;
        return budget > 0 ? budget : null;
    }

    public void Touch(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.SetLastWriteTimeUtc(dir, DateTime.UtcNow); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public void Activate(string dir)
    {
        lock (_gate) _active[Path.GetFullPath(dir)] = _active.GetValueOrDefault(Path.GetFullPath(dir)) + 1;
    }

    public void Deactivate(string dir)
    {
        var key = Path.GetFullPath(dir);
        lock (_gate)
        {
            if (!_active.TryGetValue(key, out var n)) return;
            if (n <= 1) _active.Remove(key); else _active[key] = n - 1;
        }
    }

    /// <summary>在后台做一次清理。</summary>
    public void RunSoon()
    {
        if (Interlocked.Exchange(ref _running, 1) != 0) return;
        Task.Run(() =>
        {
            try { Trim(); }
            catch (Exception ex) { FFCoreVideoPlayerEngine.PlayerDiag("视频缓存清理失败：" + ex.Message); }
            finally { Volatile.Write(ref _running, 0); }
        });
    }

    internal void Trim()
    {
        var dirs = SegmentDirs().OrderBy(d => d.LastWriteTimeUtc).ToList();
        long total = dirs.Sum(DirSize);
        var active = ActiveCachePathsSnapshot();
        foreach (var d in dirs)
        {
            if (total <= LimitBytes) break;
            if (active.Any(a => PathEquals(a, d.FullName))) continue;
            long size = DirSize(d);
            try { d.Delete(true); total -= size; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private IEnumerable<DirectoryInfo> SegmentDirs()
    {
        var root = new DirectoryInfo(Path.Combine(CacheDirectory, "hls"));
        return root.Exists ? root.EnumerateDirectories() : [];
    }

    private static long DirSize(DirectoryInfo d)
    {
        try { return d.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length); }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    private static bool PathEquals(string a, string b) =>
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
}
