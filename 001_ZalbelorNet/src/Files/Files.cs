/*
 * Defines the data records for file-drive entries and move conflicts, extension methods that turn
 * action enums into the strings the API expects, and read-only System.Text.Json converters for the
 * response of a move with conflict detection. MoveConflictCheckConverter walks the outer response
 * object and hands the `conflict_list` array to JsonSerializer. Because of the JsonConverter
 * attribute on MoveConflict, the serializer then runs MoveConflictConverter once for each array
 * element. Both converters skip unknown properties and fall back to defaults when a value is
 * missing or has the wrong token type. Both throw NotSupportedException on Write, so these records
 * can only be decoded, not serialized. The two ToApiValue switches throw
 * ArgumentOutOfRangeException for any enum value they do not list.
 */
using System.Text.Json.Serialization;

namespace Zalbelor.Net.Files;

// ============================================================================
// Zalbelor.Net.Files/File.cs
// 115 网盘相关数据记录（File 命名空间下）
//
// 包含：
//   - ShortcutEntry: 快捷入口（文件or文件夹）
// ============================================================================

/// <summary>
/// 快捷入口（文件or文件夹）
/// </summary>
/// <param name="FileId">文件ID</param>
/// <param name="FileName">文件名</param>
public sealed record ShortcutEntry(string FileId, string FileName)
{
    /// <summary>
    /// The property is declared again, initialized from the positional parameter, so that the
    /// JsonPropertyName attribute sits on the property. This maps the wire name `file_id` to
    /// FileId.
    /// </summary>
    [JsonPropertyName("file_id")]
    public string FileId { get; init; } = FileId;

    /// <summary>
    /// Same pattern as FileId, mapping the wire name `file_name`.
    /// </summary>
    [JsonPropertyName("file_name")]
    public string FileName { get; init; } = FileName;
    /// <summary>
    /// Always returns FileId, so Id and FileId can never disagree.
    /// </summary>
    public string Id => FileId;
}
// ============================================================================
// Zalbelor.Net.Files/DuplicateFile.cs
// 文件条目记录（全字段扁平结构）
//
// 使用场景：
//   - 去重文件扫描
//   - 文件列表遍历
//
// 字段说明：
//   - Sha1: SHA-1 哈希（用于内容去重）
//   - PickCode: "下载码"
//
// 添加日期：2026-04-26
// ============================================================================

/// <summary>
/// 文件条目
/// </summary>
/// <param name="Id">文件ID</param>
/// <param name="Sha1">SHA-1 哈希</param>
/// <param name="PickCode">下载码</param>
/// <param name="UploadTime">上传时间（null 表示未知）</param>
/// <param name="Name">文件名</param>
/// <param name="Size">文件大小（字节）</param>
/// <param name="Status">文件状态</param>
/// <param name="Icon">文件图标</param>
/// <param name="ParentId">父文件夹ID</param>
/// <param name="ParentName">父文件夹名</param>
public sealed record DuplicateFile(
    string Id,
    string Sha1,
    string PickCode,
    DateTime? UploadTime,
    string Name,
    long Size,
    int Status,
    string Icon,
    string ParentId,
    string ParentName);
// ============================================================================
// Zalbelor.Net.ApiContracts/Files/FileLabelOps.cs
// 文件标签操作的类型安全扩展（File 命名空间）
//
// 包含：
//   - FileLabelActionExtensions：枚举 → API 字符串
//
// 添加日期：2026-04-26
// ============================================================================

/// <summary>
/// 文件标签操作扩展方法（类型安全转换）。
/// </summary>
public static class FileLabelActionExtensions
{
    /// <summary>
    /// 将 FileLabelAction 转换为 API 可接受的字符串。
    /// </summary>
    public static string ToApiValue(this FileLabelAction action) => action switch
    {
        FileLabelAction.Add => "add",
        FileLabelAction.Reset => "reset",
        FileLabelAction.Remove => "remove",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
    };
}
// ============================================================================
// Zalbelor.Net.Files/FileOps.cs
// 文件移动冲突处理的类型安全扩展（File 命名空间）
//
// 包含：
//   - MoveConflictActionExtensions: 枚举 → API 字符串
//
// 添加日期：2026-04-26
// ============================================================================

