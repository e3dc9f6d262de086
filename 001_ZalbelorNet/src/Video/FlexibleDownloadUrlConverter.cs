/*
 * Reads the URL field leniently: a JSON string becomes a FlexibleDownloadUrl, and any other value
 * becomes an empty one instead of an error. Writing emits the URL text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalbelor.Net.Video;

/// <summary>
/// <c>sub_list.url</c> 可为字符串，其余任何类型的值（标量、对象、数组）均丢弃。
/// </summary>
internal sealed class FlexibleDownloadUrlConverter : JsonConverter<FlexibleDownloadUrl>
{
    public override FlexibleDownloadUrl Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            return new FlexibleDownloadUrl(reader.GetString());
        }
        // Skip consumes a whole object or array, leaving the reader on this value's last token as
        // converters must.
        reader.Skip();
        return new FlexibleDownloadUrl(null);
    }

    public override void Write(
        Utf8JsonWriter writer,
        FlexibleDownloadUrl value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(value.UrlValue?.ToString());
}
