/*
 * Builds the audio player's views in code: a full player, a mini bar and a vertical gain slider
 * for the equalizer. AudioPlayerView listens to its AudioPlayerViewModel and the model's Clock. On
 * every change, Refresh copies the model's state into the controls. The _syncing flag, set during
 * Refresh, stops the controls' own change handlers from sending those values back as seeks, lyric
 * jumps or track changes. User input flows the other way, through button callbacks and value
 * handlers that call the view model. The static helpers Text, Bound, Btn and Dock are shared with
 * the mini bar.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Player;

/// <summary>音频播放器主界面：封面与曲目信息、歌词、进度、播放控制、播放列表、升级提示。</summary>
public sealed class AudioPlayerView : UserControl
{
    private AudioPlayerViewModel? _vm;
    /// <summary>
    /// Holds progress as a 0..1 fraction of the duration, not in seconds.
    /// </summary>
    private readonly Slider _progress = new() { Minimum = 0, Maximum = 1, Margin = new Thickness(0, 4) };
    private readonly TextBlock _timeText = Text("", 12, 0.7);
    private readonly ListBox _lyrics = new() { Background = Brushes.Transparent };
    private readonly ListBox _list = new() { Background = Brushes.Transparent, Width = 260 };
    private readonly Button _playButton;
    private readonly Button _modeButton;
    private readonly Button _speedButton;
    private readonly Button _starButton;
    private readonly Button _sleepButton;
    private readonly Button _moreButton;
    private readonly Slider _volume = new() { Minimum = 0, Maximum = 1, Width = 90, VerticalAlignment = VerticalAlignment.Center };
    private readonly Border _tipBar = new() { IsVisible = false, Padding = new Thickness(12, 8), CornerRadius = new CornerRadius(6), Background = PlayerColors.UpgradeCardBg };
    /// <summary>
    /// True only while Refresh writes into the controls. The handlers check it to tell code updates
    /// from user input.
    /// </summary>
    private bool _syncing;
    /// <summary>
    /// Hosts the body and any overlay, such as the equalizer, which is added and removed here.
    /// </summary>
    private readonly Panel _root = new();

    public Action? MinimizeRequested { get; set; }
    public Action? CloseRequested { get; set; }
    public Action? BuyVipRequested { get; set; }

    public AudioPlayerView()
    {
        Background = PlayerColors.SheetBg;
        _playButton = Btn("", () => _vm?.TogglePlay());
        _modeButton = Btn("", () => _vm?.CyclePlayMode());
        _speedButton = Btn("", () => _vm?.CycleSpeed());
        _starButton = Btn("", () => _vm?.ToggleStar());
        // With no timer running this asks for 30 minutes; with one running it passes 0.
        _sleepButton = Btn("", () => _vm?.SetSleepTimer(_vm.SleepRemaining is null ? 30 : 0));
        _moreButton = Btn(L.T("更多"), ShowMoreMenu);
        _volume.PropertyChanged += (_, e) =>
        {
            // The model's Volume is a float from 0 to 1, so the slider's double is narrowed.
            if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && !_syncing && _vm != null) _vm.Volume = (float)_volume.Value;
        };
        _progress.PropertyChanged += (_, e) =>
        {
            // Converts the fraction back to seconds, so 0.25 of a 240 s track seeks to 60 s.
            // Nothing happens while the duration is 0.
            if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && !_syncing && _vm is { Duration: > 0 } vm) vm.Seek(_progress.Value * vm.Duration);
        };
        _lyrics.SelectionChanged += (_, _) =>
        {
            // Picking a lyric line seeks to it. The selection changes made by Refresh don't,
            // because of _syncing.
            if (!_syncing && _lyrics.SelectedItem is LyricLine line) _vm?.SeekToLyric(line);
        };
        _list.SelectionChanged += (_, _) =>
        {
            // Picking the row that is already playing, or the -1 of a cleared selection, doesn't
            // restart playback.
            if (!_syncing && _vm != null && _list.SelectedIndex >= 0 && _list.SelectedIndex != _vm.CurrentIndex) _vm.PlayItem(_list.SelectedIndex);
        };
        // The true argument lets the template's controls be recycled.
        _lyrics.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<LyricLine>((line, _) => Text(line?.Text ?? "", 15, 0.85), true);
        _list.ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FileItem>((f, _) => Text(f?.Name ?? "", 13, 0.85), true);

        var info = new StackPanel
        {
            Spacing = 6, Width = 260, Margin = new Thickness(24),
            Children =
            {
                new Image { Width = 220, Height = 220, [!Image.SourceProperty] = new Binding(nameof(AudioPlayerViewModel.CoverUrl)) { Converter = CoverConverter.Instance } },
                Bound(nameof(AudioPlayerViewModel.Title), 20, 1),
                Bound(nameof(AudioPlayerViewModel.Artist), 14, 0.7),
                Bound(nameof(AudioPlayerViewModel.Album), 13, 0.55),
                Bound(nameof(AudioPlayerViewModel.FileFormat), 12, 0.45),
            },
        };
        var tipText = Text("", 13, 0.9);
        // Bound by path, so the text follows PlayTip's title through the DataContext.
        tipText.Bind(TextBlock.TextProperty, new Binding("PlayTip.Title"));
        _tipBar.Child = new DockPanel { Children = { Dock(Btn(L.T("开通会员"), () => BuyVipRequested?.Invoke()), Avalonia.Controls.Dock.Right), tipText } };
        var error = Bound(nameof(AudioPlayerViewModel.ErrorMessage), 13, 0.9);
        error.Foreground = PlayerColors.Warning;
        var toast = Bound(nameof(AudioPlayerViewModel.Toast), 13, 0.9);

        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                _modeButton, Btn(L.T("上一首"), () => _vm?.PlayPrevious()), Btn(L.F("快退 {0} 秒", 15), () => _vm?.Skip(-15)), _playButton,
                Btn(L.F("快进 {0} 秒", 15), () => _vm?.Skip(15)), Btn(L.T("下一首"), () => _vm?.PlayNext()),
                _speedButton, Btn(L.T("静音"), () => _vm?.ToggleMute()), _volume, _starButton, _sleepButton, Btn(L.T("均衡器"), ShowEqualizer), _moreButton,
            },
        };
        var bottom = new StackPanel { Margin = new Thickness(24, 8, 24, 16), Children = { _progress, _timeText, controls } };
        var top = new DockPanel
        {
            Margin = new Thickness(16, 8),
            Children = { Dock(Btn("×", () => CloseRequested?.Invoke()), Avalonia.Controls.Dock.Right), Dock(Btn("—", () => MinimizeRequested?.Invoke()), Avalonia.Controls.Dock.Right), toast },
        };
        var body = new DockPanel();
        body.Children.Add(Dock(top, Avalonia.Controls.Dock.Top));
        body.Children.Add(Dock(bottom, Avalonia.Controls.Dock.Bottom));
        // Docked at the bottom after the controls block, so the tip bar and error text sit just
        // above it.
        body.Children.Add(Dock(new StackPanel { Margin = new Thickness(24, 0), Spacing = 6, Children = { _tipBar, error } }, Avalonia.Controls.Dock.Bottom));
        body.Children.Add(Dock(info, Avalonia.Controls.Dock.Left));
        body.Children.Add(Dock(_list, Avalonia.Controls.Dock.Right));
        // The last child fills the remaining space, so the lyrics take the centre between the info
        // column and the playlist.
        body.Children.Add(_lyrics);
        _root.Children.Add(body);
        Content = _root;
        // Re-attaches on every DataContext change. A context that isn't an AudioPlayerViewModel
        // leaves the view detached.
        DataContextChanged += (_, _) => Attach(DataContext as AudioPlayerViewModel);
    }

    private void ShowEqualizer()
    {
        // The overlay uses the current model and removes itself from _root through its Closed
        // callback.
        var eq = new EqualizerView { DataContext = _vm };
        eq.Closed = () => _root.Children.Remove(eq);
        _root.Children.Add(eq);
    }

    /// <summary>更多：跳过静音 / 片头静音 / 记住播放位置三个开关与定时关闭档位。</summary>
    private void ShowMoreMenu()
    {
        // A new flyout is built on each open, so the check states reflect the model at that
        // moment.
        if (_vm is not { } vm) return;
        var menu = new MenuFlyout();
        void Add(ItemCollection items, string title, bool isChecked, Action run)
        {
            var item = new MenuItem { Header = title, ToggleType = MenuItemToggleType.CheckBox, IsChecked = isChecked };
            item.Click += (_, _) => run();
            items.Add(item);
        }
        Add(menu.Items, L.T("跳过所有静音"), vm.SkipSilence, vm.ToggleSkipSilence);
        Add(menu.Items, L.T("跳过片头静音"), vm.SkipIntroSilence, vm.ToggleSkipIntroSilence);
        Add(menu.Items, L.T("记住播放位置"), vm.RememberPosition, vm.ToggleRememberPosition);
        var sleep = new MenuItem { Header = L.T("定时关闭") };
        // Each preset becomes a checkbox item, checked when it equals the current SleepMinutes.
        foreach (var minutes in AudioPlayerViewModel.SleepPresets)
            Add(sleep.Items, L.F("{0} 分钟", minutes), vm.SleepMinutes == minutes, () => vm.SetSleepTimer(minutes));
        menu.Items.Add(sleep);
        menu.ShowAt(_moreButton);
    }

    private void Attach(AudioPlayerViewModel? vm)
    {
        // Unhooks the old model first, so a replaced model no longer drives this view.
        if (_vm != null)
        {
            _vm.PropertyChanged -= OnVmChanged;
            _vm.Clock.PropertyChanged -= OnVmChanged;
        }
        _vm = vm;
        if (vm == null) return;
        vm.PropertyChanged += OnVmChanged;
        // The Clock raises its own change events, so both it and the model are watched.
        vm.Clock.PropertyChanged += OnVmChanged;
        // Refreshes right away so the controls show the new model without waiting for its next
        // change.
        Refresh();
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        if (_vm is not { } vm) return;
        _syncing = true;
        // finally clears the flag even if a setter throws; otherwise all later user input would be
        // ignored.
        try
        {
            // Clamped, so a position past the duration still reads as 1. A zero duration shows 0.
            _progress.Value = vm.Duration > 0 ? Math.Clamp(vm.CurrentTime / vm.Duration, 0, 1) : 0;
            _timeText.Text = $"{Clock(vm.CurrentTime)} / {Clock(vm.Duration)}";
            _playButton.Content = vm.IsPlaying ? L.T("暂停") : L.T("播放");
            _modeButton.Content = vm.PlayMode.Label();
            _speedButton.Content = vm.SpeedText + "x";
            _starButton.Content = vm.IsStarred ? L.T("已星标") : L.T("星标");
            _volume.Value = vm.Volume;
            _sleepButton.Content = vm.SleepRemaining is { } s ? L.F("定时 {0}", Clock(s)) : L.T("定时关闭");
            _tipBar.IsVisible = vm.PlayTip is { IsUpgrade: true };
            // ItemsSource is replaced only when the collection object itself changes, so frequent
            // refreshes don't reset the list.
            if (!ReferenceEquals(_lyrics.ItemsSource, vm.LyricLines)) _lyrics.ItemsSource = vm.LyricLines;
            _lyrics.SelectedIndex = vm.CurrentLyricIndex;
            // -1 means there is no current lyric, and only a real line is scrolled into view.
            if (vm.CurrentLyricIndex >= 0) _lyrics.ScrollIntoView(vm.CurrentLyricIndex);
            if (!ReferenceEquals(_list.ItemsSource, vm.Playlist)) _list.ItemsSource = vm.Playlist;
            _list.SelectedIndex = vm.CurrentIndex;
        }
        finally
        {
            _syncing = false;
        }
    }

    internal static string Clock(double seconds)
    {
        // NaN, infinities and negative values read as 0.
        var t = TimeSpan.FromSeconds(Math.Max(0, double.IsFinite(seconds) ? seconds : 0));
        // Hours appear only from one hour on: 75 s gives 01:15 and 3725 s gives 1:02:05.
        return t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"mm\:ss");
    }

    internal static TextBlock Text(string text, double size, double opacity) =>
        new() { Text = text, FontSize = size, Foreground = PlayerColors.White(opacity), TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Binds by path against the control's DataContext, so it follows whichever model is set.
    /// </summary>
    internal static TextBlock Bound(string path, double size, double opacity)
    {
        var t = Text("", size, opacity);
        t.Bind(TextBlock.TextProperty, new Binding(path));
        return t;
    }

    /// <summary>文字按钮；按钮自身也取白色，内容换成字符串（播放/暂停等）后仍看得清。</summary>
    internal static Button Btn(string text, Action onClick)
    {
        var button = PlayerPanelKit.TextButton(text, PlayerColors.White(0.9), onClick, fontSize: 13);
        button.Foreground = PlayerColors.White(0.9);
        return button;
    }

    /// <summary>
    /// Sets the attached Dock value and returns the same control, so it can be used inline in
    /// initialisers.
    /// </summary>
    internal static T Dock<T>(T control, Dock dock) where T : Control
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    /// <summary>封面地址 → 位图（本地路径才可直接加载；网络封面留空）。</summary>
    private sealed class CoverConverter : Avalonia.Data.Converters.IValueConverter
    {
        public static readonly CoverConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Only file URIs that exist are loaded. Any other value, or a bitmap that fails to
            // load, gives no image.
            try { return value is Uri { IsFile: true } uri && File.Exists(uri.LocalPath) ? new Bitmap(uri.LocalPath) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The conversion is one-way.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => null;
    }
}

/// <summary>音频迷你播放条（314×63）：曲名、播放/暂停、下一首、还原、关闭。</summary>
public sealed class MiniAudioPlayerView : UserControl
{
    private readonly Button _play;

    public Action? RestoreRequested { get; set; }
    public Action? CloseRequested { get; set; }

    public MiniAudioPlayerView()
    {
        Background = PlayerColors.SheetBg;
        // Reads DataContext at click time, so the button acts on whichever model is current.
        _play = AudioPlayerView.Btn("", () => (DataContext as AudioPlayerViewModel)?.TogglePlay());
        var title = AudioPlayerView.Bound(nameof(AudioPlayerViewModel.Title), 13, 0.9);
        title.VerticalAlignment = VerticalAlignment.Center;
        var panel = new DockPanel { Margin = new Thickness(12, 0) };
        panel.Children.Add(AudioPlayerView.Dock(AudioPlayerView.Btn("×", () => CloseRequested?.Invoke()), Dock.Right));
        panel.Children.Add(AudioPlayerView.Dock(AudioPlayerView.Btn("⤢", () => RestoreRequested?.Invoke()), Dock.Right));
        panel.Children.Add(AudioPlayerView.Dock(AudioPlayerView.Btn(L.T("下一首"), () => (DataContext as AudioPlayerViewModel)?.PlayNext()), Dock.Right));
        panel.Children.Add(AudioPlayerView.Dock(_play, Dock.Right));
        panel.Children.Add(title);
        Content = panel;
        DataContextChanged += (_, _) =>
        {
            if (DataContext is not AudioPlayerViewModel vm) return;
            // The play label follows only IsPlaying and EngineState changes. The title updates
            // through its own binding.
            vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(AudioPlayerViewModel.IsPlaying) || e.PropertyName == nameof(AudioPlayerViewModel.EngineState)) Update(vm); };
            Update(vm);
        };
    }

    private void Update(AudioPlayerViewModel vm) => _play.Content = vm.IsPlaying ? L.T("暂停") : L.T("播放");
}

/// <summary>均衡器单段的垂直增益滑杆（-12 ~ +12 dB）；只有用户拖动才触发 <see cref="ValueChanged"/>。</summary>
internal sealed class VerticalDbSlider : UserControl
{
    private readonly Slider _slider;
    private bool _setting;

    public VerticalDbSlider(DbSliderStyle style)
    {
        _slider = new Slider
        {
            Orientation = Orientation.Vertical, Minimum = AudioEqualizer.GainMin, Maximum = AudioEqualizer.GainMax,
            HorizontalAlignment = HorizontalAlignment.Center, Width = style == DbSliderStyle.Full ? 32 : 20,
        };
        _slider.PropertyChanged += (_, e) =>
        {
            // Writes through Value set _setting, so ValueChanged is raised only for changes that
            // come from the user.
            if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty && !_setting) ValueChanged?.Invoke((float)_slider.Value);
        };
        Content = _slider;
    }

    public event Action<float>? ValueChanged;

    public bool Interactive
    {
        // Turning off hit testing makes the slider display-only while it still shows its value.
        get => _slider.IsHitTestVisible;
        set => _slider.IsHitTestVisible = value;
    }

    public float Value
    {
        get => (float)_slider.Value;
        set
        {
            _setting = true;
            try { _slider.Value = value; }
            finally { _setting = false; }
        }
    }
}
