using System.Diagnostics.CodeAnalysis;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Docs;

/// <summary>
/// 文档编辑/预览 URL 构造：pickcode 与 share_id 经 URI 转义，扩展名统一小写。
/// </summary>
public static class DocEditorUrls
{
    /// <summary>文档编辑/预览的 115 Web 预览宿主（可编辑打开 / Office 预览共用）。</summary>
    private const string PreviewBase = "https://115.com/?ct=preview&ac=location";

    /// <summary>构建文档编辑 URL。pickCode 为空时返回 null。</summary>
    public static Uri? Editor(string? pickCode, string? ext)
    {
        if (string.IsNullOrEmpty(pickCode))
        {
            return null;
        }

        var ico = Lower(ext);
        return new Uri($"{PreviewBase}&pickcode={Encode(pickCode)}&ico={ico}&from=fileEdit");
    }

    /// <summary>
    /// 构建只读 Office 预览 URL：pickcode/ico，分享上下文再加 share_id，有 sha1 时再加 sha1。
    /// 无 pickCode 时返回 null。
    /// </summary>
    public static Uri? OfficePreview(string? pickCode, string? ext, string? sha1, string? shareId = null)
    {
        if (string.IsNullOrEmpty(pickCode))
        {
            return null;
        }

        // The extension is lowercased but not escaped; only pickcode and share_id are URI-escaped.
        var url = $"{PreviewBase}&pickcode={Encode(pickCode)}&ico={Lower(ext)}";
        if (!string.IsNullOrEmpty(shareId))
        {
            url += "&share_id=" + Encode(shareId);
        }

        if (!string.IsNullOrEmpty(sha1))
        {
            // sha1 is appended unescaped, so it is expected to hold only URL-safe characters such
            // as hex digits.
            url += "&sha1=" + sha1;
        }

        return new Uri(url);
    }

    /// <summary>
    /// HTML 预览兜底 URL：优先 Office 预览 URL，无 pickCode 时退回 115 首页。
    /// </summary>
    public static Uri HtmlPreviewFallback(string? pickCode, string? ext, string? sha1) =>
        OfficePreview(pickCode, ext, sha1) ?? new Uri("https://115.com");

    /// <summary>FileItem 版本：可编辑且未 degradeToReadOnly → Editor，否则 OfficePreview。</summary>
    /// <param name="item">文件项（非 null）。</param>
    /// <param name="degradeToReadOnly">若为 true，即便 ext 可编辑也走只读 OfficePreview。</param>
    public static Uri? ForItem(FileItem item, bool degradeToReadOnly)
    {
        ArgumentNullException.ThrowIfNull(item);
        // A null or unknown extension is not editable, so it always takes the read-only preview;
        // e.g. "DOCX" is editable, "pdf" is not.
        if (!IsEditable(item.Ext) || degradeToReadOnly)
        {
            // The share id is never passed here, so item URLs carry no share_id.
            return OfficePreview(item.PickCode, item.Ext, item.Sha1);
        }

        return Editor(item.PickCode, item.Ext);
    }

    /// <summary>ext（大小写均可）是否为可编辑 Office 类型（doc/docx/xls/xlsx/ppt/pptx）。</summary>
    public static bool IsEditable([NotNullWhen(true)] string? ext)
    {
        var lower = Lower(ext);
        return lower is "doc" or "docx"
            or "xls" or "xlsx"
            or "ppt" or "pptx";
    }

    /// <summary>
    /// Null becomes an empty string, which yields "&amp;ico=" in the URL rather than failing.
    /// </summary>
    private static string Lower(string? ext) => (ext ?? string.Empty).ToLowerInvariant();

    private static string Encode(string pickCode) => Uri.EscapeDataString(pickCode);
}
