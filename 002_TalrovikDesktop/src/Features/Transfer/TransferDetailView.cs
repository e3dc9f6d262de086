/*
 * Builds the detail panel in code for one transfer row. Every changing text, visibility and list
 * is bound by property name to the TransferDetailViewModel set as DataContext, and fixed labels
 * are read once from its static members. The body and a not-found message use the same HasItem
 * flag with opposite visibility, so exactly one of them shows. The close button only runs the
 * callback it is given, and this view never disposes the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using M = Talrovik.Desktop.Features.Transfer.TransferMetrics;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>The task detail panel: name, size, progress and speed, failure reason, blocks or folder members, directory.</summary>
public sealed class TransferDetailView : UserControl
{
    public TransferDetailView(TransferDetailViewModel vm, Action close)
    {
        // Every Binding below uses a path relative to this DataContext, so it must be set before
        // the bindings can resolve.
        DataContext = vm;
        Width = M.DetailPanelWidth;
        Height = M.DetailPanelHeight;

        var closeButton = new Button { Content = L.T("关闭") };
        closeButton.Click += (_, _) => close();
        var titleBar = new DockPanel { Margin = new Thickness(M.DetailTitleBarHorizontalPadding, M.DetailTitleBarVerticalPadding) };
        DockPanel.SetDock(closeButton, Dock.Right);
        titleBar.Children.Add(closeButton);
        titleBar.Children.Add(new TextBlock { Text = TransferDetailViewModel.PanelTitle, FontSize = M.DetailTitleFontSize, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center });

        // Progress is a fraction from 0 to 1. For example, a bound value of 0.42 fills 42% of the
        // bar.
        var progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = M.DetailProgressBarHeight, MinHeight = M.DetailProgressBarHeight };
        // A nested path through Item, so the bar follows changes to the current item's progress.
        progress.Bind(RangeBase.ValueProperty, new Binding("Item.Progress"));
        var cards = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = M.DetailStatCardSpacing };
        // The left card shows the bound percent over a bound label. Text() gives both wrapping and
        // the given font size.
        cards.Children.Add(Card(nameof(vm.ProgressPercentText), Text(nameof(vm.ProgressCardLabel), M.DetailStatLabelFontSize)));
        var speed = Card(nameof(vm.SpeedText), new TextBlock { Text = TransferDetailViewModel.SpeedCardLabel, FontSize = M.DetailStatLabelFontSize });
        // Second of the two equal-width star columns, so the progress and speed cards split the
        // row evenly.
        Grid.SetColumn(speed, 1);
        cards.Children.Add(speed);

        var failure = new StackPanel
        {
            Spacing = M.DetailFailureSpacing,
            Children = { new TextBlock { Text = TransferDetailViewModel.FailureReasonTitle, FontSize = M.DetailFailureTitleFontSize }, Text(nameof(vm.FailureReasonText), M.DetailFailureBodyFontSize) },
        };
        // The whole failure block, including its fixed title, is hidden unless the view model says
        // there is a reason to show.
        failure.Bind(IsVisibleProperty, new Binding(nameof(vm.ShowFailureReason)));

        // A one-row UniformGrid gives every bucket an equal slice of the width. MinWidth 0 lets
        // each bar shrink to whatever slice it gets when there are many buckets.
        var bars = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Rows = 1 }),
            ItemTemplate = new FuncDataTemplate<TransferBarBucket>((b, _) => new ProgressBar
            {
                Minimum = 0, Maximum = 1, Value = b?.Fraction ?? 0, Height = M.DetailBarHeight, Margin = new Thickness(0, 0, 2, 0), MinWidth = 0,
            }),
        };
        // Each bar's Value is copied from its bucket when the bar is built, not bound. A new
        // fraction only shows when BarBuckets supplies new bucket objects.
        bars.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(vm.BarBuckets)));
        bars.Bind(IsVisibleProperty, new Binding(nameof(vm.ShowBlockBars)));
        // A null item renders as an empty Panel. Speed and received texts come from static helpers
        // and are fixed when the row is built.
        var blocks = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TransferBlock>((b, _) => b is null ? new Panel() : BlockRow(
                new TextBlock { Text = b.Label, TextTrimming = TextTrimming.CharacterEllipsis },
                new TextBlock { Text = TransferDetailViewModel.BlockSpeedText(b) },
                new TextBlock { Text = TransferDetailViewModel.BlockReceivedText(b) })),
        };
        blocks.Bind(ItemsControl.ItemsSourceProperty, new Binding(nameof(vm.Blocks)));
        var more = new Button { Content = L.T("加载更多"), Command = vm.LoadMoreCommand };
        // The load-more button is visible only while the view model reports more blocks beyond
        // those loaded.
        more.Bind(IsVisibleProperty, new Binding(nameof(vm.CanLoadMore)));
        // The header row uses the same BlockRow column layout as the data rows, so headers line up
        // with their columns. The table scrolls on its own once it passes the viewport height.
        var blocksSection = new StackPanel
        {
            Spacing = M.DetailBlocksSpacing,
            Children =
            {
                Text(nameof(vm.BlocksTitle), M.DetailBlocksTitleFontSize), bars,
                BlockRow(Text(nameof(vm.BlockNameColumnTitle), M.DetailBlockHeaderFontSize),
                    new TextBlock { Text = TransferDetailViewModel.BlockSpeedColumnTitle, FontSize = M.DetailBlockHeaderFontSize },
                    Text(nameof(vm.BlockDoneColumnTitle), M.DetailBlockHeaderFontSize)),
                new ScrollViewer { Content = blocks, MaxHeight = M.DetailBlockTableViewportHeight }, more,
            },
        };
        blocksSection.Bind(IsVisibleProperty, new Binding(nameof(vm.ShowBlocksSection)));

        // No padding and a transparent background make this button read as plain directory text.
        // Clicking it runs the reveal command.
        var reveal = new Button { Command = vm.RevealDirectoryCommand, Padding = new Thickness(0), Background = Brushes.Transparent, FontSize = M.DetailFooterFontSize };
        reveal.Bind(ContentProperty, new Binding(nameof(vm.DirectoryText)));
        var footer = new StackPanel
        {
            Spacing = M.DetailFooterRowSpacing,
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Children = { Text(nameof(vm.DirectoryLabel), M.DetailFooterFontSize), reveal } },
                new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = TransferDetailViewModel.CreatedAtLabel, FontSize = M.DetailFooterFontSize }, Text(nameof(vm.CreatedAtText), M.DetailFooterFontSize) } },
            },
        };

        var body = new StackPanel
        {
            Spacing = M.DetailSectionSpacing,
            Children =
            {
                new StackPanel
                {
                    Spacing = M.DetailHeaderColumnSpacing,
                    Children = { Text(nameof(vm.HeaderTitle), M.DetailHeaderTitleFontSize), Text(nameof(vm.SizeText), M.DetailHeaderMetaFontSize), Text(nameof(vm.RemainingText), M.DetailHeaderMetaFontSize), progress },
                },
                cards, failure, blocksSection, footer,
            },
        };
        // Body and missing message are tied to the same flag, so with no item only the message
        // shows.
        body.Bind(IsVisibleProperty, new Binding(nameof(vm.HasItem)));
        var missing = new TextBlock { Text = TransferDetailViewModel.MissingText, FontSize = M.DetailMissingFontSize };
        missing.Bind(IsVisibleProperty, new Binding(nameof(vm.HasItem)) { Converter = Avalonia.Data.Converters.BoolConverters.Not });

        var root = new DockPanel();
        DockPanel.SetDock(titleBar, Dock.Top);
        root.Children.Add(titleBar);
        // The title bar is docked first, so it stays fixed while the last child fills the rest and
        // scrolls.
        root.Children.Add(new ScrollViewer { Content = new StackPanel { Margin = new Thickness(M.DetailContentPadding), Children = { missing, body } } });
        // ClipToBounds keeps children from drawing past the rounded corners.
        Content = new Border { Child = root, CornerRadius = new CornerRadius(M.DetailPanelCornerRadius), Background = Brushes.White, ClipToBounds = true };
    }

    /// <summary>
    /// Builds a wrapping TextBlock whose text is bound to the given view-model property path.
    /// </summary>
    private static TextBlock Text(string path, double size)
    {
        var text = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap };
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    /// <summary>
    /// A stat card: the bound value in large type, centred above the label passed in.
    /// </summary>
    private static Border Card(string valuePath, TextBlock label) => new()
    {
        Padding = new Thickness(0, M.DetailStatCardVerticalPadding),
        CornerRadius = new CornerRadius(M.DetailStatCardCornerRadius),
        Background = Brushes.WhiteSmoke,
        Child = new StackPanel { Spacing = M.DetailStatCardInnerSpacing, HorizontalAlignment = HorizontalAlignment.Center, Children = { Text(valuePath, M.DetailStatValueFontSize), label } },
    };

    /// <summary>
    /// Lays out one block-table row: the name takes the remaining width, and speed and done get
    /// fixed widths from the metrics.
    /// </summary>
    private static Grid BlockRow(Control name, Control speed, Control done)
    {
        // Builds the column string from metrics, in the form "*,speedWidth,doneWidth".
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions($"*,{M.DetailSpeedColumnWidth},{M.DetailDoneColumnWidth}") };
        Grid.SetColumn(speed, 1);
        Grid.SetColumn(done, 2);
        row.Children.Add(name);
        row.Children.Add(speed);
        row.Children.Add(done);
        return row;
    }
}
