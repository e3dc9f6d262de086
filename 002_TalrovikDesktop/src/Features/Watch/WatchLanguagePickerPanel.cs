/*
 * Builds a language picker control with a header and close button, a search field, a tab strip,
 * and a scrolling body of five-column card grids. The constructor places four host containers in a
 * fixed grid once. Rebuild and its four parts then replace only each host's child, so typing or
 * switching tabs redraws just the affected sections. Two mutable fields, the query text and the
 * active tab, drive the Filtered and Grouped projections that RebuildBody renders. Clicking a card
 * reports its language through OnSelect, pressing Enter with a non-empty query reports a value
 * built from the typed text, and the close button calls OnCancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Talrovik.Desktop.UI;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>
/// 318 语言选择器（Mac SelectionPanel 对齐）：标题栏 + 搜索 + Tab（全部/常用）+ 首字母分组卡片网格，
/// 搜索匹配英文名与拼音，回车将输入内容原样作为自定义语言采用。
/// </summary>
internal sealed class WatchLanguagePickerPanel : UserControl
{
    /// <summary>对齐 Mac SelectionPanel：全部 / 常用。</summary>
    private static readonly string[] Tabs = ["全部", "常用"];

    /// <summary>
    /// The language passed in at construction, compared by exact ordinal string equality to decide
    /// which card is highlighted. It never changes, so clicking another card does not move the
    /// highlight inside this panel.
    /// </summary>
    private readonly string _selected;
    /// <summary>
    /// These hosts stay fixed in the root grid, and the Rebuild methods swap their children instead
    /// of re-adding rows.
    /// </summary>
    private readonly Border _headerHost = new();
    private readonly Border _searchHost = new();
    private readonly Border _tabsHost = new();
    private readonly Panel _bodyHost = new();

    /// <summary>
    /// Raw search text, kept untrimmed so a rebuilt TextBox shows exactly what was typed. Matching
    /// and the Enter value use Trimmed instead.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// Must equal one of the Tabs strings, because Filtered, Grouped and RebuildBody compare it
    /// against those literals.
    /// </summary>
    private string _tab = "全部";

    public WatchLanguagePickerPanel(string selected)
    {
        WatchViewKit.UseWatchColors(this);
        _selected = selected;
        // Rows are the header, a 1-pixel divider, search, tabs, another 1-pixel divider, and a
        // star row that gives the body the rest of the fixed 720 by 620 box.
        Grid root = new()
        {
            Width = 720,
            Height = 620,
            RowDefinitions = new RowDefinitions("Auto,1,Auto,Auto,1,*")
        };
        Grid.SetRow(_headerHost, 0);
        root.Children.Add(_headerHost);
        Border div1 = new() { Background = Brush("DORVIDOR.Divider") };
        Grid.SetRow(div1, 1);
        root.Children.Add(div1);
        Grid.SetRow(_searchHost, 2);
        root.Children.Add(_searchHost);
        Grid.SetRow(_tabsHost, 3);
        root.Children.Add(_tabsHost);
        Border div2 = new() { Background = Brush("DORVIDOR.Divider") };
        Grid.SetRow(div2, 4);
        root.Children.Add(div2);
        Grid.SetRow(_bodyHost, 5);
        root.Children.Add(_bodyHost);
        Border surface = new() { Child = root };
        // This background is bound to the resource observable, so it follows resource changes on
        // its own. The other brushes are read once per rebuild.
        surface.Bind(Border.BackgroundProperty, this.GetResourceObservable("DORVIDOR.SurfaceElevated"));
        Content = surface;
        // Brushes fetched through Brush are captured as values at build time, so a theme change
        // must rebuild every section to pick up the new colors.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
        Rebuild();
    }

    public System.Action<string>? OnSelect { get; set; }

    public System.Action? OnCancel { get; set; }

    /// <summary>
    /// Surrounding spaces are ignored, so a query made only of spaces behaves like an empty one
    /// everywhere.
    /// </summary>
    private string Trimmed => _query.Trim();

    private IBrush Brush(string key)
    {
        return WatchViewKit.Brush(this, key);
    }

    // ---------- 数据（对齐 Mac filtered / grouped）----------

    private IReadOnlyList<string> Filtered
    {
        get
        {
            // A non-empty query searches the full list whatever tab is active, so switching tabs
            // while searching shows the same matches.
            if (Trimmed.Length > 0)
            {
                // Mac filtered（匹配英文名与拼音）
                List<string> list = [];
                list.AddRange(WatchAudioLanguage.All.Where(s => PresetValueText.Matches(s, Trimmed)));
                IReadOnlyList<string> matched = list;
                return matched;
            }
            return _tab == "常用" ? WatchAudioLanguage.Common : WatchAudioLanguage.All;
        }
    }

    /// <summary>(首字母, 语言清单)，顺序对齐 TimeZoneDataStore.groupByInitial（# 归末尾）。</summary>
    private IReadOnlyList<(string Letter, IReadOnlyList<string> Items)> Grouped
    {
        get
        {
            // The 常用 tab without a query becomes one group labelled 常用, kept in the list's own
            // order and not split by initial.
            if (_tab == "常用" && Trimmed.Length == 0)
            {
                return [("常用", Filtered)];
            }
            Dictionary<string, List<string>> dict = Filtered
                .GroupBy(s => PresetValueText.GroupInitial(s, WatchCountryRegion.PinyinInitial))
                .ToDictionary(g => g.Key, g => g.ToList());
            // Keys are sorted ordinally with "#" mapped to "Z~", which sorts after "Z" because '~'
            // is above every letter. For example, keys B, #, A come out as A, B, #.
            List<(string, IReadOnlyList<string>)> groups = [.. dict.Keys
                .OrderBy(k => k == "#" ? "Z~" : k, StringComparer.Ordinal)
                .Select(k =>
                {
                    string key = k;
                    List<string> list0 = [];
                    // Order within a group comes from OrderForDisplay, not from the order the
                    // grouping received.
                    list0.AddRange(PresetValueText.OrderForDisplay(dict[key], s => s));
                    IReadOnlyList<string> list = list0;
                    return (key, list);
                })];
            return groups;
        }
    }

    // ---------- 构建 ----------

    private void Rebuild()
    {
        RebuildHeader();
        RebuildSearch();
        RebuildTabs();
        RebuildBody();
    }

    private void RebuildHeader()
    {
        Grid header = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        TextBlock title = WatchViewKit.Text(this, "选择语言", 16, "DORVIDOR.TextMain", FontWeight.SemiBold).Loc();
        Grid.SetColumn(title, 0);
        header.Children.Add(title);
        // The close button only raises OnCancel; nothing here removes or hides the panel.
        Button x = WatchViewKit.IconButton(this, ClientIconAsset.Close, () => L.T("关闭"), () => OnCancel?.Invoke(), "DORVIDOR.TextSub", 12);
        Grid.SetColumn(x, 1);
        header.Children.Add(x);
        _headerHost.Padding = new Thickness(20, 16, 20, 12);
        _headerHost.Child = header;
    }

    private void RebuildSearch()
    {
        TextBox box = new TextBox
        {
            Text = _query,
            FontSize = 13,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center
        }.LocWatermark("搜索或输入语言");
        // Every property change reaches this handler, so it filters for Text. Each keystroke
        // rebuilds only the body, which leaves this TextBox in place and keeps its focus and
        // caret.
        box.PropertyChanged += (_, args) =>
        {
            if (args.Property != TextBox.TextProperty)
            {
                return;
            }
            _query = box.Text ?? "";
            RebuildBody();
        };
        box.KeyDown += (_, args) =>
        {
            // Enter with an empty or whitespace-only query does nothing. Otherwise the trimmed
            // text goes through ToValue against the full list, so a name not on the list can still
            // be reported.
            if (args.Key == Avalonia.Input.Key.Enter && Trimmed.Length > 0)
            {
                OnSelect?.Invoke(PresetValueText.ToValue(WatchAudioLanguage.All, "", Trimmed));
            }
        };
        Grid row = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        ClientIcon mag = WatchViewKit.Icon(this, ClientIconAsset.Search, 13, "DORVIDOR.TextMuted");
        mag.Margin = new Thickness(0, 0, 8, 0);
        Grid.SetColumn(mag, 0);
        row.Children.Add(mag);
        Grid.SetColumn(box, 1);
        row.Children.Add(box);
        // Whether the clear button exists is decided when this row is built, and typing does not
        // rebuild this row.
        if (_query.Length > 0)
        {
            Button clear = WatchViewKit.PlainButton(WatchViewKit.Icon(this, ClientIconAsset.Close, 13, "DORVIDOR.TextMuted"), () => L.T("清空"));
            clear.Click += (_, _) =>
            {
                // The query is reset before RebuildSearch so the new TextBox starts empty and the
                // clear button is left out.
                _query = "";
                RebuildSearch();
                RebuildBody();
            };
            Grid.SetColumn(clear, 2);
            row.Children.Add(clear);
        }
        _searchHost.Padding = new Thickness(20, 12);
        _searchHost.Child = new Border
        {
            Height = 36,
            Padding = new Thickness(12, 0),
            CornerRadius = new CornerRadius(10),
            Background = Brush("DORVIDOR.SearchBg"),
            Child = row
        };
    }

    private void RebuildTabs()
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 20 };
        foreach (string tab in Tabs)
        {
            bool active = _tab == tab;
            // Captured for the click handler and the localized label, both of which run after the
            // loop.
            string captured = tab;
            Button button = WatchViewKit.PlainButton(
                new Border
                {
                    Padding = new Thickness(0, 0, 0, 4),
                    BorderThickness = new Thickness(0, 0, 0, active ? 2 : 0),
                    BorderBrush = Brush("DORVIDOR.Brand"),
                    Child = new TextBlock
                    {
                        FontSize = 13,
                        FontWeight = active ? FontWeight.SemiBold : FontWeight.Normal,
                        Foreground = active ? Brush("DORVIDOR.Brand") : Brush("DORVIDOR.TextSub")
                    }.LocText(() => L.T(captured))
                });
            // The strip is rebuilt to move the underline and bold style, then the body is rebuilt
            // for the new source list.
            button.Click += (_, _) =>
            {
                _tab = captured;
                RebuildTabs();
                RebuildBody();
            };
            row.Children.Add(button);
        }
        _tabsHost.Padding = new Thickness(20, 10);
        _tabsHost.Child = row;
    }

    private void RebuildBody()
    {
        _bodyHost.Children.Clear();
        StackPanel content = new() { Margin = new Thickness(0, 0, 0, 8) };
        // Mac grouped 对 "常用" 恒插在最前（搜索态除外，仅在全部 Tab 且无关键词时）
        if (_tab == "全部" && Trimmed.Length == 0)
        {
            TextBlock commonHeader = WatchViewKit.Text(this, "常用语言", 12, "DORVIDOR.TextSub", FontWeight.Medium).Loc();
            commonHeader.Margin = new Thickness(20, 12, 20, 4);
            content.Children.Add(commonHeader);
            Grid commonGrid = BuildCardGrid(WatchAudioLanguage.Common);
            commonGrid.Margin = new Thickness(20, 0, 20, 6);
            content.Children.Add(commonGrid);
        }
        // Read once into a local, because each access to Grouped recomputes filtering and
        // grouping.
        IReadOnlyList<(string Letter, IReadOnlyList<string> Items)> groups = Grouped;
        foreach ((string letter, IReadOnlyList<string> items) in groups)
        {
            string capturedLetter = letter;
            content.Children.Add(new Border
            {
                Padding = new Thickness(20, 10, 20, 4),
                Background = Brush("DORVIDOR.SearchBg"),
                Child = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.Medium,
                    Foreground = Brush("DORVIDOR.TextMuted")
                }.LocText(() => L.T(capturedLetter))
            });
            Grid grid = BuildCardGrid(items);
            grid.Margin = new Thickness(20, 4, 20, 10);
            content.Children.Add(grid);
        }
        // No groups means Filtered yielded nothing. The hint then offers the trimmed query as the
        // value Enter will submit.
        if (groups.Count == 0)
        {
            TextBlock empty = WatchViewKit.Text(this, "", 13, "DORVIDOR.TextMuted").LocText(() => L.F("回车即可使用「{0}」", Trimmed));
            empty.Margin = new Thickness(0, 40);
            empty.HorizontalAlignment = HorizontalAlignment.Center;
            content.Children.Add(empty);
        }
        _bodyHost.Children.Add(WatchViewKit.VScroll(content));
    }

    /// <summary>5 列小卡片网格（对齐 Mac GridItem(.flexible) x5, spacing 10, cell = 语言名单行）。</summary>
    private Grid BuildCardGrid(IReadOnlyList<string> items)
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*")
        };
        // This is ceiling division by five. For example, 12 items give (12+4)/5 = 3 rows, 10 give
        // 2, and 0 give none.
        int rows = (items.Count + 4) / 5;
        for (int r = 0; r < rows; r++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }
        for (int i = 0; i < items.Count; i++)
        {
            Button card = BuildCard(items[i]);
            // Item i fills column i % 5 of row i / 5, left to right; for example, item 7 lands in
            // row 1, column 2.
            Grid.SetColumn(card, i % 5);
            Grid.SetRow(card, i / 5);
            grid.Children.Add(card);
        }
        return grid;
    }

    private Button BuildCard(string lang)
    {
        // Only an exact match of the stored value gets the brand border and text color.
        bool isSelected = _selected == lang;
        Border card = new()
        {
            Height = 40,
            Margin = new Thickness(5),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = isSelected ? Brush("DORVIDOR.Brand") : Brush("DORVIDOR.InputBorder"),
            Child = new TextBlock
            {
                Text = PresetValueText.Display(lang),
                FontSize = 13,
                Foreground = isSelected ? Brush("DORVIDOR.Brand") : Brush("DORVIDOR.TextMain"),
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        Button button = WatchViewKit.PlainButton(card);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;          // 列宽对齐，网格等宽
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The card reports its raw list value, not the Display text shown on it.
        button.Click += (_, _) => OnSelect?.Invoke(lang);
        return button;
    }
}
