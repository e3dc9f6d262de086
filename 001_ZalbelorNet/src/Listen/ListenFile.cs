/*
 * Immutable record describing one listen entry, filled through its constructor, whose derived
 * views are computed on each read: Id mirrors FileId, DurationText formats PlayLong through
 * ListenDurationFormat, and AsFileItem maps the entry onto a FileItem so existing file display and
 * download code can take it. AsFileItem builds a new FileItem on every access, so edits to that
 * object never reach this record.
 */
using Zalbelor.Net.Files;

namespace Zalbelor.Net.Listen;

/// <summary>
/// 一条聆听内容
/// </summary>
public sealed record ListenFile
{
    public string FileId { get; init; }

    public string FileName { get; init; }

    /// <summary>下载/播放 pickcode</summary>
    public string PickCode { get; init; }

    public long FileSize { get; init; }

    /// <summary>文件类型标识</summary>
    public int FileType { get; init; }

    /// <summary>是否已收藏</summary>
    public bool IsMark { get; init; }

    public DateTime? CreatedTime { get; init; }

    public DateTime? UploadTime { get; init; }

    public string Sha1 { get; init; }

    public bool IsVideo { get; init; }

    public int? VideoDefinition { get; init; }

    /// <summary>列表排序值</summary>
    public int Sort { get; init; }

    /// <summary>播放时长，单位秒；0 表示未知</summary>
    public long PlayLong { get; init; }

    /// <summary>封面图地址</summary>
    public Uri CoverUrl { get; init; }

    /// <summary>
    /// Only CoverUrl has a default; when it is omitted the property holds null even though it is
    /// declared non-nullable.
    /// </summary>
    public ListenFile(
        string FileId,
        string FileName,
        string PickCode,
        long FileSize,
        int FileType,
        bool IsMark,
        DateTime? CreatedTime,
        DateTime? UploadTime,
        string Sha1,
        bool IsVideo,
        int? VideoDefinition,
        int Sort,
        long PlayLong,
        Uri? CoverUrl = null)
    {
        this.FileId = FileId;
        this.FileName = FileName;
        this.PickCode = PickCode;
        this.FileSize = FileSize;
        this.FileType = FileType;
        this.IsMark = IsMark;
        this.CreatedTime = CreatedTime;
        this.UploadTime = UploadTime;
        this.Sha1 = Sha1;
        this.IsVideo = IsVideo;
        this.VideoDefinition = VideoDefinition;
        this.Sort = Sort;
        this.PlayLong = PlayLong;
        this.CoverUrl = CoverUrl;
    }

    /// <summary>文件 ID（与 <see cref="FileItem.Id"/> 同义，方便统一处理）</summary>
    public string Id => FileId;
    
    /// <summary>时长文本（见 <see cref="ListenDurationFormat"/>）</summary>
    public string DurationText => ListenDurationFormat.Format(PlayLong);

    /// <summary>转成常规文件条目，便于复用已有的文件展示/下载逻辑</summary>
    public FileItem AsFileItem
    {
        get
        {
            // For "song.mp3" GetExtension returns ".mp3" and TrimStart leaves "mp3"; a name
            // without an extension yields an empty string.
            var ext = Path.GetExtension(FileName).TrimStart('.');
            return new FileItem
            {
                Id = FileId,
                ParentId = "",
                Name = FileName,
                IsFolder = false,
                Size = FileSize,
                ModifiedTime = UploadTime,
                Ext = ext,
                Sha1 = Sha1,
                PickCode = PickCode,
                IsStarred = IsMark,
                ThumbUrl = CoverUrl,
                PlayDuration = PlayLong > 0 ? (int)PlayLong : null,
                VideoDefinition = VideoDefinition
            };
        }
    }
}
