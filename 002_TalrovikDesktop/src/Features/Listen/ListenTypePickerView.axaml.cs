/*
 * Builds a two-pane, multi-select type picker entirely in code, with top-level types on the left
 * and their categories on the right. Each area (header, selected bar, search, recents, left list,
 * right grid, footer) is rebuilt from scratch into its own host control. The DataContext may be a
 * listen or a watch picker view model, and the nested Model wraps whichever one is present so the
 * same builders serve both. User actions call the Model, which forwards them to the view model,
 * and its PropertyChanged events decide which areas are rebuilt. Add, rename, delete and error
 * prompts all share one dialog host, which is raised into the app overlay while the view is
 * attached.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Watch;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Avalonia.Controls.Primitives;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Watch;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>左类型 + 右分类，多选，带右键重命名/删除与二级弹窗；DataContext 为听或看的类型选择模型。</summary>
public partial class ListenTypePickerView : UserControl
{
    /// <summary>
    /// Wrapper that is recreated on every DataContext change. It is null when the DataContext is
    /// neither picker view model, and the builders then clear their hosts or show placeholder text.
    /// </summary>
    private Model? _vm;
    /// <summary>
    /// Makes sure LoadAsync starts at most once per control. Nothing resets it on a DataContext
    /// change, so a model assigned after the first load is not loaded from here.
    /// </summary>
    private bool _loadTriggered;

    public ListenTypePickerView()
    {
        InitializeComponent();
        // Brushes are resolved from resources when each element is built, so a theme switch needs
        // a full RebuildAll to pick up the new colors.
        Talrovik.Desktop.UI.ThemeVariantRebuild.RebuildOnThemeVariantChange(this, RebuildAll);
    }
    /// <summary>
    /// Receives the model's Selected set, after the recents have been saved.
    /// </summary>
    public Action<IReadOnlySet<int>>? OnConfirm { get; set; }
    /// <summary>
    /// Invoked only by the close button in the header.
    /// </summary>
    public Action? OnCancel { get; set; }
    public Zalbelor.Net.Networking.ApiClient? ApiClient { get; set; }

    private Model? Vm => _vm;

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the old source before the wrapper is replaced, so the old view model can no
        // longer trigger rebuilds here.
        if (_vm is not null) _vm.Source.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext switch { ListenTypePickerViewModel l => new Model(l, null), WatchTypePickerViewModel w => new Model(null, w), _ => null };
        if (_vm is not null) _vm.Source.PropertyChanged += OnViewModelPropertyChanged;
        // Runs even when the new DataContext is neither picker model, so every host
        // drops content built for the old view model.
        RebuildAll();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        UI.AppOverlay.Promote(this, DialogHost, UI.AppOverlay.DialogZIndex);
        // The load is started and not awaited. Its results reach the UI through the view model's
        // property change events.
        if (!_loadTriggered && _vm is { } vm) { _loadTriggered = true; _ = vm.LoadAsync(); }
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        // Undoes the Promote from attach so the dialog host does not stay in the overlay after the
        // view is gone.
        UI.AppOverlay.Demote(DialogHost);
        base.OnDetachedFromVisualTree(e);
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Neither the Search branch nor the default branch rebuilds the search bar. The TextBox
        // being typed into is therefore never replaced while Search changes. The header never
        // depends on the model, so it is also left alone.
        switch (e.PropertyName)
        {
            // A null property name is the usual PropertyChanged signal that everything may have
            // changed.
            case null:
                RebuildAll();
                break;
            case nameof(ListenTypePickerViewModel.Search):
                // Search only filters the category grid, so only the right panel needs rebuilding.
                RebuildRightPanel();
                break;
            case nameof(ListenTypePickerViewModel.ErrorMessage):
                // Only opens the error dialog; the other areas are not touched.
                RebuildErrorDialog();
                break;
            default:
                RebuildSelectedBar();
                RebuildRecents();
                RebuildLeftPanel();
                RebuildRightPanel();
                RebuildFooter();
                break;
        }
    }

    private void RebuildAll()
    {
        // The error dialog is not part of a full rebuild. It appears only when ErrorMessage itself
        // changes.
        RebuildHeader();
        RebuildSelectedBar();
        RebuildSearchBar();
        RebuildRecents();
        RebuildLeftPanel();
        RebuildRightPanel();
        RebuildFooter();
    }

    private void RebuildHeader()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = LocBindings.Loc(ListenViewKit.Label(this, "选择类型标签", 17, "DORVIDOR.TextMain", FontWeight.Bold));
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);
        // 关闭与标题同行
        var close = LocBindings.LocTip(ListenViewKit.PlainButton(
            ListenViewKit.Icon(this, ClientIconAsset.Close, 14, "DORVIDOR.TextSub")), "关闭");
        close.Click += (_, _) => OnCancel?.Invoke();
        Grid.SetColumn(close, 1);
        grid.Children.Add(close);

        HeaderHost.Child = grid;
    }

    private void RebuildSelectedBar()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var label = LocBindings.Loc(ListenViewKit.Label(this, "已选：", 13, "DORVIDOR.TextSub"));
        label.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top;
        label.Margin = new Avalonia.Thickness(0, 4, 0, 0);
        panel.Children.Add(label);

        var vm = Vm;
        // With no model or an empty selection, the bar shows a muted placeholder instead of chips.
        if (vm is null || vm.Selected.Count == 0)
        {
            var none = LocBindings.Loc(ListenViewKit.Label(this, "暂未选择", 13, "DORVIDOR.TextMuted"));
            none.VerticalAlignment = VerticalAlignment.Top;
            none.Margin = new Avalonia.Thickness(0, 4, 0, 0);
            panel.Children.Add(none);
        }
        else
        {
            var flow = ListenViewKit.Flow();
            foreach (var id in vm.Selected)
                flow.Children.Add(ListenViewKit.FlowChild(BuildSelectedChip(vm, id)));
            panel.Children.Add(flow);
        }

        SelectedBarHost.Child = panel;
    }

    /// <summary>
    /// Builds one selected chip. Its close button calls Toggle on an id that is already selected,
    /// which takes it out of the selection.
    /// </summary>
    private Border BuildSelectedChip(Model vm, int id)
    {
        var chip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        chip.Children.Add(ListenViewKit.Label(this, vm.DisplayName(id), 12, "DORVIDOR.Brand"));
        var x = LocBindings.LocTip(ListenViewKit.PlainButton(
            ListenViewKit.Icon(this, ClientIconAsset.Close, 9, "DORVIDOR.Brand")), "移除");
        x.Click += (_, _) => vm.Toggle(id);
        chip.Children.Add(x);
        return new Border
        {
            Padding = new Avalonia.Thickness(10, 4),
            CornerRadius = new Avalonia.CornerRadius(12),
            Background = BrandTint(0.1),
            Child = chip,
        };
    }

    private IBrush BrandTint(double opacity = 0.1) => ListenViewKit.Tint(this, "DORVIDOR.Brand", opacity);

    private void RebuildSearchBar()
    {
        if (Vm is not { } vm) { SearchBarHost.Child = null; return; }
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(ListenViewKit.Icon(this, ClientIconAsset.Search, 14, "DORVIDOR.TextMuted"));
        var input = LocBindings.LocW(ListenViewKit.PlainTextBox(vm.Search, "搜索分类", 14));
        // Every keystroke writes Search to the model. The model's change event then rebuilds only
        // the right panel.
        input.TextChanged += (_, _) => { vm.Search = input.Text ?? ""; };
        row.Children.Add(input);

        var box = ListenViewKit.InputBox(this, row, 40, 10);
        box.Background = Brushes.Transparent;
        box.Padding = new Avalonia.Thickness(12, 0);
        SearchBarHost.Child = box;
    }

    private void RebuildRecents()
    {
        if (Vm is not { } vm) { RecentsHost.Child = null; return; }
        // Keeps only recent ids that still exist in AllTypes. For example, Recents [3, 7] with
        // types {3, 5} shows only 3. If nothing remains, the whole recents section is hidden.
        var targets = vm.Recents.Where(id => vm.AllTypes.Any(t => t.Id == id)).ToList();
        if (targets.Count == 0) { RecentsHost.Child = null; return; }

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(LocBindings.Loc(ListenViewKit.Label(this, "最近使用", 13, "DORVIDOR.TextMain", FontWeight.Medium)));

        var flow = ListenViewKit.Flow();
        foreach (var id in targets)
        {
            var selected = vm.Selected.Contains(id);
            // Recent chips toggle selection just like the grid cells, and show as selected when
            // their id is in Selected.
            var chip = ListenViewKit.Chip(this, vm.DisplayName(id), selected, () => vm.Toggle(id));
            chip.Padding = new Avalonia.Thickness(10, 5);
            flow.Children.Add(ListenViewKit.FlowChild(chip));
        }
        panel.Children.Add(flow);
        RecentsHost.Child = panel;
    }

    private void RebuildLeftPanel()
    {
        if (Vm is not { } vm) { LeftPanelHost.Child = null; return; }
        var panel = new StackPanel();

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Avalonia.Thickness(16, 12) };
        var typeTitle = LocBindings.Loc(ListenViewKit.Label(this, "类型", 14, "DORVIDOR.TextMain", FontWeight.SemiBold));
        Grid.SetColumn(typeTitle, 0);
        header.Children.Add(typeTitle);
        // The link text is passed as a function and routed through LocText, rather than being
        // fixed as a string when the link is built.
        var addType = BuildAddLink(() => Talrovik.Desktop.Localization.L.T("添加类型"), () => ShowInputDialog(InputKind.AddType));
        Grid.SetColumn(addType, 1);
        header.Children.Add(addType);
        panel.Children.Add(header);

        var list = new StackPanel { Spacing = 2 };
        foreach (var root in vm.Roots)
            list.Children.Add(BuildRootRow(vm, root));
        // The empty hint waits until loading has finished, so it does not appear while types are
        // still arriving.
        if (vm.Roots.Count == 0 && !vm.IsLoading)
        {
            var empty = new TextBlock { FontSize = 12, Foreground = ListenViewKit.Brush(this, "DORVIDOR.TextMuted"), TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(16) };
            list.Children.Add(LocBindings.LocText(empty, "暂无类型，点右上「添加类型」"));
        }
        panel.Children.Add(new ScrollViewer { Content = list });

        LeftPanelHost.Child = panel;
    }

    /// <summary>右栏：当前类型下的分类（随搜索过滤），首格是类型本身；右上「添加分类」。</summary>
    private void RebuildRightPanel()
    {
        // Three things must hold: a model exists, a root is active, and that root still exists in
        // AllTypes (it may have just been deleted). Without a model the host is cleared; in the
        // other cases a prompt to pick a type is shown.
        if (Vm is not { } vm || vm.ActiveRoot is not int rootId || vm.AllTypes.FirstOrDefault(t => t.Id == rootId) is not { } root)
        {
            RightPanelHost.Child = Vm is null ? null : LocBindings.Loc(ListenViewKit.Label(this, "请在左侧选择类型", 13, "DORVIDOR.TextMuted"));
            return;
        }
        var panel = new StackPanel { Margin = new Avalonia.Thickness(16, 12), Spacing = 12 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(ListenViewKit.Label(this, root.Name, 14, "DORVIDOR.TextMain", FontWeight.SemiBold));
        var addCategory = BuildAddLink(() => Talrovik.Desktop.Localization.L.T("添加分类"), () => ShowInputDialog(InputKind.AddCategory));
        Grid.SetColumn(addCategory, 1);
        header.Children.Add(addCategory);
        panel.Children.Add(header);
        var flow = ListenViewKit.Flow();
        // The first cell stands for the root type itself, so toggling it selects the root's own
        // id. It gets no context menu, because renamable is false.
        flow.Children.Add(BuildGridCell(vm, () => Talrovik.Desktop.Localization.L.T("全部"), root.Name, root.Id, renamable: false));
        foreach (var child in vm.Children(root.Id))
        {
            // The child's raw name is used both as the cell title and as the prefill or label for
            // its rename and delete prompts.
            var name = child.Name;
            flow.Children.Add(BuildGridCell(vm, () => name, name, child.Id, renamable: true));
        }
        panel.Children.Add(flow);
        RightPanelHost.Child = new ScrollViewer { Content = panel };
    }

    private Button BuildAddLink(Func<string> text, Action action)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(ListenViewKit.Icon(this, ClientIconAsset.AddCircle, 12, "DORVIDOR.Brand"));
        row.Children.Add(LocBindings.LocText(ListenViewKit.Label(this, "", 12, "DORVIDOR.Brand"), text));
        var b = ListenViewKit.PlainButton(row);
        b.Click += (_, _) => action();
        return b;
    }

    private Button BuildRootRow(Model vm, ListenType root)
    {
        // The active root is drawn in bold brand color on the active background; other rows are
        // plain.
        var active = vm.ActiveRoot == root.Id;
        var label = new TextBlock
        {
            Text = root.Name,
            FontSize = 14,
            FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = active ? ListenViewKit.Brush(this, "DORVIDOR.Brand") : ListenViewKit.Brush(this, "DORVIDOR.TextMain"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var cell = new Border
        {
            Padding = new Avalonia.Thickness(16, 11),
            Background = active ? ListenViewKit.Brush(this, "DORVIDOR.ActiveBg") : Brushes.Transparent,
            Child = label,
        };
        var btn = ListenViewKit.PlainButton(cell);
        btn.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        btn.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        // Setting ActiveRoot makes the model raise a change event, and the default branch then
        // redraws the highlight and the right grid.
        btn.Click += (_, _) => vm.ActiveRoot = root.Id;
        // 左键切换 + 右键菜单：重命名 + 删除（类型需无子分类才可删）
        ListenViewKit.WithLocContextMenu(btn,
            (() => Talrovik.Desktop.Localization.L.T("重命名类型"), false, () => ShowInputDialog(InputKind.Rename, root.Id, root.Name)),
            (() => Talrovik.Desktop.Localization.L.T("删除类型"), true, () => AskDelete(root.Id, root.Name, isRoot: true)));
        return btn;
    }

    private Button BuildGridCell(Model vm, Func<string> title, string rawName, int id, bool renamable)
    {
        // Selected cells are filled with the brand color and use white bold text.
        var selected = vm.Selected.Contains(id);
        var tb = new TextBlock
        {
            FontSize = 13,
            FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = selected ? Brushes.White : ListenViewKit.Brush(this, "DORVIDOR.TextMain"),
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        var cell = new Button
        {
            Content = LocBindings.LocText(tb, title),
            Width = 104, // 定宽便于 WrapPanel 算列数
            Padding = new Avalonia.Thickness(6, 8),
            CornerRadius = new Avalonia.CornerRadius(6),
            Background = selected ? ListenViewKit.Brush(this, "DORVIDOR.Brand") : ListenViewKit.Brush(this, "DORVIDOR.SearchBg"),
            BorderThickness = new Avalonia.Thickness(0),
            HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center,
        };
        // Every cell, the root cell included, toggles its id in the selection.
        cell.Click += (_, _) => vm.Toggle(id);
        if (renamable)
            ListenViewKit.WithLocContextMenu(cell,
                (() => Talrovik.Desktop.Localization.L.T("重命名分类"), false, () => ShowInputDialog(InputKind.Rename, id, rawName)),
                (() => Talrovik.Desktop.Localization.L.T("删除分类"), true, () => AskDelete(id, rawName, isRoot: false)));
        return cell;
    }

    private void RebuildFooter()
    {
        var hint = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        hint.Children.Add(ListenViewKit.Icon(this, ClientIconAsset.Info, 12, "DORVIDOR.TextMuted"));
        hint.Children.Add(LocBindings.Loc(ListenViewKit.Label(this, "右键类型 / 分类可重命名、删除", 12, "DORVIDOR.TextMuted")));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        var cancel = ListenViewKit.ModalButton(this, () => Talrovik.Desktop.Localization.L.T("清空选择"), filled: false);
        // With no model, the lifted comparison null > 0 is false, so the clear button is disabled.
        cancel.IsEnabled = Vm?.Selected.Count > 0;
        cancel.Click += (_, _) => Vm?.ClearSelection();
        actions.Children.Add(cancel);
        // The count is read when the footer is built, so the label shows the selection as of the
        // last rebuild.
        var count = Vm?.SelectedCount ?? 0;
        var ok = ListenViewKit.ModalButton(this, () => Talrovik.Desktop.Localization.L.F("确定({0}个)", count), filled: true);
        // Recents are saved before OnConfirm runs, so the host sees the selection only after it
        // has been recorded.
        ok.Click += (_, _) => { if (Vm is { } vm) { vm.PersistRecents(); OnConfirm?.Invoke(vm.Selected); } };
        actions.Children.Add(ok);

        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(hint, 0); footer.Children.Add(hint);
        Grid.SetColumn(actions, 1); footer.Children.Add(actions);
        FooterHost.Child = footer;
    }

    private enum InputKind { AddType, AddCategory, Rename }

    private void ShowInputDialog(InputKind kind, int? id = null, string prefill = "")
    {
        // A Rename title depends on whether the id has ParentId 0. If the id is not found, the
        // null-conditional gives null, which is not 0, so the category title is used.
        var (title, placeholder, action) = kind switch
        {
            InputKind.AddType => (Talrovik.Desktop.Localization.L.T("添加类型"), Talrovik.Desktop.Localization.L.T("类型名称（1-15字）"), Talrovik.Desktop.Localization.L.T("添加")),
            InputKind.AddCategory => (Talrovik.Desktop.Localization.L.T("添加分类"), Talrovik.Desktop.Localization.L.T("分类名称（1-15字）"), Talrovik.Desktop.Localization.L.T("添加")),
            _ => ((Vm?.AllTypes.FirstOrDefault(t => t.Id == id))?.ParentId == 0 ? Talrovik.Desktop.Localization.L.T("重命名类型") : Talrovik.Desktop.Localization.L.T("重命名分类"), Talrovik.Desktop.Localization.L.T("名称（1-15字）"), Talrovik.Desktop.Localization.L.T("保存")),
        };
        // On submit the dialog is hidden first, and only then is the current model read again. The
        // async operations are started but not awaited.
        ShowDialog(ListenViewKit.InputDialogCard(this, title, placeholder, action, prefill, text =>
        {
            HideDialog();
            var vm = Vm;
            if (vm is null) return;
            switch (kind)
            {
                case InputKind.AddType: _ = vm.AddTypeAsync(text); break;
                case InputKind.AddCategory: _ = vm.AddCategoryAsync(text); break;
                // A rename with no id only closes the dialog.
                default: if (id is int vid) _ = vm.RenameAsync(vid, text); break;
            }
        }, HideDialog));
    }

    private void AskDelete(int id, string name, bool isRoot)
    {
        var vm = Vm;
        if (vm is null) return;
        // Only top-level types that still have categories are blocked. Categories, and types with
        // no categories, go straight to a confirm prompt, and both are removed through
        // DeleteTypeAsync.
        var blocked = isRoot && vm.HasChildren(id);
        ShowDialog(blocked
            ? ListenViewKit.ConfirmDialogCard(this, Talrovik.Desktop.Localization.L.T("无法删除"), Talrovik.Desktop.Localization.L.T("请先删除该类型下的分类"), Talrovik.Desktop.Localization.L.T("知道了"), false, null, HideDialog)
            : ListenViewKit.ConfirmDialogCard(this, Talrovik.Desktop.Localization.L.F("删除「{0}」？", name), Talrovik.Desktop.Localization.L.T("删除后不可恢复"), Talrovik.Desktop.Localization.L.T("删除"), true,
                () => { HideDialog(); _ = vm.DeleteTypeAsync(id); }, HideDialog));
    }

    private void RebuildErrorDialog()
    {
        var msg = Vm?.ErrorMessage;
        // A null message means there is no error to show, so nothing happens.
        if (msg is null) return;
        // Dismissing the dialog sets ErrorMessage back to null. That raises another change event,
        // which returns early at the null check above.
        ShowDialog(ListenViewKit.ConfirmDialogCard(this, Talrovik.Desktop.Localization.L.T("操作失败"), msg, Talrovik.Desktop.Localization.L.T("好"), false, null, () => { HideDialog(); if (Vm is { } vm) vm.ErrorMessage = null; }));
    }

    /// <summary>
    /// There is a single dialog host, so showing a new card replaces any card already open.
    /// </summary>
    private void ShowDialog(Control card) { DialogHost.Child = card; DialogHost.IsVisible = true; }
    private void HideDialog() { DialogHost.IsVisible = false; DialogHost.Child = null; }

    /// <summary>听的 <see cref="ListenTypePickerViewModel"/> 或看的 <see cref="WatchTypePickerViewModel"/>：本视图所用的成员，看的类型按听的类型画。</summary>
    private sealed class Model(ListenTypePickerViewModel? l, WatchTypePickerViewModel? w)
    {
        /// <summary>
        /// The view's call sites always pass exactly one non-null argument. Each member uses the
        /// listen model when present and otherwise falls back to the watch model.
        /// </summary>
        public INotifyPropertyChanged Source => (INotifyPropertyChanged?)l ?? w!;
        /// <summary>
        /// Watch types are converted into a new list on every access. Roots is likewise re-filtered
        /// on every access, keeping types whose ParentId is 0.
        /// </summary>
        public IReadOnlyList<ListenType> AllTypes => l?.AllTypes ?? [.. w!.AllTypes.Select(AsListen)];
        public IReadOnlyList<ListenType> Roots => [.. AllTypes.Where(t => t.ParentId == 0)];
        public IReadOnlyList<ListenType> Children(int root) => l?.Children(root) ?? [.. w!.Children(root).Select(AsListen)];
        public IReadOnlySet<int> Selected => l?.Selected ?? w!.Selected;
        public int SelectedCount => Selected.Count;
        public IReadOnlyList<int> Recents => l?.Recents ?? w!.Recents;
        public bool IsLoading => l?.IsLoading ?? w!.IsLoading;
        /// <summary>
        /// This uses explicit null checks on l instead of ??. For a listen model whose ActiveRoot
        /// is null, l?.ActiveRoot ?? w!.ActiveRoot would dereference the null w.
        /// </summary>
        public int? ActiveRoot { get => l != null ? l.ActiveRoot : w!.ActiveRoot; set { if (l != null) l.ActiveRoot = value; else w!.ActiveRoot = value; } }
        public string Search { get => l?.Search ?? w!.Search; set { if (l != null) l.Search = value; else w!.Search = value; } }
        /// <summary>
        /// Uses the same explicit check as ActiveRoot, because null is a valid value for
        /// ErrorMessage.
        /// </summary>
        public string? ErrorMessage { get => l != null ? l.ErrorMessage : w!.ErrorMessage; set { if (l != null) l.ErrorMessage = value; else w!.ErrorMessage = value; } }
        public string DisplayName(int id) => l?.DisplayName(id) ?? w!.DisplayName(id);
        public bool HasChildren(int id) => l?.HasChildren(id) ?? w!.HasChildren(id);
        public void Toggle(int id) { if (l != null) l.Toggle(id); else w!.Toggle(id); }
        /// <summary>
        /// The watch model has no ClearSelection, so an empty set is assigned through its Selected
        /// setter.
        /// </summary>
        public void ClearSelection() { if (l != null) l.ClearSelection(); else w!.Selected = new HashSet<int>(); }
        public void PersistRecents() { if (l != null) l.PersistRecents(); else w!.PersistRecents(); }
        public Task LoadAsync() => l?.LoadAsync() ?? w!.LoadAsync();
        public Task AddTypeAsync(string name) => l?.AddTypeAsync(name) ?? w!.AddTypeAsync(name);
        public Task AddCategoryAsync(string name) => l?.AddCategoryAsync(name) ?? w!.AddCategoryAsync(name);
        public Task RenameAsync(int id, string name) => l?.RenameAsync(id, name) ?? w!.RenameAsync(id, name);
        public Task DeleteTypeAsync(int id) => l?.DeleteTypeAsync(id) ?? w!.DeleteTypeAsync(id);
        /// <summary>
        /// Copies only Id, Name and ParentId, which is all the picker reads from a type.
        /// </summary>
        private static ListenType AsListen(WatchType t) => new(t.Id, t.Name, t.ParentId);
    }
}
