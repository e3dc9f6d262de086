namespace Zalbelor.Net.Files;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Decoded 115 image preview metadata with smart variant selection.
/// </summary>
/// <remarks>
/// The wire object is mostly null for ordinary image files and contains URLs / metadata only for
/// image preview variants. Use <see cref="Url"/> for the preview URL and <see cref="AllUrl"/> /
/// <see cref="OriginUrl"/> for additional resolutions.
/// </remarks>
[JsonConverter(typeof(ImagePreviewInfoJsonConverter))]
public sealed record ImagePreviewInfo
{
    public Uri? Url { get; init; }

    public IReadOnlyList<Uri> AllUrl { get; init; } = Array.Empty<Uri>();

    public Uri? OriginUrl { get; init; }

    public Uri? SourceUrl { get; init; }

    public string? FileName { get; init; }

    public string? FileSha1 { get; init; }

    public string? PickCode { get; init; }

    /// <summary>Parse the numeric size suffix (e.g. "_400") out of the URL's last segment.</summary>
    private static int? Spec(Uri url)
    {
        // Only the final path segment is read, so the query string plays no part. A segment ending
        // in '/' leaves nothing after the slash and yields null.
        var last = url.Segments.Length == 0 ? string.Empty : url.Segments[^1];
        var slash = last.LastIndexOf('/');
        if (slash >= 0)
        {
            last = last[(slash + 1)..];
        }

        var under = last.LastIndexOf('_');
        if (under < 0)
        {
            return null;
        }

        // The digits must run to the end of the segment: "p_400" gives 400, but "p_400.jpg" gives
        // null. A sign is accepted, so "p_-5" gives -5; the selectors below drop it by requiring a
        // positive width.
        return int.TryParse(last[(under + 1)..], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// AllUrl entries come before Url, so on equal widths the selectors below keep the AllUrl
    /// entry. URLs without a numeric suffix are skipped.
    /// </summary>
    private IEnumerable<(Uri Url, int Width)> Candidates()
    {
        foreach (var item in AllUrl)
        {
            if (Spec(item) is { } width)
            {
                yield return (item, width);
            }
        }

        if (Url is { } main && Spec(main) is { } mainWidth)
        {
            yield return (main, mainWidth);
        }
    }

    /// <summary>Smallest positive-size URL variant. Falls back to <see cref="Url"/>.</summary>
    public Uri? ThumbUrl
    {
        get
        {
            Uri? best = null;
            var bestWidth = int.MaxValue;
            foreach (var (url, width) in Candidates())
            {
                // Strict comparison keeps the first of equal widths, and zero or negative suffixes
                // never win.
                if (width > 0 && width < bestWidth)
                {
                    best = url;
                    bestWidth = width;
                }
            }

            // With no positive suffix anywhere this is Url, which may itself be null.
            return best ?? Url;
        }
    }

    /// <summary>Prefer URL_800; otherwise the largest preview URL. Falls back to <see cref="Url"/>.</summary>
    public Uri? PreviewUrl
    {
        get
        {
            Uri? at800 = null;
            Uri? largest = null;
            var largestWidth = int.MinValue;
            foreach (var (url, width) in Candidates())
            {
                if (width <= 0)
                {
                    continue;
                }

                // This test comes before the largest-width skip so an 800 entry is still caught
                // when a wider one came earlier. Widths 200, 800, 1440 give the 800 URL; widths
                // 200, 1440 give 1440.
                if (width == 800 && at800 is null)
                {
                    at800 = url;
                }

                if (width <= largestWidth)
                {
                    continue;
                }

                largest = url;
                largestWidth = width;
            }

            return at800 ?? largest ?? Url;
        }
    }

    /// <summary>Best original-resolution download: <see cref="OriginUrl"/> when present, else <see cref="Url"/>.</summary>
    public Uri? OriginalUrl => OriginUrl ?? Url;
}

/// <summary>
/// Custom converter for 115 image preview metadata. The actual endpoint also returns ``url`` and
/// ``file_name`` as null in several cases; those are simply ignored here.
/// </summary>
public sealed class ImagePreviewInfoJsonConverter : JsonConverter<ImagePreviewInfo>
{
    public override ImagePreviewInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, leaving the reader past it as a converter must. Any
        // non-object value, such as an array, gives an empty instance rather than an error.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return new ImagePreviewInfo();
        }

        return new ImagePreviewInfo
        {
            Url = ToUri(DecodeStringOrNull(root, "url")),
            AllUrl = DecodeUrlArray(root, "all_url"),
            OriginUrl = ToUri(DecodeStringOrNull(root, "origin_url")),
            SourceUrl = ToUri(DecodeStringOrNull(root, "source_url")),
            FileName = DecodeStringOrNull(root, "file_name"),
            FileSha1 = DecodeStringOrNull(root, "file_sha1"),
            PickCode = DecodeStringOrNull(root, "pick_code"),
        };
    }

    public override void Write(Utf8JsonWriter writer, ImagePreviewInfo value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);

        writer.WriteStartObject();
        // Only url is written, as JSON null when Url is null, so reading this output back restores
        // Url alone.
        writer.WriteString("url", value.Url?.AbsoluteUri);

        writer.WriteEndObject();
    }

    private static string? DecodeStringOrNull(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return property.GetString();
    }

    /// <summary>
    /// Relative or malformed strings become null instead of throwing.
    /// </summary>
    private static Uri? ToUri(string? value) =>
        value is null || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ? null : uri;

    private static List<Uri> DecodeUrlArray(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var property) || property.ValueKind != JsonValueKind.Array)
        {
            return new List<Uri>();
        }

        List<string> rawUrls = new();
        foreach (var item in property.EnumerateArray())
        {
            // One non-string element discards the whole array, while a string that is not an
            // absolute URI drops only itself below.
            if (item.ValueKind != JsonValueKind.String)
            {
                return new List<Uri>();
            }

            rawUrls.Add(item.GetString()!);
        }

        List<Uri> result = new();
        foreach (var raw in rawUrls)
        {
            if (ToUri(raw) is { } uri)
            {
                result.Add(uri);
            }
        }

        return result;
    }
}
