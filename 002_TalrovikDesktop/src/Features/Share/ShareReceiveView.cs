/*
 * Builds the receive-share sheet in code and throws away and recreates the whole visual tree
 * whenever the bound view model reports a change to a watched property. Assigning the DataContext
 * subscribes to the view model and calls Start, which begins checking the access code. Rebuild
 * then shows either the access-code gate or the file browser, depending on NeedsCode. Handlers
 * never edit controls directly: they call view-model methods and rely on the property change that
 * follows to trigger the next rebuild. The folder picker briefly replaces Content, and its dismiss
 * and pick callbacks restore the sheet by calling Rebuild.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Sharing;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Share;

/// <summary>
/// 接收分享面板（<see cref="ShareReceiveViewModel"/>）：接收码输入框，或分享者与标题、路径、可勾选的文件列表、
/// 保存目标与「保存到网盘」。界面在视图模型属性变化时重建。
/// </summary>
public sealed class ShareReceiveView : UserControl
{
    /// <summary>
    /// Only these property names cause a redraw. Owner, Info and TotalCount show correctly only
    /// because they are assigned in the same dispatch as Files. A newly displayed property that
    /// changes on its own must be added here, or the sheet will keep showing its old value.
    /// </summary>
    private static readonly HashSet<string> Watched =
    [
        nameof(ShareReceiveViewModel.NeedsCode), nameof(ShareReceiveViewModel.CodeError), nameof(ShareReceiveViewModel.IsLoading),
        nameof(ShareReceiveViewModel.ErrorMessage), nameof(ShareReceiveViewModel.Toast), nameof(ShareReceiveViewModel.Files),
        nameof(ShareReceiveViewModel.Path), nameof(ShareReceiveViewModel.Selected), nameof(ShareReceiveViewModel.TargetName),
        nameof(ShareReceiveViewModel.IsReceiving), nameof(ShareReceiveViewModel.Received),
    ];

    /// <summary>
    /// Remembers the subscribed view model so the handler can be detached when the DataContext
    /// changes; otherwise an old model would keep rebuilding this view.
    /// </summary>
    private ShareReceiveViewModel? _vm;

    /// <summary>
    /// Called by the close button, and after "go view" once navigation has been requested; the host
    /// decides how the sheet is dismissed.
    /// </summary>
    public Action? OnClose { get; set; }

    public ShareReceiveView()
    {
        Width = ShareMetrics.ReceiveSheetWidth;
        Height = ShareMetrics.ReceiveSheetHeight;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous model before replacing it, so only one model drives rebuilds at
        // a time.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as ShareReceiveViewModel;
        if (_vm is not null)
        {
            _vm.PropertyChanged += OnVmChanged;
            // Start runs on every assignment of a ShareReceiveViewModel, so assigning the same
            // model again checks the code again.
            _vm.Start();
        }
        // Rebuild also runs when the DataContext is not a ShareReceiveViewModel; in that case only
        // the nav bar and a hidden toast are drawn.
        Rebuild();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null PropertyName (all properties changed) is ignored, not treated as a full refresh.
        if (e.PropertyName is { } name && Watched.Contains(name)) Rebuild();
    }

    private IBrush Brush(string key) => this.ResourceBrush(key);

    /// <summary>
    /// Every text label trims with a character ellipsis, so long names never wrap.
    /// </summary>
    private TextBlock Text(string text, double size, string colorKey, FontWeight weight = FontWeight.Normal) =>
        new() { Text = text, FontSize = size, Foreground = Brush(colorKey), FontWeight = weight, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Recreates every control from view-model state. Scroll position is lost on each call, and
    /// text typed in the gate box but not yet submitted is reset to vm.ReceiveCode whenever any
    /// watched property changes.
    /// </summary>
    private void Rebuild()
    {
        var vm = _vm;
        var root = new DockPanel();
        var close = new Button { Content = "✕", Width = ShareMetrics.ReceiveNavCloseHitSize, Height = ShareMetrics.ReceiveNavCloseHitSize, Padding = new Thickness(0) };
        close.Click += (_, _) => OnClose?.Invoke();
        var nav = new DockPanel { Height = ShareMetrics.ReceiveNavBarHeight, Margin = new Thickness(ShareMetrics.ReceiveNavBarHorizontalPadding, 0) };
        // In a DockPanel the docked children must come before the fill child: the close button
        // docks right, and the title, added last, takes the remaining width.
        DockPanel.SetDock(close, Dock.Right);
        nav.Children.Add(close);
        nav.Children.Add(Text(L.T("接收分享"), ShareMetrics.ReceiveNavTitleFontSize, "X115.TextMain", FontWeight.Medium).Also(t => t.VerticalAlignment = VerticalAlignment.Center));
        DockPanel.SetDock(nav, Dock.Top);
        root.Children.Add(nav);
        if (vm is not null)
        {
            // The error bar docks at the top, below the nav bar, because it is added after the
            // nav.
            if (vm.ErrorMessage is { } error)
            {
                var bar = Text(error, 12, "X115FS.DangerAction");
                bar.Margin = new Thickness(16, 4);
                DockPanel.SetDock(bar, Dock.Top);
                root.Children.Add(bar);
            }
            // Added last, so the gate or browser fills the space left under the nav and error
            // bars.
            root.Children.Add(vm.NeedsCode ? BuildGate(vm) : BuildBrowser(vm));
        }
        // The Panel stacks the toast on top of the content; the toast is always built and hidden
        // when there is no text.
        Content = new Border
        {
            Background = Brush("X115.Surface"),
            CornerRadius = new CornerRadius(ShareMetrics.ReceiveQrCardCornerRadius),
            ClipToBounds = true,
            Child = new Panel { Children = { root, BuildToast(vm) } },
        };
    }

    /// <summary>
    /// Visible only while Toast is non-null; the view model clears it after a delay.
    /// </summary>
    private Control BuildToast(ShareReceiveViewModel? vm) => new Border
    {
        IsVisible = vm?.Toast is not null,
        Background = Brush("X115.TextMain"),
        CornerRadius = new CornerRadius(6),
        Padding = new Thickness(12, 6),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Top,
        Margin = new Thickness(0, ShareMetrics.ReceiveToastTopMargin, 0, 0),
        Child = new TextBlock { Text = vm?.Toast ?? "", Foreground = Brushes.White, FontSize = 12 },
    };

    /// <summary>
    /// The box is capped at GateSlotCount characters, and the submit button is disabled while a
    /// check or load is running. The hint shows CodeError in the danger color when present,
    /// otherwise the default hint in the muted color.
    /// </summary>
    private Control BuildGate(ShareReceiveViewModel vm)
    {
        var box = new TextBox
        {
            Text = vm.ReceiveCode, MaxLength = ShareMetrics.GateSlotCount, Width = ShareMetrics.GateSubmitWidth,
            FontSize = ShareMetrics.GateCharFontSize, HorizontalContentAlignment = HorizontalAlignment.Center,
            PlaceholderText = L.T("请输入访问码"),
        };
        var submit = new Button
        {
            Content = L.T("提取文件"), Width = ShareMetrics.GateSubmitWidth, Height = ShareMetrics.GateSubmitHeight,
            FontSize = ShareMetrics.GateSubmitFontSize, HorizontalContentAlignment = HorizontalAlignment.Center, IsEnabled = !vm.IsLoading,
        };
        // The task is discarded here because SubmitCodeAsync catches its own exceptions and always
        // resets IsLoading.
        submit.Click += (_, _) => _ = vm.SubmitCodeAsync(box.Text ?? "");
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Text(L.T("请输入访问码"), ShareMetrics.GateTitleFontSize, "X115.TextMain", FontWeight.Medium)
                    .Also(t => t.Margin = new Thickness(0, 0, 0, ShareMetrics.GateTitleBottomPadding)),
                box,
                Text(vm.CodeError ?? L.T("访问码为4位数字或字母"), ShareMetrics.GateHintFontSize, vm.CodeError is null ? "X115.TextMuted" : "X115FS.DangerAction")
                    .Also(t => t.Margin = new Thickness(0, ShareMetrics.GateBoxesBottomPadding, 0, ShareMetrics.GateHintBottomPadding)),
                submit,
            },
        };
    }

    /// <summary>
    /// Docking order: header and breadcrumbs at the top, footer at the bottom, and the ScrollViewer
    /// added last so it fills the middle.
    /// </summary>
    private Control BuildBrowser(ShareReceiveViewModel vm)
    {
        var panel = new DockPanel();
        var header = new StackPanel { Margin = new Thickness(ShareMetrics.ReceiveHeaderHorizontalPadding, ShareMetrics.ReceiveHeaderVerticalPadding), Spacing = 2 };
        header.Children.Add(Text(vm.Info?.Title ?? "", ShareMetrics.ReceiveTitleFontSize, "X115.TextMain", FontWeight.Medium));
        header.Children.Add(Text(L.F("来自 {0} · 共 {1} 项", vm.Owner?.UserName ?? "", vm.TotalCount), ShareMetrics.ReceiveMetaFontSize, "X115.TextMuted"));
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        var crumbs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = ShareMetrics.ReceiveCrumbSpacing, Margin = new Thickness(ShareMetrics.ReceiveToolbarHorizontalPadding, ShareMetrics.ReceiveToolbarVerticalPadding) };
        // Checked only when at least one file is loaded and the count of selected ids equals the
        // count of loaded files. For example, 3 files with 3 selected is checked, and 0 files is
        // unchecked.
        var all = new CheckBox { IsChecked = vm.Files.Count > 0 && vm.Selected.Count == vm.Files.Count };
        all.Click += (_, _) => vm.ToggleSelectAll();
        crumbs.Children.Add(all);
        // Starts at -1 for the share-root crumb. With a Path of [A, B], this produces: root, ›, A,
        // ›, B.
        for (var i = -1; i < vm.Path.Count; i++)
        {
            // Copies the loop variable, because a for-loop variable is shared by all iterations
            // and every closure would otherwise see the final value.
            var index = i;
            var crumb = new Button { Content = new TextBlock { Text = i < 0 ? L.T("全部文件") : vm.Path[i].Name }, FontSize = ShareMetrics.ReceiveCrumbFontSize, Padding = new Thickness(4, 2) };
            crumb.Click += (_, _) => vm.GoToCrumb(index);
            // A separator goes before every crumb except the root.
            if (i >= 0) crumbs.Children.Add(Text("›", ShareMetrics.ReceiveCrumbFontSize, "X115.TextMuted").Also(t => t.VerticalAlignment = VerticalAlignment.Center));
            crumbs.Children.Add(crumb);
        }
        DockPanel.SetDock(crumbs, Dock.Top);
        panel.Children.Add(crumbs);

        var footer = BuildFooter(vm);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        var rows = new StackPanel();
        foreach (var file in vm.Files) rows.Children.Add(BuildRow(vm, file));
        // Shown only while fewer items are loaded than TotalCount reports.
        if (vm.HasMore)
        {
            var more = new Button { Content = L.T("加载更多"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8) };
            more.Click += (_, _) => _ = vm.LoadMoreAsync();
            rows.Children.Add(more);
        }
        panel.Children.Add(new ScrollViewer { Content = rows });
        return panel;
    }

    /// <summary>
    /// Each row's checkbox reflects whether the file's Fid is in Selected, and only folder rows
    /// react to a double-tap. The transparent background makes the whole row area hit-testable.
    /// </summary>
    private Control BuildRow(ShareReceiveViewModel vm, ShareDetailFile file)
    {
        var check = new CheckBox { IsChecked = vm.Selected.Contains(file.Fid), VerticalAlignment = VerticalAlignment.Center };
        check.Click += (_, _) => vm.ToggleSelect(file.Fid);
        var meta = file.IsFolder ? L.T("文件夹") : Formatters.FormatBytes(file.Size);
        var names = new StackPanel
        {
            Spacing = ShareMetrics.ReceiveRowNameStackSpacing, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                Text((file.IsFolder ? "📁 " : "📄 ") + file.Name, ShareMetrics.ReceiveRowNameFontSize, "X115.TextMain"),
                Text(meta, ShareMetrics.ReceiveRowMetaFontSize, "X115.TextMuted"),
            },
        };
        var row = new DockPanel { Height = ShareMetrics.ReceiveRowHeight, Margin = new Thickness(ShareMetrics.ReceiveRowHorizontalPadding, 0), Background = Brushes.Transparent };
        DockPanel.SetDock(check, Dock.Left);
        row.Children.Add(check);
        row.Children.Add(names);
        if (file.IsFolder) row.DoubleTapped += (_, _) => vm.OpenFolder(file);
        return row;
    }

    /// <summary>
    /// Swaps the sheet content for the picker. Either callback calls Rebuild to bring the sheet
    /// back. An empty folder name falls back to the root label.
    /// </summary>
    private void ShowFolderPicker(ShareReceiveViewModel vm, FolderPickerViewModel picker) => Content = new Border
    {
        Background = Brush("X115.Surface"),
        CornerRadius = new CornerRadius(ShareMetrics.ReceiveQrCardCornerRadius),
        Child = new FolderPickerView
        {
            DataContext = picker,
            OnDismiss = Rebuild,
            OnPick = id => { vm.SelectTarget(id, picker.CurrentName is { Length: > 0 } name ? name : L.T("根目录")); Rebuild(); },
        },
    };

    /// <summary>
    /// Footer layout: target label, a root chip (id "0"), a "change" button only when a picker
    /// factory is injected, up to three recent targets, and the save action.
    /// </summary>
    private Control BuildFooter(ShareReceiveViewModel vm)
    {
        var targets = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        targets.Children.Add(Text(L.F("保存到：{0}", vm.TargetName), 12, "X115.TextSub").Also(t => t.VerticalAlignment = VerticalAlignment.Center));
        var root = new Button { Content = L.T("根目录"), Height = ShareMetrics.ReceiveRecentChipHeight, Padding = new Thickness(ShareMetrics.ReceiveRecentChipHorizontalPadding, 0) };
        root.Click += (_, _) => vm.SelectTarget("0", L.T("根目录"));
        targets.Children.Add(root);
        if (vm.FolderPickerFactory is { } factory)
        {
            var change = new Button { Content = L.T("更改"), Height = ShareMetrics.ReceiveRecentChipHeight, Padding = new Thickness(ShareMetrics.ReceiveRecentChipHorizontalPadding, 0) };
            change.Click += (_, _) => ShowFolderPicker(vm, factory());
            targets.Children.Add(change);
        }
        // Take(3) limits the chips shown, whatever number of recent targets is stored.
        foreach (var recent in vm.LoadRecentTargets().Take(3))
        {
            var chip = new Button { Content = new TextBlock { Text = recent.Name }, Height = ShareMetrics.ReceiveRecentChipHeight, Padding = new Thickness(ShareMetrics.ReceiveRecentChipHorizontalPadding, 0) };
            chip.Click += (_, _) => vm.SelectTarget(recent.Id, recent.Name);
            targets.Children.Add(chip);
        }
        var save = new Button
        {
            Content = vm.IsReceiving ? L.T("保存中…") : vm.Selected.Count > 0 ? L.F("保存到网盘 ({0})", vm.Selected.Count) : L.T("保存到网盘"),
            MinWidth = ShareMetrics.ReceiveTransferButtonMinWidth, MinHeight = ShareMetrics.ReceiveTransferButtonMinHeight,
            IsEnabled = !vm.IsReceiving && vm.Files.Count > 0,
        };
        save.Click += (_, _) => vm.Receive();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { save } };
        if (vm.Received is not null)
        {
            var view = new Button { Content = L.T("去查看"), MinHeight = ShareMetrics.ReceiveTransferButtonMinHeight };
            view.Click += (_, _) => { vm.ViewReceived(); OnClose?.Invoke(); };
            // Inserted at index 0 so the view button sits to the left of save.
            actions.Children.Insert(0, view);
        }
        var bar = new DockPanel { Margin = new Thickness(ShareMetrics.ReceiveTransferBarHorizontalPadding, ShareMetrics.ReceiveTransferBarVerticalPadding) };
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        bar.Children.Add(targets);
        return bar;
    }
}

internal static class ShareViewExtensions
{
    /// <summary>Applies a change to a control inline and returns it.</summary>
    public static T Also<T>(this T control, Action<T> change)
    {
        change(control);
        return control;
    }
}
