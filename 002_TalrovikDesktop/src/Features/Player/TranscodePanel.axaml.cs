/*
 * Shows a centred card describing the cloud transcode state for the player's selected quality, and
 * rebuilds the whole card from the view model whenever that state changes. The control listens to
 * PropertyChanged on whichever VideoPlayerViewModel is its DataContext. On any of four relevant
 * properties it clears its host panel and recreates the card. TranscodeContent picks the layout: a
 * failure comes first, then the status decides between not-yet-known, queued, transcoding, and
 * anything else, which is treated as finished. The card's buttons call back into the view model:
 * Accelerate for the VIP speed-up, and SwitchDefinition with the origin choice to play the
 * original file.
 */
using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Markup.Xaml;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using System.ComponentModel;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Progress panel for when the selected quality has no ready video yet (cloud transcode pending,
/// processing or failed).
/// </summary>
public partial class TranscodePanel : UserControl
{
    /// <summary>
    /// The view model currently subscribed to, kept so the handler can be detached when DataContext
    /// changes. Without that, the old view model's event would still hold this panel's handler and
    /// keep rebuilding it.
    /// </summary>
    private VideoPlayerViewModel? _vm;

    public TranscodePanel()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach before replacing. If the new DataContext is not a VideoPlayerViewModel, _vm
        // becomes null and the panel ends up empty.
        if (_vm != null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as VideoPlayerViewModel;
        if (_vm != null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        // Runs even when nothing was subscribed, so a stale card from the previous context is
        // cleared.
        Rebuild();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each trigger ties to an actual on-screen change.
        if (e.PropertyName is nameof(VideoPlayerViewModel.TranscodeStatus)
            or nameof(VideoPlayerViewModel.SupportsOriginFile)
            or nameof(VideoPlayerViewModel.TranscodeFailed)
            or nameof(VideoPlayerViewModel.OriginFallbackNote))
        {
            // There is no incremental update: any of these four changes discards and recreates
            // every child of the card.
            Rebuild();
        }
    }

    private void Rebuild()
    {
        // Clearing before the null check means a missing view model leaves the panel blank rather
        // than showing the last card.
        ContentHost.Children.Clear();
        if (_vm is null) return;

        // Width is clamped to 280–360 so wrapped captions and the centred stack stay compact
        // whatever the host size.
        ContentHost.Children.Add(new Border
        {
            MinWidth = 280,
            MaxWidth = 360,
            Padding = new Thickness(28),
            Background = PlayerPanelKit.SheetBg,
            BorderBrush = PlayerPanelKit.White(0.12),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Child = TranscodeContent(_vm)
        });
    }

    private static StackPanel TranscodeContent(VideoPlayerViewModel vm)
    {
        var stack = new StackPanel { Spacing = 16, HorizontalAlignment = HorizontalAlignment.Center };

        // Failure is checked before the status, so it wins over any status value. This branch also
        // passes alwaysShow, so the origin-file button appears even when SupportsOriginFile is
        // false.
        if (vm.TranscodeFailed)
        {
            stack.Children.Add(new ClientIcon
            {
                Asset = ClientIconAsset.StatusErrorLine,
                Size = 36,
                Foreground = new SolidColorBrush(Colors.Red, 0.8),
                HorizontalAlignment = HorizontalAlignment.Center
            });
            stack.Children.Add(Caption(L.T("转码失败，请稍后重试")));
            AddOriginFileButton(stack, vm, alwaysShow: true);
            // The fallback note is added only when it is non-null and non-empty, and it sits below
            // the button.
            if (vm.OriginFallbackNote is { Length: > 0 } note) stack.Children.Add(Caption(note));
            return stack;
        }

        // The switch value is null when TranscodeStatus itself is null, which is shown as a
        // spinner with a querying caption.
        switch (vm.TranscodeStatus?.Status)
        {
            case null:
                stack.Children.Add(Spinner());
                stack.Children.Add(Caption(L.T("正在查询转码状态…")));
                AddOriginFileButton(stack, vm);
                break;

            case TranscodeStatus.State.Queued:
                // The null-forgiving operator holds here because a non-null Status was matched, so
                // TranscodeStatus cannot be null.
                var s = vm.TranscodeStatus!;
                stack.Children.Add(new ClientIcon
                {
                    Asset = ClientIconAsset.Time,
                    Size = 32,
                    Foreground = PlayerPanelKit.White(0.7),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                var queueText = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
                queueText.Children.Add(new TextBlock
                {
                    Text = L.F("排队中，前方 {0} 人", s.QueueCount),
                    FontSize = 15,
                    FontWeight = FontWeight.Medium,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                // In the queued state the ETA line is always shown. FormatEta turns a zero or
                // negative value into an unknown-time text.
                queueText.Children.Add(new TextBlock
                {
                    Text = L.F("预计 {0}", FormatEta(s.EtaSeconds)),
                    FontSize = 13,
                    Foreground = PlayerPanelKit.White(0.65),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                stack.Children.Add(queueText);
                // Once the status reports Accelerated, a passive badge replaces the button, so the
                // VIP action is only offered while not yet accelerated.
                stack.Children.Add(s.Accelerated ? AcceleratedBadge() : AccelerateButton(vm));
                AddOriginFileButton(stack, vm);
                break;

            case TranscodeStatus.State.Transcoding:
                var p = vm.TranscodeStatus!;
                stack.Children.Add(Spinner(PlayerPanelKit.Brand));
                var procText = new StackPanel { Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
                procText.Children.Add(new TextBlock
                {
                    Text = L.T("正在转码中…"),
                    FontSize = 15,
                    FontWeight = FontWeight.Medium,
                    Foreground = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                // Unlike the queued branch, the ETA line is left out entirely when it is not
                // positive.
                if (p.EtaSeconds > 0)
                {
                    procText.Children.Add(new TextBlock
                    {
                        Text = L.F("预计 {0}", FormatEta(p.EtaSeconds)),
                        FontSize = 13,
                        Foreground = PlayerPanelKit.White(0.65),
                        HorizontalAlignment = HorizontalAlignment.Center
                    });
                }
                stack.Children.Add(procText);
                AddOriginFileButton(stack, vm);
                break;

            // Every status other than Queued and Transcoding lands here and shows the completion
            // caption, with no buttons.
            default:
                stack.Children.Add(new ClientIcon
                {
                    Asset = ClientIconAsset.StatusSuccessLine,
                    Size = 36,
                    Foreground = new SolidColorBrush(Colors.LimeGreen, 0.85),
                    HorizontalAlignment = HorizontalAlignment.Center
                });
                stack.Children.Add(Caption(L.T("转码完成，即将开始播放")));
                break;
        }

        return stack;
    }

    // 360° 旋转的加载圈。
    private static LoadingSpinner Spinner(IBrush? tint = null) =>
        new() { Diameter = 20, Foreground = tint ?? Brushes.White, HorizontalAlignment = HorizontalAlignment.Center };

    // 正文说明文字，换行时也居中。
    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontSize = 14,
        Foreground = PlayerPanelKit.White(0.85),
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center
    };

    // VIP 加速：金色圆角按钮，点击触发加速。
    private static Button AccelerateButton(VideoPlayerViewModel vm)
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new ClientIcon
                {
                    Asset = ClientIconAsset.Speed,
                    Size = 13,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1C, 0x23, 0x33)),
                    VerticalAlignment = VerticalAlignment.Center
                },
                new TextBlock
                {
                    Text = L.T("VIP加速"),
                    FontSize = 13,
                    FontWeight = FontWeight.Medium,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x1C, 0x23, 0x33)),
                    VerticalAlignment = VerticalAlignment.Center
                }
            }
        };
        var button = new Button
        {
            Content = content,
            Background = PlayerPanelKit.Star,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20, 9),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // The lambda captures the view model passed in at build time. Each Rebuild creates fresh
        // buttons, so a replaced DataContext does not leave stale handlers on visible buttons.
        button.Click += (_, _) => vm.Accelerate();
        return button;
    }

    // 已VIP加速：金色图标 + 金色文案。
    private static StackPanel AcceleratedBadge() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        HorizontalAlignment = HorizontalAlignment.Center,
        Children =
        {
            new ClientIcon
                { Asset = ClientIconAsset.Speed, Size = 12, Foreground = PlayerPanelKit.Star, VerticalAlignment = VerticalAlignment.Center },
            new TextBlock
                { Text = L.T("已VIP加速"), FontSize = 12, Foreground = PlayerPanelKit.Star, VerticalAlignment = VerticalAlignment.Center }
        }
    };

    /// <summary>
    /// Returns the unknown text for zero or negative input and a less-than-a-minute text under 60
    /// seconds. Otherwise it rounds up to whole minutes: 60 gives (60+59)/60 = 1, 61 gives 120/60 =
    /// 2, and 119 gives 178/60 = 2.
    /// </summary>
    internal static string FormatEta(int seconds)
    {
        if (seconds <= 0) return L.T("未知");
        if (seconds < 60) return L.T("不到 1 分钟");
        var minutes = (seconds + 59) / 60;
        return L.F("{0} 分钟", minutes);
    }

    // 转码未完成时提供直接播放原文件的入口。
    private static void AddOriginFileButton(Panel host, VideoPlayerViewModel vm, bool alwaysShow = false)
    {
        // Unless alwaysShow is set, the button is skipped when the view model does not support
        // origin files. Only the failure branch passes alwaysShow.
        if (!alwaysShow && !vm.SupportsOriginFile) return;

        var button = new Button
        {
            Content = new TextBlock
            {
                Text = L.T("直接播放原文件"),
                FontSize = 12,
                Foreground = PlayerPanelKit.White(0.75),
                HorizontalAlignment = HorizontalAlignment.Center
            },
            Background = Brushes.Transparent,
            BorderBrush = PlayerPanelKit.White(0.20),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14, 7),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        // Clicking switches the player to the origin definition instead of acting on the
        // transcode. Any further effect, including this panel going away, depends on how the view
        // model handles the switch.
        button.Click += (_, _) => vm.SwitchDefinition(new DefinitionChoice.Origin());
        host.Children.Add(button);
    }
}
