/*
 * Builds the Files view's bars in code: toolbar and icon buttons, the selection action bar, the
 * uploading banner, the return-to-search and return-to-history bars, and the strip of shortcut
 * folder pills. Each Rebuild method first clears its host panel, then adds a newly built control
 * only when the view model exists and its state calls for it, so a rebuild never stacks old
 * children. Hover looks come from swapping Background in PointerEntered and PointerExited
 * handlers, with the brushes resolved when the button is built. The selection bar shows as many
 * operations inline as SplitInlineOpCount allows for the current width and moves the rest into a
 * flyout. Shortcut failures are filtered: cancellations stay silent, expired sessions go to the
 * environment, and other errors become a toast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

public partial class FilesView
{
    /// <summary>
    /// Primary buttons draw white content on the X115.Brand brush and hover to X115.BrandHover,
    /// while others are transparent and hover to X115.BtnHoverBg. Setting menu adds a 12px down
    /// arrow after the title.
    /// </summary>
    private Button BuildToolButton(string title, ClientIconAsset asset, bool primary, Action action, bool menu = false)
    {
        IBrush foreground = primary ? Brushes.White : Brush("X115.TextMain");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new ClientIcon { Asset = asset, Size = 16, Foreground = foreground });
        content.Children.Add(new TextBlock { Text = title, FontSize = CrumbFontSize, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center });
        if (menu)
        {
            content.Children.Add(new ClientIcon { Asset = ClientIconAsset.ArrowDown, Size = 12, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center });
        }

        IBrush normal = primary ? Brush("X115.Brand") : Brushes.Transparent;
        IBrush hover = primary ? Brush("X115.BrandHover") : Brush("X115.BtnHoverBg");
        var button = new Button
        {
            Content = content,
            Background = normal,
            BorderThickness = default,
            Padding = new Thickness(11, 0),
            Height = 32,
            CornerRadius = new CornerRadius(8),
            VerticalAlignment = VerticalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        button.PointerEntered += (_, _) => button.Background = hover;
        button.PointerExited += (_, _) => button.Background = normal;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Active icons are tinted with X115.Brand and inactive ones with X115.IconBtn. The call passes
    /// no showBackground argument, so the background rules of the other overload apply with their
    /// default.
    /// </summary>
    private Button BuildIconButton(ClientIconAsset asset, string tooltip, bool active, Action action)
    {
        var icon = new ClientIcon { Asset = asset, Size = 18, Foreground = active ? Brush("X115.Brand") : Brush("X115.IconBtn") };
        return BuildIconButton(icon, tooltip, active, action);
    }

    /// <summary>
    /// An active button with showBackground keeps X115.ActiveBg and gets no hover handlers, so
    /// pointer movement cannot wipe out the active look. With showBackground false, the button
    /// stays transparent and has no hover effect at all.
    /// </summary>
    private Button BuildIconButton(Control icon, string tooltip, bool active, Action action, bool showBackground = true)
    {
        IBrush normal = showBackground && active ? Brush("X115.ActiveBg") : Brushes.Transparent;
        var button = new Button
        {
            Content = icon,
            Background = normal,
            BorderThickness = default,
            Padding = default,
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        ToolTip.SetTip(button, tooltip);
        if (showBackground && !active)
        {
            button.PointerEntered += (_, _) => button.Background = Brush("X115.BtnHoverBg");
            button.PointerExited += (_, _) => button.Background = normal;
        }

        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The operations, the inline split and the selected items are all fixed at build time. The bar
    /// therefore reflects the width and selection as they were when it was last built.
    /// </summary>
    private Border BuildSelectionBar(FilesViewModel vm)
    {
        var bar = new Border { Background = Brush("X115.ActiveBg") };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0) };
        row.Children.Add(new TextBlock
        {
            Text = Talrovik.Desktop.Localization.L.F("已选 {0} 项", vm.Selection.Count),
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("X115.Brand"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        var selected = SelectedItems(vm);
        List<SelectionOp> ops = BuildSelectionOps(vm, selected);
        // Before layout, Bounds.Width is 0, and SplitInlineOpCount then returns every title, so
        // all operations appear inline.
        int inline = SplitInlineOpCount(ops.Select(op => op.Title).ToList(), Bounds.Width);
        for (int i = 0; i < inline; i++)
        {
            SelectionOp op = ops[i];
            row.Children.Add(BuildSelBarButton(op.Title, op.Icon, danger: false, op.Action));
        }

        // The overflow button's own action does nothing; clicking it opens the attached
        // MenuFlyout. The flyout holds the operations past the inline count plus whatever
        // BuildSelectionMoreEntries adds for this selection.
        var moreButton = BuildSelBarButton(Talrovik.Desktop.Localization.L.T("更多"), ClientIconAsset.ArrowDown, danger: false, () => { });
        var moreFlyout = new MenuFlyout();
        foreach (Control entry in BuildSelectionMoreEntries(vm, selected, ops.Skip(inline).ToList()))
        {
            moreFlyout.Items.Add(entry);
        }
        moreButton.Flyout = moreFlyout;
        row.Children.Add(moreButton);

        row.Children.Add(new Border { Width = 1, Height = 18, Background = Brush("X115.Divider"), Margin = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center });
        // Delete never goes into the overflow and always uses the danger style. Its label switches
        // when the list is a history list, and it confirms against the selection captured above.
        row.Children.Add(BuildSelBarButton(vm.IsHistoryList ? Talrovik.Desktop.Localization.L.T("删除记录") : Talrovik.Desktop.Localization.L.T("删除"), ClientIconAsset.Delete, danger: true, () => ConfirmDelete(vm, selected)));

        var clear = PlainButton(Text("取消选择", 12, "X115.Brand").Loc(), null);
        clear.Margin = new Thickness(8, 0, 0, 0);
        clear.HorizontalAlignment = HorizontalAlignment.Right;
        // This replaces Selection with a new empty set rather than emptying the existing one.
        clear.Click += (_, _) => vm.Selection = new HashSet<string>();
        row.Children.Add(clear);
        bar.Child = row;
        return bar;
    }

    /// <summary>
    /// This is a greedy fit. Each title is given an estimated width of 44 + 14 per character + 4,
    /// and titles are counted in order until the next one would exceed width minus 325, floored at
    /// 0. The loop stops at the first title that does not fit, so a shorter title later in the list
    /// is never pulled forward. For example, a width of 600 gives a budget of 275, and
    /// two-character titles cost 76 each. Three fit for 228, and a fourth would reach 304, so the
    /// result is 3.
    /// </summary>
    internal static int SplitInlineOpCount(IReadOnlyList<string> titles, double width)
    {
        // A width of zero or less means the bar has not been measured yet. In that case all titles
        // are placed inline.
        if (width <= 0)
        {
            return titles.Count;
        }

        double budget = Math.Max(0, width - 325);
        double used = 0;
        int count = 0;
        foreach (string title in titles)
        {
            int buttonWidth = 44 + title.Length * 14 + 4;
            if (used + buttonWidth > budget)
            {
                break;
            }

            used += buttonWidth;
            count++;
        }

        return count;
    }

    /// <summary>
    /// Danger buttons draw with X115F.DangerAction and hover to X115F.DangerHoverBg. Others use
    /// X115.Brand and X115F.SelHoverBg, and both kinds return to transparent on pointer exit.
    /// </summary>
    private Button BuildSelBarButton(string title, ClientIconAsset asset, bool danger, Action action)
    {
        string color = danger ? "X115F.DangerAction" : "X115.Brand";
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(Icon(asset, 14, color));
        content.Children.Add(Text(title, 12, color));
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = default,
            Padding = new Thickness(10, 0),
            Height = 28,
            CornerRadius = new CornerRadius(6),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        IBrush hover = Brush(danger ? "X115F.DangerHoverBg" : "X115F.SelHoverBg");
        button.PointerEntered += (_, _) => button.Background = hover;
        button.PointerExited += (_, _) => button.Background = Brushes.Transparent;
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The host is cleared before the checks, so a missing view model or a count of zero leaves the
    /// banner empty instead of stale.
    /// </summary>
    private void RebuildUploadingBanner()
    {
        UploadingBannerHost.Children.Clear();
        FilesViewModel? vm = Vm;
        if (vm is null || vm.UploadingToCurrentDirectoryCount <= 0)
        {
            return;
        }

        var label = Text(Talrovik.Desktop.Localization.L.F("正在上传 {0} 个文件", vm.UploadingToCurrentDirectoryCount), 12, "X115.Meta");
        label.HorizontalAlignment = HorizontalAlignment.Left;
        UploadingBannerHost.Children.Add(new Border
        {
            Height = 28,
            Padding = new Thickness(16, 0),
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Brush("X115.Divider"),
            Child = label
        });
    }

    /// <summary>
    /// Both hosts are emptied before anything else, so each bar disappears unless its condition
    /// still holds on this rebuild.
    /// </summary>
    private void RebuildReturnBars()
    {
        ReturnSearchHost.Children.Clear();
        ReturnHistoryHost.Children.Clear();
        FilesViewModel? vm = Vm;
        if (vm is null)
        {
            return;
        }

        // The search return bar appears only while a keyword is remembered and the view is not
        // showing search results. Closing it sets the keyword to empty, which fails this test on
        // the next rebuild.
        if (vm.SearchReturnKeyword.Length > 0 && !vm.IsSearchResult)
        {
            ReturnSearchHost.Children.Add(BuildReturnBar(
                Talrovik.Desktop.Localization.L.F("返回搜索“{0}”结果", vm.SearchReturnKeyword),
                ClientIconAsset.Search,
                () => vm.ReturnToSearchAsync(),
                () => vm.SearchReturnKeyword = ""));
        }

        // The history bar needs three things: the pending flag, a view other than the history
        // list, and a non-null HistoryKindValue, whose value picks the title. Closing it clears
        // the pending flag.
        if (vm.HistoryReturnPending && !vm.IsHistoryList && vm.HistoryKindValue is { } kind)
        {
            ReturnHistoryHost.Children.Add(BuildReturnBar(Talrovik.Desktop.Localization.L.F("返回{0}", HistoryTitle(kind)), ClientIconAsset.Recently, () => vm.ReturnToHistoryListAsync(), () => vm.HistoryReturnPending = false));
        }
    }

    /// <summary>
    /// The grid puts the back button in the first Auto column and the close button right-aligned in
    /// the last Auto column. The star column between them absorbs the remaining width.
    /// </summary>
    private Border BuildReturnBar(string title, ClientIconAsset icon, Action onReturn, Action onClose)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(16, 0) };
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Icon(ClientIconAsset.ArrowLeft, 12, "X115.Brand"));
        left.Children.Add(Icon(icon, 12, "X115.Brand"));
        left.Children.Add(Text(title, CrumbFontSize, "X115.Brand"));
        var backButton = PlainButton(left, null);
        backButton.Click += (_, _) => onReturn();
        Grid.SetColumn(backButton, 0);
        grid.Children.Add(backButton);

        var close = PlainButton(BuildXMark(11, "X115.Meta"), null).LocTip("关闭");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.Click += (_, _) => onClose();
        Grid.SetColumn(close, 2);
        grid.Children.Add(close);

        return new Border
        {
            Height = 36,
            Padding = default,
            Background = Brush("X115.ActiveBg"),
            BorderBrush = Brush("X115.Divider"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = grid
        };
    }

    /// <summary>
    /// The strip is hidden when there are no shortcuts and in the search-result, starred-only and
    /// history-list views.
    /// </summary>
    private void RebuildShortcuts()
    {
        ShortcutsHost.Children.Clear();
        FilesViewModel? vm = Vm;
        if (vm is null || _shortcuts.Items.Count == 0 || vm.IsSearchResult || vm.StarredOnly || vm.IsHistoryList)
        {
            return;
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 10, 16, 2) };
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = row,
        };
        // The drag helper is replaced on every rebuild. Pill clicks read its ClickSuppressed flag,
        // so they always consult the current scroller.
        _shortcutDrag = HorizontalDragScroll.Attach(scroller);
        foreach (ShortcutFolder shortcut in _shortcuts.Items)
        {
            row.Children.Add(BuildShortcutPill(vm, shortcut));
        }

        ShortcutsHost.Children.Add(scroller);
    }

    private Button BuildShortcutPill(FilesViewModel vm, ShortcutFolder shortcut)
    {
        // The active state is computed once when the pill is built. The hover handlers skip active
        // pills so that X115.ActiveBg stays in place.
        bool active = vm.CurrentDirectoryId == shortcut.Id;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(FileTypeThumb.Folder(16, shortcut.Name));
        var nameText = Text(shortcut.Name, 12, active ? "X115.Brand" : "X115.TextMain", active ? FontWeight.SemiBold : FontWeight.Normal);
        nameText.MaxWidth = 96;
        nameText.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        content.Children.Add(nameText);
        ToolTip.SetTip(content, shortcut.Name);
        var pill = new Button
        {
            Content = content,
            Height = 28,
            Padding = new Thickness(8, 0, 12, 0),
            CornerRadius = new CornerRadius(14),
            Background = Brush(active ? "X115.ActiveBg" : "X115.SearchBg"),
            BorderThickness = default,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        pill.PointerEntered += (_, _) => { if (!active) pill.Background = Brush("X115.BtnHoverBg"); };
        pill.PointerExited += (_, _) => { if (!active) pill.Background = Brush("X115.SearchBg"); };
        pill.Click += (_, _) =>
        {
            // When a press turns into a horizontal drag-scroll, the release still raises Click.
            // This check keeps that release from opening the folder.
            if (_shortcutDrag?.ClickSuppressed == true)
            {
                return;
            }

            _ = vm.OpenDirectoryAsync(shortcut.Id);
        };
        var menu = new ContextMenu();
        var open = new MenuItem { Header = Talrovik.Desktop.Localization.L.T("打开") };
        // The context menu's open entry does not check ClickSuppressed; only the pill's own Click
        // is guarded against drags.
        open.Click += (_, _) => _ = vm.OpenDirectoryAsync(shortcut.Id);
        menu.Items.Add(open);
        var remove = new MenuItem { Header = Talrovik.Desktop.Localization.L.T("取消快捷入口") };
        remove.Click += (_, _) => _shortcuts.Remove(shortcut.Id);
        menu.Items.Add(remove);
        pill.ContextMenu = menu;
        return pill;
    }

    /// <summary>
    /// The on flag only chooses the wording of the failure text. Cancellation, whether an
    /// OperationCanceledException or an ApiException marked IsCancelled, produces no message. A
    /// session-expired ApiException is handed to the environment instead of shown as a toast.
    /// </summary>
    private void ReportShortcutFailure(bool on, Exception error)
    {
        FilesViewModel? vm = Vm;
        if (vm is null || error is OperationCanceledException || error is Zalbelor.Net.Networking.ApiException { IsCancelled: true })
        {
            return;
        }

        if (error is Zalbelor.Net.Networking.ApiException { IsSessionExpired: true })
        {
            vm.Environment.OnSessionExpired();
            return;
        }

        vm.ShowToast(ShortcutFailureText(on, error), true);
    }

    /// <summary>
    /// An ApiException supplies its LocalizedMessage, and any other exception supplies Message. A
    /// Server-kind error with a non-blank message is returned as it is. Everything else gets a set
    /// or unset failure prefix chosen by on. For example, a non-API error with the message
    /// "timeout" and on true yields the set-failure prefix followed by "timeout".
    /// </summary>
    internal static string ShortcutFailureText(bool on, Exception error)
    {
        string message = error is Zalbelor.Net.Networking.ApiException api ? api.LocalizedMessage : error.Message;
        if (error is Zalbelor.Net.Networking.ApiException { Kind: Zalbelor.Net.Networking.ApiErrorKind.Server } && !string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        return (on ? Talrovik.Desktop.Localization.L.T("设置快捷入口失败：") : Talrovik.Desktop.Localization.L.T("取消快捷入口失败：")) + message;
    }
}
