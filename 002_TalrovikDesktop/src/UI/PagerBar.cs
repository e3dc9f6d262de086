/*
 * Builds a horizontal pager strip with a previous button, page numbers with ellipses, an optional
 * jump box, a next button, a page-size dropdown, a total count and optional trailing text or a
 * trailing control. The properties are plain settable values with no change notification, so a
 * caller sets them and then calls Rebuild, which throws away the old grid and builds a new one
 * from the current values. Rebuild also runs when the theme variant changes. Clicks never change
 * the bar's own state; they only call OnPage or OnPageSize, and the caller must update the
 * properties and rebuild. PageNumbers chooses which numbers appear, and ShowsJumpField decides
 * whether a PagerJumpField goes before the last one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Talrovik.Desktop.Localization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 列表底部一栏：上一页 / 页码 / 下一页 + 每页条数 + 总数 +（可选）右侧文案。
/// <para>
/// 页码超过 7 页时中间截断省略，并在最后一个页码前放直跳框。
/// </para>
/// </summary>
public sealed class PagerBar : UserControl
{
    /// <summary>
    /// Used as the height of both the control and its inner border, so the strip keeps a fixed
    /// height whatever its content.
    /// </summary>
    public const double BarHeight = 44;

    public int CurrentPage { get; set; } = 1;
    public int TotalPages { get; set; } = 1;
    public int TotalCount { get; set; }
    public int PageSize { get; set; } = 20;
    /// <summary>
    /// PageSize does not have to be one of these options; the dropdown button shows PageSize
    /// directly.
    /// </summary>
    public IReadOnlyList<int> PageSizeOptions { get; set; } = new[] { 20, 50, 100 };
    public string Unit { get; set; } = "个";
    public bool ShowCount { get; set; } = true;
    public string? Trailing { get; set; }
    /// <summary>
    /// Rebuild moves this control into the bar's grid each time, so it is first taken out of any
    /// Panel it already sits in.
    /// </summary>
    public Control? TrailingContent { get; set; }
    /// <summary>
    /// Gets the requested page number; nothing in this class updates CurrentPage, so the handler
    /// must set it and call Rebuild.
    /// </summary>
    public Action<int>? OnPage { get; set; }
    public Action<int>? OnPageSize { get; set; }

    private readonly Border _root;

    public PagerBar()
    {
        // Only the top border has thickness, which draws a line above the bar. Its brush is set in
        // Rebuild so that it follows theme changes.
        _root = new Border
        {
            Height = BarHeight,
            Padding = new Thickness(16, 0),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        Height = BarHeight;
        Content = _root;
        // Rebuild is the only place that builds content. This registration ties it to theme
        // variant changes, because every brush is resolved when the controls are built.
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, Rebuild);
    }

    /// <summary>总页数超过 7 时显示直跳框。</summary>
    public static bool ShowsJumpField(int total) => total > 7;

    /// <summary>
    /// null 表示省略号。
    /// 总页数不超过 7 时全列；否则保留首末页与当前页附近，其余用省略号截断。
    /// </summary>
    public static IReadOnlyList<int?> PageNumbers(int current, int total)
    {
        // A total of 0 or less still yields [1] because of Math.Max. Total 5 gives 1,2,3,4,5.
        if (total <= 7)
        {
            return Enumerable.Range(1, Math.Max(1, total)).Select(i => (int?)i).ToList();
        }
        // Near the start, for example current 2 of 20, this gives 1,2,3,4,…,20. Because this test
        // comes first, it also wins in small totals where both ends would match.
        if (current <= 3)
            return new int?[] { 1, 2, 3, 4, null, total };
        // Near the end, for example current 19 of 20, this gives 1,…,17,18,19,20.
        if (current >= total - 2)
            return new int?[] { 1, null, total - 3, total - 2, total - 1, total };
        // In the middle, for example current 10 of 20, this gives 1,…,9,10,11,…,20. Every
        // truncated list ends with total.
        return new int?[] { 1, null, current - 1, current, current + 1, null, total };
    }

    public void Rebuild()
    {
        _root.BorderBrush = Brush("X115.Hairline");

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // On page 1 the previous button is disabled and its text uses the Placeholder brush so it
        // looks dimmed.
        var prev = CurrentPage > 1;
        var previous = PlainButton(LocBindings.Loc(Text("上一页",
            prev ? "X115.TextMain" : "X115.Placeholder")));
        previous.IsEnabled = prev;
        previous.Click += (_, _) => OnPage?.Invoke(CurrentPage - 1);
        row.Children.Add(previous);

        // With one page or fewer, no page numbers or jump box are shown, only the previous and
        // next buttons.
        if (TotalPages > 1)
        {
            var numbers = PageNumbers(CurrentPage, TotalPages);
            for (var i = 0; i < numbers.Count; i++)
            {
                var n = numbers[i];
                // The last entry is always the final page, so the jump box lands just before it.
                // This only happens for more than 7 pages, when the list is truncated.
                if (i == numbers.Count - 1 && ShowsJumpField(TotalPages))
                {
                    row.Children.Add(new PagerJumpField
                    {
                        TotalPages = TotalPages,
                        OnJump = page => OnPage?.Invoke(page),
                    });
                }
                // Null entries become plain ellipsis text that cannot be clicked. The current page
                // is still a button and reports its own number again.
                if (n is { } page)
                {
                    row.Children.Add(BuildPageNumber(page, page == CurrentPage));
                }
                else
                {
                    row.Children.Add(Text("…", "X115.TextMuted"));
                }
            }
        }

        // Next is disabled when CurrentPage is not below TotalPages, which includes totals of 0 or
        // 1.
        var next = CurrentPage < TotalPages;
        var following = PlainButton(LocBindings.Loc(Text("下一页",
            next ? "X115.TextMain" : "X115.Placeholder")));
        following.IsEnabled = next;
        following.Click += (_, _) => OnPage?.Invoke(CurrentPage + 1);
        row.Children.Add(following);

        // ——每页条数：纯文字按钮（无图标），下拉选项也是「每页 N 个」。
        var sizeButton = PlainButton(LocBindings.LocText(Text(string.Empty, "X115.TextSub"),
            () => L.F("每页{0}个", PageSize)));
        // Holds one option per PageSizeOptions entry. It is rebuilt on every Rebuild together with
        // the button it belongs to.
        var sizePanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(0, 4),
        };
        foreach (var candidate in PageSizeOptions)
        {
            // Each option's text lambda and click handler use this copy, so each reports its own
            // size.
            var captured = candidate;
            var option = PlainButton(LocBindings.LocText(Text(string.Empty, "X115.TextMain", 13),
                () => L.F("每页{0}个", captured)));
            option.HorizontalAlignment = HorizontalAlignment.Stretch;
            option.HorizontalContentAlignment = HorizontalAlignment.Left;
            option.Padding = new Thickness(14, 6);
            option.Click += (_, _) =>
            {
                // Closes the dropdown before reporting the choice.
                sizeButton.Flyout?.Hide();
                OnPageSize?.Invoke(captured);
            };
            sizePanel.Children.Add(option);
        }
        // The dropdown opens above the button instead of below the bar.
        sizeButton.Flyout = new Flyout
        {
            Content = sizePanel,
            Placement = PlacementMode.Top,
        };
        row.Children.Add(sizeButton);

        if (ShowCount)
        {
            // Unit is copied to a local, so the count text uses the value it had at this Rebuild
            // even if the property changes later.
            var unit = Unit;
            row.Children.Add(LocBindings.LocText(Text(string.Empty, "X115.TextMuted"),
                () => L.F("共 {0} {1}", TotalCount, L.T(unit))));
        }
        if (!string.IsNullOrEmpty(Trailing))
        {
            row.Children.Add(Text(Trailing, "X115.TextMuted"));
        }

        // Auto, star, Auto columns put the controls on the left, an empty stretching middle, and
        // the trailing content on the right edge.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        };
        Grid.SetColumn(row, 0);
        grid.Children.Add(row);
        if (TrailingContent is { } trailing)
        {
            // A control can have only one parent, so it is detached from its previous Panel
            // (usually the grid from the last Rebuild) before being added again.
            if (trailing.Parent is Panel parent) parent.Children.Remove(trailing);
            trailing.VerticalAlignment = VerticalAlignment.Center;
            trailing.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(trailing, 2);
            grid.Children.Add(trailing);
        }

        // Replacing the child drops every control from the previous build together with its click
        // handlers.
        _root.Child = grid;
    }

    /// <summary>
    /// The active page gets the ActiveBg background, the Brand foreground and semibold text; the
    /// others are transparent with TextMain.
    /// </summary>
    private Button BuildPageNumber(int page, bool active)
    {
        var visual = new Border
        {
            MinWidth = 24,
            MinHeight = 24,
            Background = active ? Brush("X115.ActiveBg") : Brushes.Transparent,
            CornerRadius = new CornerRadius(5),
            Child = new TextBlock
            {
                Text = page.ToString(CultureInfo.InvariantCulture),
                FontSize = 12,
                FontWeight = active ? FontWeight.SemiBold : FontWeight.Regular,
                Foreground = active ? Brush("X115.Brand") : Brush("X115.TextMain"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var button = PlainButton(visual);
        button.Click += (_, _) => OnPage?.Invoke(page);
        return button;
    }

    /// <summary>
    /// The brush is resolved once, at build time, so a color change needs another Rebuild.
    /// </summary>
    private TextBlock Text(string text, string colorKey, double size = 12) => new TextBlock
    {
        Text = text,
        FontSize = size,
        Foreground = Brush(colorKey),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Removes the default button chrome (background, border, padding and minimum sizes) so only
    /// the content shows, with a hand cursor.
    /// </summary>
    private static Button PlainButton(Control content) => new Button
    {
        Content = content,
        Background = Brushes.Transparent,
        BorderThickness = default,
        Padding = default,
        MinWidth = 0,
        MinHeight = 0,
        Cursor = new Cursor(StandardCursorType.Hand),
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Looks up the key for the current theme variant and falls back to gray when the key is
    /// missing or is not a brush.
    /// </summary>
    private IBrush Brush(string key) => this.TryFindResource(key, ActualThemeVariant, out var value)
        && value is IBrush brush
        ? brush
        : Brushes.Gray;
}
