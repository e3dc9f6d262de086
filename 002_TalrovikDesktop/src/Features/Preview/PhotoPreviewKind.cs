/*
 * Decides, from the file extension alone, whether a list item may open in the image preview.
 */
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// 依扩展名判定列表项是否为图片(决定可否进入图片预览)。扩展名无点、不区分大小写;
/// 与服务器 type 字段无关。
/// </summary>
public static class PhotoPreviewKind
{
    // 按文件扩展名(不区分大小写)匹配,含 Live Photo(livp)
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "gif", "bmp", "webp", "heic",
        "tif", "tiff", "svg", "livp",
    };

    public static bool IsImage(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        // Folders are always rejected, even one named like "a.jpg". Ext is matched without a dot,
        // ignoring case, so "JPG" matches but ".jpg" would not.
        return !item.IsFolder && ImageExtensions.Contains(item.Ext);
    }
}
