/*
 * Builds a fixed-size modal picker for a watch's country or region, stacked as header, search box,
 * continent tabs, a scrolling body of cards and a footer with the current choice and a confirm
 * button. Three pieces of state drive every view: the search text, the active tab and the selected
 * name. Each interaction rebuilds only the host whose output depends on what changed. Confirming
 * moves the chosen name to the front of a stored recent list capped at eight entries and passes it
 * to OnSelect. Cancelling is reported only through OnCancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 手表国家/地区选择
/// （搜索 + 全部/常用/亚洲… 分组 Tab + 最近选择 + 字母分组 + 卡片网格 + 底部确认）。
/// 选择值为原始键（例如 "中国"）。
/// </summary>
internal sealed class WatchCountryRegionPickerPanel : UserControl
{
    /// <summary>
    /// Tab labels double as filter values: any label other than "全部" or "常用" is compared against
    /// WatchCountryRegion.Continent.
    /// </summary>
    private static readonly string[] Tabs = { "全部", "常用", "亚洲", "欧洲", "美洲" };

    /// <summary>
    /// Each section lives in its own persistent host so that a Rebuild* method can swap the host's
    /// child without touching the rest of the layout.
    /// </summary>
    private readonly Border _headerHost = new();
    private readonly Border _searchHost = new();
    private readonly Border _tabsHost = new();
    private readonly Panel _bodyHost = new();
    private readonly Border _footerHost = new();

    private string _query = "";
    private string _tab = "全部";
    /// <summary>
    /// Holds the raw key, not the display text; cards, chips and the footer compare it against
    /// WatchCountryRegion.Name.
    /// </summary>
    private string _selectedName;

    public WatchCountryRegionPickerPanel(string initialSelection)
    {
        WatchViewKit.UseWatchColors(this);
        _selectedName = initialSelection;
        var g = new Grid
        {
            Width = 720,
            Height = 620,
            RowDefinitions = new RowDefinitions("Auto,1,Auto,Auto,1,*,1,Auto"),
        };
        Grid.SetRow(_headerHost, 0);
        g.Children.Add(_headerHost);
        g.Children.Add(RowLine(1));
        Grid.SetRow(_searchHost, 2);
        g.Children.Add(_searchHost);
        Grid.SetRow(_tabsHost, 3);
        g.Children.Add(_tabsHost);
        g.Children.Add(RowLine(4));
        Grid.SetRow(_bodyHost, 5);
        g.Children.Add(_bodyHost);
        g.Children.Add(RowLine(6));
        Grid.SetRow(_footerHost, 7);
        g.Children.Add(_footerHost);
        var surface = new Border { Child = g };
        // The outer background is bound to the resource observable, so it follows theme changes
        // without any rebuild.
        surface.Bind(Border.BackgroundProperty, this.GetResourceObservable("X115.SurfaceElevated"));
        Content = surface;
        // Child brushes are looked up through Brush when each part is built, so a theme switch
        // re-runs the full Rebuild to pick them up.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
        Rebuild();
    }

    public string Selection => _selectedName;
    /// <summary>最近选择存取（键 watch.country.recent）。</summary>
    public Func<IReadOnlyList<string>> ReadRecents { get; set; } =
        () => RecentsPreference.ReadStrings(RecentsKey);
    public Action<IReadOnlyList<string>> WriteRecents { get; set; } =
        v => RecentsPreference.WriteStrings(RecentsKey, v);

    public Action<string> OnSelect { get; set; }
    public Action OnCancel { get; set; }

    /// <summary>
    /// Every filter, grouping and visibility check uses the trimmed text, so a query of only spaces
    /// behaves like no query.
    /// </summary>
    private string TrimmedQuery => _query.Trim();
    private IBrush Brush(string key) => WatchViewKit.Brush(this, key);
    private Border RowLine(int row)
    {
        var line = new Border { Background = Brush("X115.Divider") };
        Grid.SetRow(line, row);
        return line;
    }

    private const int RecentsMax = 8;
    private const string RecentsKey = "watch.country.recent";

    private IReadOnlyList<WatchCountryRegion> RecentItems
    {
        get
        {
            // Stored names that no longer match any entry in WatchCountryRegion.All are dropped,
            // and stored order is kept, most recent first as written by Confirm.
            var names = ReadRecents?.Invoke() ?? Array.Empty<string>();
            return names
                .Select(n => WatchCountryRegion.All.FirstOrDefault(c => c.Name == n))
                .Where(c => c is not null)
                .Select(c => c!)
                .ToList();
        }
    }

    private IReadOnlyList<WatchCountryRegion> Filtered
    {
        get
        {
            var q = TrimmedQuery;
            // A non-empty query searches all entries and ignores the active tab. It matches on the
            // name through PresetValueText.Matches, on a substring of the dial code, or on an
            // exact, case-insensitive initial, so "+4" finds every code containing "+4" and "b"
            // finds every entry whose initial is "B".
            if (q.Length > 0)
            {
                return WatchCountryRegion.All.Where(c =>
                    PresetValueText.Matches(c.Name, q) ||
                    c.Dial.Contains(q, StringComparison.Ordinal) ||
                    string.Equals(c.Initial, q, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            // With no query, "常用" returns the curated Common list, "全部" returns every entry, and
            // each remaining tab keeps entries whose continent equals the tab label.
            return _tab switch
            {
                "常用" => WatchCountryRegion.Common,
                "全部" => WatchCountryRegion.All,
                _ => WatchCountryRegion.All.Where(c => c.Continent == _tab).ToList(),
            };
        }
    }

    private IReadOnlyList<(string Key, IReadOnlyList<WatchCountryRegion> Items)> Grouped
    {
        get
        {
            // With no query, the "常用" tab shows one unsorted section keyed "常用", keeping the
            // curated order instead of grouping by initial.
            if (_tab == "常用" && TrimmedQuery.Length == 0)
                return new[] { ("常用", (IReadOnlyList<WatchCountryRegion>)Filtered) };
            var dict = Filtered.GroupBy(c => c.Initial)
                .ToDictionary(g => g.Key, g => g.ToList());
            // Mapping "#" to "Z~" pushes that bucket after the letters under ordinal sorting, so
            // keys "#", "A", "Z" come out as A, Z, #. Items inside each bucket are ordered by
            // PresetValueText.OrderForDisplay.
            return dict.Keys.OrderBy(k => k == "#" ? "Z~" : k, StringComparer.Ordinal)
                .Select(k => (k, (IReadOnlyList<WatchCountryRegion>)PresetValueText
                    .OrderForDisplay(dict[k], c => c.Name).ToList()))
                .ToList();
        }
    }

    /// <summary>
    /// Order only affects build sequence; each step replaces its own host's child.
    /// </summary>
    private void Rebuild()
    {
        RebuildHeader();
        RebuildSearch();
        RebuildTabs();
        RebuildBody();
        RebuildFooter();
    }

    private void RebuildHeader()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = WatchViewKit.Text(this, "选择国家 / 地区", 16, "X115.TextMain", FontWeight.SemiBold).Loc();
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);
        var close = WatchViewKit.IconButton(this,
            ClientIconAsset.Close, () => L.T("关闭"), () => OnCancel?.Invoke(),
            "X115.TextSub", 12);
        Grid.SetColumn(close, 1);
        grid.Children.Add(close);
        // The header carries no state, so rebuilding it only matters for theme changes.
        _headerHost.Padding = new Thickness(20, 16, 20, 12);
        _headerHost.Child = grid;
    }

    private void RebuildSearch()
    {
        var input = new TextBox
        {
            Text = _query,
            FontSize = 13,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center,
        }.LocWatermark("搜索国家、地区、区号");
        // Typing refreshes the body only, so this TextBox is not recreated on each keystroke.
        input.PropertyChanged += (_, args) =>
        {
            if (args.Property != TextBox.TextProperty) return;
            _query = input.Text ?? "";
            RebuildBody();
        };

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var searchIcon = WatchViewKit.Icon(this, ClientIconAsset.Search, 13, "X115.TextMuted");
        searchIcon.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(searchIcon, 0);
        row.Children.Add(searchIcon);
        Grid.SetColumn(input, 1);
        row.Children.Add(input);
        // The clear button is added only when the search row is built with a non-empty query.
        if (_query.Length > 0)
        {
            var clear = WatchViewKit.PlainButton(
                WatchViewKit.Icon(this, ClientIconAsset.Close, 13, "X115.TextMuted"), () => L.T("清空"));
            // Clearing has to rebuild the search row as well, because the TextBox shows the old
            // text until a new one is built from the empty _query.
            clear.Click += (_, _) => { _query = ""; RebuildSearch(); RebuildBody(); };
            Grid.SetColumn(clear, 2);
            row.Children.Add(clear);
        }

        _searchHost.Padding = new Thickness(20, 12);
        _searchHost.Child = new Border
        {
            Height = 36,
            Padding = new Thickness(12, 0),
            CornerRadius = new CornerRadius(10),
            Background = Brush("X115.SearchBg"),
            Child = row,
        };
    }

    private void RebuildTabs()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 20 };
        foreach (var t in Tabs)
        {
            // Copied into a local so each click handler and localization callback keeps its own
            // tab label.
            var tab = t;
            var selected = _tab == tab;
            var item = WatchViewKit.PlainButton(new Border
            {
                Padding = new Thickness(0, 0, 0, 4),
                BorderThickness = new Thickness(0, 0, 0, selected ? 2 : 0),
                BorderBrush = Brush("X115.Brand"),
                Child = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
                    Foreground = selected ? Brush("X115.Brand") : Brush("X115.TextSub"),
                }.LocText(() => L.T(tab)),
            });
            // Changing tab keeps the current query and selection; only the underline row and the
            // body are redrawn.
            item.Click += (_, _) => { _tab = tab; RebuildTabs(); RebuildBody(); };
            panel.Children.Add(item);
        }
        _tabsHost.Padding = new Thickness(20, 10);
        _tabsHost.Child = panel;
    }

    private void RebuildBody()
    {
        // The body is rebuilt from scratch each time, so stale cards never keep an old selection
        // border.
        _bodyHost.Children.Clear();
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };

        // 最近使用（全部 + 无搜索）——国家/地区的"最近位置"
        if (_tab == "全部" && TrimmedQuery.Length == 0)
        {
            var recent = new StackPanel { Spacing = 12, Margin = new Thickness(20, 12, 20, 6) };
            var recents = RecentItems;
            if (recents.Count > 0)
            {
                recent.Children.Add(WatchViewKit.Text(this, "最近使用", 12, "X115.TextSub", FontWeight.Medium).Loc());
                var wrap = WatchViewKit.Flow(10);
                foreach (var r in recents) wrap.Children.Add(BuildRecentChip(r));
                recent.Children.Add(wrap);
            }
            recent.Children.Add(WatchViewKit.Text(this, "常用国家/地区", 12, "X115.TextSub", FontWeight.Medium).Loc());
            recent.Children.Add(BuildCardGrid(WatchCountryRegion.Common));
            stack.Children.Add(recent);
        }

        var grouped = Grouped;
        // Each group becomes a shaded header with its localized key followed by a five-column card
        // grid.
        foreach (var (key, items) in grouped)
        {
            {
                var captured = key;
                stack.Children.Add(new Border
                {
                    Padding = new Thickness(20, 10, 20, 4),
                    Background = Brush("X115.SearchBg"),
                    Child = new TextBlock
                    {
                        FontSize = 12,
                        FontWeight = FontWeight.Medium,
                        Foreground = Brush("X115.TextMuted"),
                    }.LocText(() => L.T(captured)),
                });
            }
            var grid = BuildCardGrid(items);
            grid.Margin = new Thickness(20, 4, 20, 10);
            stack.Children.Add(grid);
        }

        // On the "常用" tab with no query, Grouped always returns one section, so this message
        // appears only when a search or continent filter leaves nothing.
        if (grouped.Count == 0)
        {
            var empty = WatchViewKit.Text(this, "没有匹配的国家/地区", 13, "X115.TextMuted").Loc();
            empty.Margin = new Thickness(0, 40);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(empty);
        }

        _bodyHost.Children.Add(WatchViewKit.VScroll(stack));
    }

    private Grid BuildCardGrid(IReadOnlyList<WatchCountryRegion> items)
    {
        const int columns = 5;
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
        };
        // Row count rounds up: 12 items need (12 + 4) / 5 = 3 rows, and item 7 lands in column 2
        // of row 1. An empty list produces a grid with no rows.
        var rows = (items.Count + columns - 1) / columns;
        for (var i = 0; i < rows; i++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < items.Count; i++)
        {
            var card = BuildCard(items[i]);
            Grid.SetColumn(card, i % columns);
            Grid.SetRow(card, i / columns);
            grid.Children.Add(card);
        }
        return grid;
    }

    private Button BuildCard(WatchCountryRegion c)
    {
        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = PresetValueText.Display(c.Name),
            FontSize = 13,
            Foreground = Brush("X115.TextMain"),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock { Text = c.Dial, FontSize = 11, Foreground = Brush("X115.TextMuted") });

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock { Text = c.Flag, FontSize = 20, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(text);

        // The selected card is marked only by its brand-coloured border.
        var selected = _selectedName == c.Name;
        var cell = new Border
        {
            Height = 48,
            Margin = new Thickness(5),
            Padding = new Thickness(10, 0),
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = selected ? Brush("X115.Brand") : Brush("X115.InputBorder"),
            Child = content,
        };
        var btn = WatchViewKit.PlainButton(cell);
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // Picking a card only updates the selection; nothing is reported to OnSelect until
        // Confirm. Body and footer are rebuilt so the border and the "已选" summary follow the new
        // choice.
        btn.Click += (_, _) =>
        {
            _selectedName = c.Name;
            RebuildBody();
            RebuildFooter();
        };
        return btn;
    }

    /// <summary>最近使用芯片（国旗 + 名称 + 区号，选中时边框点亮；点击 = 单选）。</summary>
    private Button BuildRecentChip(WatchCountryRegion c)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock { Text = c.Flag, FontSize = 15, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(WatchViewKit.Text(this, PresetValueText.Display(c.Name), 13, "X115.TextMain"));
        content.Children.Add(WatchViewKit.Text(this, c.Dial, 12, "X115.TextMuted"));
        // Same selection rule as BuildCard, so a chip and its card light up together.
        var selected = _selectedName == c.Name;
        var cell = new Border
        {
            Height = 34,
            Padding = new Thickness(12, 0),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = selected ? Brush("X115.Brand") : Brush("X115.InputBorder"),
            Child = content,
        };
        var btn = WatchViewKit.PlainButton(cell);
        // Acts exactly like tapping the matching card in the grid.
        btn.Click += (_, _) =>
        {
            _selectedName = c.Name;
            RebuildBody();
            RebuildFooter();
        };
        return btn;
    }

    private void RebuildFooter()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var info = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // A selected name that is not found in WatchCountryRegion.All shows as "未选择", though the
        // confirm button stays enabled because only the name's length is checked.
        var selected = WatchCountryRegion.All.FirstOrDefault(c => c.Name == _selectedName);
        if (selected is not null)
        {
            info.Children.Add(WatchViewKit.Text(this, "已选：", 13, "X115.TextSub").Loc());
            info.Children.Add(new TextBlock
            {
                Text = selected.Flag,
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
            });
            info.Children.Add(WatchViewKit.Text(this, PresetValueText.Display(selected.Name), 13, "X115.Brand", FontWeight.Medium));
            info.Children.Add(WatchViewKit.Text(this, selected.Dial, 12, "X115.TextMuted"));
        }
        else
        {
            info.Children.Add(WatchViewKit.Text(this, "未选择", 13, "X115.TextMuted").Loc());
        }
        Grid.SetColumn(info, 0);
        grid.Children.Add(info);

        var confirm = WatchViewKit.ModalButton(this, () => L.T("确认选择"), true, Confirm,
            "X115.Brand", "X115.TextMain", "X115.InputBorder");
        // A disabled button gets no visual dimming of its own here, so opacity is lowered by hand.
        confirm.IsEnabled = _selectedName.Length > 0;
        confirm.Opacity = _selectedName.Length == 0 ? 0.5 : 1;
        Grid.SetColumn(confirm, 2);
        grid.Children.Add(confirm);

        _footerHost.Padding = new Thickness(20, 14);
        _footerHost.Child = grid;
    }

    /// <summary>
    /// Also guarded in code, since the footer button's state is only refreshed when the footer is
    /// rebuilt.
    /// </summary>
    private void Confirm()
    {
        if (_selectedName.Length == 0) return;
        // Removes any earlier copy of the selected name before inserting it at the front. For
        // example, recents [A, B, C] with B confirmed become [B, A, C], and the list is then cut
        // to RecentsMax (8) entries.
        var recents = (ReadRecents?.Invoke() ?? Array.Empty<string>())
            .Where(n => n != _selectedName).ToList();
        recents.Insert(0, _selectedName);
        WriteRecents?.Invoke(recents.Take(RecentsMax).ToList());
        // Recents are written before the callback, so a caller that reopens the picker from
        // OnSelect already sees the new order.
        OnSelect?.Invoke(_selectedName);
    }
}
