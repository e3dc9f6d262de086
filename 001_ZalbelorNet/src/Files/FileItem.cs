/*
 * Describes one entry in a drive listing, either a file or a folder, with its timestamps, star,
 * pin and hide flags, labels, video playback data and sharing data. Two values are computed rather
 * than stored. ReviewStatus is worked out from Fvs only when IsShared is true and is left out of
 * JSON. VideoResolutionName maps VideoDefinition to a display name, for example 4 to "1080P", and
 * gives null for folders or unknown codes. Equals and GetHashCode replace the record's default
 * equality so that Labels is compared by its contents instead of by list reference.
 */
using System.Text.Json.Serialization;
using Zalbelor.Net.Sharing;
namespace Zalbelor.Net.Files;
/// <summary>
/// 网盘列表项。
/// </summary>
public sealed record FileItem
{
    /// <summary>
    /// 标识符。
    /// </summary>
    public required string Id { get; init; }
    /// <summary>
    /// 文件夹Id。
    /// </summary>
    public required string ParentId { get; set; }
    /// <summary>
    /// 名称。
    /// </summary>
    public required string Name { get; set; }
    /// <summary>
    /// 是否为文件夹。
    /// </summary>
    public required bool IsFolder { get; init; }
    /// <summary>
    /// 文件大小。
    /// </summary>
    public required long Size { get; init; }
    /// <summary>
    /// 修改时间。
    /// </summary>
    public DateTime? ModifiedTime { get; init; }
    /// <summary>
    /// 创建时间。
    /// </summary>
    public DateTime? CreateTime { get; init; }
    /// <summary>
    /// 更新时间。
    /// </summary>
    public DateTime? UpdateTime { get; init; }
    /// <summary>
    /// 访问时间。
    /// </summary>
    public DateTime? OpenTime { get; init; }
    /// <summary>
    /// 扩展名。
    /// </summary>
    public required string Ext { get; init; }
    /// <summary>
    /// SHA-1。
    /// </summary>
    public string? Sha1 { get; init; }
    /// <summary>
    /// 提取码。
    /// </summary>
    public string? PickCode { get; init; }
    /// <summary>
    /// 是否已标记。
    /// </summary>
    public bool IsStarred { get; set; }
    /// <summary>
    /// 是否已置顶。
    /// </summary>
    public bool IsTop { get; set; }
    /// <summary>
    /// 是否已隐藏。
    /// </summary>
    public bool IsHidden { get; set; }
    /// <summary>
    /// 标签。
    /// </summary>
    public IReadOnlyList<FileLabel> Labels { get; set; } = [];
    /// <summary>
    /// 标记时间。
    /// </summary>
    public DateTime? StarTime { get; set; }
    /// <summary>
    /// 缩略图URL。
    /// </summary>
    public Uri? ThumbUrl { get; init; }
    /// <summary>
    /// 总时长。
    /// </summary>
    public int? PlayDuration { get; init; }
    /// <summary>
    /// 已观看时长（秒）。
    /// </summary>
    public int WatchedSeconds { get; init; }
    /// <summary>
    /// 是否已观看完。
    /// </summary>
    public bool IsPlayedEnd { get; init; }
    /// <summary>
    /// 视频清晰度。
    /// </summary>
    public int? VideoDefinition { get; init; }
    /// <summary>
    /// 评分。
    /// </summary>
    public int Score { get; set; }
    /// <summary>
    /// 是否已备注。
    /// </summary>
    public bool HasRemark { get; set; }
    /// <summary>
    /// 是否显示播放时长。
    /// </summary>
    public bool ShowsPlayDuration { get; set; }
    /// <summary>
    /// 历史记录Id。
    /// </summary>
    public string? HistoryId { get; init; }
    /// <summary>
    /// 接收状态码。
    /// </summary>
    public int? ReceiveState { get; init; }
    /// <summary>
    /// 接收状态文本。
    /// </summary>
    public string? ReceiveStateText { get; init; }
    /// <summary>
    /// 父级名称。
    /// </summary>
    public string? ParentName { get; set; }
    /// <summary>
    /// 是否为多文件。
    /// </summary>
    public bool IsMultiFile { get; init; }
    /// <summary>
    /// 是否为分享。
    /// </summary>
    public bool IsShared { get; init; }
    /// <summary>
    /// 审核码。
    /// </summary>
    public int Fvs { get; init; }
    /// <summary>
    /// 分享审核状态。
    /// </summary>
    [JsonIgnore]
    public ShareFileReviewStatus? ReviewStatus { get => this.IsShared ? ShareFileReview.FromFvs(this.Fvs) : null; }
    /// <summary>
    /// 视频清晰度名称。
    /// </summary>
    public string? VideoResolutionName => IsFolder
        ? null
        : VideoDefinition switch
        {
            1   => "标清",
            2   => "高清",
            3   => "超清",
            4   => "1080P",
            5   => "4K",
            100 => "原画",
            _   => null,
        };

