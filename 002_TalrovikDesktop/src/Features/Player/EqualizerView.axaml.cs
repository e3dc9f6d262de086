/*
 * Builds the equalizer popup in code from the AudioPlayerViewModel held in DataContext: a header
 * with an on/off pill and a close button, a preset dropdown, ten vertical gain sliders beside a
 * scale column, and a reset row. Each of the four builders clears its host panel and refills it,
 * so Rebuild can run any number of times; it runs on every DataContext change and when the enabled
 * flag or preset name changes. Gain changes take a lighter path: SyncGains writes values into the
 * slider instances cached in _sliders. User actions go only to view-model methods, and this view
 * changes its own controls only in response to PropertyChanged. Closing is reported through the
 * Closed callback, raised by the backdrop or the close button.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Player;

/// <summary>均衡器独立弹层（参考 AudioEqualizerView.swift）：
/// 左侧增益刻度 + 10 条原生风垂直滑杆（-12 ~ +12 dB）+ 底部 <c>增强音效 + 重置</c>。</summary>
public partial class EqualizerView : UserControl
{
    private static readonly IBrush Purple = PlayerColors.AudioPurpleBrush;
    private static readonly IBrush TitleUnderline = PlayerColors.EqUnderline;

    private AudioPlayerViewModel? _vm;
    /// <summary>
    /// Holds the sliders from the latest BuildSliders so SyncGains can move them in place; entries
    /// are null until the first build, and each rebuild overwrites all ten.
    /// </summary>
    private readonly VerticalDbSlider?[] _sliders = new VerticalDbSlider?[10];

    public EqualizerView()
    {
        InitializeComponent();
        // Pressing the backdrop closes the popup the same way as the close button; nothing happens
        // if no Closed handler is set.
        ScrimHost.PointerPressed += (_, _) => Closed?.Invoke();
    }

    public Action? Closed { get; set; }

    /// <summary>DataContext（AudioPlayerViewModel）变化时重建并订阅。</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaches from the previous view model before switching so it can no longer drive this
        // view; Rebuild still runs when the new DataContext is not an AudioPlayerViewModel,
        // producing a disabled layout with flat gains.
        if (_vm != null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as AudioPlayerViewModel;
        if (_vm != null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        Rebuild();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Enabled and preset changes affect opacity, interactivity and the highlighted list item,
        // so they need a full rebuild; a gain change only moves slider values. Any other property
        // name is ignored.
        switch (e.PropertyName)
        {
            case nameof(AudioPlayerViewModel.EqEnabled):
            case nameof(AudioPlayerViewModel.EqPresetName):
                Rebuild();
                break;
            case nameof(AudioPlayerViewModel.EqGains):
                SyncGains();
                break;
        }
    }

    private void Rebuild()
    {
        // Each builder fills its own host, so none depends on another's output; BuildSliders also
        // replaces every entry of _sliders.
        BuildHeader();
        BuildPresetRow();
        BuildSliders();
        BuildResetRow();
    }

    // ===== 标题栏：均衡器 + 下划线 + 「音效:均衡器」开关 + 关闭 =====

    private void BuildHeader()
    {
        HeaderHost.Children.Clear();

        var title = new StackPanel { Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        title.Children.Add(new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White }
            .LocText("均衡器"));
        title.Children.Add(new global::Avalonia.Controls.Shapes.Rectangle
        {
            Width = 22, Height = 2, Fill = TitleUnderline, HorizontalAlignment = HorizontalAlignment.Left,
        });
        Grid.SetColumn(title, 0);
        HeaderHost.Children.Add(title);

        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
        };
        right.Children.Add(new TextBlock { FontSize = 14, Foreground = PlayerPanelKit.White(0.7), VerticalAlignment = VerticalAlignment.Center }
            .LocText("音效：均衡器"));
        // The pill shows the enabled state as of this build; clicking only asks the view model to
        // toggle, and the pill is redrawn when an EqEnabled notification triggers Rebuild.
        right.Children.Add(PlayerPanelKit.Plain(PlayerPanelKit.TogglePill(_vm?.EqEnabled ?? false, Purple),
            () => _vm?.ToggleEqualizer()));
        Grid.SetColumn(right, 2);
        HeaderHost.Children.Add(right);

        var close = PlayerPanelKit.CloseButton(() => Closed?.Invoke());
        close.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(close, 3);
        HeaderHost.Children.Add(close);
    }

    // ===== 均衡器预设下拉：标签 + 预设名 + 竖排预设列表弹层 =====

    private void BuildPresetRow()
    {
        PresetHost.Children.Clear();
        // With no view model the row counts as disabled: the button is dimmed and not clickable,
        // so its flyout cannot open.
        var enabled = _vm?.EqEnabled ?? false;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        row.Children.Add(new TextBlock { FontSize = 14, Foreground = PlayerPanelKit.White(0.7), VerticalAlignment = VerticalAlignment.Center }
            .LocText("均衡器"));

        // 预设按钮：灰底 + 预设名 + 下箭头
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        content.Children.Add(new TextBlock { FontSize = 14, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center }
            .LocText(() => AudioEqualizer.PresetDisplayName(_vm?.EqPresetName ?? "无")));
        content.Children.Add(new ClientIcon
        {
            Asset = ClientIconAsset.ArrowDown, Size = 11, Foreground = PlayerPanelKit.White(0.5),
            VerticalAlignment = VerticalAlignment.Center,
        });

        var button = new Button
        {
            Content = content,
            MinWidth = 130,
            Background = PlayerPanelKit.White(0.08),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(16, 8),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = new Cursor(StandardCursorType.Hand),
            Opacity = enabled ? 1.0 : 0.5,
            IsEnabled = enabled,
        };

        // 竖排预设列表弹层：当前项紫色加粗
        var list = new StackPanel { Margin = new Thickness(0, 6) };
        var flyout = new PlayerSheetFlyout(PlayerPanelKit.DrawerBg)
        {
            Content = new Border
            {
                Width = 180,
                Child = new ScrollViewer { Content = list, MaxHeight = 400 },
            },
        };
        foreach (var name in AudioEqualizer.PresetNames)
        {
            var preset = name;
            // Ordinal comparison, so an item is highlighted only on an exact name match; a null
            // preset name highlights nothing.
            var selected = string.Equals(_vm?.EqPresetName, preset, StringComparison.Ordinal);
            var option = new Button
            {
                Content = new TextBlock
                {
                    FontSize = 13,
                    FontWeight = selected ? FontWeight.SemiBold : FontWeight.Normal,
                    Foreground = selected ? Purple : PlayerPanelKit.White(0.85),
                    VerticalAlignment = VerticalAlignment.Center,
                }.LocText(() => AudioEqualizer.PresetDisplayName(preset)),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(14, 0),
                Height = 32,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            option.Click += (_, _) =>
            {
                // Applies the preset through the view model and hides the list; the button's label
                // and highlight update only when an EqPresetName notification causes Rebuild.
                _vm?.ApplyEqPreset(preset);
                flyout.Hide();
            };
            list.Children.Add(option);
        }
        button.Flyout = flyout;

        row.Children.Add(button);
        PresetHost.Children.Add(row);
    }

    // ===== 10 条垂直滑杆 + 增益刻度 =====

    private void BuildSliders()
    {
        SlidersHost.Children.Clear();
        SlidersHost.ColumnDefinitions.Clear();

        var enabled = _vm?.EqEnabled ?? false;
        // When disabled the whole grid is dimmed to 0.45 and sliders are made non-interactive, but
        // they still display the current gains.
        SlidersHost.Opacity = enabled ? 1.0 : 0.45;

        // 列 0：增益刻度（+12/0/-12）
        SlidersHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // Labels sit in the Auto rows 0, 2 and 4, with star rows sharing the leftover height
        // between them, so within the 300-high box they land at top, middle and bottom, matching
        // the 300-high sliders.
        var scales = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto,*,Auto"),
            Width = 48, Height = 300, Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Top,
        };
        AddScale(scales, 0, "+12dB");
        AddScale(scales, 2, "0dB");
        AddScale(scales, 4, "−12dB");
        Grid.SetColumn(scales, 0);
        SlidersHost.Children.Add(scales);

        // 列 1-10：滑杆 + 频率标签
        var gains = _vm?.EqGains ?? AudioEqualizer.Flat;
        for (var i = 0; i < 10; i++)
        {
            SlidersHost.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var index = i;
            var col = new StackPanel { Spacing = 10, VerticalAlignment = VerticalAlignment.Top };
            var slider = new VerticalDbSlider(DbSliderStyle.Full)
            {
                Height = 300,
                Interactive = enabled,
                Value = i < gains.Count ? gains[i] : 0f,
            };
            // The handler captures index rather than i because a for-loop variable is shared
            // across iterations; capturing i would make every slider report band 10 after the loop
            // ends.
            slider.ValueChanged += value => _vm?.SetEqBand(index, value);
            _sliders[i] = slider;
            col.Children.Add(slider);
            col.Children.Add(new TextBlock
            {
                Text = AudioEqualizer.BandLabels[i], FontSize = 12,
                Foreground = PlayerPanelKit.White(0.6), HorizontalAlignment = HorizontalAlignment.Center,
            });
            // Offset by one because column 0 holds the gain scale.
            Grid.SetColumn(col, i + 1);
            SlidersHost.Children.Add(col);
        }
    }

    /// <summary>增益变化时回填滑杆。</summary>
    private void SyncGains()
    {
        var gains = _vm?.EqGains ?? AudioEqualizer.Flat;
        for (var i = 0; i < _sliders.Length; i++)
        {
            // The null check covers a gain notification arriving before any build; out-of-range
            // bands fall back to 0 exactly as in BuildSliders.
            if (_sliders[i] != null) _sliders[i]!.Value = i < gains.Count ? gains[i] : 0f;
        }
    }

    /// <summary>
    /// Places one right-aligned scale label in the given row of the scale grid.
    /// </summary>
    private static void AddScale(Grid host, int row, string text)
    {
        var tb = new TextBlock
        {
            Text = text, FontSize = 11, Foreground = PlayerPanelKit.White(0.45),
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        Grid.SetRow(tb, row);
        host.Children.Add(tb);
    }

    // ===== 底部「增强音效」+ 重置 =====

    private void BuildResetRow()
    {
        ResetHost.Children.Clear();
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        row.Children.Add(new TextBlock { FontSize = 13, Foreground = PlayerPanelKit.White(0.55), VerticalAlignment = VerticalAlignment.Center }
            .LocText("增强音效"));

        var reset = new Button
        {
            Content = new TextBlock { Text = "重置", FontSize = 14, Foreground = Brushes.White }
                .Loc(),
            Background = Brushes.Transparent,
            BorderBrush = PlayerPanelKit.White(0.2),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(24, 8),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Reset only calls the view model; the slider positions here change when the resulting
        // EqGains notification reaches SyncGains.
        reset.Click += (_, _) => _vm?.ResetEq();
        row.Children.Add(reset);
        ResetHost.Children.Add(row);
    }
}
