using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Recycle;

namespace Talrovik.Desktop.Features.RecycleBin;

/// <summary>The recycle-bin page: retention note, name filter, restore / delete / empty, one row per item.</summary>
public sealed class RecycleBinView : UserControl
{
    private readonly TextBox _password = new() { Width = 140, PasswordChar = '•', IsVisible = false };

    public RecycleBinView()
    {
        _password.Watermark = L.T("回收站密码");
        var search = new TextBox { Width = 180, Watermark = L.T("搜索回收站") };
        search.Bind(TextBox.TextProperty, new Binding(nameof(RecycleBinViewModel.SearchText)) { Mode = BindingMode.TwoWay });
        _password.Bind(IsVisibleProperty, new Binding(nameof(RecycleBinViewModel.HasPassword)));

        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 12) };
        bar.Children.Add(Action(L.T("刷新"), vm => _ = vm.ReloadAsync()));
        bar.Children.Add(Action(L.T("还原"), vm => { if (Selected(vm) is { Count: > 0 } ids) _ = vm.RestoreAsync(ids); }));
        bar.Children.Add(Action(L.T("彻底删除"), vm => { if (Selected(vm) is { Count: > 0 } ids) _ = vm.DeleteAsync(ids, _password.Text ?? ""); }));
        bar.Children.Add(Action(L.T("清空回收站"), vm => _ = vm.EmptyAsync(_password.Text ?? "")));
        bar.Children.Add(search);
        bar.Children.Add(_password);

        var note = new TextBlock { Margin = new Thickness(16, 0), Opacity = 0.7 };
        note.Bind(TextBlock.TextProperty, new Binding(nameof(RecycleBinViewModel.RetentionDays))
        { Converter = new Avalonia.Data.Converters.FuncValueConverter<int?, string>(d => d is { } n ? L.F("回收站文件保留 {0} 天", n) : "") });
        var error = new TextBlock { Margin = new Thickness(16, 4), Foreground = Brushes.IndianRed };
        error.Bind(TextBlock.TextProperty, new Binding(nameof(RecycleBinViewModel.ErrorMessage)));
        var toast = new TextBlock { Margin = new Thickness(16, 4) };
        toast.Bind(TextBlock.TextProperty, new Binding(nameof(RecycleBinViewModel.Toast)));

        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<RecycleBinItem>((item, _) => Row(item), true) };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(RecycleBinViewModel.Items)));
        var more = Action(L.T("加载更多"), vm => _ = vm.LoadMoreAsync());
        more.Bind(IsVisibleProperty, new Binding(nameof(RecycleBinViewModel.HasMore)));

        var top = new StackPanel { Children = { bar, note, error, toast } };
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer { Content = new StackPanel { Children = { list, more } }, Margin = new Thickness(16, 0, 16, 16) });
        Content = root;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is RecycleBinViewModel vm) _ = vm.ReloadAsync();
    }

    private static System.Collections.Generic.List<string> Selected(RecycleBinViewModel vm) =>
        vm.Items.Where(i => vm.Selection.Contains(i.Id)).Select(i => i.Id).ToList();

    private Button Action(string text, Action<RecycleBinViewModel> run)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) => { if (DataContext is RecycleBinViewModel vm) run(vm); };
        return button;
    }

    private Control Row(RecycleBinItem? item)
    {
        if (item is null) return new Panel();
        var check = new CheckBox { IsChecked = (DataContext as RecycleBinViewModel)?.Selection.Contains(item.Id) == true };
        check.IsCheckedChanged += (_, _) => { if (DataContext is RecycleBinViewModel vm && vm.Selection.Contains(item.Id) != (check.IsChecked == true)) vm.ToggleSelect(item.Id); };
        var name = new TextBlock { Text = item.IsFolder ? item.FileName + "/" : item.FileName, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        var detail = new TextBlock
        {
            Text = $"{(item.IsFolder ? "" : Formatters.FormatBytes(item.Size))}  {item.DeletedTime?.ToLocalTime():yyyy-MM-dd HH:mm}  {item.ParentName}",
            Opacity = 0.7, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 4) };
        row.Children.Add(check);
        Grid.SetColumn(name, 1);
        row.Children.Add(name);
        Grid.SetColumn(detail, 2);
        row.Children.Add(detail);
        return new Border { Child = row, Padding = new Thickness(8, 4), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brushes.Gainsboro };
    }
}
