/*
 * Builds the reader's search tab: a query box tied to the view model, a history region and a
 * virtualized list of results. BuildSearchTab lays out the tab and stores the history and result
 * host panels in fields. RefreshSearchSubRegions then refills those hosts from the view model's
 * history flag, history words and results, so it only has an effect after BuildSearchTab has run.
 * Typing in the box writes the query back to the view model, Enter runs the search, and each
 * result shows a snippet in which KeywordText highlights the matches of the active query.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Ebook;

public partial class EbookReaderView : UserControl, IWindowChromeHost, IEbookPageCurlHost
{
    DockPanel BuildSearchTab()
    {
        var container = new DockPanel { LastChildFill = true };

        var box = new TextBox
        {
            PlaceholderText = "搜索书中内容…", BorderThickness = new Thickness(0),
            Background = Brushes.Transparent, FontSize = 14, Padding = new Thickness(0),
            VerticalContentAlignment = VerticalAlignment.Center, Text = _vm?.SearchQuery ?? ""
        }.LocW();
        // The check skips writing back a value the view model already holds, for example when it
        // set the text itself. Null box text counts as an empty query.
        box.TextChanged += (_, _) => { if (_vm is not null && _vm.SearchQuery != (box.Text ?? "")) _vm.SearchQuery = box.Text ?? ""; };
        // Marking Enter as handled keeps later handlers on the route from acting on the same key
        // press.
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _vm?.RunSearch(); e.Handled = true; } };

        var searchGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        searchGrid.Children.Add(new ClientIcon { Asset = ClientIconAsset.Search, Size = 13, Foreground = Res("X115.TextMuted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0,0,8,0) });
        Grid.SetColumn(box, 1);
        searchGrid.Children.Add(box);
        var clear = MakeIconButton(ClientIconAsset.Close, 12, null);
        // Visibility starts from the query at build time and then follows the box text.
        clear.IsVisible = (_vm?.SearchQuery.Length ?? 0) > 0;
        box.TextChanged += (_, _) => clear.IsVisible = (box.Text?.Length ?? 0) > 0;
        // Emptying the box fires both TextChanged handlers first, which set the query to "" and
        // hide this button, and only then is ClearSearch called.
        clear.Click += (_, _) => { box.Text = ""; _vm?.ClearSearch(); };
        Grid.SetColumn(clear, 2);
        searchGrid.Children.Add(clear);

        var wrap = new Border { Background = Res("X115.SearchBg"), CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Margin = new Thickness(14, 12, 14, 8), Child = searchGrid };
        DockPanel.SetDock(wrap, Dock.Top);
        container.Children.Add(wrap);

        // Both hosts are kept in fields so RefreshSearchSubRegions can rebuild them later. The
        // history host docks at the top, just under the search box.
        _searchHistoryHost = new StackPanel();
        DockPanel.SetDock(_searchHistoryHost, Dock.Top);
        container.Children.Add(_searchHistoryHost);

        _searchResultsHost = new Panel();
        // As the last child of a DockPanel with LastChildFill, the results panel takes all the
        // space left over.
        container.Children.Add(_searchResultsHost);
        RefreshSearchSubRegions();
        return container;
    }

    void RefreshSearchSubRegions()
    {
        // Until both hosts exist and a view model is attached, there is nothing to refresh.
        if (_vm is null || _searchResultsHost is null || _searchHistoryHost is null) return;

        // The history region is rebuilt from scratch on each call, so rows from earlier refreshes
        // never pile up.
        _searchHistoryHost.Children.Clear();
        if (_vm.ShowSearchHistory)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 0, 14, 8) };
            var titleText = new TextBlock { Text = "搜索历史", FontSize = 13, FontWeight = FontWeight.Medium, Foreground = Res("X115.TextSub"), VerticalAlignment = VerticalAlignment.Center }.Loc();
            row.Children.Add(titleText);
            var clearBtn = new Button { Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand), Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { new ClientIcon { Asset = ClientIconAsset.Delete, Size = 12, Foreground = Res("X115.TextMuted"), VerticalAlignment = VerticalAlignment.Center }, new TextBlock { Text = "清空", FontSize = 12, Foreground = Res("X115.TextMuted"), VerticalAlignment = VerticalAlignment.Center }.Loc() } } };
            // The history is cleared only through the confirm callback, not by the click itself.
            clearBtn.Click += (_, _) => ShowConfirm(L.T("清空搜索历史？"), L.T("全部历史搜索词都会被移除，且不可恢复。"), L.T("清空"), true, () => _vm?.ClearSearchHistory());
            Grid.SetColumn(clearBtn, 1);
            row.Children.Add(clearBtn);
            _searchHistoryHost.Children.Add(row);

            var chips = new StackPanel { Margin = new Thickness(14, 0, 14, 8), Spacing = 6 };
            foreach (var keyword in _vm.SearchHistory)
            {
                // Each chip's view and remove handlers capture this keyword, so a click acts on
                // the chip's own word.
                var chipText = keyword;
                var view = new Button { Content = new TextBlock { Text = chipText, FontSize = 12, Foreground = Res("X115.TextSub"), TextTrimming = TextTrimming.CharacterEllipsis }, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = new Cursor(StandardCursorType.Hand) };
                view.Click += (_, _) => _vm?.UseSearchHistory(chipText);
                var remove = MakeIconButton(ClientIconAsset.Close, 9, null);
                remove.Foreground = Res("X115.TextMuted");
                remove.Click += (_, _) => _vm?.RemoveSearchHistory(chipText);
                var pill = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                pill.Children.Add(view);
                pill.Children.Add(remove);
                chips.Children.Add(new Border { Background = Res("X115.SearchBg"), CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 4), HorizontalAlignment = HorizontalAlignment.Left, Child = pill });
            }
            _searchHistoryHost.Children.Add(chips);
        }

        // The result count goes into the history host, so it appears above the results even when
        // the history is hidden.
        if (_vm.SearchResults.Count > 0)
        {
            // The text comes from a callback rather than a fixed string, so the count is read from
            // the view model whenever that text is produced.
            _searchHistoryHost.Children.Add(new TextBlock { FontSize = 12, Foreground = Res("X115.TextSub"), Margin = new Thickness(14, 0, 14, 6) }.LocText(() => L.F("找到 {0} 个结果", _vm?.SearchResults.Count ?? 0)));
        }

        _searchResultsHost.Children.Clear();
        var hits = _vm.SearchResults;
        // Result buttons are made only when the virtualizer asks for an index. Each one reads from
        // the list captured at this refresh.
        var resultVirtualizer = new FixedLineVirtualizer(hits.Count, 104, index =>
        {
            var hit = hits[index];
            var hitPanel = new StackPanel { Spacing = 4 };
            hitPanel.Children.Add(new TextBlock { Text = hit.ChapterTitle, FontSize = 12, Foreground = Res("X115.Brand"), TextTrimming = TextTrimming.CharacterEllipsis });
            // Highlighting uses ActiveSearchQuery rather than the box text, so typing a new query
            // leaves the matches tied to the search that produced these results.
            hitPanel.Children.Add(KeywordText(hit.Snippet, _vm?.ActiveSearchQuery ?? "", 13, Res("X115.TextMain"), wrap: true, maxLines: 3));
            var button = new Button { Background = Res("X115.SearchBg"), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(14, 0), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Cursor = new Cursor(StandardCursorType.Hand), Content = hitPanel };
            button.Click += (_, _) => _vm?.SelectSearchHit(hit);
            return button;
        }, null, 0, 14, null, 0);
        _searchResultsHost.Children.Add(resultVirtualizer.Scroll);
    }

    /// <summary>
    /// Splits the text around the match ranges into plain runs and bold brand-colored runs. For
    /// "hello world" with a single range (6,5), it yields "hello " as plain and "world" as bold.
    /// The cursor then reaches 11, the text length, so no tail run is added.
    /// </summary>
    TextBlock KeywordText(string text, string keyword, double fontSize, IBrush foreground, bool wrap = false, int maxLines = 0)
    {
        var block = new TextBlock { FontSize = fontSize, Foreground = foreground, TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis };
        // A maxLines of 0 leaves MaxLines unset, so the text has no line cap.
        if (maxLines > 0) block.MaxLines = maxLines;
        var ranges = Zalbelor.Net.Support.KeywordMatcher.Ranges(keyword, text);
        // With no matches, the block holds plain text and has no inlines.
        if (ranges.Count == 0) { block.Text = text; return block; }

        var inlines = new InlineCollection();
        var cursor = 0;
        foreach (var (start, len) in ranges)
        {
            // Any text between the end of the previous match and this one is added as a plain run.
            if (start > cursor) inlines.Add(new Run(text[cursor..start]));
            inlines.Add(new Run(text.Substring(start, len)) { Foreground = Res("X115.Brand"), FontWeight = FontWeight.Bold });
            cursor = start + len;
        }
        // Any text after the last match is added as a final plain run.
        if (cursor < text.Length) inlines.Add(new Run(text[cursor..]));
        block.Inlines = inlines;
        return block;
    }
}
