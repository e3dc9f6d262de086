namespace Talrovik.Desktop.Features.Settings;

/// <summary>
/// Pure helpers for the 传输限制 settings (integrity check flag, concurrency counts, MB/KB speed
/// caps). No Avalonia or network dependency, so it is unit-testable.
/// </summary>
internal static class TransferLimitPreferences
{
    // MB cap range is min 1, max 200; the KB range is min 10, max 200*1024.
    internal const int MinSpeedCapMB = 1;
    internal const int MaxSpeedCapMB = 200;
    internal const int MinSpeedCapKB = 10;
    internal const int MaxSpeedCapKB = MaxSpeedCapMB * 1024;

    /// <summary>Default cap for the selected unit.</summary>
    internal static int DefaultSpeedCap(SpeedCapUnit unit) => unit == SpeedCapUnit.KB ? 100 : MinSpeedCapKB;

    internal static int MinSpeedCap(SpeedCapUnit unit) => unit == SpeedCapUnit.KB ? MinSpeedCapKB : MinSpeedCapMB;

    internal static int MaxSpeedCap(SpeedCapUnit unit) => unit == SpeedCapUnit.KB ? MaxSpeedCapKB : MaxSpeedCapMB;

    /// <summary>
    /// A long result keeps cap times unit in range: 200 MB is 209,715,200 bytes per second.
    /// </summary>
    internal static long BytesPerUnit(SpeedCapUnit unit) => unit == SpeedCapUnit.KB ? 1024L : 1024L * 1024L;

    /// <summary>
    /// Exact, case-sensitive match; null, "kb" or any other text reads as MB.
    /// </summary>
    internal static SpeedCapUnit ParseUnit(string? stored) =>
        string.Equals(stored, "KB", StringComparison.Ordinal) ? SpeedCapUnit.KB : SpeedCapUnit.MB;

    internal static string UnitToStored(SpeedCapUnit unit) => unit == SpeedCapUnit.KB ? "KB" : "MB";

    /// <summary>Clamps a stored cap into the unit's range; non-positive falls back to the default.</summary>
    internal static int ClampSpeedCap(int value, SpeedCapUnit unit)
    {
        // Zero or negative stored caps use the unit default rather than the minimum.
        if (value <= 0)
        {
            return DefaultSpeedCap(unit);
        }

        var min = MinSpeedCap(unit);
        var max = MaxSpeedCap(unit);
        // For example, a KB cap of 5 becomes 10, and an MB cap of 500 becomes 200.
        return Math.Min(max, Math.Max(min, value));
    }

    internal static void Apply(SettingsStore settings, ITransferLimits limits)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(limits);
        // Integrity checking stays on unless the setting is stored as false.
        limits.SetDownloadIntegrityCheckEnabled(settings.GetBool(
            "downloadIntegrityCheckEnabled",
            @default: true));
        // Concurrency counts are passed through unclamped, defaulting to 3 each.
        limits.SetMaxConcurrentDownloads(settings.GetInt("maxConcurrentDownloads", 3));
        limits.SetMaxConcurrentUploads(settings.GetInt("maxConcurrentUploads", 3));
        ApplySpeedLimits(settings, limits);
    }

    /// <summary>
    /// Applies only the speed-cap portion (enabled flag, cap value, unit) to <paramref name="limits"/>;
    /// does not save to disk. Reuses the same conversion as <see cref="Apply"/>.
    /// </summary>
    internal static void ApplySpeedLimits(SettingsStore settings, ITransferLimits limits)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(limits);

        // Cap keys end in MB but hold the value in the stored unit, either KB or MB.
        limits.SetDownloadSpeedLimit(BytesPerSecond(
            settings.GetBool("downloadSpeedLimited", @default: false),
            settings.GetInt("downloadSpeedCapMB", MinSpeedCapKB),
            ParseUnit(settings.GetString("downloadSpeedCapUnit", "MB"))));
        limits.SetUploadSpeedLimit(BytesPerSecond(
            settings.GetBool("uploadSpeedLimited", @default: false),
            settings.GetInt("uploadSpeedCapMB", MinSpeedCapKB),
            ParseUnit(settings.GetString("uploadSpeedCapUnit", "MB"))));
    }

    /// <summary>0 (unlimited) when the limit is off, otherwise the clamped cap in bytes/second.</summary>
    internal static long BytesPerSecond(bool limited, int cap, SpeedCapUnit unit) =>
        limited ? ClampSpeedCap(cap, unit) * BytesPerUnit(unit) : 0L;
}
