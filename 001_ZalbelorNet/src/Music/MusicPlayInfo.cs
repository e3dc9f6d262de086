/*
 * Holds a resolved audio play address with its CDN cookies and appeal fields. It replaces record
 * equality so that the cookie dictionary is compared by contents rather than by reference, and it
 * overrides GetHashCode to match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalbelor.Net.Music;

/// <summary>
/// 音频播放地址。
/// </summary>
/// <param name="Url">播放地址。</param>
/// <param name="CdnCookies">URL 关联的 CDN cookie。</param>
/// <param name="CanAppeal">当前文件是否可申诉。</param>
/// <param name="WantAppealId">最近一次申诉 ID（未发起过为 <see langword="null"/>）。</param>
public sealed record MusicPlayInfo
{
    public required Uri Url { get; init; }

    public required IReadOnlyDictionary<string, string> CdnCookies { get; init; }

    public bool CanAppeal { get; init; }

    public int? WantAppealId { get; init; }

    public bool Equals(MusicPlayInfo? other)
    {
        if ((object?)other is null)
        {
            return false;
        }
        if ((object)this == other)
        {
            return true;
        }
        // Equal counts, plus every key here being present in the other map with the same value,
        // means both maps hold exactly the same pairs.
        return Url == other.Url
                && CanAppeal == other.CanAppeal
                && WantAppealId == other.WantAppealId
                && CdnCookies.Count == other.CdnCookies.Count
                && CdnCookies.All(pair => other.CdnCookies.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }

    public override int GetHashCode()
    {
        var cdnCookieHashCode = 0;
        foreach (var pair in CdnCookies)
        {
            // XOR does not depend on order, so maps holding the same pairs enumerated in a
            // different order still hash alike, as Equals requires.
            cdnCookieHashCode ^= HashCode.Combine(pair.Key, pair.Value);
        }
        return HashCode.Combine(Url, CanAppeal, WantAppealId, cdnCookieHashCode);
    }
}
