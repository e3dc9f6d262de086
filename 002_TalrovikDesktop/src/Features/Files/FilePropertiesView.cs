/*
 * Builds a properties panel for one file or folder by regenerating its whole control tree in code
 * whenever state changes, rather than through bindings. Setting Item resets all per-file state and
 * renders at once from the list-level FileItem. LoadAsync then fetches FileProperties through the
 * FilesViewModel found in DataContext and renders a second time with those details. User actions
 * (rating, cover switch, duration switch, SHA1 reveal and copy, duplicate lookup) change private
 * fields, call RebuildContent and forward the change to the view model, while rename, tags, cover
 * editing, location jumps and closing go to host callbacks. Async continuations compare _item by
 * reference with the item they captured, so results for a file the user has switched away from are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.Platform;
using Talrovik.Desktop.Features.Preview;
using Zalbelor.Net.Files;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Files;

// 文件属性详情面板：顶部标题 + 关闭按钮；主区展示文件名、类型、大小、位置、评分、各时间与标签。
public partial class FilePropertiesView : UserControl
{
    /// <summary>
    /// Current item; its reference identity is the token that async loads and the duplicate lookup
    /// check before touching state.
    /// </summary>
    FileItem? _item;
    /// <summary>
    /// Null until LoadAsync succeeds; while null, rows fall back to FileItem fields or placeholders
    /// and the folder "包含" row is hidden.
    /// </summary>
    FileProperties? _info;
    /// <summary>
    /// Seeded from the item, replaced by the loaded details, and replaced again by Rate.
    /// </summary>
    int _score;
    bool _coverShown = true;     // 当前封面显示状态
    bool _showSha1;              // SHA1 是否已展开显示
    bool _sha1Copied;            // 是否已复制（显示「已复制」反馈）
    bool _isLookingUpDuplicates; // 是否正在查重（按钮显示转圈，禁用防重复点击）

    // 挂载到可视树时是否自动加载详情。
    internal bool AutoLoadOnAttach { get; set; } = true;

    // 最近一次加载 / 切换时长的 Task，供宿主托管。
    internal Task LastLoadTask { get; private set; } = Task.CompletedTask;

    // 「显示视频时长」的开关状态，每次切换文件都重置为 false。
    bool _showDuration;
    /// <summary>
    /// Zero hides the duration text even when _showDuration is true; it can be replaced by the
    /// folder total from the view model.
    /// </summary>
    int _durationSeconds;

    // 属性行的纵向行距。
    static readonly Thickness RowInset = new Thickness(0, 12);

    /// <summary>
    /// Resolved brushes, Vm and all per-file fields feed Rebuild; the event handlers here decide
    /// when loads start.
    /// </summary>
    public FilePropertiesView()
    {
        InitializeComponent(true);
        // Brushes are looked up once per build with ActualThemeVariant, so built controls would
        // keep old colors after a theme switch unless rebuilt.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
        // Loading on attach is what makes an Item set before the view is shown load later; the
        // task is stored so the host can observe it.
        AttachedToVisualTree += (_, _) =>
        {
            _attached = true;
            if (AutoLoadOnAttach)
                LastLoadTask = LoadAsync();
        };
        // With _attached false, the Item setter only rebuilds and starts no load.
        DetachedFromVisualTree += (_, _) => { _attached = false; };
    }

    bool _attached = false;
    bool _compact = false;

    // 紧凑模式：隐藏标题栏与分隔线，不固定面板尺寸。
    public bool Compact
    {
        get => _compact;
        set
        {
            // Skipping equal values avoids a full rebuild of header and content.
            if (_compact == value)
                return;
            _compact = value;
            // Chrome is adjusted before Rebuild, which also empties the header host in compact
            // mode.
            ApplyCompactChrome();
            Rebuild();
        }
    }

    double HorizontalPadding => _compact ? 16 : 20;

    void ApplyCompactChrome()
    {
        HeaderHost.IsVisible = !_compact;
        HeaderDivider.IsVisible = !_compact;
        // NaN lets the panel size to its content in compact mode; otherwise it is fixed at 460 by
        // 600.
        RootPanel.Width = _compact ? double.NaN : 460;
        RootPanel.Height = _compact ? double.NaN : 600;
    }

    // 同一文件（Id 相同）的条目更新时只同步名称并重建；不同文件按新条目重新加载。
    internal void RefreshItem(FileItem item)
    {
        // No current item or a different Id goes through the Item setter, which resets every
        // per-file flag and reloads.
        if (_item == null || item.Id != _item.Id)
        {
            Item = item;
            return;
        }
        // Same instance means nothing new to show.
        if (ReferenceEquals(_item, item))
            return;

        // After this a LoadAsync still running for the older instance fails its ReferenceEquals
        // check and drops its result.
        _item = item;
        // Only the name is patched into the cached details via a record copy; other detail fields
        // keep the values from the last load.
        if (_info != null && _info.Name != item.Name)
            _info = _info with { Name = item.Name };
        Rebuild();
    }

    // —— State ——

    public FileItem? Item
    {
        get => _item;
        set
        {
            // Resets run even when the same item is assigned again, so switches, SHA1 reveal, copy
            // feedback and duration all return to their defaults.
            _item = value;
            // A null item gives score 0 and, via RebuildContent, an empty content area.
            _score = value?.Score ?? 0;
            _info = null;
            _showSha1 = false;
            _sha1Copied = false;
            _isLookingUpDuplicates = false;
            _showDuration = false;
            _durationSeconds = 0;
            _coverShown = true;   // 切换文件时重置为「显示封面」
            // Rebuilding before the load shows list-level data right away; the load rebuilds again
            // when details arrive.
            Rebuild();
            if (AutoLoadOnAttach && _attached)
                LastLoadTask = LoadAsync();
        }
    }

    /// <summary>
    /// Null when DataContext is not a FilesViewModel; loads then return early and score, cover and
    /// duration writes are skipped.
    /// </summary>
    FilesViewModel? Vm => DataContext as FilesViewModel;

    public Action? OnRename { get; set; }
    public Action? OnEditTags { get; set; }
    // 打开「编辑封面」对话框，具体交互由宿主负责。
    public Action? OnEditCover { get; set; }
    // 点击位置栏的目录段时以目录 Id 回调。
    public Action<string>? OnOpenLocation { get; set; }
    // 查找重复文件：实际请求与反馈由宿主负责，这里只触发。
    public Func<FileItem, Task>? OnFindDuplicatesAsync { get; set; }
    public Action? OnDismiss { get; set; }

    /// <summary>
    /// The duplicate-lookup button depends on Vm, so the tree is rebuilt, but no load is started
    /// here.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        Rebuild();
    }

    // 拉取属性详情；文件夹且开启了时长显示时再取视频总时长。
    internal async Task LoadAsync()
    {
        // Item and view model are captured before awaiting so the later identity check compares
        // against this call's item.
        var item = _item; var vm = Vm; if (item == null || vm == null) return;
        _score = item.Score;
        FileProperties? info = await vm.LoadPropertiesAsync(item);
        // If Item changed or RefreshItem swapped the instance during the await, this result is
        // discarded.
        if (!ReferenceEquals(_item, item)) return; // 加载期间切换了文件
        _info = info;
        // A null result still reaches Rebuild below, leaving the list-level fallbacks on screen.
        if (info != null)
        {
            _score = info.Score;
            _showDuration = info.ShowPlayLong;
            _durationSeconds = info.PlayLong;
            // Only folders with ShowPlayLong fetch a total; a null total or an item change in the
            // meantime keeps PlayLong from the details.
            if (item.IsFolder && info.ShowPlayLong
                && await vm.FolderDurationAsync(item.Id) is { } s
                && ReferenceEquals(_item, item))
            {
                _durationSeconds = s;
            }
        }
        Rebuild();
    }

    /// <summary>
    /// Falls back to gray when the key is missing for the current theme variant or the resource is
    /// not a brush.
    /// </summary>
    IBrush Brush(string key)
    {
        if (this.TryFindResource(key, ActualThemeVariant, out var v) && v is IBrush b)
            return b;
        return Brushes.Gray;
    }

    ClientIcon Icon(ClientIconAsset asset, double size, string? colorKey = null)
    {
        var icon = new ClientIcon { Asset = asset, Size = size };
        if (colorKey != null) icon.Foreground = Brush(colorKey);
        return icon;
    }

    TextBlock Text(string text, double size, string colorKey, FontWeight weight = FontWeight.Normal) =>
        new()
        {
            Text = text, FontSize = size, Foreground = Brush(colorKey), FontWeight = weight,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };

    // 裸按钮：透明背景、无边框、无留白，手型光标。
    static Button PlainButton(Control content, string? tooltip = null)
    {
        // Zeroed padding, border and minimum sizes let the content alone decide the button's size.
        var button = new Button { Content = content, Background = Brushes.Transparent, BorderThickness = default, Padding = default, MinWidth = 0, MinHeight = 0, Cursor = new Cursor(StandardCursorType.Hand) };
        if (tooltip != null)
            ToolTip.SetTip(button, tooltip);
        return button;
    }

    // 详情各行之间的分隔线
    Border RowDivider() => new() { Height = 1, Background = Brush("X115.Divider") };

    // 日期带星期展示，无值时显示「-」。
    static string Fmt(DateTime? d) => d is { } v ? Talrovik.Desktop.Localization.LocalizedDate.FullWithWeekday(v) : "-";

    /// <summary>
    /// True only for items the preview classifier reports as video or image; false with no item.
    /// </summary>
    bool IsMedia
    {
        get
        {
            var it = _item;
            if (it is null) return false;
            var kind = PreviewKindClassifier.Of(it);
            return kind == PreviewKind.Video || kind == PreviewKind.Image;
        }
    }

    // 文件夹与媒体文件都支持封面
    bool SupportsCover
    {
        get
        {
            var it = _item;
            return it is not null && (it.IsFolder || IsMedia);
        }
    }

    /// <summary>
    /// Every build replaces the controls, and click handlers capture the state of that build, so
    /// any state change must be followed by a rebuild.
    /// </summary>
    void Rebuild()
    {
        RebuildHeader();
        RebuildContent();
    }

    void RebuildHeader()
    {
        // Compact mode has no title bar, so the header content is dropped rather than hidden.
        if (_compact)
        {
            HeaderHost.Child = null;
            return;
        }
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = Text("属性", 15, "X115.TextMain", FontWeight.SemiBold).Loc();
        Grid.SetColumn(title, 0);
        headerGrid.Children.Add(title);

        var close = PlainButton(Icon(ClientIconAsset.Close, 12, "X115.TextSub")).LocTip("关闭");
        close.Click += (_, _) => OnDismiss?.Invoke();
        Grid.SetColumn(close, 1);
        headerGrid.Children.Add(close);

        HeaderHost.Padding = new Thickness(HorizontalPadding, 14);
        HeaderHost.Child = headerGrid;
    }

    void RebuildContent()
    {
        // Without an item the content area is emptied.
        if (_item == null) { ContentHost.Child = null; return; }
        var item = _item;

        var stack = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Vertical };

        // 文件名行：图标 + 名称 + 动作（重命名 / 封面）
        stack.Children.Add(BuildNameRow(item));
        stack.Children.Add(RowDivider());

        // 类型 / 大小 / 位置 / 评分 / 时间
        stack.Children.Add(BuildInfoList(item));

        // 标签区块
        stack.Children.Add(BuildLabelCard(item));

        ContentHost.Child = stack;
    }

    /// <summary>
    /// Three columns: thumbnail, name with optional actions, and in normal mode a rename button on
    /// the right.
    /// </summary>
    Border BuildNameRow(FileItem item)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var icon = FileTypeThumb.Cover(item, 40, true, 0);
        icon.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var nameStack = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Vertical,
            Spacing = 8,
            Margin = new Thickness(12, 0, 0, 0)
        };

        // The loaded name wins over the list name; long names wrap to at most two lines, then end
        // with an ellipsis.
        nameStack.Children.Add(new TextBlock { Text = _info?.Name ?? item.Name, FontSize = 14, FontWeight = FontWeight.Medium, Foreground = Brush("X115.TextMain"), TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = TextTrimming.CharacterEllipsis });

        if (SupportsCover || (_compact && OnRename != null))
        {
            // WrapPanel has no spacing here, so each compact child gets an 8 right and bottom
            // margin instead of the stack's spacing of 12.
            Panel actions = _compact ? new WrapPanel { Orientation = Orientation.Horizontal } : new StackPanel
            {
                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                Spacing = 12,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
            };
            if (_compact && OnRename != null)
            {
                var renameButton = SectionButton(ClientIconAsset.Pencil, L.T("重命名"));
                renameButton.Margin = new Thickness(0, 0, 8, 8);
                // The panel is dismissed before the host's rename handler runs, which applies to
                // every host-delegated action here.
                renameButton.Click += (_, _) => { OnDismiss?.Invoke(); OnRename?.Invoke(); };
                actions.Children.Add(renameButton);
            }
            if (SupportsCover && OnEditCover != null)
            {
                // Caption is "修改封面" when the item already has a thumbnail URL, else "设置封面".
                var coverButton = SectionButton(ClientIconAsset.Cover, item.ThumbUrl != null ? L.T("修改封面") : L.T("设置封面"));
                if (_compact)
                    coverButton.Margin = new Thickness(0, 0, 8, 8);
                coverButton.Click += (_, _) => { OnDismiss?.Invoke(); OnEditCover?.Invoke(); };
                actions.Children.Add(coverButton);
            }
            // SupportsCover is true whenever IsMedia is, so only images and videos get the switch;
            // folders get the edit button only.
            if (SupportsCover && IsMedia)   // 「显示封面」开关
            {
                var coverRow = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 6, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
                if (_compact)
                    coverRow.Margin = new Thickness(0, 0, 8, 8);
                coverRow.Children.Add(Text("显示封面", 12, "X115.TextSub").Loc());
                var toggle = new ToggleSwitch { IsChecked = _coverShown, OnContent = null, OffContent = null, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
                toggle.IsCheckedChanged += (_, _) =>
                {
                    // A null state counts as off; equal values return so rebuilt switches do not
                    // send a duplicate request.
                    bool v = toggle.IsChecked ?? false;
                    if (v == _coverShown) return;
                    _coverShown = v;
                    // The field is updated before the request, and the returned task is not
                    // awaited; no rebuild is needed because the switch already shows the new
                    // state.
                    Vm?.SetCoverDisplayAsync([item], v);
                };
                coverRow.Children.Add(toggle);
                actions.Children.Add(coverRow);
            }
            nameStack.Children.Add(actions);
        }

        Grid.SetColumn(nameStack, 1);
        grid.Children.Add(nameStack);

        // In normal mode rename sits top-aligned in the third column instead of inside the action
        // row.
        if (!_compact && OnRename != null)
        {
            var renameBtn = SectionButton(ClientIconAsset.Pencil, L.T("重命名"));
            renameBtn.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top;
            renameBtn.Click += (_, _) => { OnDismiss?.Invoke(); OnRename?.Invoke(); };
            Grid.SetColumn(renameBtn, 2);
            grid.Children.Add(renameBtn);
        }

        return new Border { Padding = new Thickness(HorizontalPadding, 14), Child = grid };
    }

    Border BuildInfoList(FileItem item)
    {
        var list = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Vertical };

        // For example Ext "mp4" gives "mp4 文件" via the format string, an empty Ext gives "文件", and
        // folders give "文件夹".
        string typeText = item.IsFolder
            ? L.T("文件夹")
            : (string.IsNullOrEmpty(item.Ext) ? L.T("文件") : L.F("{0} 文件", item.Ext!));
        list.Children.Add(InfoRow(L.T("类型"), typeText));
        list.Children.Add(RowDivider());

        // 大小优先用属性里的，否则用列表已知的字节数。
        list.Children.Add(BuildSizeRow(item));
        list.Children.Add(RowDivider());

        // 位置行
        list.Children.Add(BuildLocationRow());
        list.Children.Add(RowDivider());

        // 包含行：仅文件夹需要
        if (item.IsFolder && _info != null)
        {
            // Counts come only from loaded details, so this row appears after LoadAsync succeeds.
            list.Children.Add(BuildContainsRow(_info));
            list.Children.Add(RowDivider());
        }

        // 评分
        {
            // Rating is always shown, using _score even before details load.
            list.Children.Add(BuildRatingRow());
            list.Children.Add(RowDivider());
        }

        // 时间：详情已到时按详情逐项展示（接收/上次打开时间有值才显示），否则只显示列表已知的修改时间
        if (_info is { } info)
        {
            // With details, creation, upload and modification times always show ("-" when null);
            // receive and last-open times only when they have values.
            list.Children.Add(InfoRow(L.T("创建时间"), Fmt(info.CreateTime)));
            list.Children.Add(RowDivider());
            list.Children.Add(InfoRow(L.T("上传时间"), Fmt(info.UploadTime)));
            list.Children.Add(RowDivider());
            if (info.ReceiveTime.HasValue)
            {
                list.Children.Add(InfoRow(L.T("接收时间"), Fmt(info.ReceiveTime)));
                list.Children.Add(RowDivider());
            }
            list.Children.Add(InfoRow(L.T("修改时间"), Fmt(info.ModifyTime)));
            list.Children.Add(RowDivider());
            if (info.OpenTime.HasValue)
            {
                list.Children.Add(InfoRow(L.T("上次打开时间"), Fmt(info.OpenTime)));
                list.Children.Add(RowDivider());
            }
        }
        else
        {
            // Before details load, only the list-level modification time is available.
            list.Children.Add(InfoRow(L.T("修改时间"), Fmt(item.ModifiedTime)));
            list.Children.Add(RowDivider());
        }

        return new Border { Padding = new Thickness(HorizontalPadding, 0), Child = list };
    }

    // 信息行：左侧标签（固定栏宽）+ 右侧可选中的值
    Grid InfoRow(string label, string value)
    {
        // The 84 label column is shared by all rows so values line up in one column.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("84,*"), MinHeight = 20, Margin = RowInset };

        var labelText = new TextBlock { Text = label, FontSize = 13, Foreground = Brush("X115.TextSub"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top };
        Grid.SetColumn(labelText, 0);
        grid.Children.Add(labelText);

        // Selectable so users can copy values such as paths or times.
        var valueText = new SelectableTextBlock { Text = value, FontSize = 13, Foreground = Brush("X115.TextMain"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);

        return grid;
    }

    // 大小行：右侧「大小值 | SHA1 [显示] [复制]」水平排布。_info 未到时退回列表已知的大小。
    StackPanel BuildSizeRow(FileItem item)
    {
        // Detail SHA1 beats the list value; an empty result hides every SHA1 control.
        string sha1 = _info?.Sha1 ?? item.Sha1 ?? "";
        // Folders without loaded details show a dash because the list has no folder size to
        // format.
        string sizeText = _info?.SizeText ?? (item.IsFolder ? "—" : Formatters.FormatBytes(item.Size));

        var list = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 8,
            MinHeight = 20,
            Margin = RowInset
        };
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("84,*")
        };
        // Left without an explicit column, the label stays in column 0.
        grid.Children.Add(new TextBlock { FontSize = 13, Foreground = Brush("X115.TextSub"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top }.LocText("大小"));
        var row = new SizeSha1Panel { Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(row, 1);
        grid.Children.Add(row);
        // 宽度不够时由 SizeSha1Panel 把 SHA1 组整体下移到下一行、与大小左对齐。
        row.Children.Add(Text(sizeText, 13, "X115.TextMain"));
        // SizeSha1Panel relies on child order: size text, separator, then the SHA1 group; folders
        // and files without SHA1 add only the size text.
        if (!item.IsFolder && !string.IsNullOrEmpty(sha1))
        {
            row.Children.Add(Text("|", 13, "X115.CrumbSep"));
            var sha1Row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(sha1Row);
            sha1Row.Children.Add(Text("SHA1", 13, "X115.TextSub"));

            // 显示 / 隐藏
            var revealBtn = PlainButton(
                Text(_showSha1 ? L.T("隐藏") : L.T("显示"), 13, "X115.Brand"));
            // Only content is rebuilt; the new build shows the full hash below and flips the
            // caption.
            revealBtn.Click += (_, _) =>
            {
                _showSha1 = !_showSha1;
                RebuildContent();
            };
            sha1Row.Children.Add(revealBtn);

            sha1Row.Children.Add(Text("|", 13, "X115.CrumbSep"));

            // "已复制" stays until the next Item assignment resets the flag.
            var copyBtn = PlainButton(Text(_sha1Copied ? L.T("已复制") : L.T("复制"), 13, "X115.Brand"));
            copyBtn.Click += async (_, _) =>
            {
                await UiAsyncGuard.RunAsync("复制文件 SHA1", async () =>
                {
                    // Without a top level or clipboard the copy does nothing and the caption does
                    // not change.
                    var clip = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (clip != null)
                    {
                        await clip.SetTextAsync(sha1);
                        _sha1Copied = true;
                        RebuildContent();
                    }
                });
            };
            sha1Row.Children.Add(copyBtn);
        }
        list.Children.Add(grid);

        // 展开后显示完整 SHA1，宿主接了查重委托时再追加「查找重复文件」按钮。
        if (_showSha1 && !string.IsNullOrEmpty(sha1))
        {
            // Left margin 96 equals the 84 label column plus the 12 value margin, aligning the
            // hash with the values above.
            var shaStack = new StackPanel { Orientation = Orientation.Vertical, Spacing = 8, Margin = new Thickness(96, 0, 0, 0) };
            // Several families are listed so a monospace font is found on Windows, macOS or other
            // systems.
            shaStack.Children.Add(new SelectableTextBlock { Text = sha1, FontSize = 12, FontFamily = new FontFamily("Consolas, Menlo, monospace"), Foreground = Brush("X115.TextSub"), TextWrapping = TextWrapping.Wrap });
            var vm = Vm;
            // The lookup needs a file, a view model that allows it, and a host delegate; otherwise
            // only the hash is shown.
            if (!item.IsFolder && vm is not null && vm.AllowsDuplicateLookup && OnFindDuplicatesAsync != null)
            {
                var lookupCaption = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
                lookupCaption.Children.Add(_isLookingUpDuplicates
                    ? LoadingSpinner.Small()
                    : Icon(ClientIconAsset.Search, 14, "X115.Brand"));
                lookupCaption.Children.Add(Text(
                    _isLookingUpDuplicates ? L.T("查找中…") : L.T("查找重复文件"),
                    12, "X115.Brand", FontWeight.Medium));
                var btn = PlainButton(lookupCaption);
                btn.Padding = new Thickness(10, 5); btn.CornerRadius = new CornerRadius(12);
                // Disabled while a lookup runs, on top of the flag check inside the handler.
                btn.Background = Brush("X115.SearchBg"); btn.IsEnabled = !_isLookingUpDuplicates;
                btn.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                btn.Click += async (_, _) =>
                {
                    await UiAsyncGuard.RunAsync("查找重复文件", async () =>
                    {
                        // Delegate and item are read at click time, and a running lookup blocks a
                        // second one.
                        var findDuplicates = OnFindDuplicatesAsync;
                        var target = _item;
                        if (_isLookingUpDuplicates || findDuplicates == null || target is null)
                            return;
                        // Setting the flag and rebuilding first shows the spinner; the clicked
                        // button is replaced by a disabled one.
                        _isLookingUpDuplicates = true;
                        RebuildContent();
                        try
                        {
                            await findDuplicates(target);
                        }
                        finally
                        {
                            // If the item was switched meanwhile, the Item setter already cleared
                            // the flag, so this does not redraw another file.
                            if (ReferenceEquals(_item, target))
                            {
                                _isLookingUpDuplicates = false;
                                RebuildContent();
                            }
                        }
                    });
                };
                shaStack.Children.Add(btn);
            }
            list.Children.Add(shaStack);
        }

        return list;
    }

    // 把「大小 | SHA1 [显示][复制]」横排；宽度不够时 SHA1 组整体换到下一行，「|」隐藏。
    sealed class SizeSha1Panel : Panel
    {
        /// <summary>
        /// Gap between the items on one line, and between the two lines when wrapped.
        /// </summary>
        const double ItemSpacing = 8;
        const double LineSpacing = 4;

        /// <summary>
        /// Written by MeasureOverride and read by ArrangeOverride, so arrange uses the decision of
        /// the latest measure.
        /// </summary>
        bool _wrapped;

        protected override Size MeasureOverride(Size availableSize)
        {
            // Measuring with infinite space yields natural widths, so the wrap decision is made
            // here rather than by the children.
            foreach (var child in Children)
                child.Measure(Size.Infinity);

            // Fewer than three children means only the size text, which is never wrapped.
            if (Children.Count < 3)
            {
                _wrapped = false;
                return Children.Count > 0 ? Children[0].DesiredSize : default;
            }

            var size = Children[0].DesiredSize;        // 「大小」文本
            var separator = Children[1].DesiredSize;   // 「|」
            var sha1 = Children[2].DesiredSize;        // 显示/复制按钮组

            // Example: size 60, separator 5, group 120 needs 60+8+5+8+120=201; with 180 available
            // it wraps to width max(60,120)=120 and height size+4+group.
            var needed = size.Width + ItemSpacing + separator.Width + ItemSpacing + sha1.Width;
            _wrapped = needed > availableSize.Width;
            // The separator is made invisible and later arranged into an empty rect so it takes no
            // space on either line.
            Children[1].Opacity = _wrapped ? 0 : 1;     // 换行时「|」不画

            return _wrapped
                ? new Size(Math.Max(size.Width, sha1.Width), size.Height + LineSpacing + sha1.Height)
                : new Size(needed, Math.Max(size.Height, Math.Max(separator.Height, sha1.Height)));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Nothing to place; the full final size is still reported.
            if (Children.Count == 0)
                return finalSize;

            var size = Children[0].DesiredSize;
            Children[0].Arrange(new Rect(0, 0, size.Width, size.Height));

            if (Children.Count < 3)
                return finalSize;

            var separator = Children[1].DesiredSize;
            var sha1 = Children[2].DesiredSize;

            if (_wrapped)
            {
                Children[1].Arrange(default);
                // The group starts at x 0 on the second line, left-aligned with the size text.
                Children[2].Arrange(new Rect(0, size.Height + LineSpacing, sha1.Width, sha1.Height));
            }
            else
            {
                // With widths 60 and 5 the separator sits at 68 and the group at 68+5+8=81.
                var x = size.Width + ItemSpacing;
                Children[1].Arrange(new Rect(x, 0, separator.Width, separator.Height));
                x += separator.Width + ItemSpacing;
                Children[2].Arrange(new Rect(x, 0, sha1.Width, sha1.Height));
            }

            return finalSize;
        }
    }

    // 位置行：有路径节点且宿主接了跳转时逐段可点，否则纯文本
    Grid BuildLocationRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("84,*"),
            MinHeight = 20,
            Margin = RowInset
        };
        var labelText = new TextBlock { FontSize = 13, Foreground = Brush("X115.TextSub"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top }.LocText("位置");
        Grid.SetColumn(labelText, 0);
        grid.Children.Add(labelText);

        // Clickable crumbs need loaded path nodes and a host handler; otherwise the plain path
        // text is shown.
        var nodes = _info?.PathNodes;
        if (OnOpenLocation != null && nodes != null && nodes.Count > 0)
        {
            var crumbs = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0) };
            // A "/" separator goes before every node except the first.
            for (int k = 0; k < nodes.Count; k++)
            {
                var node = nodes[k];
                if (k > 0)
                    crumbs.Children.Add(new TextBlock { Text = "/", FontSize = 13, Foreground = Brush("X115.TextMuted"), Margin = new Thickness(4, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center });
                // 根目录的 Id 为空串，跳转用 "0"；其余段用自己的 Id
                string targetId = string.IsNullOrEmpty(node.Id) ? "0" : node.Id;
                var crumb = PlainButton(Text(node.Name, 13, "X115.Brand"))
                    .LocTip(() => L.F("打开「{0}」", node.Name));
                // Each closure captures the id of its own loop iteration, so each crumb opens its
                // own directory.
                crumb.Click += (_, _) => { OnDismiss?.Invoke(); OnOpenLocation?.Invoke(targetId); };
                crumbs.Children.Add(crumb);
            }
            Grid.SetColumn(crumbs, 1);
            grid.Children.Add(crumbs);
            return grid;
        }

        // Falls back to the loaded path text, or a dash before details arrive.
        var valueText = new TextBlock { Text = _info?.PathText ?? "—", FontSize = 13, Foreground = Brush("X115.TextMain"), TextWrapping = TextWrapping.Wrap, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top, Margin = new Thickness(12, 0, 0, 0) };
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);
        return grid;
    }

    // 包含行：子文件夹/文件数 + 视频时长与其显示切换
    Grid BuildContainsRow(FileProperties info)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("84,*"),
            MinHeight = 20,
            Margin = RowInset
        };
        var labelText = new TextBlock { FontSize = 13, Foreground = Brush("X115.TextSub"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top }.LocText("包含");
        Grid.SetColumn(labelText, 0);
        grid.Children.Add(labelText);

        var valueRow = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Vertical, Spacing = 6, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top };
        valueRow.Children.Add(Text(ContainsText(info), 13, "X115.TextMain"));
        var actionRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        // Duration text shows only when the switch is on and a positive total is known.
        if (_showDuration && _durationSeconds > 0)
            actionRow.Children.Add(Text(L.F("视频：{0}", Formatters.VideoDuration(_durationSeconds)), 12, "X115.TextMuted"));
        var durationButton = PlainButton(Text(_showDuration ? L.T("取消视频时长") : L.T("显示视频时长"), 12, "X115.Brand"));
        // The switch task goes into LastLoadTask so the host can observe it like a load.
        durationButton.Click += (_, _) => LastLoadTask = ToggleDurationAsync();
        actionRow.Children.Add(durationButton);
        valueRow.Children.Add(actionRow);
        Grid.SetColumn(valueRow, 1);
        grid.Children.Add(valueRow);
        return grid;
    }

    // 文件夹 / 文件数量，都为 0 时显示「文件 0」
    static string ContainsText(FileProperties info)
    {
        // For example 2 folders and 3 files give "文件夹 2" and "文件 3" joined by a full-width comma;
        // zero counts are left out.
        var parts = new List<string>();
        if (info.FolderCount > 0) parts.Add(L.F("文件夹 {0}", info.FolderCount));
        if (info.FileCount > 0) parts.Add(L.F("文件 {0}", info.FileCount));
        if (parts.Count == 0) parts.Add(L.T("文件 0"));
        return string.Join("，", parts);
    }

    // 评分行：星级评分控件
    Grid BuildRatingRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("84,*"),
            MinHeight = 28,
            Margin = RowInset
        };
        var labelText = new TextBlock { FontSize = 13, Foreground = Brush("X115.TextSub"), VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Top }.LocText("评分");
        Grid.SetColumn(labelText, 0);
        grid.Children.Add(labelText);

        var star = BuildStarRating();
        star.Margin = new Thickness(12, 0, 0, 0);
        star.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
        Grid.SetColumn(star, 1);
        grid.Children.Add(star);
        return grid;
    }

    StarRatingControl BuildStarRating()
    {
        // A new control is made each build with the current score, and Rated routes to Rate.
        var rating = new StarRatingControl { Score = _score, StarSize = 18 };
        rating.Rated += Rate;
        return rating;
    }

    void Rate(int score)
    {
        // Score and display update before the request; the returned task is not awaited.
        _score = score;
        RebuildContent();
        if (_item is { } it) Vm?.SetScoreAsync(it, score);
    }

    // 切换「显示视频时长」并上报；开启后再取视频总时长。
    async Task ToggleDurationAsync()
    {
        // Without item or view model the switch does nothing.
        if (_item is not { } it || Vm is not { } vm) return;
        bool newValue = !_showDuration;
        // The flag flips and the content rebuilds before the request, so the button caption
        // changes at once.
        _showDuration = newValue;
        RebuildContent();
        await vm.SetShowPlayDurationAsync(it, newValue);
        // A total is fetched only when turning on; turning off keeps _durationSeconds but the text
        // is hidden by the flag.
        if (newValue && await vm.FolderDurationAsync(it.Id) is { } seconds
            && ReferenceEquals(_item, it))
        {
            _durationSeconds = seconds;
            RebuildContent();
        }
    }

    // 标签区块：标题 + 「标签」编辑入口，下方平铺已有标签，无标签时显示「暂无标签」。
    Border BuildLabelCard(FileItem item)
    {
        var card = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Vertical, Spacing = 10 };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = Text("标签", 13, "X115.TextMain", FontWeight.SemiBold).Loc();
        Grid.SetColumn(title, 0);
        header.Children.Add(title);

        if (OnEditTags != null)
        {
            var edit = SectionButton(ClientIconAsset.FileTags, L.T("标签"));
            edit.Click += (_, _) => { OnDismiss?.Invoke(); OnEditTags?.Invoke(); };
            Grid.SetColumn(edit, 1);
            header.Children.Add(edit);
        }
        card.Children.Add(header);

        // Loaded labels beat the list labels; the chosen collection must be non-null since Count
        // is read.
        var labels = _info?.Labels ?? item.Labels;
        if (labels.Count == 0)
        {
            card.Children.Add(Text("暂无标签", 12, "X115.TextMuted").Loc());
        }
        else
        {
            var chips = new WrapPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal };
            foreach (var label in labels) chips.Children.Add(BuildLabelChip(label));
            card.Children.Add(chips);
        }

        // 内部底板承载标签
        var inner = new Border
        {
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(10),
            Background = Brush("X115.SearchBg"),
            Child = card
        };
        return new Border { Padding = new Thickness(HorizontalPadding, 14, HorizontalPadding, 0), Child = inner };
    }

    // 单个标签胶囊，按标签颜色着色；无色或白色时用中性底色。
    Border BuildLabelChip(FileLabel label)
    {
        // Colors come from the label's own color string, resolved by LabelStyle.
        var (bg, fg, borderColor) = LabelStyle(label.Color);
        var chip = new Border
        {
            Padding = new Thickness(8, 4), Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(999), Background = bg,
            BorderBrush = borderColor, BorderThickness = new Thickness(1)
        };
        chip.Child = new TextBlock { Text = label.Name, FontSize = 12, Foreground = fg, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        return chip;
    }

    (IBrush bg, IBrush fg, IBrush border) LabelStyle(string? color)
    {
        // Empty or white colors use theme brushes with a visible border, since a white chip would
        // vanish on a light card.
        if (string.IsNullOrEmpty(color) || string.Equals(color, "#FFFFFF", StringComparison.OrdinalIgnoreCase))
            return (Brush("X115.SearchBg"), Brush("X115.TextMain"), Brush("X115.InputBorder"));
        try
        {
            // Color.Parse throws FormatException for an unreadable string, which the catch turns
            // into a fixed neutral fill.
            var c = Color.Parse(color);
            return (new SolidColorBrush(c), Brushes.White, Brushes.Transparent);
        }
        catch (FormatException)
        {
            return (new SolidColorBrush(Color.FromRgb(0x8E, 0x8E, 0x93)), Brushes.White, Brushes.Transparent);
        }
    }

    // 动作按钮（重命名 / 封面 / 标签）：小号图标 + 文本
    Button SectionButton(ClientIconAsset icon, string title)
    {
        var content = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Horizontal, Spacing = 4, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        content.Children.Add(Icon(icon, 11, "X115.Brand"));
        content.Children.Add(Text(title, 12, "X115.Brand"));

        // Pill-shaped buttons with a theme background, used for rename, cover and tags.
        return new Button
        {
            Content = content,
            Background = Brush("X115.ActiveBg"),
            BorderThickness = default,
            Padding = new Thickness(10, 5),
            CornerRadius = new CornerRadius(999),
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center
        };
    }
}
