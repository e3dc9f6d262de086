using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// The pane's detail column: the properties of the one selected item (compact
/// <see cref="FilePropertiesView"/>), otherwise a hint; follows the pane's <see cref="FilesViewModel"/> selection.
/// </summary>
public sealed class FileDetailSidebar : UserControl
{
    private readonly FilePropertiesView _properties = new() { Compact = true };
    private readonly TextBlock _hint = new() { Margin = new Thickness(16), Opacity = 0.7, TextWrapping = TextWrapping.Wrap };
    private readonly ContentControl _body = new();
    private FilesViewModel? _vm;

    public Action? OnCollapse { get; init; }
    public Action<FileItem>? OnRename { get; init; }
    public Action<FileItem>? OnEditTags { get; init; }
    public Action<FileItem>? OnEditCover { get; init; }
    public Func<FileItem, Task>? OnFindDuplicatesAsync { get; init; }

    public FileDetailSidebar()
    {
        Width = 300;
        _properties.OnRename = () => { if (_properties.Item is { } item) OnRename?.Invoke(item); };
        _properties.OnEditTags = () => { if (_properties.Item is { } item) OnEditTags?.Invoke(item); };
        _properties.OnEditCover = () => { if (_properties.Item is { } item) OnEditCover?.Invoke(item); };
        _properties.OnFindDuplicatesAsync = item => OnFindDuplicatesAsync?.Invoke(item) ?? Task.CompletedTask;
        var header = new DockPanel { Margin = new Thickness(16, 12) };
        var toggle = BuildToggle(this, expanded: true, onToggle: () => OnCollapse?.Invoke());
        DockPanel.SetDock(toggle, Dock.Right);
        header.Children.Add(toggle);
        header.Children.Add(new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center }.LocText("详细信息"));
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(new ScrollViewer { Content = _body });
        Content = root;
    }

    /// <summary>The button that expands (in the list header) or collapses (in the sidebar) the detail column.</summary>
    public static Button BuildToggle(Control host, bool expanded, Action onToggle)
    {
        var brush = new ThemeBrush(host);
        var button = PanelUi.PlainButton(PanelUi.Icon(brush, expanded ? ClientIconAsset.ArrowRight : ClientIconAsset.ArrowLeft, 14, "TextSub"),
            expanded ? L.T("收起详细信息") : L.T("展开详细信息"));
        button.Click += (_, _) => onToggle();
        return button;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as FilesViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnVmChanged;
        Refresh();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(FilesViewModel.Selection) or nameof(FilesViewModel.Items)) Refresh();
    }

    private void Refresh()
    {
        var selected = _vm is null ? [] : _vm.Items.Where(i => _vm.Selection.Contains(i.Id)).ToList();
        if (selected.Count == 1)
        {
            _properties.RefreshItem(selected[0]);
            _body.Content = _properties;
            return;
        }
        _hint.Text = selected.Count == 0 ? L.T("选中文件后可查看详细信息") : L.F("已选中 {0} 项", selected.Count);
        _body.Content = _hint;
    }
}
