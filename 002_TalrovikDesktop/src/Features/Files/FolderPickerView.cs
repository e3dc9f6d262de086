/*
 * Lays out a folder-picker panel in code and drives it from a FolderPickerViewModel set as its
 * data context. Bindings show the error text and the child folder list. The breadcrumb and the
 * confirm button's enabled state are rebuilt by hand whenever the view model's Path or CanPick
 * changes. Clicking a crumb, a recent entry or a folder row opens that folder through the view
 * model. The host supplies recent targets through RecentTargets and is only notified, through
 * callbacks, of picks, recordings and removals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// Picks a cloud folder over <see cref="FolderPickerViewModel"/>: breadcrumb, recent targets (move/copy),
/// child folders, new folder, confirm. The host shows it in a sheet and closes it from OnPick/OnDismiss.
/// </summary>
public sealed class FolderPickerView : UserControl
{
    /// <summary>
    /// In this view the mode only selects the title text.
    /// </summary>
    public enum Mode { Move, Copy, Select, BatchExtractTarget }

    private readonly TextBlock _title = new() { FontSize = 15, FontWeight = FontWeight.SemiBold };
    private readonly StackPanel _crumbs = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
    private readonly WrapPanel _recent = new();
    private readonly TextBox _newName = new() { Width = 180 };
    private readonly Button _confirm = new() { Content = L.T("确定") };
    private FolderPickerViewModel? _vm;
    private IReadOnlyList<RecentTargetFolders.Entry> _recentTargets = [];

    /// <summary>
    /// Read when a view model is attached, so it must be set before DataContext for the title to
    /// match.
    /// </summary>
    public Mode PickerMode { get; init; } = Mode.Select;
    public int SelectedItemCount { get; init; }
    public Action? OnDismiss { get; init; }
    public Action<string>? OnPick { get; init; }
    public Action<string, string>? OnRecordRecent { get; set; }
    public Action<string>? OnRemoveRecent { get; set; }

    public IReadOnlyList<RecentTargetFolders.Entry> RecentTargets
    {
        get => _recentTargets;
        // Null becomes an empty list, and the buttons are rebuilt at once; after OnRemoveRecent
        // the host has to assign a new list for the row to disappear.
        set { _recentTargets = value ?? []; RebuildRecent(); }
    }

    public FolderPickerView()
    {
        _newName.Watermark = L.T("新建文件夹");
        var error = new TextBlock { Foreground = Brushes.IndianRed };
        error.Bind(TextBlock.TextProperty, new Binding(nameof(FolderPickerViewModel.ErrorMessage)));
        // Each FileItem row is built by FolderRow.
        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<FileItem>((item, _) => FolderRow(item), true) };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(FolderPickerViewModel.Folders)));

        var create = new Button { Content = L.T("新建") };
        create.Click += async (_, _) =>
        {
            // The name box is cleared only when creation returned an id; on failure the text stays
            // and the error appears through the ErrorMessage binding.
            if (_vm is not null && await _vm.CreateFolderAsync(_newName.Text ?? "") is not null) _newName.Text = "";
        };
        var cancel = new Button { Content = L.T("取消") };
        cancel.Click += (_, _) => OnDismiss?.Invoke();
        _confirm.Click += (_, _) =>
        {
            // Nothing happens without a view model or when the current folder is excluded, even if
            // the button is somehow still enabled.
            if (_vm is not { CanPick: true } vm) return;
            // The recent entry is recorded before OnPick, so it is stored before the host closes
            // the sheet.
            OnRecordRecent?.Invoke(vm.CurrentId, vm.CurrentName);
            OnPick?.Invoke(vm.CurrentId);
        };
        var footer = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        footer.Children.Add(cancel);
        footer.Children.Add(_confirm);
        var newRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { _newName, create } };

        var top = new StackPanel { Spacing = 8, Children = { _title, _recent, _crumbs, error } };
        var bottom = new StackPanel { Spacing = 8, Children = { newRow, footer } };
        var root = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(bottom);
        // Added last so the DockPanel gives the scrolling list the space left between top and
        // bottom.
        root.Children.Add(new ScrollViewer { Content = list, Margin = new Thickness(0, 8) });
        Content = root;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous view model so its changes no longer rebuild this view.
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as FolderPickerViewModel;
        if (_vm is null) return;
        _vm.PropertyChanged += OnVmChanged;
        _title.Text = PickerMode switch
        {
            Mode.Move => L.F("移动 {0} 项到", SelectedItemCount),
            Mode.Copy => L.F("复制 {0} 项到", SelectedItemCount),
            Mode.BatchExtractTarget => L.T("解压到"),
            _ => L.T("选择文件夹"),
        };
        RebuildCrumbs();
        // Starts the first load without awaiting it; load failures show up as ErrorMessage.
        _ = _vm.StartAsync();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Path changes after each successful open, and CanPick is raised then too, so this keeps
        // crumbs and confirm in step.
        if (e.PropertyName is nameof(FolderPickerViewModel.Path) or nameof(FolderPickerViewModel.CanPick)) RebuildCrumbs();
    }

    private void RebuildCrumbs()
    {
        _crumbs.Children.Clear();
        if (_vm is null) return;
        // Confirm has no binding, so its enabled state is refreshed here together with the crumbs.
        _confirm.IsEnabled = _vm.CanPick;
        foreach (var node in _vm.Path)
        {
            // A separator is added only before the second and later crumbs.
            if (_crumbs.Children.Count > 0) _crumbs.Children.Add(new TextBlock { Text = "›", VerticalAlignment = VerticalAlignment.Center });
            var crumb = new Button { Content = new TextBlock { Text = node.Name }, Background = Brushes.Transparent };
            crumb.Click += (_, _) => _ = _vm?.OpenAsync(node.Id);
            _crumbs.Children.Add(crumb);
        }
    }

    private void RebuildRecent()
    {
        _recent.Children.Clear();
        foreach (var entry in _recentTargets)
        {
            var go = new Button { Content = new TextBlock { Text = entry.Name } };
            go.Click += (_, _) => _ = _vm?.OpenAsync(entry.Id);
            var remove = new Button { Content = "×" };
            remove.Click += (_, _) => OnRemoveRecent?.Invoke(entry.Id);
            _recent.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 6, 4), Children = { go, remove } });
        }
    }

    private Control FolderRow(FileItem? item)
    {
        // A null item renders as an empty panel.
        if (item is null) return new Panel();
        var open = new Button
        {
            Content = new TextBlock { Text = item.Name },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
        };
        open.Click += (_, _) => _ = _vm?.OpenAsync(item.Id);
        return open;
    }
}
