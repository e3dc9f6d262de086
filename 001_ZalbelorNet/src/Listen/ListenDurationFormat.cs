/*
 * Turns a positive second count into a colon-separated duration string with invariant formatting,
 * and returns null for null, zero or negative input.
 */
using System;

namespace Zalbelor.Net.Listen;

/// <summary>
/// <c>hour:min:sec</c> 秒数格式化为时长文案（客户端显示字段）。
/// </summary>
internal static class ListenDurationFormat
{
    /// <returns>非正或 <see langword="null"/> 返回 <see langword="null"/>。</returns>
    public static string? Format(long? totalSeconds)
    {
        if (totalSeconds is not { } seconds || seconds <= 0)
        {
            return null;
        }
        var hours = seconds / 3600;
        var minutes = seconds % 3600 / 60;
        var secs = seconds % 60;
        // For 3725 seconds this gives "1:02:05", while 125 gives "02:05" because the hour part is
        // dropped at zero; hours are never zero-padded.
        return hours > 0
            ? FormattableString.Invariant($"{hours}:{minutes:D2}:{secs:D2}")
            : FormattableString.Invariant($"{minutes:D2}:{secs:D2}");
    }
}
