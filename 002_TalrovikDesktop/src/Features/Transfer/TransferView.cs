/*
 * Builds the transfer page in code. A top bar holds buttons bound by name to TransferViewModel
 * commands and a sort menu. Below it, a scrolling list groups the current Items by TransferGroup
 * and shows each group as a title over its rows. Row buttons find the view model through
 * DataContext at click time, and the detail button puts a TransferDetailView on a dimmed layer
 * stacked over the page. Rows read item values once when built, so they only change when Items is
 * replaced and the list is regrouped.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>The transfer page: download/upload tabs, queue-wide actions, and one row per task or folder under its group's title.</summary>
public sealed class TransferView : UserControl
{
    /// <summary>
    /// The overlay layer is the second child of the root Panel, so it draws over the page. It stays
    /// hidden until a detail is opened.
    /// </summary>
    private readonly Border _detail = new() { IsVisible = false, Background = new SolidColorBrush(Colors.Black, 0.3) };

    public TransferView()
    {
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(16, 12) };
        tabs.Children.Add(Command(L.T("下载"), nameof(TransferViewModel.ShowDownloadsCommand)));
        tabs.Children.Add(Command(L.T("上传"), nameof(TransferViewModel.ShowUploadsCommand)));
        tabs.Children.Add(Command(L.T("全部暂停"), nameof(TransferViewModel.PauseAllCommand)));
        tabs.Children.Add(Command(L.T("全部开始"), nameof(TransferViewModel.ResumeAllCommand)));
        tabs.Children.Add(Command(L.T("全部重试"), nameof(TransferViewModel.RetryFailedCommand)));
        tabs.Children.Add(Command(L.T("清除已完成"), nameof(TransferViewModel.ClearCompletedCommand)));
        var sortMenu = new MenuFlyout();
        // One menu entry per sort option. The key is captured per iteration, so each entry sends
        // its own key.
        foreach (var (label, key) in SortOptions)
        {
            var entry = new MenuItem();
            // The view model is looked up when clicked, so the entry works even if DataContext was
            // set after the menu was built.
            entry.Click += (_, _) => (DataContext as TransferViewModel)?.SortByCommand.Execute(key);
            // Read on each opening, so the current key carries its direction.
            sortMenu.Opening += (_, _) => entry.Header = L.T(label)
                + (DataContext is TransferViewModel { Sort: var sort } && sort.Key == key ? (sort.Descending ? " ↓" : " ↑") : "");
            sortMenu.Items.Add(entry);
        }
        tabs.Children.Add(new Button { Content = L.T("排序"), Flyout = sortMenu });

        // Each group becomes a Section. The template's second argument turns on recycling.
        var list = new ItemsControl { ItemTemplate = new FuncDataTemplate<IGrouping<TransferGroup, TransferItem>>((group, _) => Section(group), true) };
        // Grouping happens in the converter, and OrderBy on the key orders sections by
        // TransferGroup enum order. A null list gives a null source, which shows nothing.
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(TransferViewModel.Items))
        {
            Converter = new FuncValueConverter<IReadOnlyList<TransferItem>?, object?>(items => items?.GroupBy(i => i.Group).OrderBy(g => g.Key).ToList()),
        });

        var root = new DockPanel();
        DockPanel.SetDock(tabs, Dock.Top);
        root.Children.Add(tabs);
        root.Children.Add(new ScrollViewer { Content = list, Margin = new Thickness(16, 0, 16, 16) });
        Content = new Panel { Children = { root, _detail } };
    }

    /// <summary>
    /// Each pair is the localization key of the label and the sort key sent to SortByCommand.
    /// </summary>
    private static readonly (string Label, TransferSortKey Key)[] SortOptions =
        [("文件名", TransferSortKey.FileName), ("添加时间", TransferSortKey.AddedAt), ("状态", TransferSortKey.StatusLabel), ("大小", TransferSortKey.TotalBytes)];

    /// <summary>
    /// Does nothing without a TransferViewModel. Otherwise it builds a fresh detail view model and
    /// shows it over the page.
    /// </summary>
    private void ShowDetail(TransferItem item)
    {
        if (DataContext is not TransferViewModel model) return;
        // The target holds only the id and kind, so the detail view model can find the row again
        // in later rebuilt lists.
        var vm = new TransferDetailViewModel(model, new TransferDetailTarget(item.Id, item.Kind), new TransferFileRevealer());
        // Closing disposes this detail view model, removes the view and hides the overlay, leaving
        // the layer ready for the next detail.
        _detail.Child = new TransferDetailView(vm, () =>
        {
            vm.Dispose();
            _detail.Child = null;
            _detail.IsVisible = false;
        });
        _detail.IsVisible = true;
    }

    /// <summary>
    /// Binds Command by property name against DataContext, so the button follows whichever view
    /// model is current.
    /// </summary>
    private static Button Command(string text, string command)
    {
        var button = new Button { Content = text };
        button.Bind(Button.CommandProperty, new Binding(command));
        return button;
    }

    /// <summary>
    /// A null group renders empty. GroupBy never yields an empty group, so First() always has an
    /// item to supply the kind for the title.
    /// </summary>
    private Control Section(IGrouping<TransferGroup, TransferItem>? group)
    {
        if (group is null) return new Panel();
        var title = new TextBlock { Text = group.Key.Title(group.First().Kind), FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
        var rows = new ItemsControl { ItemsSource = group, ItemTemplate = new FuncDataTemplate<TransferItem>((item, _) => Row(item), true) };
        return new StackPanel { Children = { title, rows } };
    }

    private Control Row(TransferItem? item)
    {
        if (item is null) return new Panel();
        // A folder row shows its file count after the name, as in "Photos (12)".
        var name = new TextBlock { Text = item.IsFolder ? $"{item.FileName} ({item.FileCount})" : item.FileName, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        // Shows done and total bytes and the status. Speed is added only while running, and the
        // error only for rows in the Failed group.
        var detail = new TextBlock
        {
            Text = $"{Formatters.FormatBytesAllowZero(item.DoneBytes)} / {Formatters.FormatBytes(item.TotalBytes)}  ·  {item.StatusLabel}"
                   + (item.IsRunning ? "  ·  " + Formatters.FormatSpeed(item.Speed) : "")
                   + (item.ErrorMessage is { Length: > 0 } e && item.Group == TransferGroup.Failed ? "  ·  " + e : ""),
            Opacity = 0.7,
            FontSize = 12,
        };
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, Value = item.Progress, Height = 4, MinHeight = 4 };
        var info = new StackPanel { Spacing = 4, Children = { name, progress, detail } };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        // Active rows switch between resume and pause by IsPaused. Failed rows get a retry button
        // that also uses the resume command.
        if (item.Group == TransferGroup.Active)
            actions.Children.Add(Action(item.IsPaused ? L.T("继续") : L.T("暂停"), item, vm => item.IsPaused ? vm.ResumeCommand : vm.PauseCommand));
        if (item.Group == TransferGroup.Failed)
            actions.Children.Add(Action(L.T("重试"), item, vm => vm.ResumeCommand));
        // Only completed downloads with a reveal path get open buttons. The revealer is created
        // once per row and shared by both buttons.
        if (item.Group == TransferGroup.Completed && item.Kind == TransferKind.Download && item.RevealPath is { } path)
        {
            var revealer = new TransferFileRevealer();
            // Both are off once the downloaded file or folder is gone.
            var exists = revealer.FileExists(path);
            // A folder row gets only the open-folder button, not open-file.
            if (!item.IsFolder)
            {
                var openFile = new Button { Content = L.T("打开文件"), IsEnabled = exists };
                openFile.Click += (_, _) => revealer.OpenFile(path);
                actions.Children.Add(openFile);
            }
            var open = new Button { Content = L.T("打开所在文件夹"), IsEnabled = exists };
            open.Click += (_, _) => revealer.RevealFile(path);
            actions.Children.Add(open);
        }
        var detailButton = new Button { Content = TransferDetailViewModel.PanelTitle };
        detailButton.Click += (_, _) => ShowDetail(item);
        actions.Children.Add(detailButton);
        // The last button is labelled remove for completed rows and cancel otherwise. Both run
        // CancelCommand.
        actions.Children.Add(Action(item.Group == TransferGroup.Completed ? L.T("移除") : L.T("取消"), item, vm => vm.CancelCommand));

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(0, 6) };
        row.Children.Add(info);
        Grid.SetColumn(actions, 1);
        row.Children.Add(actions);
        return new Border { Child = row, Padding = new Thickness(8), BorderThickness = new Thickness(0, 0, 0, 1), BorderBrush = Brushes.Gainsboro };
    }

    /// <summary>
    /// Resolves the command from the current DataContext at click time and passes the row's item as
    /// the parameter. With no view model, a click does nothing.
    /// </summary>
    private Button Action(string text, TransferItem item, Func<TransferViewModel, System.Windows.Input.ICommand> command)
    {
        var button = new Button { Content = text };
        button.Click += (_, _) =>
        {
            if (DataContext is TransferViewModel vm) command(vm).Execute(item);
        };
        return button;
    }
}
