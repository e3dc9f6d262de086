/*
 * Builds the player's overlay content from the view model (_vm): centred status panels for
 * loading, buffering, disc scanning and failure, a toast, an auto-next countdown, and popup
 * pickers for rate, chapter, subtitle and audio track. The Build methods return new panels for the
 * caller to place, while the Update methods clear and refill or restyle fixed hosts, so each call
 * reflects only the current view-model state. The chapter, subtitle and audio pickers share one
 * pattern: a fixed-row virtualizer kept in a field, whose row buttons act on the view model and
 * then hide the flyout they sit in.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Threading;
using System;
using System.Linq;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using SkRect = SkiaSharp.SKRect;
using Layout = Avalonia.Layout;
using Zalbelor.Net;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

public partial class VideoPlayerView : UserControl, IWindowChromeHost
{
    /// <summary>
    /// With buffering set, shows a spinner plus a percentage label, falling back to a plain
    /// buffering label when BufferProgress is null; otherwise shows the loading label and, after
    /// two seconds, a waiting hint.
    /// </summary>
    private StackPanel BuildLoadingPanel(bool buffering)
    {
        var stack = new StackPanel { Spacing = SeekPreviewBubbleGap, HorizontalAlignment = Layout.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var spinner = LoadingSpinner.Large();
        spinner.Foreground = PlayerColors.White();
        stack.Children.Add(spinner);
        if (buffering)
        {
            // Math.Round uses banker's rounding here: 0.456 becomes 46%, but 0.125 gives 12.5,
            // which rounds to 12%.
            var progress = _vm?.BufferProgress;
            stack.Children.Add(
                new TextBlock
                {
                    Text = progress == null ? L.T("缓冲中…") : L.F("缓冲 {0}%", (int)Math.Round(progress.Value * 100)),
                    FontSize = SeekPreviewGap,
                    Foreground = PlayerColors.White(0.7),
                    HorizontalAlignment = Layout.HorizontalAlignment.Center
                });
        }
        else
        {
            var inner = new StackPanel { Spacing = 4, HorizontalAlignment = Layout.HorizontalAlignment.Center };
            inner.Children.Add(
                new TextBlock
                {
                    Text = L.T("正在加载…"),
                    FontSize = 13,
                    FontWeight = FontWeight.Medium,
                    Foreground = PlayerColors.White(0.85),
                    HorizontalAlignment = Layout.HorizontalAlignment.Center
                });
            // Reading _vm once into a local lets the null check and both LoadingElapsed reads use
            // the same instance.
            var vm = _vm;
            if (vm != null && vm.LoadingElapsed >= 2)
            {
                inner.Children.Add(
                    new TextBlock
                    {
                        Text = L.F("已等待 {0} 秒 · 大文件或跳转位置首次打开会稍慢", vm.LoadingElapsed),
                        FontSize = 11,
                        Foreground = PlayerColors.White(0.55),
                        HorizontalAlignment = Layout.HorizontalAlignment.Center
                    });
            }

            stack.Children.Add(inner);
        }

        return stack;
    }

    /// <summary>
    /// Shows the disc-structure scan state: a title, a 360-pixel progress bar, the percentage, the
    /// seconds waited and a fixed hint line.
    /// </summary>
    private StackPanel BuildDiscLoadingPanel()
    {
        var stack = new StackPanel
        {
            Spacing = 14,
            Margin = new Thickness(40, 0),
            HorizontalAlignment = Layout.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(new TextBlock
        {
            Text = L.T("正在识别光盘结构"),
            FontSize = SeekPreviewBubbleHeight,
            FontWeight = FontWeight.SemiBold,
            Foreground = PlayerColors.White(),
            HorizontalAlignment = Layout.HorizontalAlignment.Center
        });

        // A missing view model or missing progress both show as 0%.
        var progress = _vm?.DiscProgress ?? 0;
        // The two rectangles overlap in a Panel: the first stretches to form the faint track, and
        // the second is left-aligned with an explicit width, so it fills from the left.
        var bar = new Panel { Width = 360, Height = 5 };
        bar.Children.Add(new Avalonia.Controls.Shapes.Rectangle
            { Height = 5, RadiusX = 2.5, RadiusY = 2.5, Fill = PlayerColors.White(0.18) });
        bar.Children.Add(new Avalonia.Controls.Shapes.Rectangle
        {
            Height = 5,
            RadiusX = 2.5,
            RadiusY = 2.5,
            Width = 360 * Math.Max(0.02, progress),
            Fill = PlayerColors.Brand,
            HorizontalAlignment = Layout.HorizontalAlignment.Left
        });
        stack.Children.Add(bar);

        var detail = new StackPanel { Spacing = 5, HorizontalAlignment = Layout.HorizontalAlignment.Center };
        detail.Children.Add(new TextBlock
        {
            Text = L.F("当前进度 {0}%", (int)Math.Round(progress * 100)),
            FontSize = 14,
            Foreground = PlayerColors.White(0.9),
            HorizontalAlignment = Layout.HorizontalAlignment.Center
        });
        detail.Children.Add(new TextBlock
        {
            Text = L.F("已等待 {0} 秒", _vm?.DiscElapsed ?? 0),
            FontSize = 13,
            Foreground = PlayerColors.White(0.6),
            HorizontalAlignment = Layout.HorizontalAlignment.Center
        });
        detail.Children.Add(new TextBlock
        {
            Text = L.T("正在识别 ISO 内的光盘目录"),
            FontSize = 13,
            Foreground = PlayerColors.White(0.6),
            HorizontalAlignment = Layout.HorizontalAlignment.Center
        });
        stack.Children.Add(detail);
        return stack;
    }

    /// <summary>
    /// Shows a warning icon, the given message wrapped with 32-pixel side margins, and a retry
    /// button.
    /// </summary>
    private StackPanel BuildFailedPanel(string message)
    {
        var stack = new StackPanel { Spacing = SeekPreviewGap, HorizontalAlignment = Layout.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new ClientIcon
        {
            Asset = ClientIconAsset.StatusWarningLine,
            Size = 40,
            Foreground = PlayerColors.Warning,
            HorizontalAlignment = Layout.HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = message,
            FontSize = 14,
            Foreground = PlayerColors.White(0.85),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(32, 0),
            HorizontalAlignment = Layout.HorizontalAlignment.Center
        });
        // The button cannot take focus, so clicking it does not move keyboard focus into the
        // overlay.
        var retry = new Button
        {
            Content = new TextBlock
            {
                FontSize = 14,
                FontWeight = FontWeight.Medium,
                Foreground = PlayerColors.White(),
                HorizontalAlignment = Layout.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }.LocText("重新播放"),
            Background = PlayerColors.Brand,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(28, 8),
            HorizontalAlignment = Layout.HorizontalAlignment.Center,
            HorizontalContentAlignment = Layout.HorizontalAlignment.Center,
            Focusable = false,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Retry goes through the view model only; with no view model attached the click does
        // nothing.
        retry.Click += (_, _) => _vm?.RetryPlaybackAfterFailure();
        stack.Children.Add(retry);
        return stack;
    }

    /// <summary>
    /// Controls show when no view model is attached, or when the view model wants them visible and
    /// no side panel is open.
    /// </summary>
    private void UpdateControlsVisibility()
    {
        var visible = _vm == null || (_vm.ControlsVisible && _vm.ActivePanel == null);
        // Opacity plus hit-testing hides the layers without taking them out of layout, so they
        // keep their size while hidden.
        ControlsLayer.Opacity = visible ? 1 : 0;
        ControlsLayer.IsHitTestVisible = visible;
        MiniControlsHost.Opacity = visible ? 1 : 0;
        // The mini controls only take input in mini-player mode, even when they are visible.
        MiniControlsHost.IsHitTestVisible = visible && (_vm?.IsMiniPlayer ?? false);
    }

    /// <summary>
    /// Shows the thin bottom progress line when it is enabled, the duration is positive, and the
    /// full controls are hidden or a panel is open.
    /// </summary>
    private void UpdateThinBottomProgress()
    {
        if (_vm == null)
        {
            ThinBottomProgressHost.IsVisible = false;
            return;
        }
        // Despite its name, this is true when the full controls are showing, so the thin line is
        // shown only when it is false.
        var controlsHidden = _vm.ControlsVisible && _vm.ActivePanel == null;
        var show = _vm.BottomProgressEnabled && !controlsHidden && _vm.Duration > 0;
        ThinBottomProgressHost.IsVisible = show;
        if (show)
        {
            // The fraction is clamped to 0..1, and the divisor never drops below 1: a CurrentTime
            // of 30 over a Duration of 120 gives 0.25, which fills 200 pixels of an 800-pixel
            // host.
            var progress = Math.Min(1, Math.Max(0, _vm.CurrentTime / Math.Max(_vm.Duration, 1)));
            // The width is taken from the host's Bounds at call time, so the fill only tracks a
            // resize if this method runs again.
            ThinProgressFill.Width = ThinBottomProgressHost.Bounds.Width * progress;
        }
    }

    /// <summary>
    /// Rebuilds the toast host each time; nothing shows in mini-player mode or when both messages
    /// are null or empty.
    /// </summary>
    private void UpdateToast()
    {
        ToastHost.Children.Clear();
        if (_vm?.IsMiniPlayer ?? false) return;
        // A resume message, when present, takes precedence over the ordinary toast.
        var text = _vm?.ResumeToast ?? _vm?.Toast;
        if (string.IsNullOrEmpty(text)) return;
        var tb = new TextBlock { Text = text, FontSize = 13, Foreground = PlayerColors.White() };
        // This height only sets the corner radius; half of it rounds the ends into a pill, and the
        // actual height comes from the text and padding.
        const double toastHeight = 36.2;
        const double toastOffset = SeekPreviewBubbleWidth;
        ToastHost.Children.Add(new Border
        {
            Background = PlayerColors.Black(0.7),
            CornerRadius = new CornerRadius(toastHeight / 2),
            Padding = new Thickness(16, 9),
            Margin = new Thickness(0, toastOffset, 0, 0),
            HorizontalAlignment = Layout.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Child = tb
        });
    }

    /// <summary>
    /// Rebuilds the countdown banner from AutoNextCountdown; a null countdown or mini-player mode
    /// leaves the host empty.
    /// </summary>
    private void UpdateAutoNext()
    {
        AutoNextHost.Children.Clear();
        if (_vm?.IsMiniPlayer ?? false) return;
        // The property pattern both rejects null and binds the unwrapped seconds value to cd.
        if (_vm?.AutoNextCountdown is not { } cd) return;
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = SeekPreviewGap, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(new TextBlock { Text = L.F("{0} 秒后播放下一个", cd), FontSize = 13, Foreground = PlayerColors.White(), VerticalAlignment = VerticalAlignment.Center });
        var cancel = new Button
        {
            Classes = { "text" },
            Foreground = PlayerColors.Brand,
            FontSize = SeekPreviewGap
        }.LocContent("取消");
        // Cancelling only asks the view model to stop; the banner disappears on the next
        // UpdateAutoNext call.
        cancel.Click += (_, _) => _vm?.StopAutoNext();
        stack.Children.Add(cancel);
        AutoNextHost.Children.Add(new Border
        {
            Background = PlayerColors.Black(0.75),
            CornerRadius = new CornerRadius(SeekPreviewBubbleGap),
            Padding = new Thickness(SeekPreviewBubbleHeight, SeekPreviewGap),
            Margin = new Thickness(0, 0, 0, 80),
            HorizontalAlignment = Layout.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Child = stack
        });
    }

    /// <summary>
    /// Lays out one horizontal row of cells, one per RateOptions entry, and opens it above the rate
    /// button.
    /// </summary>
    private void OpenRateFlyout()
    {
        if (_vm == null) return;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(6) };
        var flyout = new PlayerSheetFlyout(PlayerColors.PopupBg, double.PositiveInfinity) { Content = row, Placement = PlacementMode.Top };
        TrackFlyout(flyout);
        foreach (var value in RateOptions)
        {
            // Rates are compared with a 0.001 tolerance rather than exact equality, so a float
            // rate still matches its option.
            var isActive = Math.Abs(_vm.Rate - value) < 0.001f;
            var captured = value;
            row.Children.Add(MakeCell(FormatRateCn(value), isActive, 52, 36, () =>
            {
                // Picking a cell sets the rate and then closes the flyout in which it was built.
                if (_vm != null) _vm.Rate = captured;
                flyout.Hide();
            }));
        }
        flyout.ShowAt(RateButton);
    }

    /// <summary>
    /// Lists chapters in a virtualized list; clicking a row seeks to that chapter's start and
    /// closes the flyout.
    /// </summary>
    private void OpenChapterFlyout()
    {
        if (_vm == null) return;
        // The flyout is declared before the row factory so that the click handlers can capture it;
        // rows are built after it is assigned further down.
        Flyout? flyout = null;
        const double rowHeight = 40;
        var headerHeight = 4.0;
        var chapters = _vm.Chapters;
        // The virtualizer is stored in a field and replaced on every open, so the field always
        // refers to the most recently opened chapter list.
        _chapterFlyoutVirtualizer = new FixedLineVirtualizer(chapters.Count, rowHeight, index =>
        {
            var chapter = chapters[index];
            // An untitled chapter is labelled by its 1-based position, so index 0 becomes chapter
            // 1.
            var title = string.IsNullOrEmpty(chapter.Title) ? L.F("第 {0} 章", index + 1) : chapter.Title;
            // A chapter is active on the half-open range [Start, End), so a time exactly at End
            // belongs to the next chapter.
            var isActive = _vm.CurrentTime >= chapter.Start && _vm.CurrentTime < chapter.End;
            var start = chapter.Start;
            var inner = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*"), Height = rowHeight };
            inner.Children.Add(new TextBlock
            {
                Text = VideoPlayerViewModel.FormatTime(chapter.Start),
                Width = 56,
                FontSize = SeekPreviewGap,
                FontFamily = new FontFamily("monospace"),
                Foreground = PlayerColors.White(isActive ? 1.0 : 0.5),
                VerticalAlignment = VerticalAlignment.Center
            });
            var titleText = new TextBlock
            {
                Text = title,
                FontSize = 14,
                FontWeight = isActive ? FontWeight.Medium : FontWeight.Normal,
                Foreground = PlayerColors.White(isActive ? 1.0 : 0.85),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(titleText, 1);
            inner.Children.Add(titleText);
            var button = new Button { Content = inner, Background = isActive ? PlayerColors.Brand : Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(14, 0), HorizontalAlignment = Layout.HorizontalAlignment.Stretch, HorizontalContentAlignment = Layout.HorizontalAlignment.Stretch, Focusable = false, Cursor = new Cursor(StandardCursorType.Hand) };
            button.Click += (_, _) => { _vm?.Seek(start); flyout?.Hide(); };
            return button;
        }, topPadding: headerHeight, bottomPadding: headerHeight);
        // With 4 pixels of padding at top and bottom, the 360-pixel cap shows about 8.8 rows of 40
        // pixels before scrolling.
        _chapterFlyoutVirtualizer.Scroll.MaxHeight = 360;
        flyout = MakeFlyout(_chapterFlyoutVirtualizer.Scroll, 320);
        flyout.ShowAt(ChapterButton);
    }

    /// <summary>
    /// Lists subtitle tracks after an extra "off" row, and shows a toast confirming each choice.
    /// </summary>
    private void OpenSubtitleFlyout()
    {
        if (_vm == null) return;
        Flyout? flyout = null;
        const double rowHeight = 40;
        var headerHeight = 4.0;
        var tracks = _vm.Subtitles;
        // The count is one more than the number of tracks because index 0 is the off row, and row
        // i maps to track i - 1.
        _subtitleFlyoutVirtualizer = new FixedLineVirtualizer(tracks.Count + 1, rowHeight, index =>
        {
            if (index == 0)
            {
                return MakeListRow(L.T("关闭"), _vm.CurrentSubtitle == null, () =>
                {
                    // Passing null to SelectSubtitle turns subtitles off.
                    _vm?.SelectSubtitle(null, true);
                    _vm?.ShowToast(L.T("已关闭字幕"));
                    flyout?.Hide();
                });
            }
            var track = tracks[index - 1];
            var name = SubtitleDisplayName(track);
            // The active track is matched by RowId rather than by reference, so an equivalent
            // track object still shows as selected.
            var isActive = _vm.CurrentSubtitle?.RowId == track.RowId;
            return MakeListRow(name, isActive, () =>
            {
                _vm?.SelectSubtitle(track, true);
                _vm?.ShowToast(L.F("已切换字幕：{0}", name));
                flyout?.Hide();
            });
        }, topPadding: headerHeight, bottomPadding: headerHeight);
        _subtitleFlyoutVirtualizer.Scroll.MaxHeight = 360;
        flyout = MakeFlyout(_subtitleFlyoutVirtualizer.Scroll, 300);
        flyout.ShowAt(SubtitleButton);
    }

    /// <summary>
    /// Lists audio tracks by title, using a numbered fallback for untitled tracks, and switches the
    /// track on click.
    /// </summary>
    private void OpenAudioFlyout()
    {
        if (_vm == null) return;
        Flyout? flyout = null;
        const double rowHeight = 40;
        var headerHeight = 4.0;
        var tracks = _vm.AudioTrackTitles;
        _audioFlyoutVirtualizer = new FixedLineVirtualizer(tracks.Count, rowHeight, index =>
        {
            var rawTitle = tracks[index];
            var label = rawTitle.Length == 0 ? L.F("音轨 {0}", index + 1) : AudioTrackLabel.LocalizedDisplayTitle(rawTitle);
            // The highlight comes from this view's own _audioSelectedIndex rather than from the
            // view model, so it only reflects choices made through this flyout.
            var isActive = index == _audioSelectedIndex;
            return MakeListRow(label, isActive, () =>
            {
                // The stored index is updated before the view model is told, so the next time the
                // flyout opens it highlights this track.
                _audioSelectedIndex = index;
                _vm?.SelectAudioTrack(index);
                flyout?.Hide();
            });
        }, topPadding: headerHeight, bottomPadding: headerHeight);
        _audioFlyoutVirtualizer.Scroll.MaxHeight = 360;
        flyout = MakeFlyout(_audioFlyoutVirtualizer.Scroll, 300);
        flyout.ShowAt(AudioButton);
    }
}
