/*
 * Receive-list item read from JSON, with every property bound through the positional constructor.
 * ToFileItem turns it into a FileItem using the HistoryEntryHelpers conversions. StateText
 * supplies the status label when the response gives only a code.
 */
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Files;

/// <summary>
/// 接收记录接口返回的项，可转换为 <see cref="FileItem"/>。
/// </summary>
internal sealed record ReceiveEntry
{
    [JsonPropertyName("id")] public FlexibleId? Id { get; init; }
    [JsonPropertyName("file_id")] public FlexibleId? FileId { get; init; }
    [JsonPropertyName("parent_id")] public FlexibleId? ParentId { get; init; }

    [JsonPropertyName("file_name")] public string FileName { get; init; }

    /// <summary>0 = 文件夹 · 1 = 文件 · 2 = 多文件 item（文件夹转存场景）。</summary>
    [JsonPropertyName("file_category")] public FlexibleInt? FileCategory { get; init; }

    [JsonPropertyName("file_size")] public FlexibleLong? FileSize { get; init; }
    [JsonPropertyName("sha1")] public string Sha1 { get; init; }
    [JsonPropertyName("pick_code")] public string PickCode { get; init; }
    [JsonPropertyName("ism")] public FlexibleInt? Ism { get; init; }
    [JsonPropertyName("isp")] public FlexibleInt? Isp { get; init; }
    [JsonPropertyName("create_time")] public FlexibleLong? CreateTime { get; init; }
    [JsonPropertyName("update_time")] public FlexibleLong? UpdateTime { get; init; }
    [JsonPropertyName("isv")] public FlexibleInt? Isv { get; init; }
    [JsonPropertyName("ico")] public string Ico { get; init; }
    [JsonPropertyName("thumb")] public string Thumb { get; init; }

    [JsonPropertyName("play_long")] public FlexibleInt? PlayLong { get; init; }
    [JsonPropertyName("vdi")] public FlexibleInt? Vdi { get; init; }

    /// <summary>接收状态码，含义见 <see cref="StateText"/>。</summary>
    [JsonPropertyName("share_state")] public FlexibleInt? ShareState { get; init; }

    /// <summary>接收端额外下发的中文状态（如 &quot;处理中&quot; / &quot;正常&quot; / &quot;已取消&quot;）。</summary>
    [JsonPropertyName("share_state_text")] public string ShareStateText { get; init; }

    [JsonPropertyName("parent_name")] public string ParentName { get; init; }

    /// <summary>
    /// Takes every property in declaration order. System.Text.Json binds this single public
    /// constructor by matching each parameter to the property of the same name, so renaming a
    /// parameter without renaming its property breaks deserialization.
    /// </summary>
    public ReceiveEntry(
        FlexibleId? Id,
        FlexibleId? FileId,
        FlexibleId? ParentId,
        string FileName,
        FlexibleInt? FileCategory,
        FlexibleLong? FileSize,
        string Sha1,
        string PickCode,
        FlexibleInt? Ism,
        FlexibleInt? Isp,
        FlexibleLong? CreateTime,
        FlexibleLong? UpdateTime,
        FlexibleInt? Isv,
        string Ico,
        string Thumb,
        FlexibleInt? PlayLong,
        FlexibleInt? Vdi,
        FlexibleInt? ShareState,
        string ShareStateText,
        string ParentName)
    {
        this.Id = Id;
        this.FileId = FileId;
        this.ParentId = ParentId;
        this.FileName = FileName;
        this.FileCategory = FileCategory;
        this.FileSize = FileSize;
        this.Sha1 = Sha1;
        this.PickCode = PickCode;
        this.Ism = Ism;
        this.Isp = Isp;
        this.CreateTime = CreateTime;
        this.UpdateTime = UpdateTime;
        this.Isv = Isv;
        this.Ico = Ico;
        this.Thumb = Thumb;
        this.PlayLong = PlayLong;
        this.Vdi = Vdi;
        this.ShareState = ShareState;
        this.ShareStateText = ShareStateText;
        this.ParentName = ParentName;
    }

