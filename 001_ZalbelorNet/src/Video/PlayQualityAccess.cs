/*
 * Turns a JSON array of play quality entries into records, reading each field through the PlayTip
 * helpers.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Zalbelor.Net.Video;

/// <summary>
/// 视频可播放清晰度（返回列表项）
/// </summary>
public sealed record PlayQualityAccess(
    int Definition,
    string Quality,
    string Name,
    bool Allowed,
    PlayTip? Tip)
{
    /// <summary>原画按钮 (quality 为 original-file)</summary>
    public bool IsOriginFile => Quality == "original-file";

    public static IReadOnlyList<PlayQualityAccess> ListFromJson(JsonElement element)
    {
        // Anything other than an array gives an empty list instead of throwing.
        if (element.ValueKind != JsonValueKind.Array)
            return System.Array.Empty<PlayQualityAccess>();

        var list = new List<PlayQualityAccess>();
        foreach (var item in element.EnumerateArray())
        {
            // Non-object entries are skipped, so the result can be shorter than the array.
            if (item.ValueKind != JsonValueKind.Object)
                continue;

            // A missing definition becomes 0. A missing allowed counts as allowed, while any other
            // number, such as 0 or 2, means not allowed. play_tip is parsed only when present.
            list.Add(new PlayQualityAccess(
                PlayTip.ReadInt(item, "definition") ?? 0,
                PlayTip.ReadString(item, "quality"),
                PlayTip.ReadString(item, "name"),
                PlayTip.ReadInt(item, "allowed").GetValueOrDefault(1) == 1,
                item.TryGetProperty("play_tip", out var tipEl) ? PlayTip.FromJson(tipEl) : null));
        }

        return list;
    }
}
