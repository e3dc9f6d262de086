/*
 * Turns a photo-metadata JSON object into a PhotoExifInfo record and writes it back under the same
 * short keys. Read takes width and height from "w" and "h" through FlexibleInt, reads "location"
 * and "tag" only when they are strings, and flattens the "e" object into a string dictionary
 * through FlexibleId. Write emits those keys with the dictionary as a nested object of strings.
 * HasCameraInfo only checks whether the make or model key is present in that dictionary.
 */
namespace Zalbelor.Net.Files;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Decoded 115 photo EXIF metadata with convenience accessors for well-known keys.
/// </summary>
[JsonConverter(typeof(PhotoExifInfoJsonConverter))]
public sealed record PhotoExifInfo
{
    public int Width { get; init; }

    public int Height { get; init; }

    public string? Location { get; init; }

    public string? Tag { get; init; }

    /// <summary>
    /// Defaults to an empty ordinal dictionary, so Exif is never null on a default record, and its
    /// key lookups are case-sensitive.
    /// </summary>
    public IReadOnlyDictionary<string, string> Exif { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>True if the EXIF dictionary contains any camera/lens metadata.</summary>
    public bool HasCameraInfo => Exif.ContainsKey("Image.Make") || Exif.ContainsKey("Image.Model");
}

/// <summary>
/// Custom converter for 115 photo EXIF metadata. Loose-typed dict ("e") falls back to 
/// all-string interpretation. Width/height are decoded through <c>FlexibleInt</c>.
/// </summary>
public sealed class PhotoExifInfoJsonConverter : JsonConverter<PhotoExifInfo>
{
    public override PhotoExifInfo Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            // A root that is null, an array or a scalar yields zero dimensions, null strings and
            // an empty Exif.
            return new PhotoExifInfo();
        }

        Dictionary<string, string> exifDict = new(StringComparer.Ordinal);
        // A missing "e", or one that is not an object, leaves Exif empty.
        if (root.TryGetProperty("e", out var exifProperty) && exifProperty.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in exifProperty.EnumerateObject())
            {
                // Each value is converted through FlexibleId and its Value is stored; a repeated
                // name overwrites the earlier entry.
                exifDict[property.Name] = System.Text.Json.JsonSerializer.Deserialize<Networking.Json.FlexibleId>(property.Value)!.Value;
            }
        }

        return new PhotoExifInfo
        {
            Width = DecodeFlexibleInt(root, "w"),
            Height = DecodeFlexibleInt(root, "h"),
            Location = DecodeStringOrNull(root, "location"),
            Tag = DecodeStringOrNull(root, "tag"),
            Exif = exifDict,
        };
    }

    public override void Write(Utf8JsonWriter writer, PhotoExifInfo value, JsonSerializerOptions options)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(value);

        writer.WriteStartObject();
        // All fields are written under the same keys that Read expects.
        writer.WriteNumber("w", value.Width);
        writer.WriteNumber("h", value.Height);
        // A null Location or Tag is written as JSON null, which Read turns back into null.
        writer.WriteString("location", value.Location);
        writer.WriteString("tag", value.Tag);
        writer.WriteStartObject("e");
        foreach (var pair in value.Exif)
        {
            writer.WriteString(pair.Key, pair.Value);
        }

        writer.WriteEndObject();
        writer.WriteEndObject();
    }

    private static int DecodeFlexibleInt(JsonElement root, string key)
    {
        // A missing key gives 0; a present value of any kind is passed to FlexibleInt.
        if (!root.TryGetProperty(key, out var property))
        {
            return 0;
        }

        return System.Text.Json.JsonSerializer.Deserialize<Networking.Json.FlexibleInt>(property)!.Value;
    }

    private static string? DecodeStringOrNull(JsonElement root, string key)
    {
        // Values of the wrong kind give null instead of throwing.
        if (!root.TryGetProperty(key, out var property) || property.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return property.GetString();
    }
}