    /// <summary>
    /// Deconstruct yields the fields in the same order as the constructor, so positional patterns
    /// and tuple deconstruction line up with it.
    /// </summary>
    public void Deconstruct(
        out FlexibleId? Id,
        out FlexibleId? FileId,
        out FlexibleId? ParentId,
        out string FileName,
        out FlexibleInt? FileCategory,
        out FlexibleLong? FileSize,
        out string Sha1,
        out string PickCode,
        out FlexibleInt? Ism,
        out FlexibleInt? Isp,
        out FlexibleLong? CreateTime,
        out FlexibleLong? UpdateTime,
        out FlexibleInt? Isv,
        out string Ico,
        out string Thumb,
        out FlexibleInt? PlayLong,
        out FlexibleInt? Vdi,
        out FlexibleInt? ShareState,
        out string ShareStateText,
        out string ParentName)
    {
        Id = this.Id;
        FileId = this.FileId;
        ParentId = this.ParentId;
        FileName = this.FileName;
        FileCategory = this.FileCategory;
        FileSize = this.FileSize;
        Sha1 = this.Sha1;
        PickCode = this.PickCode;
        Ism = this.Ism;
        Isp = this.Isp;
        CreateTime = this.CreateTime;
        UpdateTime = this.UpdateTime;
        Isv = this.Isv;
        Ico = this.Ico;
        Thumb = this.Thumb;
        PlayLong = this.PlayLong;
        Vdi = this.Vdi;
        ShareState = this.ShareState;
        ShareStateText = this.ShareStateText;
        ParentName = this.ParentName;
    }

    /// <summary>缺失 share_state_text 时用状态码翻译。</summary>
    internal static string StateText(int code)
    {
        // Several codes share one label, for example 0 and 8, or 4 and 10. An unknown code such as
        // 13 returns "" rather than null, so ReceiveStateText is empty, not null, for unrecognised
        // codes.
        return code switch
        {
            0 or 8 => "处理中",
            1      => "正常",
            2 or 3 or 6 or 11 => "违规",
            4 or 10 => "已取消",
            5      => "已删除",
            7      => "已过期",
            9      => "处理失败",
            12     => "已失效",
            _      => ""
        };
    }

    public FileItem ToFileItem()
    {
        // A missing category defaults to 1, so only an explicit 0 is a folder. Category 2 is
        // treated as a file here and is flagged separately through IsMultiFile.
        bool isFolder = (FileCategory?.Value ?? 1) is 0;
        string name = FileName ?? "";
        string actualExt = HistoryEntryHelpers.DeriveExt(isFolder, name, Ico);
        var thumb = HistoryEntryHelpers.DeriveThumbUrl(Thumb);
        // Only when Isv is 1 are PlayDuration and VideoDefinition filled in. Otherwise both stay
        // null even if PlayLong or Vdi were sent.
        bool isVideo = (Isv?.Value ?? 0) is 1;
        // This one value serves as both ModifiedTime and CreateTime. UpdateTime is converted
        // separately and does not feed ModifiedTime.
        var createDate = HistoryEntryHelpers.ToDate(CreateTime);
        int? shareStateInt = ShareState?.Value;
        // Non-empty server text wins. Otherwise the code is translated. With no text and no code,
        // the text is null. Example: text "" and code 7 gives StateText(7).
        string? stateText = string.IsNullOrEmpty(ShareStateText)
            ? (shareStateInt is { } style ? StateText(style) : null)
            : ShareStateText;
        // The file id is preferred over the record id. The ?? operator only skips null, so an
        // empty FileId gives "" here, and the next step retries Id: FileId "" with Id "42" gives
        // "42". If both are null, the id is "".
        string? idStr = FileId?.Value ?? Id?.Value;
        string id = string.IsNullOrEmpty(idStr)
            ? (Id?.Value ?? "")
            : idStr;
        return new FileItem
        {
            Id = id,
            ParentId = ParentId?.Value ?? "",
            Name = name,
            IsFolder = isFolder,
            Size = FileSize?.Value ?? 0,
            ModifiedTime = createDate,
            Ext = actualExt,
            Sha1 = Sha1,
            PickCode = PickCode,
            IsStarred = (Ism?.Value ?? 0) is 1,
            IsHidden = (Isp?.Value ?? 0) is 1,
            ThumbUrl = thumb,
            PlayDuration = isVideo ? PlayLong?.Value : null,
            CreateTime = createDate,
            UpdateTime = HistoryEntryHelpers.ToDate(UpdateTime),
            OpenTime = null,
            WatchedSeconds = 0,
            VideoDefinition = isVideo ? Vdi?.Value : null,
            HistoryId = Id?.Value,
            ReceiveState = shareStateInt,
            ReceiveStateText = stateText,
            ParentName = ParentName,
            IsMultiFile = (FileCategory?.Value ?? 0) is 2,
        };
    }
}
