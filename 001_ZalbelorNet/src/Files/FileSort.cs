/*
 * Describes how a file list is sorted and maps each sort field to and from the 115 server's o
 * parameter strings. ToApiValue throws ArgumentOutOfRangeException for any enum value outside the
 * six members. FromApiValue returns null for null or for any unlisted string, such as file_type.
 * FileLabel records are read and written through FileLabelConverter, which accepts an id given as
 * a string or an integer and a create_time given as an integer or a digit string. Missing or
 * mistyped properties fall back to defaults.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalbelor.Net.Files;

/// <summary>
/// 文件列表排序方式
/// </summary>
public sealed record FileSort {
    /// <summary>
    /// The defaults give newest-updated-first order: UpdateTime, descending.
    /// </summary>
    public FileSort(Field field = Field.UpdateTime, bool ascending = false) {
        SortField = field;
        Ascending = ascending;
    }

    /// <summary>排序字段</summary>
    public Field SortField { get; set; }
    /// <summary>是否升序</summary>
    public bool Ascending { get; set; }

    /// <summary>可用于列表排序的 115 服务端字段</summary>
    public enum Field {
        /// <summary>按名称</summary>
        Name,
        /// <summary>按大小</summary>
        Size,
        /// <summary>按上传时间</summary>
        CreateTime,
        /// <summary>按修改时间</summary>
        UpdateTime,
        /// <summary>按打开时间</summary>
        OpenTime,
        /// <summary>按星标时间</summary>
        StarTime,
    }
}

/// <summary>
/// <see cref="FileSort.Field"/> 的 115 服务端编码
/// </summary>
public static class FileSortFieldExtensions {
    /// <summary>
    /// 将排序字段转换为 115 服务端接受的 <c>o</c> 参数值
    /// </summary>
    public static string ToApiValue(this FileSort.Field field) => field switch {
        FileSort.Field.Name => "file_name",
        FileSort.Field.Size => "file_size",
        FileSort.Field.CreateTime => "user_ptime",
        FileSort.Field.UpdateTime => "user_utime",
        FileSort.Field.OpenTime => "user_otime",
        FileSort.Field.StarTime => "star_time",
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, null),
    };

    /// <summary>
    /// 从 115 服务端 <c>o</c> 参数反查排序字段
    /// </summary>
    /// <returns>对应的排序字段；无法识别时返回 null（如 <c>file_type</c>）</returns>
    public static FileSort.Field? FromApiValue(string? raw) => raw switch {
        "file_name" => FileSort.Field.Name,
        "file_size" => FileSort.Field.Size,
        "user_ptime" => FileSort.Field.CreateTime,
        "user_utime" => FileSort.Field.UpdateTime,
        "user_otime" => FileSort.Field.OpenTime,
        "star_time" => FileSort.Field.StarTime,
        _ => null,
    };
}

/// <summary>
/// 文件标签
/// </summary>
/// <param name="Id">标签 ID</param>
/// <param name="Name">标签名称</param>
/// <param name="Color">标签颜色（十六进制 RGB，如 <c>FF0000</c>）</param>
/// <param name="FileCount">标签下文件总数</param>
/// <param name="CreateTime">标签创建时间，UNIX 秒</param>
[JsonConverter(typeof(FileLabelConverter))]
public sealed record FileLabel(string Id, string Name, string Color,
    int FileCount = 0, long CreateTime = 0);

/// <summary>
/// 标签对象的宽容转换器：<c>id</c> 可能为数值或字符串，<c>create_time</c> 可能为数值或数值字符串
/// </summary>
public sealed class FileLabelConverter : JsonConverter<FileLabel> {
    /// <summary>宽容读取标签的各形态字段（id 可为数值/字符串；create_time 可为数值或数值字符串；其余属性缺失或类型不符按空值计）</summary>
    public override FileLabel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        // The reader must sit on the label's opening StartObject token; any other token throws.
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("FileLabel 期望 JSON 对象");
        // These values stand for any property missing from the object.
        string id = "", name = "", color = "";
        int fileCount = 0;
        long createTime = 0;
        while (reader.Read()) {
            // The loop ends at the label's closing brace.
            if (reader.TokenType == JsonTokenType.EndObject) break;
            if (reader.TokenType != JsonTokenType.PropertyName)
                throw new JsonException("FileLabel 期望属性名");
            string prop = reader.GetString()!;
            // Moves the reader from the property name onto its value token, which the matching
            // case then consumes.
            reader.Read();
            switch (prop) {
                case "id":
                    id = ReadId(ref reader);
                    break;
                case "name":
                    name = reader.TokenType == JsonTokenType.String ? reader.GetString() ?? "" : "";
                    break;
                case "color":
                    color = reader.TokenType == JsonTokenType.String ? reader.GetString() ?? "" : "";
                    break;
                case "file_count":
                    // Only a number that fits Int32 is kept: 3000000000, 2.5 or a string all yield
                    // 0.
                    fileCount = reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out int fc) ? fc : 0;
                    break;
                case "create_time":
                    createTime = ReadCreateTime(ref reader);
                    break;
                default:
                    // Skip passes over the whole value of an unknown property, including any
                    // nested object or array.
                    reader.Skip();
                    break;
            }
        }
        return new FileLabel(id, name, color, fileCount, createTime);
    }

    private static string ReadId(ref Utf8JsonReader reader) {
        if (reader.TokenType == JsonTokenType.String) return reader.GetString() ?? "";
        // An integral id becomes its invariant text, so 12345 becomes "12345"; a fractional number
        // fails TryGetInt64.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out long n))
            return n.ToString(CultureInfo.InvariantCulture);
        // Any other token is skipped and yields an empty id.
        reader.Skip();
        return "";
    }

    private static long ReadCreateTime(ref Utf8JsonReader reader) {
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt64(out long t)) return t;
        // A digit string is parsed with invariant culture, so "123" gives 123, while "abc" falls
        // through to 0.
        if (reader.TokenType == JsonTokenType.String
            && long.TryParse(reader.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsed))
            return parsed;
        reader.Skip();
        return 0;
    }

    /// <summary>以原字段名与原数值类型写出全部字段</summary>
    public override void Write(Utf8JsonWriter writer, FileLabel value, JsonSerializerOptions options) {
        System.ArgumentNullException.ThrowIfNull(writer);
        System.ArgumentNullException.ThrowIfNull(value);
        writer.WriteStartObject();
        // The id is always written as a JSON string, so a label read with a numeric id is written
        // back with a string id.
        writer.WriteString("id", value.Id);
        writer.WriteString("name", value.Name);
        writer.WriteString("color", value.Color);
        writer.WriteNumber("file_count", value.FileCount);
        // file_count and create_time are written as numbers, which Read accepts when the label is
        // read back.
        writer.WriteNumber("create_time", value.CreateTime);
        writer.WriteEndObject();
    }
}
