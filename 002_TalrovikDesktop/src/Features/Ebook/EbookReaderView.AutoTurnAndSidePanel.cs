/*
 * Builds two overlays of the ebook reader view in code: the auto-turn control bar and the
 * right-hand side panel. The bar is built once when the active auto-turn controller is running,
 * then kept in step by ApplyAutoTurnBarState whenever the controller reports IsRunning, IsPaused
 * or Speed changes, and torn down once no controller runs. The side panel is rebuilt from scratch
 * on every UpdateSidePanel call: a scrim that closes it, a tab header built from the available
 * panels, and a body chosen by panel type. The table-of-contents body hands a fixed-height
 * virtualizer a row builder that indexes the same ordered list whose count it was given.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Ebook;

public partial class EbookReaderView : UserControl, Talrovik.Desktop.UI.IWindowChromeHost, IEbookPageCurlHost
{
    /// <summary>
    /// Unsubscribes the previous controller before replacing it so a swapped-out controller can no
    /// longer redraw the bar, then subscribes the new one (null is allowed) and redraws at once.
    /// </summary>
    void AttachAutoTurn(EbookAutoTurnController? autoTurn)
    {
        if (_autoTurn != null) _autoTurn.PropertyChanged -= OnAutoTurnPropertyChanged;
        _autoTurn = autoTurn;
        if (autoTurn != null) autoTurn.PropertyChanged += OnAutoTurnPropertyChanged;
        UpdateAutoTurnBar();
    }

    void OnAutoTurnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three properties change what the bar shows; every other notification is
        // ignored.
        if (e.PropertyName is nameof(EbookAutoTurnController.IsRunning) or nameof(EbookAutoTurnController.IsPaused) or nameof(EbookAutoTurnController.Speed)) UpdateAutoTurnBar();
    }

    void UpdateAutoTurnBar()
    {
        // The bar reads the view model's ActiveAutoTurn rather than the attached field. When
        // nothing runs, the host is emptied and the cached controls are nulled, so the next run
        // builds a fresh bar.
        var auto = _vm?.ActiveAutoTurn;
        if (auto == null || !auto.IsRunning)
        {
            AutoTurnBarHost.Children.Clear();
            _autoTurnPlayPauseIcon = null;
            _autoTurnSpeedSlider = null;
            _autoTurnSpeedText = null;
            return;
        }
        // A non-null slider marks the bar as already built, so later calls only refresh its state
        // instead of rebuilding the controls.
        if (_autoTurnSpeedSlider != null)
        {
            ApplyAutoTurnBarState();
            return;
        }

        // The theme brush is captured here, so the bar's icons and text keep it until the bar is
        // rebuilt.
        var text = ThemeTextBrush(_vm!.Settings.Theme);

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, VerticalAlignment = VerticalAlignment.Center };
        _autoTurnPlayPauseIcon = new Talrovik.Desktop.UI.ClientIcon { AssetPath = "Client/players/audio_player/audio_player_pause", Size = 14, Foreground = text };
        var play = new Button
        {
            Name = "EbookAutoTurnPlayPause",
            Content = _autoTurnPlayPauseIcon,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Click handlers look up ActiveAutoTurn at click time instead of capturing a controller,
        // so they act on whichever controller is active then and do nothing when there is none.
        play.Click += (_, _) => _vm?.ActiveAutoTurn?.TogglePause();
        row.Children.Add(play);
        var stop = MakeIconButton("Client/players/audio_player/audio_player_stop", 14, text);
        stop.Name = "EbookAutoTurnStop";
        stop.Click += (_, _) => _vm?.ActiveAutoTurn?.Stop();
        row.Children.Add(stop);
        row.Children.Add(MakeVerticalDivider());

        row.Children.Add(new TextBlock { Text = "慢", FontSize = 11, Foreground = text, VerticalAlignment = VerticalAlignment.Center }.Loc());
        // Speed steps run from 1 to 9 and snap to whole ticks. The starting value comes from the
        // controller so the bar opens in step with it.
        _autoTurnSpeedSlider = new Slider
        {
            Name = "EbookAutoTurnSpeedSlider",
            Minimum = 1,
            Maximum = 9,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            Width = 140,
            Value = _vm!.ActiveAutoTurn!.Speed,
            VerticalAlignment = VerticalAlignment.Center
        };
        _autoTurnSpeedSlider.PropertyChanged += (_, args) =>
        {
            // Skips changes to other properties and changes pushed by ApplyAutoTurnBarState while
            // the sync flag is set, so copying the controller's speed into the slider never writes
            // it back. A value of 4.6 would round to speed 5.
            if (args.Property != RangeBase.ValueProperty || _syncingAutoTurnSlider) return;
            var controller = _vm?.ActiveAutoTurn;
            if (controller != null && _autoTurnSpeedSlider != null)
                controller.Speed = (int)Math.Round(_autoTurnSpeedSlider.Value);
        };
        row.Children.Add(_autoTurnSpeedSlider);
        row.Children.Add(new TextBlock { Text = "快", FontSize = 11, Foreground = text, VerticalAlignment = VerticalAlignment.Center }.Loc());
        _autoTurnSpeedText = new TextBlock
        {
            Name = "EbookAutoTurnSpeedText",
            FontSize = 11,
            MinWidth = 34,
            Foreground = text,
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Children.Add(_autoTurnSpeedText);

        // The shadow colour comes from the resource when it is a solid brush; otherwise a
        // translucent black is used.
        var bar = new Border
        {
            Name = "EbookAutoTurnBar",
            Background = Res("X115Eb.PanelBg"),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(16, 8),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = row,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                Color = Res("X115Eb.SpeechShadow") is ISolidColorBrush shadow ? shadow.Color : Color.FromArgb(38, 0, 0, 0),
                Blur = 8, OffsetY = 2
            })
        };
        // Clearing first keeps the host holding exactly one bar.
        AutoTurnBarHost.Children.Clear();
        AutoTurnBarHost.Children.Add(bar);
        ApplyAutoTurnBarState();
    }

    /// <summary>
    /// Copies the controller's pause state and speed into the cached controls. Each control is
    /// null-checked because the bar may not have been built yet.
    /// </summary>
    void ApplyAutoTurnBarState()
    {
        var auto = _vm?.ActiveAutoTurn;
        if (auto == null) return;
        if (_autoTurnPlayPauseIcon != null)
        {
            _autoTurnPlayPauseIcon.AssetPath = auto.IsPaused
                ? "Client/players/audio_player/audio_player_play"
                : "Client/players/audio_player/audio_player_pause";
        }
        // The 0.01 tolerance avoids rewriting a slider that already shows the speed. The flag is
        // reset in finally, so an exception thrown by the setter cannot leave slider input muted.
        if (_autoTurnSpeedSlider != null && Math.Abs(_autoTurnSpeedSlider.Value - auto.Speed) > 0.01)
        {
            _syncingAutoTurnSlider = true;
            try { _autoTurnSpeedSlider.Value = auto.Speed; }
            finally { _syncingAutoTurnSlider = false; }
        }
        if (_autoTurnSpeedText != null)
            _autoTurnSpeedText.Text = L.F("{0} 档", auto.Speed.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    void UpdateSidePanel()
    {
        // Every call discards the previous panel, so the cached search hosts are cleared because
        // they would point at removed controls.
        SidePanelHost.Children.Clear();
        _searchResultsHost = null;
        _searchHistoryHost = null;
        if (_vm?.ActivePanel is not { } panel)
        {
            SidePanelHost.IsVisible = false;
            return;
        }
        SidePanelHost.IsVisible = true;
        // Scrim covering the whole view; the panel itself paints over the right edge.
        var scrim = new Border { Background = Res("X115Eb.Scrim"), HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        // Pressing the scrim outside the panel closes it.
        scrim.PointerPressed += (_, _) => _vm?.ClosePanel();
        SidePanelHost.Children.Add(scrim);

        var dock = new DockPanel { LastChildFill = true };

        // Header: TabRow + Divider + (panel body).
        var available = _vm?.AvailablePanels ?? Array.Empty<EbookReaderPanel>();
        var tabs = available.ToList();
        // Falls back to a single Toc tab so the header always has at least one tab column.
        if (tabs.Count == 0) tabs.Add(EbookReaderPanel.Toc);
        // One Auto column per tab, then a star column that pushes the close button right, then an
        // Auto column for it. With 3 tabs the spec is "Auto,Auto,Auto,*,Auto" and close lands in
        // column 4, which is tabs.Count + 1.
        var header = new Grid { Height = 48, ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("Auto", tabs.Count)) + ",*,Auto") };
        for (int i = 0; i < tabs.Count; i++)
            header.Children.Add(MakeTab(tabs[i], panel, i));
        var close = MakeIconButton(Talrovik.Desktop.UI.ClientIconAsset.Close, 13, foreground: null);
        close.Foreground = Res("X115.TextSub");
        close.Margin = new Thickness(0, 0, 14, 0);
        Grid.SetColumn(close, tabs.Count + 1);
        close.Click += (_, _) => _vm?.ClosePanel();
        header.Children.Add(close);
        DockPanel.SetDock(header, Dock.Top);
        dock.Children.Add(header);

        var divider = new Border { Height = 1, Background = Res("X115Eb.PanelDivider") };
        DockPanel.SetDock(divider, Dock.Top);
        dock.Children.Add(divider);

        // Added last so LastChildFill gives the body the remaining height. An annotation type wins
        // first, then Search; every other panel gets the table of contents.
        dock.Children.Add(AnnotationTypeOf(panel) is { } annotationType
            ? BuildAnnotationTab(annotationType)
            : panel == EbookReaderPanel.Search ? BuildSearchTab() : BuildTocTab());

        var panelBorder = new Border { Width = 360, HorizontalAlignment = HorizontalAlignment.Right, Background = Res("X115Eb.PanelBg"), Child = dock };
        SidePanelHost.Children.Add(panelBorder);
    }

    /// <summary>
    /// The default arm covers Toc and any value not listed.
    /// </summary>
    static string TitleOfPanel(EbookReaderPanel panel) => panel switch
    {
        EbookReaderPanel.Bookmarks => L.T("书签"),
        EbookReaderPanel.Highlights => L.T("划线"),
        EbookReaderPanel.Notes => L.T("记事"),
        EbookReaderPanel.Search => L.T("搜索"),
        _ => L.T("目录")
    };

    /// 纯代码 TabRow：58 宽 + 下 2px 品牌色指示器（选中时）。
    Button MakeTab(EbookReaderPanel panel, EbookReaderPanel active, int column)
    {
        // The selected tab gets a semibold brand-coloured title and brand underline. Unselected
        // tabs keep a transparent 2px bar so every tab has the same height.
        var selected = panel == active;
        var laneTitle = new TextBlock
        {
            FontSize = 13,
            FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = selected ? Res("X115.Brand") : Res("X115.TextSub"),
            HorizontalAlignment = HorizontalAlignment.Center
        }.LocText(() => TitleOfPanel(panel));
        var lane = new StackPanel { Spacing = 6, Width = 58, Margin = new Thickness(0, 12, 0, 0), Children =
        {
            laneTitle,
            new Avalonia.Controls.Shapes.Rectangle
            {
                Height = 2,
                Fill = selected ? Res("X115.Brand") : Brushes.Transparent
            }
        }};
        var button = new Button
        {
            Content = lane,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
        };
        // Each button captures its own panel value, so clicking selects that tab.
        button.Click += (_, _) => _vm?.SelectPanel(panel);
        Grid.SetColumn(button, column);
        return button;
    }

    Avalonia.Controls.DockPanel BuildTocTab()
    {
        // Header row: chapter count + 正序/倒序 toggle.
        var openContent = new Avalonia.Controls.DockPanel { LastChildFill = true };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(14, 8) };
        // The count is read inside the LocText lambda rather than once, and is 0 without a view
        // model.
        header.Children.Add(new TextBlock { FontSize = 12, Foreground = Res("X115.TextSub"), VerticalAlignment = VerticalAlignment.Center }.LocText(() => L.F("共 {0} 章", _vm?.FlattenedToc().Count ?? 0)));
        var ascending = _vm?.TocAscending ?? true;
        // The label names the current order, while the icon asset is the opposite sort direction.
        var iconAsset = ascending ? Talrovik.Desktop.UI.ClientIconAsset.SortDesc : Talrovik.Desktop.UI.ClientIconAsset.SortAsc;
        var iconHost = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children =
        {
            new Talrovik.Desktop.UI.ClientIcon { Asset = iconAsset, Size = 14, Foreground = Res("X115.TextSub"), VerticalAlignment = VerticalAlignment.Center },
            new TextBlock { Text = ascending ? "正序" : "倒序", FontSize = 12, Foreground = Res("X115.TextSub"), VerticalAlignment = VerticalAlignment.Center }.Loc()
        }};
        var sortBtn = new Button
        {
            Content = iconHost,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 3),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand),
            Name = "EbookTocSortButton"
        };
        sortBtn.LocTip("切换目录顺序");
        sortBtn.Click += (_, _) => _vm?.ToggleTocOrder();
        Grid.SetColumn(sortBtn, 1);
        header.Children.Add(sortBtn);
        DockPanel.SetDock(header, Dock.Top);
        openContent.Children.Add(header);

        var divider = new Border { Height = 1, Background = Res("X115Eb.PanelDivider") };
        DockPanel.SetDock(divider, Dock.Top);
        openContent.Children.Add(divider);

        openContent.Children.Add(BuildTocList());
        return openContent;
    }

    internal static string TocPercentText(double progress)
        => $"{Math.Clamp((int)Math.Round(progress * 100, MidpointRounding.AwayFromZero), 0, 100)}%";

    /// 目录列表：复用定高虚拟化组件 `FixedLineVirtualizer`，只构建视口附近的章节行。
    ScrollViewer BuildTocList()
    {
        // The virtualizer gets this list's Count and the row builder reads the same index;
        // a missing chapter title falls back to the node's own title.
        var orderedToc = _vm?.OrderedToc() ?? Array.Empty<Zalbelor.Net.Ebook.TocNode>();
        // Rows are 54 high. The builder runs only for indexes near the viewport and must stay
        // within orderedToc, whose count was passed in.
        var host = new Talrovik.Desktop.UI.FixedLineVirtualizer(orderedToc.Count, 54, rowIndex =>
        {
            var node = orderedToc[rowIndex];
            // The node is copied to a local so the click handler selects this row's entry.
            var entry = node;
            var active = _vm?.IsTocEntryActive(node) == true;
            var titleText = new TextBlock
            {
                Text = _vm?.ChapterTitleText(node.Title) ?? node.Title, FontSize = node.Level == 0 ? 14 : 13,
                FontWeight = node.Level == 0 ? FontWeight.Medium : FontWeight.Normal,
                Foreground = active ? Res("X115.Brand") : Res("X115.TextMain"),
                TextWrapping = TextWrapping.Wrap, MaxLines = 2, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
            };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(titleText);
            // A percentage badge is added in the Auto column only when the node carries a progress
            // value.
            if (node.Progress is { } tocProgress)
            {
                var badge = new TextBlock
                {
                    Text = TocPercentText(tocProgress),
                    FontSize = 12,
                    Foreground = Res("X115.TextSub"),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 0, 0)
                };
                Grid.SetColumn(badge, 1);
                grid.Children.Add(badge);
            }
            // Each level indents 16 more: level 0 starts at 16, level 2 at 48.
            var button = new Button
            {
                Content = grid,
                Background = active ? Res("X115.ActiveBg") : Brushes.Transparent,
                BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(0),
                Padding = new Thickness(16 + node.Level * 16, 9, 14, 9),
                HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)
            };
            button.Click += (_, _) => _vm?.SelectTocEntry(entry);
            // Inactive rows are just the button. Active rows are wrapped with a 3px brand bar on
            // the left edge that ignores hit testing, so clicks still reach the button.
            if (!active) return button;
            var rowContent = new Panel();
            rowContent.Children.Add(button);
            rowContent.Children.Add(new Border
            {
                Width = 3,
                Background = Res("X115.Brand"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                IsHitTestVisible = false
            });
            return rowContent;
        });
        // The view hosts the virtualizer's ScrollViewer, not the virtualizer itself.
        return host.Scroll;
    }
}
