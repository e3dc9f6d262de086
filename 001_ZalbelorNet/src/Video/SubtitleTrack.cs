/*
 * Models one subtitle candidate, whether it comes from a playback source, a directory listing or a
 * local file, and derives the values a subtitle panel needs from it. ExternalFile builds a track
 * from a directory FileItem, and a Sid prefix marks local files. The other members compute
 * download eligibility, a file name for saving, and keys for remembering choices and identifying
 * rows.
 */
using System.Linq;
using System.Text.Json.Serialization;
using Zalbelor.Net.Files;
using Zalbelor.Net.Transfer;

namespace Zalbelor.Net.Video;

/// <summary>
/// 字幕候选条目——视频播放源内嵌的 <c>subtitle</c> 字段与目录浏览的
/// subtitle 文件夹列表自动归一输出的都是它，给来源的字幕面板用。
/// </summary>
public sealed record SubtitleTrack(
    string Sid,             // 播放源与字幕文件夹去重 ID
    string Language,        // 语言，如 chi / eng（可空）
    string Title,           // 显示名
    Uri? Url,               // 字幕文件 URL（可能缺失或无效）
    string Type,            // 类型/扩展名
    SubtitleSource Source,  // 来源
    string Sha1 = "",       // 字幕文件 SHA1（仅目录条目）
    string PickCode = "")   // 115 pick_code——字幕下载用（仅目录条目）
{
    /// <summary>由网盘目录中的字幕文件构造条目；文件夹、不支持的扩展名或缺少 pick_code 时返回 null。</summary>
    public static SubtitleTrack ExternalFile(FileItem item)
    {
        // Normalizes the extension before the support check, e.g. " .SRT" becomes "srt".
        var ext = item.Ext.Trim().TrimStart('.').ToLowerInvariant();
        if (item.IsFolder || ext.Length == 0 || !SupportedExternalExtensions.Contains(ext) ||
            string.IsNullOrWhiteSpace(item.PickCode))
        {
            // Folders, items with empty or unsupported extensions and items without a pick code
            // yield null, so callers must check the result.
            return null!;
        }
        // Directory tracks all share Sid "0" and have no URL, so downloading them goes through
        // PickCode.
        return new SubtitleTrack(
            Sid: "0",
            Language: "",
            Title: item.Name,
            Url: null,
            Type: ext,
            Source: SubtitleSource.External,
            Sha1: item.Sha1 ?? "",
            PickCode: item.PickCode);
    }

    /// <summary>本机字幕文件，<see cref="Sid"/> 带前缀。</summary>
    public const string LocalSidPrefix = "local:";

    /// <summary>是否本机文件字幕。</summary>
    [JsonIgnore]
    public bool IsLocalFile => Sid.StartsWith(LocalSidPrefix, StringComparison.Ordinal);

    /// <summary>本机字幕的绝对路径；无效返回 null。</summary>
    [JsonIgnore]
    public string? LocalPath
    {
        get
        {
            if (!IsLocalFile)
            {
                return null;
            }
            // "local:" followed by a rooted path yields that path; an empty or relative remainder
            // gives null.
            var path = Sid.Substring(LocalSidPrefix.Length);
            return path.Length > 0 && Path.IsPathRooted(path) ? path : null;
        }
    }

    /// <summary>是否可下载（按 pick_code 或 http/https 地址）；本机字幕除外。</summary>
    [JsonIgnore]
    public bool CanDownload =>
        !IsLocalFile &&
        (PickCode.Length > 0 || Url is { IsAbsoluteUri: true, Scheme: "http" or "https" });

    /// <summary>下载落地用的文件名（安全化；不完整的扩展名用 <see cref="Type"/> 补齐）。</summary>
    [JsonIgnore]
    public string DownloadFileName
    {
        get
        {
            var name = Title.Trim();
            // An empty title falls back to the URL's last path segment, unescaped, so "My%20Sub"
            // becomes "My Sub".
            if (name.Length == 0 && Url is { IsAbsoluteUri: true })
            {
                name = Uri.UnescapeDataString(Url.Segments.LastOrDefault() ?? string.Empty);
            }
            if (name.Length == 0)
            {
                name = "subtitle";
            }
            var ext = Type.Trim().ToLowerInvariant();
            // PGS subtitles are saved with the .sup extension.
            if (ext == "pgs")
            {
                ext = "sup";
            }
            // Without a Type, the extension is taken from the URL path.
            if (ext.Length == 0 && Url is { IsAbsoluteUri: true })
            {
                ext = Path.GetExtension(Url.AbsolutePath).TrimStart('.').ToLowerInvariant();
            }
            name = LocalFileName.Sanitize(name);
            // The extension is appended only if it is plain ASCII letters or digits and the name
            // lacks it, compared without case. Title "movie" with Type "pgs" gives "movie.sup",
            // while "movie.SRT" with Type "srt" stays as is.
            if (ext.Length > 0 && ext.All(char.IsAsciiLetterOrDigit) &&
                !string.Equals(Path.GetExtension(name).TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase))
            {
                name += "." + ext;
            }
            // Sanitized again because appending the extension changed the name.
            return LocalFileName.Sanitize(name);
        }
    }

    /// <summary>记忆历史用标识：有 sha1 时用 sha1+类型，否则用 <see cref="Sid"/>。</summary>
    public string RememberSid =>
        Sha1.Length > 0 ? Sha1.ToUpperInvariant() + "___" + Type.ToLowerInvariant() : Sid;

    /// <summary>条目级唯一标识。</summary>
    public string RowId => $"{Sid}\u0001{Title}\u0001{Url}";

    /// <summary>支持外挂字幕的扩展名（PGS 是蓝光字幕格式 .sup）。</summary>
    public static IReadOnlySet<string> SupportedExternalExtensions { get; } = new HashSet<string>(
        ["srt", "ass", "ssa", "vtt", "sub", "sup", "pgs"],
        StringComparer.OrdinalIgnoreCase);
}
