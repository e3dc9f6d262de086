/*
 * Describes one media list entry as read from JSON with snake_case keys, and converts it into a
 * MediaListItem where every missing field gets a fixed fallback instead of staying null.
 */
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

internal sealed record RawMediaListItem(
    [property: JsonPropertyName("file_id")] string? FileId,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("pick_code")] string? PickCode,
    [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
    [property: JsonPropertyName("play_duration")] FlexibleInt? PlayDuration,
    [property: JsonPropertyName("current_play_time")] FlexibleInt? CurrentPlayTime,
    [property: JsonPropertyName("is_played_end")] FlexibleInt? IsPlayedEnd,
    [property: JsonPropertyName("url")] string? Url,
    [property: JsonPropertyName("video_definition")] FlexibleInt? VideoDefinition,
    [property: JsonPropertyName("last_play_time")] FlexibleLong? LastPlayTime)
{
    /// <summary>
    /// IsPlayedEnd is true only when the value is exactly 1, so 0, 2 or a missing value give false.
    /// A relative url such as "/a.jpg" gives a null CoverUrl. Definition alone stays null when
    /// absent, while the other numbers fall back to 0.
    /// </summary>
    public MediaListItem ToItem() => new()
    {
        FileId = FileId ?? "",
        Name = FileName ?? "",
        PickCode = PickCode ?? "",
        Size = FileSize?.Value ?? 0L,
        PlayDuration = PlayDuration?.Value ?? 0,
        CurrentPlayTime = CurrentPlayTime?.Value ?? 0,
        IsPlayedEnd = (IsPlayedEnd?.Value ?? 0) == 1,
        CoverUrl = Url is { Length: > 0 } url && Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri : null,
        Definition = VideoDefinition is not null ? (int?)VideoDefinition.Value.Value : null,
        LastPlayTime = LastPlayTime?.Value ?? 0L,
    };
}
