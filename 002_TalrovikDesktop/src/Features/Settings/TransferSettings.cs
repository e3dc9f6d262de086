/*
 * Holds the upload skip rules and the video cache preferences, both read from SettingsStore keys.
 * Upload patterns are parsed once and then matched against file names. A configured cache
 * directory counts only when it is fully qualified and normalizable. Its drive root is recorded
 * under "videoCacheDirVolume". EffectiveDirectory falls back to DefaultDirectory when the folder
 * is missing, unwritable, or now resolves under a different root than the recorded one.
 */
using System.IO;
using Zalbelor.Net.Support;

namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// Upload filter rules: comma-separated file name patterns whose files are
/// skipped on upload.
/// </summary>
public static class UploadFilterRule
{
    /// <summary>
    /// Splits a comma-separated pattern list into trimmed, non-empty patterns.
    /// </summary>
    public static IReadOnlyList<string> Parse(string? raw)
    {
        // Null or empty input gives an empty list, not an error.
        if (string.IsNullOrEmpty(raw))
            return [];
        var patterns = new List<string>();
        // Blank entries are dropped, so " *.tmp, ,Thumbs.db" parses to ["*.tmp", "Thumbs.db"].
        patterns.AddRange(raw.Split(',')
            .Select(p => p.Trim())
            .Where(p => p.Length > 0));
        return patterns.AsReadOnly();
    }

    /// <summary>
    /// Patterns from the persisted `uploadFilter` preference, with a default
    /// list when the key has never been set.
    /// </summary>
    public static IReadOnlyList<string> PatternsFrom(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The default list applies only when GetString falls back to it. A stored empty string
        // parses to no patterns, so nothing is filtered.
        return Parse(settings.GetString("uploadFilter", ".DS_Store,Thumbs.db,Desktop.ini"));
    }

    /// <summary>
    /// Whether a file name matches any pattern — a leading "*" matches by
    /// suffix, anything else is a case-sensitive exact name.
    /// </summary>
    public static bool IsFiltered(string? fileName, IReadOnlyList<string> patterns)
    {
        ArgumentNullException.ThrowIfNull(patterns);
        // A null or empty name never matches, even against a bare "*" pattern.
        if (string.IsNullOrEmpty(fileName))
            return false;
        foreach (var pattern in patterns)
        {
            // Only a leading '*' is special. "*.tmp" matches "a.tmp" and ".tmp". A lone "*" leaves
            // an empty suffix, which EndsWith accepts, so it matches every non-empty name.
            if (pattern.StartsWith('*')
                ? fileName.EndsWith(pattern[1..], StringComparison.Ordinal)
                : string.Equals(fileName, pattern, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// `IsFiltered(Path.GetFileName(path), patterns)`.
    /// </summary>
    public static bool IsPathFiltered(string path, IReadOnlyList<string> patterns)
        => IsFiltered(Path.GetFileName(path), patterns);
}

/// <summary>Video playback cache preferences.</summary>
public static class VideoCachePreferences
{
    public const string CustomSubdirectoryName = "115生活视频缓存";

    /// <summary>
    /// 1024³ = 1,073,741,824 bytes.
    /// </summary>
    private const long BytesPerGb = 1024L * 1024L * 1024L;

    /// <summary>Gibibyte caps offered by the cache size preference.</summary>
    public static IReadOnlyList<int> AllowedLimitGB { get; } =
        [0, 5, 10, 20, 50, 100];

    public static string DefaultDirectory =>
        Path.Combine(AppPaths.LocalDataDir, "streamcache");

    /// <summary>
    /// Appends CustomSubdirectoryName unless the picked folder already has that name, compared
    /// case-insensitively. The cache then always lives in its own subfolder.
    /// </summary>
    public static string CustomDirectoryFor(string picked)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(picked);
        string selectedFolder = Path.GetFullPath(picked);
        string selectedFolderTrimmed = Path.TrimEndingDirectorySeparator(selectedFolder);
        if (!string.Equals(
                Path.GetFileName(selectedFolderTrimmed),
                CustomSubdirectoryName,
                StringComparison.OrdinalIgnoreCase))
        {
            return Path.Combine(selectedFolder, CustomSubdirectoryName);
        }
        // The trimmed form is returned so a trailing separator on the picked path does not
        // survive.
        return selectedFolderTrimmed;
    }

    public static string CurrentDirectory(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        string configured = settings.GetString("videoCacheDir", string.Empty).Trim();
        // A blank or relative value never counts as configured. The same test is repeated in
        // IsCustomDirectory, so the two agree.
        if (configured.Length == 0 || !Path.IsPathFullyQualified(configured))
            return DefaultDirectory;
        try
        {
            return Path.GetFullPath(configured);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return DefaultDirectory;
        }
    }

    public static string EffectiveDirectory(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Checks usability before using CurrentDirectory. A missing or unwritable custom folder
        // silently falls back to the default.
        return IsConfiguredDirectoryUnavailable(settings)
            ? DefaultDirectory
            : CurrentDirectory(settings);
    }

    public static bool IsConfiguredDirectoryUnavailable(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The default directory is never probed here, so it is never reported unavailable.
        if (!IsCustomDirectory(settings))
            return false;
        string recordedVolume = RecordedVolume(settings);
        return !IsUsable(CurrentDirectory(settings), recordedVolume);
    }

    /// <summary>
    /// Returns the root of the drive that holds the path, or empty when no ready drive contains it
    /// or the path is invalid.
    /// </summary>
    public static string VolumeIdOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;
        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return string.Empty;
        }

        // The longest matching root wins. A path under "/mnt/usb" resolves to that root rather
        // than to "/".
        string bestRoot = string.Empty;
        IReadOnlyList<DriveInfo> drives;
        try
        {
            drives = DriveInfo.GetDrives();
        }
        catch (IOException)
        {
            return string.Empty;
        }

        foreach (var drive in drives)
        {
            string root;
            try
            {
                if (!drive.IsReady)
                    continue;
                root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(drive.RootDirectory.FullName));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                continue;
            }
            // Shorter roots are skipped. A root of equal length is still tested and replaces the
            // current best.
            if (root.Length < bestRoot.Length)
                continue;
            if (IsUnder(full, root))
                bestRoot = root;
        }
        return bestRoot;
    }

