/*
 * Carries one record from the recently-used list as deserialized by System.Text.Json, and
 * ToFileItem reshapes it into the shared FileItem model. Every missing field gets a default, and
 * HistoryEntryHelpers supplies the date, the extension and the thumbnail URL.
 */
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Files;

/// <summary>
/// 最近使用记录接口返回的项，可转换为 <see cref="FileItem"/>（与 <see cref="ReceiveEntry"/> 同一用法）。
/// </summary>
internal sealed record HistoryEntry(
    [property: JsonPropertyName("id")] FlexibleId? Id,
    [property: JsonPropertyName("file_id")] FlexibleId? FileId,
    [property: JsonPropertyName("parent_id")] FlexibleId? ParentId,
    [property: JsonPropertyName("file_name")] string? FileName,
    [property: JsonPropertyName("file_category")] FlexibleInt? FileCategory,
    [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
    [property: JsonPropertyName("sha1")] string? Sha1,
    [property: JsonPropertyName("pick_code")] string? PickCode,
    [property: JsonPropertyName("ico")] string? Ico,
    [property: JsonPropertyName("thumb")] string? Thumb,
    [property: JsonPropertyName("update_time")] FlexibleLong? UpdateTime,
    [property: JsonPropertyName("play_long")] FlexibleInt? PlayLong,
    [property: JsonPropertyName("current_time")] FlexibleInt? WatchedSeconds,
    [property: JsonPropertyName("parent_name")] string? ParentName)
{
    public FileItem ToFileItem()
    {
        // Only category 0 marks a folder; a missing category defaults to 1 and so counts as a
        // file.
        bool isFolder = (FileCategory?.Value ?? 1) is 0;
        string name = FileName ?? "";
        // One timestamp feeds both UpdateTime and OpenTime, because the record carries only
        // update_time.
        var used = HistoryEntryHelpers.ToDate(UpdateTime);
        // Id prefers file_id, then falls back to the record's own id, then to an empty string.
        // HistoryId keeps the record id, so both ids stay reachable.
        return new FileItem
        {
            Id = string.IsNullOrEmpty(FileId?.Value) ? Id?.Value ?? "" : FileId.Value.Value,
            ParentId = ParentId?.Value ?? "",
            Name = name,
            IsFolder = isFolder,
            Size = FileSize?.Value ?? 0,
            Ext = HistoryEntryHelpers.DeriveExt(isFolder, name, Ico ?? ""),
            Sha1 = Sha1,
            PickCode = PickCode,
            ThumbUrl = HistoryEntryHelpers.DeriveThumbUrl(Thumb),
            UpdateTime = used,
            OpenTime = used,
            PlayDuration = PlayLong?.Value,
            WatchedSeconds = WatchedSeconds?.Value ?? 0,
            HistoryId = Id?.Value,
            ParentName = ParentName,
        };
    }
}
