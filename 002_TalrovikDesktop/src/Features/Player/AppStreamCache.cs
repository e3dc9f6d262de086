/*
 * Keeps one StreamCacheMaintenance per cache directory and chooses which one is shared, based on
 * saved settings. ApplySettings decides the directory (falling back to the default when the
 * configured one is unavailable), pushes the size limit to every known instance, and reuses or
 * creates the instance for that directory. The Shared getter re-applies the stored settings on
 * each read. A 12-hour timer started by Start, plus explicit RunSoon calls, asks every instance to
 * run maintenance. Sync guards Instances and _shared.
 */
using System.IO;
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Features.Player;

public static class AppStreamCache
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(12);
    private static readonly object Sync = new();
    private static readonly List<StreamCacheMaintenance> Instances = [];
    /// <summary>
    /// Instances is declared above, so it already exists when this initializer registers the
    /// default-directory instance, with no limit, as the first entry.
    /// </summary>
    private static StreamCacheMaintenance _shared = Create(VideoCachePreferences.DefaultDirectory, null);
    private static Timer? _timer;
    private static int _started;
    private static SettingsStore? _settings;
    /// <summary>
    /// Holds 1 while the last reported state was "fallback in use" and 0 otherwise, so each state
    /// change is logged only once.
    /// </summary>
    private static int _fallbackReported;

    public static StreamCacheMaintenance Shared
    {
        get
        {
            // Before any settings are stored, this returns the default instance. Afterwards each
            // read re-checks whether the configured directory is unavailable or has recovered.
            var settings = Volatile.Read(ref _settings);
            if (settings is not null) ApplySettings(settings);
            lock (Sync)
            {
                return _shared;
            }
        }
    }

    public static void ApplySettings(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Volatile.Write(ref _settings, settings);
        VideoCachePreferences.RememberVolumeIfMissing(settings);
        var unavailable = VideoCachePreferences.IsConfiguredDirectoryUnavailable(settings);
        var directory = unavailable ? VideoCachePreferences.DefaultDirectory : VideoCachePreferences.CurrentDirectory(settings);
        var limit = VideoCachePreferences.ConfiguredLimitBytes(settings);
        ReportFallbackOnce(unavailable, directory);
        var maintenanceChanged = false;
        lock (Sync)
        {
            // The limit goes to every instance, not only the shared one, so caches left in
            // previously used directories are trimmed to the new limit too.
            foreach (var instance in Instances)
                maintenanceChanged |= instance.SetConfiguredLimit(limit);
            // Reusing an instance whose directory matches under PathEquals keeps at most one
            // instance per directory.
            var replacement = PathEquals(_shared.CacheDirectory, directory)
                ? _shared
                : Instances.FirstOrDefault(instance => PathEquals(instance.CacheDirectory, directory));
            if (replacement is not null)
            {
                _shared = replacement;
                maintenanceChanged |= _shared.SetConfiguredLimit(limit);
            }
            else
            {
                _shared = new StreamCacheMaintenance(directory, configuredLimitBytes: limit);
                Instances.Add(_shared);
            }
        }
        // Maintenance is requested only after Sync is released, and only when some instance
        // reported a changed limit.
        if (maintenanceChanged) RunSoon();
    }

    public static void ApplyLimit(long? limit)
    {
        var maintenanceChanged = false;
        lock (Sync)
        {
            foreach (var instance in Instances)
                maintenanceChanged |= instance.SetConfiguredLimit(limit);
            maintenanceChanged |= _shared.SetConfiguredLimit(limit);
        }
        if (maintenanceChanged) RunSoon();
    }

    public static IReadOnlyList<string> CacheDirectoriesSnapshot()
    {
        lock (Sync)
        {
            var result = new List<string>();
            // Directories that differ only in letter case are listed once.
            result.AddRange(Instances.Select(x => x.CacheDirectory).Distinct(StringComparer.OrdinalIgnoreCase));
            return result.AsReadOnly();
        }
    }


    public static IReadOnlyCollection<string> ActiveCachePathsSnapshot()
    {
        lock (Sync)
        {
            var result = new List<string>();
            result.AddRange(Instances.SelectMany(x => x.ActiveCachePathsSnapshot()).Distinct(StringComparer.OrdinalIgnoreCase));
            return result.AsReadOnly();
        }
    }

    public static void Start()
    {
        // Only the first call gets 0 back from the exchange, so later calls neither create a
        // second timer nor trigger an extra run.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        _timer = CreateTimer();
        RunSoon();
    }

    public static void RunSoon()
    {
        StreamCacheMaintenance[] instances;
        lock (Sync)
        {
            // The list is copied under the lock and the instances are called outside it, so their
            // work does not hold Sync.
            instances = [.. Instances];
        }
        foreach (var instance in instances)
            instance.RunSoon();
    }

    private static Timer CreateTimer()
    {
        // The first tick comes one Interval after creation. The RunSoon in Start covers the
        // immediate run.
        return new Timer(_ =>
        {
            RunSoon();
        }, null, Interval, Interval);
    }

    private static StreamCacheMaintenance Create(string directory, long? configuredLimitBytes)
    {
        var result = new StreamCacheMaintenance(directory, configuredLimitBytes: configuredLimitBytes);
        Instances.Add(result);
        return result;
    }

    private static void ReportFallbackOnce(bool unavailable, string directory)
    {
        // The exchange stores the new state and returns the old one, so equal values mean nothing
        // changed. Starting from 0: unavailable returns 0, which differs from 1, so the fallback
        // is logged; unavailable again returns 1 and stays silent; available returns 1, which
        // differs from 0, so recovery is logged.
        if (Interlocked.Exchange(ref _fallbackReported, unavailable ? 1 : 0) == (unavailable ? 1 : 0)) return;
        FFCoreVideoPlayerEngine.PlayerDiag(unavailable
            ? "视频缓存目录不可用（盘未连接/不可写/已非原卷），本次落默认目录：" + directory
            : "视频缓存目录恢复可用：" + directory);
    }

    /// <summary>
    /// Paths are resolved to full form, trailing separators are dropped, and case is ignored, so
    /// "C:\Cache\" equals "c:\cache".
    /// </summary>
    private static bool PathEquals(string left, string right)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);
}
