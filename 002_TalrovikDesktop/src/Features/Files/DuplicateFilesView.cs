/*
 * Shows a table of files with the same content as a source file and lets the user tick copies and
 * ask for them to be deleted through callbacks. Setting SourceItem or Files resets state and calls
 * Rebuild, which recreates the whole control tree and caches the controls that later change in
 * place. The selection is a set of file ids drawn from the deletable files, meaning every file
 * except the source, whose row is shown but cannot be ticked. SetDeleting and RemoveDeleted update
 * the existing controls instead of rebuilding, unless no copies remain. SyncSelectionState keeps
 * the select-all box, the row checkboxes and the footer button in line with the selection.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

public sealed class DuplicateFilesView : UserControl
{
    /// <summary>
    /// Ids of ticked copies, compared ordinally. Ids are only added for deletable files, and the
    /// count comparisons in the select-all logic rely on that.
    /// </summary>
    private readonly HashSet<string> _selection = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each file id to the controls built for it by the latest BuildRows. It is cleared on
    /// every rebuild, so in-place updates never touch controls that are no longer shown.
    /// </summary>
    private readonly Dictionary<string, RowVisuals> _rows = new(StringComparer.Ordinal);
    private FileItem? _sourceItem;
    private List<DuplicateFile> _files = [];
    /// <summary>
    /// Cached controls from the latest Rebuild. Each stays null when the part holding it was not
    /// built: the empty state creates no list, table header or select-all box.
    /// </summary>
    private ScrollViewer? _listScroll;
    private TextBlock? _headerSubtitle;
    private CheckBox? _selectAllCheck;
    private Button? _deleteSelectedButton;
    private TextBlock? _deleteSelectedText;
    /// <summary>
    /// Disables row actions and the select-all box, and swaps the delete button content for a
    /// spinner.
    /// </summary>
    private bool _isDeleting;
    /// <summary>
    /// Set only by RemoveDeleted. It switches the empty-state wording from "none found" to "copies
    /// moved to the recycle bin".
    /// </summary>
    private bool _hasDeleted;

    public DuplicateFilesView()
    {
        // Brushes are resolved once, when the controls are built, so a theme change needs a full
        // rebuild to pick up the new colours.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
        Rebuild();
    }

    public FileItem? SourceItem
    {
        get => _sourceItem;
        set
        {
            _sourceItem = value;
            // Ticks made for the previous source refer to a different duplicate group, so they are
            // dropped.
            _selection.Clear();
            _hasDeleted = false;
            Rebuild();
        }
    }

    public IReadOnlyList<DuplicateFile> Files
    {
        get => _files;
        set
        {
            // Copies into a new list, so the RemoveAll in RemoveDeleted never changes the caller's
            // collection. A null value becomes an empty list.
            _files = value?.ToList() ?? [];
            // Keeps only ticks that still name a deletable file. For example, selection {a, b}
            // with new files {b, c} and source c leaves {b}.
            _selection.IntersectWith(DeletableFiles.Select(static file => file.Id));
            _hasDeleted = false;
            Rebuild();
        }
    }

    public Action? OnDismiss { get; set; }
    public Action<string>? OnOpenLocation { get; set; }
    public Action<DuplicateFile>? OnShowProperties { get; set; }
    public Action<IReadOnlyList<DuplicateFile>>? OnRequestDelete { get; set; }
    /// <summary>
    /// Reads the raw set size, which matches the deletable count shown because only deletable ids
    /// are stored.
    /// </summary>
    internal int SelectedCount => _selection.Count;

    /// <summary>
    /// Updates the existing controls rather than rebuilding, so the table stays as it is while the
    /// busy state changes.
    /// </summary>
    internal void SetDeleting(bool deleting)
    {
        _isDeleting = deleting;
        RefreshDeletingState();
    }

    internal void RemoveDeleted(IReadOnlyCollection<string> deletedIds)
    {
        // An empty collection returns at once, leaving _isDeleting and _hasDeleted as they were.
        // Ending the busy state then needs SetDeleting(false).
        if (deletedIds.Count == 0)
            return;
        var ids = deletedIds.ToHashSet(StringComparer.Ordinal);
        _files.RemoveAll(file => ids.Contains(file.Id));
        _selection.ExceptWith(ids);
        _hasDeleted = true;
        _isDeleting = false;
        // When no copies remain, a full rebuild is needed to switch to the empty state, which now
        // uses the after-deletion wording. It is also needed when there is no list panel to edit.
        if (DeletableFiles.Count == 0 || _listScroll?.Content is not StackPanel list)
        {
            Rebuild();
            return;
        }
        // Each file takes two children in the list panel, its row grid and its divider, and both
        // are removed. Ids with no row are ignored.
        foreach (var id in ids)
        {
            if (_rows.Remove(id, out var visuals))
            {
                list.Children.Remove(visuals.Row);
                list.Children.Remove(visuals.Divider);
            }
        }
        // The subtitle shows the deletable count, which has just dropped.
        if (_headerSubtitle is not null)
            _headerSubtitle.Text = HeaderSubtitleText;
        // Runs after _isDeleting is cleared, so it re-enables the remaining rows and recounts the
        // footer button.
        RefreshDeletingState();
    }

    /// <summary>
    /// Turns a duplicate into a FileItem. The extension is the lower-cased text after the last dot,
    /// so "a.TXT" gives "txt". Names with no dot, or ending in one, fall back to the lower-cased
    /// Icon. An empty ParentId becomes "0", and the upload time fills both timestamps.
    /// </summary>
    internal static FileItem ToFileItem(DuplicateFile file)
    {
        var extensionIndex = file.Name.LastIndexOf('.');
        var extension = extensionIndex >= 0 && extensionIndex < file.Name.Length - 1
            ? file.Name[(extensionIndex + 1)..].ToLowerInvariant()
            : file.Icon.ToLowerInvariant();
        return new FileItem
        {
            Id = file.Id,
            ParentId = string.IsNullOrEmpty(file.ParentId) ? "0" : file.ParentId,
            ParentName = file.ParentName,
            Name = file.Name,
            IsFolder = false,
            Size = file.Size,
            ModifiedTime = file.UploadTime,
            CreateTime = file.UploadTime,
            Ext = extension,
            Sha1 = file.Sha1,
            PickCode = file.PickCode,
        };
    }

    /// <summary>
    /// Used to mark the source row and to keep it out of the deletable files.
    /// </summary>
    private string SourceId => _sourceItem?.Id ?? "";

    private string HeaderSubtitleText
    {
        get
        {
            var count = DeletableFiles.Count;
            // Shows the formatted count of copies when there are any, and the no-duplicates text
            // otherwise.
            return count > 0 ? L.F("{0} 个可删除副本，当前文件默认保留", count) : L.T("没有其他重复文件");
        }
    }

    /// <summary>
    /// Builds a fresh list on each access, so methods that use it more than once take a local copy
    /// first.
    /// </summary>
    private List<DuplicateFile> DeletableFiles => _files.Where(file => file.Id != SourceId).ToList();

    private List<DuplicateFile> DisplayFiles
    {
        get
        {
            var files = _files.ToList();
            // If Files does not contain the source, a row built from the source item is put first,
            // so the kept file is always shown. If Files does contain it, it keeps its own
            // position. A missing creation time falls back to the modified time.
            if (_sourceItem is { } source && files.All(file => file.Id != source.Id))
            {
                files.Insert(0, new DuplicateFile(
                    source.Id,
                    source.Sha1 ?? "",
                    source.PickCode ?? "",
                    source.CreateTime ?? source.ModifiedTime,
                    source.Name,
                    source.Size,
                    0,
                    source.Ext,
                    string.IsNullOrEmpty(source.ParentId) ? "0" : source.ParentId,
                    source.ParentName ?? ""));
            }
            return files;
        }
    }

    /// <summary>
    /// Clears every cached control first, because a branch below may not recreate it. The grid rows
    /// are header, hairline, table header, list, hairline and footer, and the empty state spans the
    /// table-header and list rows.
    /// </summary>
    private void Rebuild()
    {
        _rows.Clear();
        _listScroll = null;
        _headerSubtitle = null;
        _selectAllCheck = null;
        _deleteSelectedButton = null;
        _deleteSelectedText = null;
        var root = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,1,Auto,*,1,Auto"),
            Background = Brush("X115.SurfaceElevated"),
        };
        root.Children.Add(BuildHeader());
        var headerDivider = new Border { Height = 1, Background = Brush("X115.Hairline") };
        Grid.SetRow(headerDivider, 1);
        root.Children.Add(headerDivider);
        var deletable = DeletableFiles;
        if (deletable.Count > 0)
        {
            var tableHeader = BuildTableHeader(deletable);
            Grid.SetRow(tableHeader, 2);
            root.Children.Add(tableHeader);
            _listScroll = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = BuildRows(),
            };
            Grid.SetRow(_listScroll, 3);
            root.Children.Add(_listScroll);
        }
        else
        {
            var empty = BuildEmptyState();
            Grid.SetRow(empty, 2);
            Grid.SetRowSpan(empty, 2);
            root.Children.Add(empty);
        }
        var footerDivider = new Border { Height = 1, Background = Brush("X115.Hairline") };
        Grid.SetRow(footerDivider, 4);
        root.Children.Add(footerDivider);
        var footer = BuildFooter();
        Grid.SetRow(footer, 5);
        root.Children.Add(footer);
        Content = root;
    }

    private Grid BuildHeader()
    {
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(22, 15) };
        var titles = new StackPanel { Orientation = Orientation.Vertical, Spacing = 3 };
        titles.Children.Add(new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("X115.TextMain"),
        }.LocText("重复文件"));
        // Kept so RemoveDeleted can refresh the count without a rebuild.
        _headerSubtitle = new TextBlock { FontSize = 12, Foreground = Brush("X115.TextSub") }.LocText(() => HeaderSubtitleText);
        titles.Children.Add(_headerSubtitle);
        header.Children.Add(titles);
        var close = IconButton(ClientIconAsset.Close, L.T("关闭"));
        close.Click += (_, _) => OnDismiss?.Invoke();
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        return header;
    }

    private Grid BuildTableHeader(List<DuplicateFile> deletable)
    {
        var grid = TableGrid();
        grid.Height = 38;
        grid.Background = Brush("X115.SearchBg");
        _selectAllCheck = new CheckBox
        {
            IsThreeState = true,
            IsChecked = _selection.Count == 0 ? false : _selection.Count == deletable.Count ? true : null,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = !_isDeleting,
        };
        _selectAllCheck.Click += (_, _) =>
        {
            var current = DeletableFiles;
            // Clears when every copy is ticked, and otherwise ticks all. So a click from the
            // indeterminate state selects everything.
            if (_selection.Count == current.Count)
                _selection.Clear();
            else
            {
                _selection.Clear();
                _selection.UnionWith(current.Select(static file => file.Id));
            }
            SyncSelectionState();
        };
        AddCell(grid, _selectAllCheck, 0);
        AddHeader(grid, L.T("文件名"), 1);
        AddHeader(grid, L.T("大小"), 2);
        AddHeader(grid, L.T("类型"), 3);
        AddHeader(grid, L.T("上传时间"), 4);
        AddHeader(grid, L.T("位置"), 5);
        // Info and delete columns have no header text.
        AddHeader(grid, "", 6);
        AddHeader(grid, "", 7);
        return grid;
    }

    private StackPanel BuildRows()
    {
        _rows.Clear();
        var rows = new StackPanel();
        foreach (var file in DisplayFiles)
        {
            var isCurrent = file.Id == SourceId;
            var interactives = new List<Control>();
            var row = TableGrid();
            row.Height = 46;
            var check = new CheckBox
            {
                IsChecked = !isCurrent && _selection.Contains(file.Id),
                IsEnabled = !isCurrent && !_isDeleting,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            check.Click += (_, _) =>
            {
                // Guards the source row even though its checkbox is disabled.
                if (isCurrent) return;
                if (_selection.Contains(file.Id))
                    _selection.Remove(file.Id);
                else
                    _selection.Add(file.Id);
                SyncSelectionState();
            };
            // The source checkbox is left out of the interactive controls, so RefreshDeletingState
            // never enables it.
            if (!isCurrent) interactives.Add(check);
            AddCell(row, check, 0);
            var nameStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(new TextBlock
            {
                Text = file.Name,
                FontSize = 13,
                Foreground = Brush("X115.TextMain"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 245,
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (isCurrent)
            {
                nameStack.Children.Add(new Border
                {
                    Background = Brush("X115.SearchBg"),
                    CornerRadius = new CornerRadius(9),
                    Padding = new Thickness(7, 2),
                    Child = new TextBlock { FontSize = 10, Foreground = Brush("X115.Brand") }.LocText("当前文件"),
                });
            }
            AddCell(row, nameStack, 1);
            AddTextCell(row, Formatters.FormatBytes(file.Size), 2);
            AddTextCell(row, FileType(file), 3);
            // Uses a fixed invariant format. A missing upload time shows a dash.
            AddTextCell(row, file.UploadTime?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "—", 4);
            var location = TextButton(string.IsNullOrEmpty(file.ParentName) ? L.T("根目录") : file.ParentName, L.T("打开所在位置"));
            location.IsEnabled = !_isDeleting;
            // An empty ParentId is treated as "0", matching ToFileItem.
            location.Click += (_, _) => OnOpenLocation?.Invoke(string.IsNullOrEmpty(file.ParentId) ? "0" : file.ParentId);
            interactives.Add(location);
            AddCell(row, location, 5);
            var info = IconButton(ClientIconAsset.Info, L.T("属性"));
            info.IsEnabled = !_isDeleting;
            info.Click += (_, _) => OnShowProperties?.Invoke(file);
            interactives.Add(info);
            AddCell(row, info, 6);
            // The source row gets no delete button, so its column 7 stays empty.
            if (!isCurrent)
            {
                var delete = IconButton(ClientIconAsset.Delete, L.T("移入回收站"), danger: true);
                delete.IsEnabled = !_isDeleting;
                delete.Click += (_, _) => OnRequestDelete?.Invoke([file]);
                interactives.Add(delete);
                AddCell(row, delete, 7);
            }
            var divider = new Border { Height = 1, Margin = new Thickness(16, 0), Background = Brush("X115.Divider") };
            rows.Children.Add(row);
            rows.Children.Add(divider);
            // Check is null for the source row, so SyncSelectionState leaves it unchecked.
            _rows[file.Id] = new RowVisuals(row, divider, isCurrent ? null : check, interactives);
        }
        return rows;
    }

    private StackPanel BuildEmptyState()
    {
        var stack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new ClientIcon
        {
            Asset = ClientIconAsset.Search,
            Size = 42,
            Foreground = Brush("X115.TextMuted"),
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // The wording depends on whether copies were just deleted or none were found.
        stack.Children.Add(new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brush("X115.TextMain"),
            HorizontalAlignment = HorizontalAlignment.Center,
        }.LocText(() => _hasDeleted ? L.T("其他重复文件已移入回收站") : L.T("未找到重复文件")));
        stack.Children.Add(new TextBlock
        {
            FontSize = 12,
            Foreground = Brush("X115.TextSub"),
            HorizontalAlignment = HorizontalAlignment.Center,
        }.LocText(() => _hasDeleted ? L.T("当前文件已保留") : L.T("当前文件在网盘中没有内容相同的副本")));
        return stack;
    }

    private Grid BuildFooter()
    {
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(20, 13) };
        footer.Children.Add(new TextBlock
        {
            FontSize = 12,
            Foreground = Brush("X115.TextSub"),
            VerticalAlignment = VerticalAlignment.Center,
        }.LocText("勾选要删除的副本"));
        var close = new Button
        {
            Padding = new Thickness(18, 7),
            CornerRadius = new CornerRadius(8),
            Background = Brush("X115.SearchBg"),
            BorderThickness = new Thickness(0),
            Foreground = Brush("X115.TextMain"),
            Margin = new Thickness(0, 0, 10, 0),
        }.LocContent("关闭");
        close.Click += (_, _) => OnDismiss?.Invoke();
        Grid.SetColumn(close, 1);
        footer.Children.Add(close);
        // Used for the button's initial enabled state. Later changes come from SyncSelectionState.
        var selectedCount = DeletableFiles.Count(file => _selection.Contains(file.Id));
        _deleteSelectedText = new TextBlock { Foreground = Brushes.White }.LocText(() =>
            L.F("删除所选文件（{0}）", DeletableFiles.Count(file => _selection.Contains(file.Id))));
        _deleteSelectedButton = new Button
        {
            Content = DeleteSelectedContent(),
            Padding = new Thickness(16, 7),
            CornerRadius = new CornerRadius(8),
            Background = Brush("X115F.Danger"),
            BorderThickness = new Thickness(0),
            IsEnabled = selectedCount > 0 && !_isDeleting,
        };
        // Sends a snapshot of only the ticked deletable files. It reads the selection at click
        // time, not at build time.
        _deleteSelectedButton.Click += (_, _) => OnRequestDelete?.Invoke(DeletableFiles.Where(file => _selection.Contains(file.Id)).ToList());
        Grid.SetColumn(_deleteSelectedButton, 2);
        footer.Children.Add(_deleteSelectedButton);
        return footer;
    }

    /// <summary>
    /// When idle it returns the shared _deleteSelectedText, so SyncSelectionState can keep its
    /// count current. It relies on that text block existing, which BuildFooter ensures by creating
    /// it before the button.
    /// </summary>
    private Control DeleteSelectedContent()
    {
        if (!_isDeleting)
            return _deleteSelectedText!;
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        stack.Children.Add(LoadingSpinner.Small());
        stack.Children.Add(new TextBlock { Text = "删除中…", Foreground = Brushes.White }.Loc());
        return stack;
    }

    /// <summary>
    /// Applies _isDeleting to the select-all box, to every tracked row action and to the delete
    /// button content, then recounts the selection.
    /// </summary>
    private void RefreshDeletingState()
    {
        if (_selectAllCheck is not null)
            _selectAllCheck.IsEnabled = !_isDeleting;
        foreach (var control in _rows.Values.SelectMany(static row => row.Interactives))
            control.IsEnabled = !_isDeleting;
        if (_deleteSelectedButton is not null)
            _deleteSelectedButton.Content = DeleteSelectedContent();
        SyncSelectionState();
    }

    /// <summary>
    /// Recomputes the ticked count over the deletable files and pushes it to every cached control
    /// that exists. Null caches are skipped, so this works after an empty-state build too.
    /// </summary>
    private void SyncSelectionState()
    {
        var deletable = DeletableFiles;
        var selected = deletable.Count(file => _selection.Contains(file.Id));
        if (_selectAllCheck is not null)
        {
            // The same three-state rule as when the box is built.
            _selectAllCheck.IsChecked = selected == 0 ? false : selected == deletable.Count ? true : null;
        }
        foreach (var (id, visuals) in _rows)
            if (visuals.Check is not null) visuals.Check.IsChecked = _selection.Contains(id);
        if (_deleteSelectedText is not null)
            _deleteSelectedText.Text = L.F("删除所选文件（{0}）", selected);
        if (_deleteSelectedButton is not null)
            _deleteSelectedButton.IsEnabled = selected > 0 && !_isDeleting;
    }

    /// <summary>
    /// Eight columns: checkbox, name (fills the rest), size, type, upload time, location, info and
    /// delete. The header and every row use the same grid so their columns line up.
    /// </summary>
    private static Grid TableGrid() =>
        new() { ColumnDefinitions = new ColumnDefinitions("36,*,90,90,150,140,44,44"), Margin = new Thickness(16, 0) };

    private void AddHeader(Grid grid, string text, int column)
    {
        AddCell(grid, new TextBlock
        {
            Text = text,
            FontSize = 11,
            FontWeight = FontWeight.Medium,
            Foreground = Brush("X115.TextSub"),
            VerticalAlignment = VerticalAlignment.Center,
        }, column);
    }

    private void AddTextCell(Grid grid, string text, int column)
    {
        AddCell(grid, new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Brush("X115.TextSub"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        }, column);
    }

    private static void AddCell(Grid grid, Control control, int column)
    {
        Grid.SetColumn(control, column);
        grid.Children.Add(control);
    }

    private Button TextButton(string text, string tooltip)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = Brush("X115.Brand"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 115,
            },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            MinWidth = 0,
            MinHeight = 0,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    private Button IconButton(ClientIconAsset asset, string tooltip, bool danger = false)
    {
        var button = new Button
        {
            Content = new ClientIcon { Asset = asset, Size = 15, Foreground = Brush(danger ? "X115F.Danger" : "X115.TextSub") },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6),
            MinWidth = 0,
            MinHeight = 0,
            Cursor = new Cursor(StandardCursorType.Hand),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ToolTip.SetTip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Upper-cases the text after the last dot, so "photo.jpeg" gives "JPEG". Otherwise it falls
    /// back to Icon, and when that is empty too it shows the localized generic file label.
    /// </summary>
    private static string FileType(DuplicateFile file)
    {
        var index = file.Name.LastIndexOf('.');
        var value = index >= 0 && index < file.Name.Length - 1 ? file.Name[(index + 1)..] : file.Icon;
        return string.IsNullOrEmpty(value) ? L.T("文件") : value.ToUpperInvariant();
    }

    /// <summary>
    /// Looks the key up for the control's current theme variant. If no brush is found, the danger
    /// key falls back to IndianRed and every other key to gray.
    /// </summary>
    private IBrush Brush(string key)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush)
            return brush;
        return key switch
        {
            "X115F.Danger" => Brushes.IndianRed,
            _ => Brushes.Gray,
        };
    }

    /// <summary>
    /// The controls of one rendered file: its row and divider for removal, its checkbox for
    /// selection sync, and its actions for enabling and disabling.
    /// </summary>
    private sealed record RowVisuals(
        Control Row,
        Control Divider,
        CheckBox? Check,
        IReadOnlyList<Control> Interactives);
}
