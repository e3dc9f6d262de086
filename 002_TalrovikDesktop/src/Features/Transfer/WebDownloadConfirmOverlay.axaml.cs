/*
 * Shows a confirmation overlay for a pending web download whenever the coordinator's Context is
 * non-null, and hides it when Context is null. Attach subscribes to the coordinator's
 * PropertyChanged and renders once. After that, each Context change rebuilds the view from
 * scratch. On a UID mismatch, only the title, the mismatch message and a full-width cancel button
 * are shown. Otherwise folder rows, then file rows, are listed under a summary of the item count
 * and the download directory.
 */
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Transfer;

// 网页下载确认弹窗：监听 WebDownloadCoordinator.Context，有待确认的内容时显示。
public partial class WebDownloadConfirmOverlay : UserControl
{
    private WebDownloadCoordinator? _coordinator;
    private AppServices? _services;

    public WebDownloadConfirmOverlay()
    {
        InitializeComponent();
        // The value methods all handle a null coordinator and null services, so they can run
        // before Attach.
        LocBindings.LocText(TitleText, TitleValue);
        LocBindings.LocText(MismatchText, MismatchValue);
        LocBindings.Bind(SummaryText, MiddleEllipsisTextBlock.FullTextProperty, SummaryValue);
    }

    public void Attach(WebDownloadCoordinator coordinator, AppServices services)
    {
        ArgumentNullException.ThrowIfNull(coordinator);
        ArgumentNullException.ThrowIfNull(services);
        // Detach from the previous coordinator so that re-attaching leaves only the new one
        // driving Render.
        if (_coordinator is not null)
        {
            _coordinator.PropertyChanged -= OnCoordinatorPropertyChanged;
        }

        _coordinator = coordinator;
        _services = services;
        _coordinator.PropertyChanged += OnCoordinatorPropertyChanged;
        Render();
    }

    private void OnCoordinatorPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name conventionally means that every property changed, so it also
        // triggers a render.
        if (e.PropertyName is null or nameof(WebDownloadCoordinator.Context))
        {
            Render();
        }
    }

    private string TitleValue()
    {
        var context = _coordinator?.Context;
        return context is { UidMismatch: true }
            ? L.T("账号不一致")
            : L.T("从网页下载");
    }

    private string MismatchValue()
    {
        // The session's user id is preferred, with CurrentUser as a fallback; if neither is set,
        // the localized "not logged in" text is shown instead.
        var current = _services?.SessionStore.Session?.UserId ?? _services?.CurrentUser?.UserId;
        var currentText = current is { } uid
            ? uid.ToString(CultureInfo.InvariantCulture)
            : L.T("未登录");
        return L.F("网页登录的账号与客户端当前账号（{0}）不一致，请在网页或客户端切换到同一账号后重试。", currentText);
    }

    private string SummaryValue()
    {
        // Before Attach, this yields count 0 and an empty path; with ItemCount 3 it formats "共 3
        // 项，保存到：" followed by the current directory.
        var count = _coordinator?.Context?.ItemCount ?? 0;
        var path = _services?.DownloadDirectory.Current ?? string.Empty;
        return L.F("共 {0} 项，保存到：{1}", count, path);
    }

    private void Render()
    {
        var context = _coordinator?.Context;
        IsVisible = context is not null;
        if (context is null)
        {
            ItemsPanel.Children.Clear();
            return;
        }

        var mismatch = context.UidMismatch;
        MismatchText.IsVisible = mismatch;
        ListContainer.IsVisible = !mismatch;
        SummaryText.IsVisible = !mismatch;
        ConfirmButton.IsVisible = !mismatch;
        // With Confirm hidden, Cancel spans all three columns to fill the button row.
        Grid.SetColumnSpan(CancelButton, mismatch ? 3 : 1);

        TitleText.Text = TitleValue();
        if (mismatch)
        {
            MismatchText.Text = MismatchValue();
            // Rows from an earlier non-mismatch context are cleared so they do not reappear later.
            ItemsPanel.Children.Clear();
            return;
        }

        SummaryText.FullText = SummaryValue();
        ItemsPanel.Children.Clear();

        foreach (var folder in context.Folders)
        {
            ItemsPanel.Children.Add(MakeRow(
                FileTypeIcon.IconName(isFolder: true, string.Empty), folder.Name ?? L.F("文件夹（{0}）", folder.Cid)));
        }

        foreach (var file in context.Files)
        {
            // An unnamed file shows its PickCode, and the icon is chosen from that string's
            // extension.
            var name = file.Name ?? file.PickCode;
            ItemsPanel.Children.Add(MakeRow(
                FileTypeIcon.IconName(isFolder: false, ExtensionWithoutDot(name)), name));
        }
    }

    private static Grid MakeRow(string iconName, string name)
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,8,*"),
        };

        var icon = new FileTypeIconView
        {
            IconName = iconName,
            Size = 22,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(icon, 0);
        row.Children.Add(icon);

        var label = new TextBlock
        {
            Text = name,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        };
        // The foreground follows the resource observable, so it updates when that resource
        // changes.
        label.Bind(
            TextBlock.ForegroundProperty,
            label.GetResourceObservable("X115.TextMain"));
        Grid.SetColumn(label, 2);
        row.Children.Add(label);

        return row;
    }

    private static string ExtensionWithoutDot(string fileName)
    {
        var ext = System.IO.Path.GetExtension(fileName);
        // "a.tar.gz" gives ".gz", and slicing off the dot yields "gz"; a name without an extension
        // gives an empty string.
        return ext.Length <= 0 ? string.Empty : ext[1..];
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        _coordinator?.Dismiss();
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        // The task is discarded, so the handler returns at once and the overlay changes only when
        // the coordinator raises a Context change.
        _ = _coordinator?.ConfirmAsync();
    }
}