/// <summary>
/// `file_move` 冲突处理值扩展（类型安全转换）。
/// </summary>
public static class MoveConflictActionExtensions
{
    /// <summary>
    /// 将 MoveConflictAction 转换为 API 可接受的字符串。
    /// </summary>
    public static string ToApiValue(this MoveConflictAction action) => action switch
    {
        MoveConflictAction.Replace => "replace",
        MoveConflictAction.KeepBoth => "keep_both",
        MoveConflictAction.Merge => "merge",
        _ => throw new ArgumentOutOfRangeException(nameof(action), action, null)
    };
}
// ============================================================================
// Zalbelor.Net.Files/MoveConflict.cs
// `file_move ShowConflict=true` 返回的"冲突项"模型（对齐 Rust batch_move 的 ConflictInfo）。
//
// 说明：
//   启用冲突检测时，响应会把重名项放在 `conflict_list` 数组返回。
//
//   节点结构（wire 示例）：
//     {
//       "source_fid": "5288240838704672822",   // FlexibleString 包装（int 也会转为其文本）
//       "source_name": "mid.mp4",              // 严格 string，缺失即 ""
//       "source_type": 1,                      // FlexibleInt（0=文件夹，其他=文件）
//       "target_name": "mid.mp4",              // 严格 string，缺失即 ""
//       "conflict_type": "file_file"           // 严格 string；未知值按 FileFile 降级（兜底）
//     }
// ============================================================================

/// <summary>
/// file_move 冲突条目（对齐 Rust ConflictInfo）。
/// </summary>
[JsonConverter(typeof(MoveConflictConverter))]
public sealed record MoveConflict(string SourceFid, string SourceName, bool SourceIsFolder, string TargetName, MoveConflictKind Kind)
{
    /// <summary>
    /// 条目 ID（等同 SourceFid）。
    /// </summary>
    public string Id => SourceFid;
}

/// <summary>
/// `file_move` 冲突类型扩展（统一判定文件/文件夹混合冲突）。
/// </summary>
public static class MoveConflictKindExtensions
{
    /// <summary>
    /// 判断冲突类型是否为文件/文件夹混合冲突。
    /// </summary>
    public static bool IsTypeMismatch(this MoveConflictKind kind) => kind is MoveConflictKind.FileFolder or MoveConflictKind.FolderFile;
}
// ============================================================================
// Zalbelor.Net.Files/MoveConflictConverter.cs
// MoveConflict 自定义 JsonConverter（解码 conflict_list 数组的单条目）
// ============================================================================

public sealed class MoveConflictConverter : JsonConverter<MoveConflict>
{
    /// <summary>
    /// The serializer calls this with the reader on the object's first token. The loop consumes
    /// everything up to and including the matching EndObject.
    /// </summary>
    public override MoveConflict Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        // Any other opening token, such as an array or a string, makes the whole decode fail
        // instead of producing a partial entry.
        if (reader.TokenType != System.Text.Json.JsonTokenType.StartObject)
        {
            throw new System.Text.Json.JsonException("MoveConflict 期望 JSON 对象");
        }

        // These defaults are what a missing property produces.
        var fid = "";
        var name = "";
        // The default of 1 means an entry without `source_type` is treated as a file, not a
        // folder.
        var type = 1;
        var target = "";
        // An empty kind is mapped by ParseKind to FileFile.
        var rawKind = "";

        while (reader.Read())
        {
            // Breaking here leaves the reader on EndObject, which is the position the serializer
            // expects when Read returns.
            if (reader.TokenType == System.Text.Json.JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != System.Text.Json.JsonTokenType.PropertyName)
            {
                throw new System.Text.Json.JsonException("MoveConflict 期望属性名");
            }

            // The reader is known to be on a PropertyName token at this point, so GetString
            // returns the name.
            var propertyName = reader.GetString()!;
            // This moves the reader from the property name onto its value. Every branch below must
            // fully consume that value so the next loop Read lands on the following property name
            // or EndObject.
            reader.Read();

            switch (propertyName)
            {
                case "source_fid":
                    // `source_fid` goes through FlexibleString using the same options, which also
                    // consumes the value token.
                    fid = System.Text.Json.JsonSerializer.Deserialize<Networking.Json.FlexibleString>(ref reader, options).Value;
                    break;
                case "source_name":
                    // Names are accepted only as JSON strings. Any other token yields "".
                    name = ReadStrictStringOrEmpty(ref reader);
                    break;
                case "source_type":
                    // `source_type` goes through FlexibleInt. Only its integer value is kept, and
                    // it is tested against 0 below.
                    type = System.Text.Json.JsonSerializer.Deserialize<Networking.Json.FlexibleInt>(ref reader, options).Value;
                    break;
                case "target_name":
                    target = ReadStrictStringOrEmpty(ref reader);
                    break;
                case "conflict_type":
                    rawKind = ReadStrictStringOrEmpty(ref reader);
                    break;
                default:
                    // Skip moves past nested objects or arrays of unknown properties, so added
                    // server fields do not desynchronize the loop.
                    reader.Skip();
                    break;
            }
        }

