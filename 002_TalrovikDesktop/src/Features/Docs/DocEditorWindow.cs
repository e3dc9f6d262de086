using System;
using Avalonia.Controls;
using Talrovik.Desktop.Features.Main;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Docs;

/// <summary>
/// 文档预览 / 在线编辑窗口：在应用的网页窗口里打开 <see cref="DocEditorUrls"/> 生成的页面。
/// </summary>
public static class DocEditorWindow
{
    public static Window Present(AppServices services, FileItem item, string title, Uri url,
        Action<FileItem>? onDownload, Action<FileItem>? onShare = null, Window? owner = null) =>
        AppWebWindow.Present(title, url, services, owner);
}
