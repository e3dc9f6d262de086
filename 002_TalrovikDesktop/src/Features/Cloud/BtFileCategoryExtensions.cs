/*
 * Maps each BtFileCategory to the Chinese string the cloud stores and to a localized display name,
 * and sorts a file path into a category by its extension. Of lowercases the extension, then checks
 * the video, audio and image sets in that order, falling back to Other.
 */
namespace Talrovik.Desktop.Features.Cloud;

public static class BtFileCategoryExtensions
{
    /// <summary>File 面板按钮顺序。</summary>
    public static readonly IReadOnlyList<BtFileCategory> AllCases =
        [BtFileCategory.Video, BtFileCategory.Audio, BtFileCategory.Image, BtFileCategory.Other];

    /// <summary>云端字段为中文字符串而非 UI 翻译。</summary>
    public static string RawValue(this BtFileCategory category) => category switch
    {
        BtFileCategory.Video => "视频",
        BtFileCategory.Audio => "音乐",
        BtFileCategory.Image => "图片",
        BtFileCategory.Other => "其他",
        _ => throw new ArgumentOutOfRangeException(nameof(category), category, null)
    };

    /// <summary>UI 显示名，随语言切换。</summary>
    public static string DisplayName(this BtFileCategory category) =>
        Localization.L.T(category.RawValue());

    // 整文件扩展名，Ordinal 严格大小写

    public static readonly IReadOnlySet<string> VideoExt = new HashSet<string>(StringComparer.Ordinal)
    {
        "mp4", "mkv", "avi", "mov", "wmv", "flv", "rmvb", "rm", "m4v", "mpg", "mpeg", "ts", "webm",
        "3gp", "vob", "m2ts", "mts", "f4v", "asf", "ogv", "divx", "mpe", "wmp"
    };

    public static readonly IReadOnlySet<string> AudioExt = new HashSet<string>(StringComparer.Ordinal)
    {
        "mp3", "flac", "wav", "aac", "ape", "m4a", "ogg", "wma", "alac", "aiff", "aif",
        "dsf", "dff", "opus", "mid", "wv", "amr"
    };

    public static readonly IReadOnlySet<string> ImageExt = new HashSet<string>(StringComparer.Ordinal)
    {
        "jpg", "jpeg", "png", "gif", "bmp", "webp", "tiff", "tif", "heic", "heif",
        "svg", "ico", "raw", "cr2", "nef", "arw", "dng", "psd"
    };

    public static BtFileCategory Of(string path)
    {
        // A null path throws ArgumentNullException before any lookup.
        ArgumentNullException.ThrowIfNull(path);
        // The sets compare case-sensitively, so lowercasing here is what lets an extension like
        // "MKV" match "mkv".
        string extension = CloudTaskPresentation.PathExtension(path).ToLowerInvariant();

        // No extension appears in more than one set, so the order of these checks never changes
        // the result.
        if (VideoExt.Contains(extension)) return BtFileCategory.Video;
        if (AudioExt.Contains(extension)) return BtFileCategory.Audio;
        if (ImageExt.Contains(extension)) return BtFileCategory.Image;
        // Anything outside the three sets, including an empty extension, lands here.
        return BtFileCategory.Other;
    }
}
