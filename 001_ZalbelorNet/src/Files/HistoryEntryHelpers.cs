/*
 * Helpers for mapping history-style API items to FileItem: Unix-second timestamps become local
 * dates, the extension comes from ico or the file name, and the thumbnail becomes an absolute Uri,
 * with null or "" on failure.
 */
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Files;

/// <summary>
/// 历史类接口项 → <see cref="FileItem"/> 映射的共享辅助方法。
/// </summary>
internal static class HistoryEntryHelpers
{
    public static DateTime? ToDate(FlexibleLong? value)
    {
        if (value is not { Value: > 0 } lv) return null;
        return DateTimeOffset.FromUnixTimeSeconds(lv.Value).LocalDateTime;
    }

    /// <summary>文件夹扩展名为空；文件优先取接口给的 ico（已是后缀字面），否则从文件名截取。</summary>
    public static string DeriveExt(bool isFolder, string name, string ico)
    {
        if (isFolder) return "";
        if (!string.IsNullOrEmpty(ico)) return ico;
        int dot = name.LastIndexOf('.');
        // The dot must come after the first character and before the last one, so "a.mp4" gives
        // "mp4", while ".env" and "a." give "". The result has no leading dot.
        return dot > 0 && dot < name.Length - 1 ? name[(dot + 1)..] : "";
    }

    /// <summary>缩略图为有效绝对地址时构造 <see cref="Uri"/>，否则返回 null。</summary>
    public static Uri? DeriveThumbUrl(string? thumb)
    {
        if (string.IsNullOrEmpty(thumb)) return null;
        return Uri.TryCreate(thumb, UriKind.Absolute, out var uri) ? uri : null;
    }
}
