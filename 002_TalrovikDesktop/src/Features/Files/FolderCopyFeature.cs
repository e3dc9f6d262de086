/*
 * Writes exported folder-tree text to the app clipboard and returns true or false instead of
 * throwing: false for no clipboard, empty text or a failed write.
 */
using System;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 目录树导出结果的「复制」：把文本写入系统剪贴板，失败由返回值告知调用方（弹错误提示）。
/// </summary>
public static class FolderCopyFeature
{
    /// <summary>写入剪贴板；没有可用的剪贴板或写入抛错时返回 false。</summary>
    public static bool CopyText(string text)
    {
        var clipboard = AppServices.Instance?.Clipboard;
        if (clipboard is null || string.IsNullOrEmpty(text)) return false;
        try
        {
            clipboard.WriteText(text);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