    public static void RememberVolume(SettingsStore settings, string? path)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.SetString("videoCacheDirVolume", VolumeIdOf(path));
    }

    public static void RememberVolumeIfMissing(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!IsCustomDirectory(settings) || RecordedVolume(settings).Length > 0)
            return;
        string directory = CurrentDirectory(settings);
        // An empty recorded volume skips the volume comparison. A root is recorded only for a
        // folder that exists, sits on a ready drive and is writable.
        if (IsUsable(directory, string.Empty))
            RememberVolume(settings, directory);
    }

    private static string RecordedVolume(SettingsStore settings) =>
        settings.GetString("videoCacheDirVolume", string.Empty).Trim();

    private static bool IsUsable(string directory, string recordedVolume)
    {
        if (!Directory.Exists(directory))
            return false;
        string currentVolume = VolumeIdOf(directory);
        if (string.IsNullOrEmpty(currentVolume))
            return false;
        // Catches a folder that still exists but now resolves under another root. For example,
        // "/mnt/usb/cache" recorded with root "/mnt/usb" becomes unusable after unmounting leaves
        // it under "/".
        if (recordedVolume.Length > 0 && !PathEquals(currentVolume, recordedVolume))
            return false;
        return IsWritable(directory);
    }

    private static bool IsWritable(string directory)
    {
        // The random suffix keeps probes from colliding with each other or with an existing file.
        string probe = Path.Combine(directory, ".talrovik-cache-probe-" + Path.GetRandomFileName());
        try
        {
            // Creating the probe proves write access. DeleteOnClose removes it when the stream is
            // disposed.
            using (new FileStream(
                       probe,
                       FileMode.Create,
                       FileAccess.Write,
                       FileShare.None,
                       1,
                       FileOptions.DeleteOnClose))
            {
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool IsUnder(string full, string root)
    {
        if (PathEquals(full, root))
            return true;
        // The separator is appended so "/mnt/usb2" is not treated as lying under "/mnt/usb".
        string prefix = root.EndsWith(Path.DirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;
        // Comparison ignores case on every platform, as PathEquals does.
        return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool PathEquals(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    public static bool IsCustomDirectory(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        string configured = settings.GetString("videoCacheDir", string.Empty).Trim();
        return configured.Length > 0
            && Path.IsPathFullyQualified(configured)
            && CanNormalize(configured);
    }

    public static long? ConfiguredLimitBytes(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return LimitBytesFromGB(ConfiguredLimitGB(settings));
    }

    public static int ConfiguredLimitGB(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        int configured = settings.GetInt("videoCacheLimitGB", 0);
        // Any value outside AllowedLimitGB, such as 7 or -1, is coerced to 0.
        return AllowedLimitGB.Contains(configured) ? configured : 0;
    }

    /// <summary>
    /// 0 or less maps to null. For example, 20 gives 20 × 1,073,741,824 = 21,474,836,480 bytes.
    /// </summary>
    public static long? LimitBytesFromGB(int gb) =>
        gb <= 0 ? (long?)null : checked((long)gb * BytesPerGb);

    private static bool CanNormalize(string path)
    {
        try
        {
            // Only whether GetFullPath throws matters here; its result is discarded.
            _ = Path.GetFullPath(path);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }
}
