/*
 * Builds an Avalonia control's whole visual tree in code from an AddTaskResultViewModel: a header
 * with a title and close button, a scrollable list of failed then succeeded task results, and a
 * footer with cancel and an optional retry button. A data context change or a theme variant change
 * calls RebuildAll, which recreates all three parts so every brush is looked up again for the
 * current theme. The result list goes through a FixedLineVirtualizer, which is fed
 * ResultScroller's vertical offset and viewport height after each scroll or resize. Close, cancel
 * and retry clicks are passed on to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Zalbelor.Net.CloudDownload;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Cloud;

public partial class AddTaskResultView : UserControl
{
    private AddTaskResultViewModel? _vm;
    private FixedLineVirtualizer? _contentVirtualizer;
    /// <summary>
    /// Reports how many result lines the virtualizer has created; it is 0 when there is no
    /// virtualizer, as when no view model is set.
    /// </summary>
    internal int MaterializedResultLineCount => _contentVirtualizer?.MaterializedLineCount ?? 0;

    public AddTaskResultView()
    {
        InitializeComponent();
        ThemeVariantRebuild.RebuildOnThemeVariantChange(this, RebuildAll);
        // Each scroll or resize hands the new window to the virtualizer; before any content
        // exists, UpdateVirtualWindow does nothing because the virtualizer is null.
        ResultScroller.ScrollChanged += (_, _) => UpdateVirtualWindow();
        ResultScroller.SizeChanged += (_, _) => UpdateVirtualWindow();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // A data context of any other type gives null, so the content is cleared and the footer
        // emptied, while the header is still built.
        _vm = DataContext as AddTaskResultViewModel;
        RebuildAll();
    }

    private void RebuildAll()
    {
        RebuildHeader();
        RebuildContent();
        RebuildFooter();
    }

    /// <summary>
    /// Looks the key up for the control's current theme variant and falls back to gray when the
    /// resource is missing or is not a brush.
    /// </summary>
    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush
            ? brush
            : Brushes.Gray;

    private IBrush BrushAlpha(string key, double opacity)
    {
        // Only a solid brush can be tinted: its color is reused in a new brush at the given
        // opacity, for example 0.1 for the status badge background; any other brush becomes gray.
        return Brush(key) is ISolidColorBrush brush ? new SolidColorBrush(brush.Color, opacity) : Brushes.Gray;
    }

    private ClientIcon Icon(ClientIconAsset asset, double size, string? colorKey = null)
    {
        var icon = new ClientIcon
        {
            Asset = asset,
            Size = size,
        };
        if (colorKey != null) icon.Foreground = Brush(colorKey);
        return icon;
    }

    /// <summary>
    /// Removes the button's background, border, padding and minimum size so that only the content
    /// shows, and adds a hand cursor and an optional localized tooltip.
    /// </summary>
    private static Button PlainButton(Control content, string? tooltip = null)
    {
        var b = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = default,
            BorderBrush = Brushes.Transparent,
            CornerRadius = default,
            Padding = default,
            MinWidth = 0,
            MinHeight = 0,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        if (tooltip != null) LocBindings.LocTip(b, tooltip);
        return b;
    }

    private TextBlock Text(string text, double size, string colorKey, FontWeight weight = FontWeight.Normal) =>
        new()
        {
            Text = text,
            FontSize = size,
            Foreground = Brush(colorKey),
            FontWeight = weight,
            VerticalAlignment = VerticalAlignment.Center,
        };

    private void RebuildHeader()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var title = LocBindings.Loc(Text("下载任务错误列表", 13, "X115.TextMain", FontWeight.SemiBold));
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);

        var close = PlainButton(Icon(ClientIconAsset.Close, 14, "X115.TextSub"), tooltip: "关闭");
        close.HorizontalAlignment = HorizontalAlignment.Right;
        // Uses _vm? because the header is built even without a view model; in that case the click
        // does nothing.
        close.Click += (_, _) => _vm?.Dismiss();
        Grid.SetColumn(close, 1);
        grid.Children.Add(close);
        HeaderHost.Child = grid;
    }

    private void RebuildContent()
    {
        // Clears the old virtualizer first, so a rebuild without a view model leaves no stale
        // list, and UpdateVirtualWindow becomes a no-op.
        _contentVirtualizer = null;
        ContentHost.Child = null;
        var vm = _vm;
        if (vm == null) return;

        var summary = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
        };
        summary.Children.Add(Icon(ClientIconAsset.StatusWarningLine, 26, "X115C.Orange"));
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // The counts are read inside the lambdas, so each time the text is localized again it
        // reflects the view model's current list sizes.
        text.Children.Add(LocBindings.LocText(Text(string.Empty, 14, "X115.TextMain", FontWeight.Medium), () => L.F("有{0}个任务创建失败", vm.Failed.Count)));
        if (vm.Succeeded.Count > 0)
            text.Children.Add(LocBindings.LocText(Text(string.Empty, 12, "X115C.Green"), () => L.F("{0}个任务创建成功", vm.Succeeded.Count)));
        summary.Children.Add(text);
        summary.Margin = new Thickness(0, 0, 0, 8);
        // The summary sits above the lines, which start below it (the virtualizer's top padding).
        summary.VerticalAlignment = VerticalAlignment.Top;

        // Builds one flat list of rows. A section title row has Title set and Failure null. An
        // item row has Title null and Failure set. IsFailure chooses the text and colors. For
        // example, 2 failures and 1 success give 5 rows: a title, 2 failures, a title, 1 success.
        var lines = new List<(string? Title, CloudTaskAddResult? Failure, bool IsFailure)>();
        if (vm.Failed.Count > 0)
        {
            lines.Add(("失败任务列表：", null, true));
            lines.AddRange(vm.Failed.Select(item => ((string?)null, (CloudTaskAddResult?)item, true)));
        }
        if (vm.Succeeded.Count > 0)
        {
            lines.Add(("成功任务列表：", null, false));
            lines.AddRange(vm.Succeeded.Select(item => ((string?)null, (CloudTaskAddResult?)item, false)));
        }

        // 固定行高虚拟化：只真实化视口附近少量行。
        var virtualizer = new FixedLineVirtualizer(lines.Count, 64, index =>
        {
            // The virtualizer calls this factory with an index into lines, only for rows it
            // decides to create; each row gets a fixed 64-unit slot.
            var item = lines[index];
            if (item.Title != null)
                return new Border
                {
                    Padding = new Thickness(0, 8, 0, 0),
                    Child = LocBindings.Loc(Text(item.Title, 12, "X115.TextSub", FontWeight.Medium)),
                };

            // Rows without a Title always carry a result, so the null-forgiving operator holds for
            // every row that reaches this line.
            var failure = item.Failure!;
            var result = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            result.Margin = new Thickness(0, 4);
            // Failures show the URL and successes show the title from SuccessTitle. Two lines plus
            // an ellipsis keep long text inside the fixed row height.
            var url = new TextBlock
            {
                Text = item.IsFailure ? failure.Url : AddTaskResultViewModel.SuccessTitle(failure),
                FontSize = 12,
                Foreground = Brush("X115.TextMain"),
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumn(url, 0);
            result.Children.Add(url);
            var statusColor = item.IsFailure ? "X115.Danger" : "X115C.Green";
            // The badge uses the status color at full strength for its text and at 10% opacity for
            // its background.
            var badge = new Border
            {
                Padding = new Thickness(6, 2),
                CornerRadius = new CornerRadius(4),
                Background = BrushAlpha(statusColor, 0.1),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                Child = LocBindings.LocText(new TextBlock { FontSize = 11, Foreground = Brush(statusColor) },
                    () => item.IsFailure ? AddTaskResultViewModel.FailureText(failure) : Talrovik.Desktop.Localization.L.T("创建成功")),
            };
            Grid.SetColumn(badge, 1);
            result.Children.Add(badge);

            // The row fills the first grid row, and the second row is a 1-unit hairline that
            // separates one result from the next.
            var line = new Grid { RowDefinitions = new RowDefinitions("*,1") };
            line.Children.Add(result);
            var sep = new Border { Opacity = 0.4, Background = Brush("X115.Hairline") };
            Grid.SetRow(sep, 1);
            line.Children.Add(sep);
            return line;
        }, topPadding: 48);

        // The summary is added as an overlay rather than as a row, so it is not virtualized and
        // sits in the 48-unit top padding.
        virtualizer.AddOverlay(summary);
        _contentVirtualizer = virtualizer;
        // After the content is placed in the host, the initial window is created from the
        // scroller's current offset.
        ContentHost.Child = virtualizer.TakeEmbeddedContent();
        UpdateVirtualWindow();
    }

    private void UpdateVirtualWindow()
    {
        _contentVirtualizer?.SetViewport(ResultScroller.Offset.Y, ResultScroller.Viewport.Height);
    }

    private void RebuildFooter()
    {
        // The footer tint is set before the null check, so the footer is tinted even when there is
        // no view model.
        FooterHost.Background = BrushAlpha("X115C.Gray", 0.05);
        var vm = _vm;
        if (vm == null)
        {
            FooterHost.Child = null;
            return;
        }
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        var cancel = new Button
        {
            Content = LocBindings.Loc(new TextBlock { Text = "取消", FontSize = 12, Foreground = Brush("X115.TextMain") }),
            Background = Brushes.Transparent,
            BorderBrush = Brush("X115.InputBorder"),
            BorderThickness = new Thickness(1),
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(16, 6),
            CornerRadius = new CornerRadius(6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // The handler captures the local vm and not _vm, so it stays bound to the view model that
        // was present when the footer was built.
        cancel.Click += (_, _) => vm.Dismiss();
        buttons.Children.Add(cancel);
        // CanRetry is read only at build time, so a later change to it shows up only after the
        // next rebuild.
        if (vm.CanRetry)
        {
            var retry = new Button
            {
                Content = LocBindings.Loc(new TextBlock { Text = "重试", FontSize = 12, Foreground = Brush("X115.OnBrand") }),
                Background = Brush("X115.Brand"),
                BorderThickness = default,
                BorderBrush = Brushes.Transparent,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(16, 6),
                CornerRadius = new CornerRadius(6),
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            retry.Click += (_, _) => vm.Retry();
            buttons.Children.Add(retry);
        }
        FooterHost.Child = buttons;
    }
}
