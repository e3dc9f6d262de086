/*
 * Two drawer panels for the video player, both built in code from a VideoPlayerViewModel in
 * DataContext. PlaylistPanel lists every playlist entry with its watch progress, rebuilds all rows
 * when the playlist or current index changes, and plays an entry when clicked. PlayerMorePanel
 * builds action rows for the current item followed by a settings section. It rebuilds on
 * DataContext change, on attach and on star changes, while its setting controls update their own
 * labels in place. Deletion takes a second click when the view model asks for confirmation.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Talrovik.Desktop.Localization;
using Zalbelor.Net.Files;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

/// <summary>视频播放列表抽屉：同目录视频，显示已看进度，点选切集。</summary>
public sealed class PlaylistPanel : UserControl
{
    private readonly StackPanel _rows = new() { Spacing = 2 };
    private VideoPlayerViewModel? _vm;

    public Action? Dismissed { get; set; }

    public PlaylistPanel()
    {
        var header = new DockPanel { Margin = new Thickness(16, 12) };
        header.Children.Add(AudioPlayerView.Dock(AudioPlayerView.Btn("×", () => Dismissed?.Invoke()), Dock.Right));
        header.Children.Add(AudioPlayerView.Text(L.T("播放列表"), 15, 1));
        var body = new DockPanel();
        body.Children.Add(AudioPlayerView.Dock(header, Dock.Top));
        body.Children.Add(new ScrollViewer { Content = _rows, Margin = new Thickness(8, 0) });
        Content = body;
        // Unsubscribes from the previous view model before subscribing to the new one, so a panel
        // reused with another context does not rebuild for both.
        DataContextChanged += (_, _) =>
        {
            if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
            _vm = DataContext as VideoPlayerViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmChanged;
            Rebuild();
        };
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VideoPlayerViewModel.Playlist) or nameof(VideoPlayerViewModel.PlaylistIndex)) Rebuild();
    }

    private void Rebuild()
    {
        _rows.Children.Clear();
        if (_vm is not { } vm) return;
        // Every row is recreated on each rebuild; the current entry is drawn at full opacity in
        // the brand color.
        for (int i = 0; i < vm.Playlist.Count; i++)
        {
            var item = vm.Playlist[i];
            // Copied per iteration so each row's click plays its own index.
            int index = i;
            bool current = i == vm.PlaylistIndex;
            var name = AudioPlayerView.Text(item.Name, 13, current ? 1 : 0.8);
            if (current) name.Foreground = PlayerColors.Brand;
            var progress = AudioPlayerView.Text(ProgressText(item), 11, 0.5);
            var row = PlayerPanelKit.Plain(new StackPanel { Margin = new Thickness(8, 6), Children = { name, progress } }, () => vm.PlayItem(index));
            _rows.Children.Add(row);
        }
    }

    /// <summary>
    /// Picks the first that applies: finished, resume time, duration, or empty. For example, an
    /// unfinished item with CurrentPlayTime 125 shows the resume text with the formatted clock; one
    /// with neither time shows nothing.
    /// </summary>
    private static string ProgressText(MediaListItem item) =>
        item.IsPlayedEnd ? L.T("已看完")
        : item.CurrentPlayTime > 0 ? L.F("看到 {0}", AudioPlayerView.Clock(item.CurrentPlayTime))
        : item.PlayDuration > 0 ? AudioPlayerView.Clock(item.PlayDuration) : "";
}

/// <summary>正在播放文件的“更多”抽屉：星标、置顶、加密、删除、移动、复制、分享、标签、备注、下载、打开所在目录；
/// 其下是画面比例、旋转、播放模式、均衡器、画面色彩、音频增益与延迟、片头片尾、解码偏好。</summary>
public sealed class PlayerMorePanel : UserControl
{
    public Action? Dismissed { get; set; }
    public Action? CloseWindowRequested { get; set; }
    public Action<FileItem>? FileDeleted { get; set; }
    public Action<FileItem>? MoveRequested { get; set; }
    public Action<FileItem>? CopyRequested { get; set; }
    public Action<FileItem>? ShareRequested { get; set; }
    public Action? DetailShareRequested { get; set; }
    public Action<FileItem>? TagRequested { get; set; }
    public Action<FileItem>? RemarkRequested { get; set; }
    public Action<FileItem>? DownloadRequested { get; set; }
    public Action<string>? NavigateToFolderRequested { get; set; }

    public PlayerMorePanel()
    {
        DataContextChanged += (_, _) => Build();
        // The host sets DataContext before the action callbacks, so the rows are built again once shown.
        AttachedToVisualTree += (_, _) => { if (DataContext is VideoPlayerViewModel vm) vm.PropertyChanged += OnVmChanged; Build(); };
        DetachedFromVisualTree += (_, _) => { if (DataContext is VideoPlayerViewModel vm) vm.PropertyChanged -= OnVmChanged; };
    }

    // 星标 行随当前文件的星标状态（切集、星标回填）重建。
    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(VideoPlayerViewModel.IsStarred)) Build();
    }

    /// <summary>
    /// With no view model, the content is cleared. Rows for unset handlers are left out, and item
    /// rows act only if a current item exists at click time.
    /// </summary>
    private void Build()
    {
        if (DataContext is not VideoPlayerViewModel vm) { Content = null; return; }
        var rows = new StackPanel { Spacing = 2, Margin = new Thickness(8, 0) };
        void Add(string text, Action action) =>
            rows.Children.Add(PlayerPanelKit.Plain(AudioPlayerView.Text(text, 13, 0.9), () => { action(); }));
        void ForItem(string text, Action<FileItem>? handler)
        {
            if (handler != null) Add(text, () => { if (vm.CurrentItem is { } item) handler(item); });
        }
        Add(vm.IsStarred ? L.T("取消星标") : L.T("星标"), vm.ToggleStar);
        Add(L.T("置顶/取消置顶"), vm.ToggleTop);
        Add(L.T("加密隐藏"), () => vm.SetHiddenCurrent(true));
        ForItem(L.T("移动到"), MoveRequested);
        ForItem(L.T("复制到"), CopyRequested);
        ForItem(L.T("分享"), ShareRequested);
        // Shown only when the view model has share details and a handler is set.
        if (vm.DetailShare != null && DetailShareRequested != null) Add(L.T("分享给老乡"), DetailShareRequested);
        ForItem(L.T("标签"), TagRequested);
        ForItem(L.T("备注"), RemarkRequested);
        ForItem(L.T("下载"), DownloadRequested);
        if (NavigateToFolderRequested != null)
            Add(L.T("打开所在目录"), () => { if (vm.CurrentItem?.ParentId is { Length: > 0 } p) NavigateToFolderRequested(p); });
        Add(L.T("删除"), () => _ = DeleteAsync(vm));
        AddSettings(vm, rows);
        var header = new DockPanel { Margin = new Thickness(16, 12) };
        header.Children.Add(AudioPlayerView.Dock(AudioPlayerView.Btn("×", () => Dismissed?.Invoke()), Dock.Right));
        header.Children.Add(AudioPlayerView.Text(L.T("更多"), 15, 1));
        var body = new DockPanel();
        body.Children.Add(AudioPlayerView.Dock(header, Dock.Top));
        body.Children.Add(new ScrollViewer { Content = rows });
        Content = body;
    }

    private static void AddSettings(VideoPlayerViewModel vm, StackPanel rows)
    {
        rows.Children.Add(PlayerPanelKit.Divider());
        void Setting(string label, Control options) => rows.Children.Add(PlayerPanelKit.SettingRow(label, options, labelWidth: 56));
        // 选项 chip：点选后就地改选中样式，不重建抽屉。
        Control Chips<T>(IReadOnlyList<T> values, Func<T, string> name, T current, Action<T> pick)
        {
            var chips = new List<Button>();
            foreach (var value in values)
                chips.Add(PlayerPanelKit.Chip(name(value), Equals(value, current), () =>
                {
                    pick(value);
                    for (int i = 0; i < chips.Count; i++) PlayerPanelKit.SetChipActive(chips[i], Equals(values[i], value));
                }));
            return PlayerPanelKit.ChipsRow(chips);
        }
        // The button text starts as the given current label and becomes the picked item's name
        // after each click.
        Button Menu<T>(IEnumerable<T> values, Func<T, string> name, string current, Action<T> pick)
        {
            var menu = new MenuFlyout();
            var button = new Button { Content = current, Foreground = PlayerColors.White(0.9), Background = PlayerPanelKit.White(0.08), Flyout = menu };
            foreach (var value in values)
            {
                var item = new MenuItem { Header = name(value) };
                item.Click += (_, _) => { pick(value); button.Content = name(value); };
                menu.Items.Add(item);
            }
            return button;
        }
        Control Stepper(Func<string> value, Action<int> step)
        {
            var text = AudioPlayerView.Text(value(), 12, 0.9);
            text.MinWidth = 56;
            text.TextAlignment = TextAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            // After each step, the label is refreshed by reading the value again, so clamping done
            // in the setter shows up.
            void By(int delta) { step(delta); text.Text = value(); }
            return new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 8,
                Children = { PlayerPanelKit.StepButton(false, () => By(-1)), text, PlayerPanelKit.StepButton(true, () => By(1)) },
            };
        }
        // Color values move by 10 per click within -100..100; for example, 95 plus one click
        // becomes 100.
        void Color(string label, Func<ColorEQ, int> get, Func<ColorEQ, int, ColorEQ> with) =>
            Setting(label, Stepper(() => get(vm.ColorEQ).ToString(CultureInfo.InvariantCulture),
                d => vm.ColorEQ = with(vm.ColorEQ, Math.Clamp(get(vm.ColorEQ) + d * 10, -100, 100))));

        Setting(L.T("宽高比"), Menu(Enum.GetValues<AspectMode>(), AspectModeExtensions.DisplayName, AspectModeExtensions.DisplayName(vm.AspectMode), vm.SetAspectMode));
        Setting(L.T("旋转"), Chips([0, 90, 180, 270], d => d + "°", vm.RotationDegrees, vm.SetRotation));
        Setting(L.T("播放模式"), Chips(Enum.GetValues<PlayMode>(), PlayModeName, vm.PlayMode, m => vm.PlayMode = m));
        var sliders = new List<VerticalDbSlider>();
        // Shows the custom label while custom gains exist. Picking a preset moves every slider to
        // the resulting effective gains.
        var preset = Menu(Enum.GetValues<AudioEQPreset>(), AudioEQPresetExtensions.ToRawValue,
            vm.EqCustomGains != null ? L.T("自定义") : AudioEQPresetExtensions.ToRawValue(vm.EqPreset), p =>
            {
                vm.SelectEqPreset(p);
                for (int i = 0; i < sliders.Count; i++) sliders[i].Value = vm.EqEffectiveGains[i];
            });
        Setting(L.T("均衡器"), preset);
        var bands = new Grid { Margin = new Thickness(16, 0) };
        // One column per band label; slider i starts from EqEffectiveGains[i].
        for (int i = 0; i < AudioEqualizer.BandLabels.Count; i++)
        {
            int band = i;
            var slider = new VerticalDbSlider(DbSliderStyle.Compact) { Value = vm.EqEffectiveGains[i], Height = 90 };
            // Moving any band makes the equalizer custom and relabels the preset button.
            slider.ValueChanged += gain => { vm.SetEqBand(band, gain); preset.Content = L.T("自定义"); };
            sliders.Add(slider);
            var label = AudioPlayerView.Text(AudioEqualizer.BandLabels[i], 10, 0.5);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            var column = new StackPanel { Spacing = 2, Children = { slider, label } };
            bands.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(column, i);
            bands.Children.Add(column);
        }
        rows.Children.Add(bands);
        Color(L.T("亮度"), c => c.Brightness, (c, v) => c with { Brightness = v });
        Color(L.T("对比度"), c => c.Contrast, (c, v) => c with { Contrast = v });
        Color(L.T("饱和度"), c => c.Saturation, (c, v) => c with { Saturation = v });
        Color(L.T("色调"), c => c.Hue, (c, v) => c with { Hue = v });
        Color(L.T("伽马"), c => c.Gamma, (c, v) => c with { Gamma = v });
        // Gain moves in tenths within 0..2, rounded to one decimal; for example, 1.0 plus one
        // click becomes 1.1, shown as 110%.
        Setting(L.T("音频增益"), Stepper(() => $"{vm.AudioGain * 100:0}%", d => vm.AudioGain = Math.Clamp(MathF.Round(vm.AudioGain * 10 + d) / 10, 0f, 2f)));
        // Delay moves 0.1 s per click, rounded to one decimal, with no clamp in this panel.
        Setting(L.T("音频延迟"), Stepper(() => SubtitlePanel.SyncText(vm.AudioDelay), d => vm.AudioDelay = Math.Round(vm.AudioDelay + d * 0.1, 1)));
        // Skip lengths move 5 s per click and do not go below 0.
        Setting(L.T("跳过片头"), Stepper(() => AudioPlayerView.Clock(vm.SkipIntroSeconds), d => vm.SkipIntroSeconds = Math.Max(0, vm.SkipIntroSeconds + d * 5)));
        Setting(L.T("跳过片尾"), Stepper(() => AudioPlayerView.Clock(vm.SkipOutroSeconds), d => vm.SkipOutroSeconds = Math.Max(0, vm.SkipOutroSeconds + d * 5)));
        // The decode chips appear only when the view model says so; the false chip means hardware
        // decode.
        if (vm.DecodePreferenceVisible)
            Setting(L.T("解码"), Chips([false, true], soft => soft ? L.T("软件解码") : L.T("硬件解码"), vm.PreferSoftwareDecode, vm.SetDecodePreference));
    }

    private static string PlayModeName(PlayMode mode) => mode switch
    {
        PlayMode.SingleLoop => L.T("单集循环"),
        PlayMode.ListLoop => L.T("列表循环"),
        PlayMode.SingleOnce => L.T("单集播放"),
        _ => L.T("顺序播放"),
    };

    /// <summary>
    /// Set once the view model asks for confirmation and never reset, so from then on this panel's
    /// deletes pass force: true.
    /// </summary>
    private bool _deleteConfirmed;

    /// <summary>需确认的删除：先提示，再点一次才真正删除。</summary>
    private async Task DeleteAsync(VideoPlayerViewModel vm)
    {
        var item = vm.CurrentItem;
        // The item is captured before deleting so FileDeleted receives it even after the current
        // item changes.
        var outcome = await vm.DeleteCurrentAsync(force: _deleteConfirmed);
        if (outcome is VideoPlayerViewModel.DeleteOutcome.NeedsConfirm confirm)
        {
            _deleteConfirmed = true;
            vm.ShowToast(confirm.Message + L.T("（再点一次删除）"));
            return;
        }
        // Only a successful delete reports the item and asks to close the window; any other
        // outcome just returns.
        if (outcome is not VideoPlayerViewModel.DeleteOutcome.Success) return;
        if (item != null) FileDeleted?.Invoke(item);
        CloseWindowRequested?.Invoke();
    }
}