    /// <inheritdoc/>
    public bool Equals(FileItem? other)
    {
        // A null argument is never equal, and returning here keeps the comparisons below from
        // reading members of null.
        if (other is null)
        {
            return false;
        }
        // Comparing an item with itself returns early and skips the field walk, including the
        // label sequence.
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        // Every stored property is checked, but ReviewStatus and VideoResolutionName are not,
        // since they follow from IsShared, Fvs, IsFolder and VideoDefinition. SequenceEqual makes
        // two separately built label lists equal when they hold equal labels in the same order;
        // the same labels in a different order make the items unequal. Uri's == operator compares
        // values, so two distinct Uri objects for the same address still match.
        return Id == other.Id
            && ParentId == other.ParentId
            && Name == other.Name
            && IsFolder == other.IsFolder
            && Size == other.Size
            && ModifiedTime == other.ModifiedTime
            && CreateTime == other.CreateTime
            && UpdateTime == other.UpdateTime
            && OpenTime == other.OpenTime
            && Ext == other.Ext
            && Sha1 == other.Sha1
            && PickCode == other.PickCode
            && IsStarred == other.IsStarred
            && IsTop == other.IsTop
            && IsHidden == other.IsHidden
            && Labels.SequenceEqual(other.Labels)
            && StarTime == other.StarTime
            && ThumbUrl == other.ThumbUrl
            && PlayDuration == other.PlayDuration
            && WatchedSeconds == other.WatchedSeconds
            && IsPlayedEnd == other.IsPlayedEnd
            && VideoDefinition == other.VideoDefinition
            && Score == other.Score
            && HasRemark == other.HasRemark
            && ShowsPlayDuration == other.ShowsPlayDuration
            && HistoryId == other.HistoryId
            && ReceiveState == other.ReceiveState
            && ReceiveStateText == other.ReceiveStateText
            && ParentName == other.ParentName
            && IsMultiFile == other.IsMultiFile
            && IsShared == other.IsShared
            && Fvs == other.Fvs;
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        // Uses the same properties as Equals, so equal items get equal hashes. ParentId, Name, the
        // flags, Labels and several others have setters, so changing one of them while the item
        // sits in a hash set or is a dictionary key leaves it in the wrong bucket, and lookups
        // will then miss it.
        var hash = new HashCode();
        hash.Add(Id);
        hash.Add(ParentId);
        hash.Add(Name);
        hash.Add(IsFolder);
        hash.Add(Size);
        hash.Add(ModifiedTime);
        hash.Add(CreateTime);
        hash.Add(UpdateTime);
        hash.Add(OpenTime);
        hash.Add(Ext);
        hash.Add(Sha1);
        hash.Add(PickCode);
        hash.Add(IsStarred);
        hash.Add(IsTop);
        hash.Add(IsHidden);
        // Each label is added on its own to match the element-wise SequenceEqual check. Adding the
        // list object itself would hash its reference, so two equal items could get different
        // hashes.
        foreach (var label in Labels)
        {
            hash.Add(label);
        }
        hash.Add(StarTime);
        hash.Add(ThumbUrl);
        hash.Add(PlayDuration);
        hash.Add(WatchedSeconds);
        hash.Add(IsPlayedEnd);
        hash.Add(VideoDefinition);
        hash.Add(Score);
        hash.Add(HasRemark);
        hash.Add(ShowsPlayDuration);
        hash.Add(HistoryId);
        hash.Add(ReceiveState);
        hash.Add(ReceiveStateText);
        hash.Add(ParentName);
        hash.Add(IsMultiFile);
        hash.Add(IsShared);
        hash.Add(Fvs);
        // HashCode is seeded randomly for each process, so this value must not be stored or
        // compared across runs.
        return hash.ToHashCode();
    }
}
