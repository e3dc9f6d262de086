/*
 * Holds one file's metadata decoded from a JSON object and compares it by value. Decode reads each
 * field through the lenient JSON helpers on BookReaderException, so a missing or wrongly typed
 * field becomes an empty string or 0 instead of failing. Equals and GetHashCode replace the record
 * defaults so that Path is compared element by element rather than by reference.
 */
namespace Zalbelor.Net.Ebook.Reader;

using System.Globalization;
using System.Linq;
using System.Text.Json;

/// <summary>文件级信息。</summary>
public sealed record BookFileInfo(
    string FileId,
    string FileName,
    string FileSha1,
    long FileSize,
    int FileType,
    long CreateTime,
    long UpdateTime,
    long LastOpenTime,
    IReadOnlyList<string> Path)
{
    /// <summary>
    /// file_id may be a number or a numeric string and is normalised to invariant decimal text, so
    /// 12345 and "12345" both become "12345". The raw string is used only when the value is not
    /// integer-like, and a missing id becomes empty.
    /// </summary>
    internal static BookFileInfo Decode(JsonElement o) => new(
        FileId: BookReaderException.IntOf(BookReaderException.Field(o, "file_id"))
                is { } l ? l.ToString(CultureInfo.InvariantCulture)
                : BookReaderException.StringField(o, "file_id") ?? string.Empty,
        FileName: BookReaderException.StringField(o, "file_name") ?? string.Empty,
        FileSha1: BookReaderException.StringField(o, "file_sha1") ?? string.Empty,
        FileSize: BookReaderException.IntOf(BookReaderException.Field(o, "file_size")) ?? 0,
        FileType: (int)(BookReaderException.IntOf(BookReaderException.Field(o, "file_type")) ?? 0),
        CreateTime: BookReaderException.IntOf(BookReaderException.Field(o, "create_time")) ?? 0,
        UpdateTime: BookReaderException.IntOf(BookReaderException.Field(o, "update_time")) ?? 0,
        LastOpenTime: BookReaderException.IntOf(BookReaderException.Field(o, "last_open_time")) ?? 0,
        Path: ReaderJson.StringArray(o, "path"));

    public bool Equals(BookFileInfo? other) =>
        other is not null
        && string.Equals(FileId, other.FileId, StringComparison.Ordinal)
        && string.Equals(FileName, other.FileName, StringComparison.Ordinal)
        && string.Equals(FileSha1, other.FileSha1, StringComparison.Ordinal)
        && FileSize == other.FileSize
        && FileType == other.FileType
        && CreateTime == other.CreateTime
        && UpdateTime == other.UpdateTime
        && LastOpenTime == other.LastOpenTime
        && Path.SequenceEqual(other.Path, StringComparer.Ordinal);

    /// <summary>
    /// Path is hashed only by its Count, and LastOpenTime is left out, while Equals compares both;
    /// records that are equal therefore still produce equal hashes.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(FileId, FileName, FileSha1, FileSize, FileType, CreateTime, UpdateTime, Path.Count);
}