        // The folder flag comes from `type is 0`. For example, `source_type` 0 gives
        // SourceIsFolder true, while 1 or 2 gives false.
        return new MoveConflict(
            fid,
            name,
            type is 0,
            target,
            ParseKind(rawKind));
    }

    /// <summary>
    /// 严格读取字符串（非 string 值返回空串）。
    /// </summary>
    private static string ReadStrictStringOrEmpty(ref System.Text.Json.Utf8JsonReader reader)
    {
        // Only a String token returns text. Numbers, booleans, null, objects and arrays all fall
        // through to "". For example, `"source_name": 123` gives "".
        if (reader.TokenType == System.Text.Json.JsonTokenType.String)
        {
            // The `?? ""` keeps the result non-null.
            return reader.GetString() ?? "";
        }

        // For an object or array value, Skip advances to its closing token so the caller stays
        // aligned. For a scalar it leaves the reader where it is, and the caller's next Read moves
        // on.
        reader.Skip();
        return "";
    }

    /// <summary>
    /// 将115原始类型字符串转换为MoveConflictKind枚举。
    /// </summary>
    private static MoveConflictKind ParseKind(string raw) => raw switch
    {
        "file_file" => MoveConflictKind.FileFile,
        "folder_file" => MoveConflictKind.FolderFile,
        "folder_folder" => MoveConflictKind.FolderFolder,
        "file_folder" => MoveConflictKind.FileFolder,
        _ => MoveConflictKind.FileFile
    };

    /// <summary>
    /// Writing is not implemented, so serializing a MoveConflict fails at run time.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, MoveConflict value, System.Text.Json.JsonSerializerOptions options)
    {
        throw new NotSupportedException("MoveConflict 只用于响应解码，不需要序列化。");
    }
}
// ============================================================================
// Zalbelor.Net.Files/MoveConflictCheck.cs
// `file_move ShowConflict=true` 的移动响应详情（conflict_list 及相关字段）。
// ============================================================================

/// <summary>
/// `file_move ShowConflict=true` 的移动响应详情（对齐 Rust MoveOutcome）。
/// </summary>
[JsonConverter(typeof(MoveConflictCheckConverter))]
public sealed record MoveConflictCheck(bool HasConflict, int MoveTotal, IReadOnlyList<MoveConflict> Conflicts);
// ============================================================================
// Zalbelor.Net.Files/MoveConflictCheckConverter.cs
// MoveConflictCheck 自定义 JsonConverter（解码 conflict_list 数组）
// ============================================================================

public sealed class MoveConflictCheckConverter : JsonConverter<MoveConflictCheck>
{
    /// <summary>
    /// Follows the same read loop as MoveConflictConverter. The reader must start on StartObject
    /// and ends on the matching EndObject.
    /// </summary>
    public override MoveConflictCheck Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType != System.Text.Json.JsonTokenType.StartObject)
        {
            throw new System.Text.Json.JsonException("MoveConflictCheck 期望 JSON 对象");
        }

        // When the fields are absent, the result is no conflict, a total of 0 and an empty list.
        var hasConflict = false;
        var moveTotal = 0;
        var conflicts = new List<MoveConflict>();

        while (reader.Read())
        {
            if (reader.TokenType == System.Text.Json.JsonTokenType.EndObject)
            {
                break;
            }

            if (reader.TokenType != System.Text.Json.JsonTokenType.PropertyName)
            {
                throw new System.Text.Json.JsonException("MoveConflictCheck 期望属性名");
            }

            var propertyName = reader.GetString()!;
            reader.Read();

            switch (propertyName)
            {
                case "has_conflict":
                    // Only real JSON booleans are read. A value such as 1 or "true" is skipped and
                    // leaves hasConflict false.
                    if (reader.TokenType == System.Text.Json.JsonTokenType.True || reader.TokenType == System.Text.Json.JsonTokenType.False)
                    {
                        hasConflict = reader.GetBoolean();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                case "move_total":
                    // `move_total` goes through FlexibleInt, like `source_type` in the entry
                    // converter.
                    moveTotal = System.Text.Json.JsonSerializer.Deserialize<Networking.Json.FlexibleInt>(ref reader, options).Value;
                    break;
                case "conflict_list":
                    // A non-array value, including null, is skipped, so Conflicts stays an empty
                    // list rather than null.
                    if (reader.TokenType == System.Text.Json.JsonTokenType.StartArray)
                    {
                        // Each element is decoded by MoveConflictConverter through the attribute
                        // on MoveConflict. If one element is not an object, the JsonException from
                        // that converter fails this whole decode. The `??` guards against a null
                        // result.
                        conflicts = System.Text.Json.JsonSerializer.Deserialize<List<MoveConflict>>(ref reader, options) ?? new List<MoveConflict>();
                    }
                    else
                    {
                        reader.Skip();
                    }
                    break;
                default:
                    reader.Skip();
                    break;
            }
        }

        // HasConflict is not derived from Conflicts. The two are returned exactly as read, so
        // `has_conflict` false with a non-empty `conflict_list` passes through unchanged.
        return new MoveConflictCheck(
            hasConflict,
            moveTotal,
            conflicts);
    }

    /// <summary>
    /// As with MoveConflict, only decoding is supported. Any attempt to serialize this record
    /// throws.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, MoveConflictCheck value, System.Text.Json.JsonSerializerOptions options)
    {
        throw new NotSupportedException("MoveConflictCheck 只用于响应解码，不需要序列化。");
    }
}
