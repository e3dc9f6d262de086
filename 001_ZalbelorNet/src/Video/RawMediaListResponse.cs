/*
 * Holds the JSON envelope of a media list reply: a state flag, error text and number, count,
 * offset, a cid, and the raw entries in data.
 */
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Video;

internal sealed record RawMediaListResponse(
    [property: JsonPropertyName("state")] bool State,
    [property: JsonPropertyName("error")] string? Error,
    [property: JsonPropertyName("errno")] FlexibleInt? Errno,
    [property: JsonPropertyName("count")] FlexibleInt? Count,
    [property: JsonPropertyName("offset")] FlexibleInt? Offset,
    [property: JsonPropertyName("cid")] string? Cid,
    [property: JsonPropertyName("data")] IReadOnlyList<RawMediaListItem>? Data);
