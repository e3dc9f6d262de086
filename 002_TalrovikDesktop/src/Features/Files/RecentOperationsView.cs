using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.RecentOps;

namespace Talrovik.Desktop.Features.Files;

/// <summary>The recent-operations page: type tabs, one block per day and kind with its files, delete / clear / recording switch.</summary>
public sealed class RecentOperationsView : UserControl
{
    public RecentOperationsView()
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 12) };
        var tabs = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 }),
            ItemTemplate = new FuncDataTemplate<RecentOperationTab>((tab, _) => tab is null ? new Panel() : Action(tab.Name, vm => vm.SetType(tab.Type)), true),
        };
        tabs.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(RecentOperationsViewModel.Tabs)));
        bar.Children.Add(tabs);
        bar.Children.Add(Action(L.T("删除"), vm => _ = vm.DeleteSelectedAsync()));
        bar.Children.Add(Action(L.T("清空"), vm => _ = vm.ClearAllAsync()));
        var recording = new CheckBox { Content = L.T("记录最近操作") };
        recording.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(RecentOperationsViewModel.RecordingEnabled)) { Mode = BindingMode.OneWay });
        recording.Click += (_, _) => { if (DataContext is RecentOperationsViewModel vm) _ = vm.ToggleRecordingAsync(); };
        bar.Children.Add(recording);

        var toast = new TextBlock { Margin = new Thickness(16, 0) };
        toast.Bind(TextBlock.TextProperty, new Binding(nameof(RecentOperationsViewModel.Toast)));
        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<RecentOperationGroup>((g, _) => Group(g), true) };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(RecentOperationsViewModel.Groups)));
        var more = Action(L.T("加载更多"), vm => _ = vm.LoadMoreAsync());
        more.Bind(IsVisibleProperty, new Binding(nameof(RecentOperationsViewModel.HasMore)));

        var top = new StackPanel { Children = { bar, toast } };
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer { Content = new StackPanel { Children = { list, more } }, Margin = new Thickness(16, 0, 16, 16) });
        Content = root;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is RecentOperationsViewModel vm) _ = vm.LoadAsync();
    }

    private Button Action(string text, Action<RecentOperationsViewModel> run)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => { if (DataContext is RecentOperationsViewModel vm) run(vm); };
        return button;
    }

    private Control Group(RecentOperationGroup? group)
    {
        if (group is null || DataContext is not RecentOperationsViewModel vm) return new Panel();
        var check = new CheckBox
        {
            Content = $"{group.Date}  {group.TabTitle}  ({group.Total})",
            [!ToggleButton.IsCheckedProperty] = Selected(vm, _ => vm.IsGroupSelected(group)),
            FontWeight = FontWeight.SemiBold,
        };
        check.Click += (_, _) => vm.ToggleGroup(group);
        var records = new StackPanel();
        foreach (var item in group.Items) records.Children.Add(Record(vm, item));
        var block = new StackPanel { Margin = new Thickness(0, 8), Children = { check, records } };
        // 分组只带回前几条：「查看全部」取回该组的全部记录。
        if (group.Total > group.Items.Count)
        {
            var all = new Button { Content = L.T("查看全部"), Margin = new Thickness(28, 2, 0, 2) };
            all.Click += async (_, _) =>
            {
                var items = await vm.LoadItemsAsync(group.Date, group.BehaviorType);
                if (items.Count == 0) return;
                records.Children.Clear();
                foreach (var item in items) records.Children.Add(Record(vm, item));
                all.IsVisible = false;
            };
            block.Children.Add(all);
        }
        return new Border { Child = block, BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brushes.Gainsboro };
    }

    /// <summary>One record line: a box ticking that record alone.</summary>
    private static CheckBox Record(RecentOperationsViewModel vm, RecentOperationItem item)
    {
        var box = new CheckBox
        {
            Content = new TextBlock { Text = item.OldName is { Length: > 0 } old ? $"{old} → {item.FileItem.Name}" : item.FileItem.Name },
            Margin = new Thickness(28, 2, 0, 2),
            [!ToggleButton.IsCheckedProperty] = Selected(vm, ids => ids.Contains(item.Id)),
        };
        box.Click += (_, _) => vm.ToggleSelect(item.Id);
        return box;
    }

    /// <summary>A box's tick, re-read whenever the selection changes.</summary>
    private static Binding Selected(RecentOperationsViewModel vm, Func<IReadOnlySet<string>, bool> isChecked) =>
        new(nameof(RecentOperationsViewModel.SelectedIds))
        {
            Source = vm, Mode = BindingMode.OneWay, Converter = new FuncValueConverter<IReadOnlySet<string>, bool>(ids => ids is not null && isChecked(ids)),
        };
}
