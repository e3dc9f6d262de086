using Zalbelor.Net.Files;

namespace Zalbelor.Net.Listen;

/// <summary>
/// 听享轨单条:一条音频的元信息 + 播放该条所需的 pickcode / 115 文件 id。
/// </summary>
/// <param name="Id">条目 id。</param>
/// <param name="MultimediaId">多媒体作品 id(一部作品下可有多个分集条目,它们的 <see cref="MultimediaId"/>
/// 相同而 <see cref="Id"/> 不同)。</param>
/// <param name="Title">媒体裸标题。</param>
/// <param name="FileName">文件名(含扩展名);为空时见 <see cref="DisplayTitle"/> 的回退。</param>
/// <param name="Cover">封面路径。</param>
/// <param name="CoverUrl">封面绝对地址。</param>
/// <param name="Duration">时长(秒);无则为 <c>null</c>,展示见 <see cref="DurationText"/>。</param>
/// <param name="FilesCount">分集数;可为 <c>null</c>。</param>
/// <param name="FileId">115 文件 id(= <see cref="AsFileItem"/>.Id)。</param>
/// <param name="PickCode">pickcode;与 <paramref name="FileId"/> 同时存在才可直链播放。</param>
/// <param name="Sha1">媒体文件 sha1。</param>
/// <param name="FileSize">文件大小(字节)。</param>
/// <param name="CreatedTime">入库时间。</param>
/// <param name="ListenedTime">入听时间。</param>
/// <param name="IsMark">是否是精品。</param>
/// <remarks>
/// <para><b>可播放判定</b>:<see cref="PickCode"/> 与 <see cref="FileId"/> 同时存在才可直链(见
/// <see cref="IsPlayableFile"/>)。</para>
/// </remarks>
public sealed record ListenItem(
    int Id,
    int MultimediaId,
    string? Title,
    string? FileName,
    string? Cover,
    Uri? CoverUrl,
    long? Duration,
    int? FilesCount,
    string? FileId,
    string? PickCode,
    string? Sha1,
    long? FileSize,
    DateTime? CreatedTime,
    DateTime? ListenedTime,
    bool IsMark)
{
    /// <summary>
    /// 展示名:<see cref="FileName"/>(为空时退回 <see cref="Title"/>),并把连续空白压成单空格、去首尾。
    /// </summary>
    public string DisplayTitle =>
        CollapseWhitespace(string.IsNullOrEmpty(FileName) ? Title ?? "" : FileName).Trim();

    /// <summary>
    /// 推断的艺术家:<see cref="DisplayTitle"/> 里首个 <c>" - "</c> 之前的段(若无此类分隔则为 <c>null</c>)。
    /// </summary>
    public string? Artist
    {
        // DisplayTitle has already collapsed whitespace, so "A \t-  B" becomes "A - B" and matches
        // the " - " separator.
        get
        {
            var title = DisplayTitle;
            // Ordinal search matches the literal space-hyphen-space sequence only. A bare hyphen,
            // as in "A-B", gives no artist.
            var idx = title.IndexOf(" - ", StringComparison.Ordinal);
            if (idx < 0)
            {
                return null;
            }

            // For example, "Artist - Song - Live.mp3" gives "Artist", because only the first
            // separator counts.
            var head = title[..idx].Trim();
            // An empty head becomes null rather than "", so callers only have to check for null.
            return head.Length > 0 ? head : null;
        }
    }

    /// <summary>格式化时长(见 <see cref="ListenDurationFormat"/>)。</summary>
    public string DurationText => ListenDurationFormat.Format(Duration);

    /// <summary>本条可直接拿 pickcode 换播放地址(同时有 <see cref="PickCode"/> 与 <see cref="FileId"/>)。</summary>
    public bool IsPlayableFile => !string.IsNullOrEmpty(PickCode) && !string.IsNullOrEmpty(FileId);

    /// <summary>
    /// 转成本库的 <see cref="FileItem"/> 形(一律当声音文件):<see cref="Files.FileItem.Id"/> = <see cref="FileId"/>、
    /// <see cref="Files.FileItem.PickCode"/> = <see cref="PickCode"/>、
    /// <see cref="Files.FileItem.Ext"/> 从 <see cref="DisplayTitle"/> 的文件名后缀推得、
    /// <see cref="Files.FileItem.PlayDuration"/> = <see cref="Duration"/>。缩略图取 <see cref="CoverUrl"/>。
    /// 不可播放时为 <c>null</c>。
    /// </summary>
    public FileItem? AsFileItem => IsPlayableFile
        ? new FileItem
        {
            Id = FileId!,
            ParentId = "",
            Name = DisplayTitle,
            Size = FileSize ?? 0,
            IsFolder = false,
            ModifiedTime = CreatedTime,
            Ext = Path.GetExtension(DisplayTitle).TrimStart('.'),
            Sha1 = Sha1,
            PickCode = PickCode,
            IsStarred = false,
            ThumbUrl = CoverUrl,
            PlayDuration = Duration is long d ? (int)d : null,
        }
        : null;

    /// <summary>
    /// Every whitespace char, including tabs, newlines and U+3000, becomes one ASCII space. A run
    /// counts as one. A leading or trailing run still leaves a single space, which DisplayTitle
    /// trims off.
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        // The output is never longer than the input, so value.Length is an upper bound for the
        // capacity.
        var sb = new System.Text.StringBuilder(value.Length);
        var lastWasSpace = false;
        foreach (var c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!lastWasSpace)
                {
                    sb.Append(' ');
                }
                lastWasSpace = true;
            }
            else
            {
                sb.Append(c);
                lastWasSpace = false;
            }
        }
        return sb.ToString();
    }
}
