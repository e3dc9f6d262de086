using System;
using System.Globalization;

namespace Talrovik.Desktop.Features.Share;

/// <summary>
/// Text + unit → total bytes for the flow-limit dialog. Decimals are
/// parsed as Invariant ("." as the separator).
/// </summary>
public static class FlowLimitInput
{
    public static long BytesOf(FlowLimitUnit unit) => unit switch
    {
        FlowLimitUnit.Kb => 1024L,
        FlowLimitUnit.Mb => 1024L * 1024,
        FlowLimitUnit.Gb => 1024L * 1024 * 1024,
        FlowLimitUnit.Tb => 1024L * 1024 * 1024 * 1024,
        _ => 1024L,
    };

    public static string LabelOf(FlowLimitUnit unit) => unit switch
    {
        FlowLimitUnit.Kb => "KB",
        FlowLimitUnit.Mb => "MB",
        FlowLimitUnit.Gb => "GB",
        FlowLimitUnit.Tb => "TB",
        _ => "KB",
    };

    /// <summary>Blank/invalid/≤0 → null = unlimited.</summary>
    public static long? ToBytes(string? value, FlowLimitUnit unit)
    {
        // NaN parses successfully and fails the d <= 0 test, so it reaches the cast; for d > 0,
        // e.g. "1.5" with Mb, this gives 1.5 × 1048576 = 1572864, and the cast truncates any
        // fraction of a byte.
        if (!double.TryParse((value ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || d <= 0) return null;
        return (long)(d * BytesOf(unit));
    }

    /// <summary>
    /// Parse the share's current limit form (e.g. "5 GB"); spaces are ignored and the
    /// unit is matched as a suffix. On failure the value is empty and the unit is GB.
    /// </summary>
    public static bool TryParseCurrent(string? currentLimit, out string value, out FlowLimitUnit unit)
    {
        value = "";
        unit = FlowLimitUnit.Gb;
        var s = (currentLimit ?? "").ToUpperInvariant().Replace(" ", "", StringComparison.Ordinal);
        // The first unit whose label is a suffix wins and no other unit is tried; a numeric tail
        // that fails to parse returns false at once.
        foreach (var u in Enum.GetValues<FlowLimitUnit>())
        {
            var label = LabelOf(u);
            if (!s.EndsWith(label, StringComparison.Ordinal)) continue;
            // "5GB" minus the "GB" label leaves "5", which becomes the value text.
            var tail = s[..^label.Length];
            if (!double.TryParse(tail, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return false;
            value = tail;
            unit = u;
            return true;
        }

        return false;
    }
}
