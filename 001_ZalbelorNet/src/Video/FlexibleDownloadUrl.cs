/*
 * Holds a download URL string exactly as read through its own JSON converter, and parses it into a
 * Uri only when asked.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalbelor.Net.Video;

[JsonConverter(typeof(FlexibleDownloadUrlConverter))]
internal readonly struct FlexibleDownloadUrl : IEquatable<FlexibleDownloadUrl>
{
    private readonly string? _stringValue;

    public FlexibleDownloadUrl(string? stringValue) => _stringValue = stringValue;

    /// <summary>
    /// Parsed again on every access; a null, relative or malformed string yields null rather than
    /// throwing.
    /// </summary>
    public Uri? UrlValue => Uri.TryCreate(_stringValue, UriKind.Absolute, out var uri) ? uri : null;

    public bool Equals(FlexibleDownloadUrl other) =>
        _stringValue == other._stringValue;

    public override bool Equals(object? obj) =>
        obj is FlexibleDownloadUrl other && Equals(other);

    public override int GetHashCode() =>
        _stringValue?.GetHashCode(StringComparison.Ordinal) ?? 0;
}
