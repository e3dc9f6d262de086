/*
 * Describes the raw JSON shape of a video response as two immutable records, with each property
 * bound to a snake_case field name. Numeric fields use the flexible wrapper types, download_url
 * uses FlexibleDownloadUrl, and each multitrack_list entry deserializes into RawMultitrack.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

/// <summary>
/// Every field except State is nullable, so constructor binding leaves a missing key as null, while
/// a missing state becomes false. The last three parameters stay untyped JsonElement values with
/// null defaults, so their JSON is carried through without being interpreted.
/// </summary>
internal sealed record RawVideoResponse(
    [property: JsonPropertyName("state")] bool State,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("errno")] FlexibleInt? Errno,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("file_id")] string? FileId,
    [property: JsonPropertyName("pick_code")] string? PickCode,
    [property: JsonPropertyName("sha1")] string? Sha1,
    [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
    [property: JsonPropertyName("file_status")] FlexibleInt? FileStatus,
    [property: JsonPropertyName("play_long")] FlexibleInt? PlayLong,
    [property: JsonPropertyName("width")] FlexibleInt? Width,
    [property: JsonPropertyName("height")] FlexibleInt? Height,
    [property: JsonPropertyName("thumb_url")] string? ThumbUrl,
    [property: JsonPropertyName("video_url")] string? VideoUrl,
    [property: JsonPropertyName("download_url")] FlexibleDownloadUrl? DownloadUrl,
    [property: JsonPropertyName("origin_file_url")] string? OriginFileUrl,
    [property: JsonPropertyName("queue_url")] string? QueueUrl,
    [property: JsonPropertyName("definition_list")] IReadOnlyDictionary<string, string>? DefinitionList,
    [property: JsonPropertyName("definition_index")] IReadOnlyDictionary<string, int>? DefinitionIndex,
    [property: JsonPropertyName("multitrack_list")] IReadOnlyList<RawMultitrack>? MultitrackList,
    [property: JsonPropertyName("user_def")] FlexibleInt? UserDef,
    [property: JsonPropertyName("prefer_origin_file")] FlexibleInt? PreferOriginFile,
    [property: JsonPropertyName("user_rotate")] FlexibleInt? UserRotate,
    [property: JsonPropertyName("hdr_type")] string? HdrType,
    [property: JsonPropertyName("play_quality_access")] JsonElement? PlayQualityAccess = null,
    [property: JsonPropertyName("play_default_definition")] JsonElement? PlayDefaultDefinition = null,
    [property: JsonPropertyName("play_tip")] JsonElement? PlayTip = null
);

/// <summary>
/// Binds only the title of each multitrack_list entry, so any other keys in those objects have no
/// property to land in.
/// </summary>
internal sealed record RawMultitrack(
    [property: JsonPropertyName("title")] string? Title
);
