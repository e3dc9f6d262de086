using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Talrovik.Desktop.Features.Main;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Docs;

/// <summary>
/// 文档预览 / 在线编辑窗口：在应用的网页窗口里打开 <see cref="DocEditorUrls"/> 生成的页面，
/// 页面上方是调用方给出的下载、分享按钮（未给出的不显示）。
/// </summary>
public static class DocEditorWindow
{
    public static Window Present(AppServices services, FileItem item, string title, Uri url,
        Action<FileItem>? onDownload, Action<FileItem>? onShare = null, Window? owner = null)
    {
        var window = AppWebWindow.Present(title, url, services, owner);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(8, 4) };
        if (onDownload is not null) bar.Children.Add(PanelUi.TextButton(L.T("下载"), () => onDownload(item)));
        // The share dialog is a sheet of the main window, so the main window comes to the front with it.
        if (onShare is not null) bar.Children.Add(PanelUi.TextButton(L.T("分享"), () => { onShare(item); MainWindowActivator.Raise(); }));
        // The bar goes just above the page, which is the window's last (filling) child.
        if (bar.Children.Count > 0 && window.Content is DockPanel page)
        {
            DockPanel.SetDock(bar, Dock.Top);
            page.Children.Insert(page.Children.Count - 1, bar);
        }
        return window;
    }
}
