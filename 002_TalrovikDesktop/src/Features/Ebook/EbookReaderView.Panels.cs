/*
 * Builds the reading-settings drawer and the floating speech bar from scratch whenever their state
 * changes. UpdateSettingsPanel rebuilds only when its stored copy of the settings differs from the
 * view model's. Most controls go through Change, which edits vm.Settings in place, calls
 * SettingsChanged and lets an active speech session relayout; the brightness slider writes
 * directly and skips the relayout. The speech bar follows the speech model's change notifications
 * and exists only while speech is active.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Ebook.Reader;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using static Talrovik.Desktop.Features.Ebook.EbookMetrics;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>阅读设置面板（SettingsPanelHost）与朗读条（SpeechBarHost）。</summary>
public partial class EbookReaderView
{
    EbookSettings? _settingsShown;   // 面板当前画出的设置快照；相同则不重建（拖动亮度时不打断滑块）

    /// <summary>
    /// Hiding clears the host and the snapshot, so reopening always builds the panel anew.
    /// </summary>
    void UpdateSettingsPanel()
    {
        var vm = _vm;
        if (vm is null || !vm.ShowSettings)
        {
            SettingsPanelHost.Children.Clear();
            SettingsPanelHost.IsVisible = false;
            _settingsShown = null;
            return;
        }
        // Equal settings mean the drawn panel is still current.
        if (_settingsShown == vm.Settings) return;
        // The snapshot is a copy because Change edits vm.Settings in place. Keeping the same
        // object would make it always equal, and the panel would never rebuild.
        _settingsShown = vm.Settings with { };
        var s = vm.Settings;
        // Font or spacing changes move the text being read, so an active speech session relayouts
        // after every edit.
        void Change(Action<EbookSettings> set) { set(vm.Settings); vm.SettingsChanged(); _speech?.RelayoutIfActive(); }

        var body = new StackPanel { Spacing = SettingsSectionSpacing, Margin = new Thickness(SettingsSectionPadding) };
        var header = new DockPanel();
        var close = MakeIconButton(ClientIconAsset.Close, SettingsCloseIconSize, null);
        close.Click += (_, _) => vm.ToggleSettingsPanel();
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock { FontSize = SettingsHeaderFontSize, FontWeight = FontWeight.SemiBold, Foreground = Res("X115.TextMain"), VerticalAlignment = VerticalAlignment.Center }.LocText("阅读设置"));
        body.Children.Add(header);
        void Section(string title, Control content)
        {
            body.Children.Add(new TextBlock { FontSize = SettingsSectionTitleFontSize, Foreground = Res("X115.TextSub") }.LocText(title));
            body.Children.Add(content);
        }

        var size = new StackPanel { Orientation = Orientation.Horizontal, Spacing = FontSizeRowSpacing };
        // Font size steps by 1 within MinFontSize..MaxFontSize. The button is disabled at the
        // limit, and the value is clamped as well.
        size.Children.Add(Circle("A-", s.FontSize > EbookSettings.MinFontSize, () => Change(x => x.FontSize = Math.Max(EbookSettings.MinFontSize, x.FontSize - 1))));
        size.Children.Add(new TextBlock { Text = s.FontSize.ToString("0"), FontSize = FontSizeValueFontSize, Foreground = Res("X115.TextMain"), VerticalAlignment = VerticalAlignment.Center });
        size.Children.Add(Circle("A+", s.FontSize < EbookSettings.MaxFontSize, () => Change(x => x.FontSize = Math.Min(EbookSettings.MaxFontSize, x.FontSize + 1))));
        Section("字号", size);
        Section("字体", Segments(Enum.GetValues<EbookFontFamily>(), s.FontFamily, v => v.DisplayName(), v => Change(x => x.FontFamily = v)));
        Section("行距", Segments(Enum.GetValues<EbookLineSpacing>(), s.LineSpacing, v => v.DisplayName(), v => Change(x => x.LineSpacing = v)));
        Section("页边距", Segments(Enum.GetValues<EbookMargin>(), s.Margin, v => v.DisplayName(), v => Change(x => x.Margin = v)));
        Section("翻页方式", Segments(Enum.GetValues<EbookPageMode>(), s.PageMode, v => v.DisplayName(), v => Change(x => x.PageMode = v)));
        Section("分栏", Segments(Enum.GetValues<EbookColumns>(), s.Columns, v => v.DisplayName(), v => Change(x => x.Columns = v)));
        // These three variants are listed explicitly in this order instead of being taken from the
        // enum.
        Section("简繁转换", Segments([ChineseVariant.Original, ChineseVariant.Simplified, ChineseVariant.Traditional], s.ChineseVariant, v => v.DisplayName(), v => Change(x => x.ChineseVariant = v)));

        var themes = new WrapPanel();
        foreach (var theme in Enum.GetValues<EbookTheme>())
        {
            var swatch = new Button
            {
                Width = ThemeSwatchSize, Height = ThemeSwatchSize, CornerRadius = new CornerRadius(ThemeSwatchSize / 2),
                Background = ThemeBackgroundBrush(theme), Margin = new Thickness(0, 0, ThemeSwatchSpacing, 0),
                BorderThickness = new Thickness(theme == s.Theme ? ThemeSwatchActiveRingThickness : ThemeSwatchBorderThickness),
                BorderBrush = theme == s.Theme ? Res("X115.Brand") : Res("X115Eb.PanelDivider"),
            };
            ToolTip.SetTip(swatch, theme.DisplayName());
            swatch.Click += (_, _) => Change(x => x.Theme = theme);
            themes.Children.Add(swatch);
        }
        Section("背景", themes);

        // Brightness runs from 20 to 100, so the overlay opacity set in RefreshAll never goes
        // above 0.8.
        var brightness = new Slider { Minimum = 20, Maximum = 100, Value = s.Brightness };
        // The snapshot is refreshed before SettingsChanged. Any panel update that follows then
        // finds matching settings and leaves the dragged slider in place.
        brightness.PropertyChanged += (_, e) =>
        {
            // Only value changes are acted on.
            if (e.Property != RangeBase.ValueProperty) return;
            vm.Settings.Brightness = brightness.Value;
            _settingsShown = vm.Settings with { };
            vm.SettingsChanged();
        };
        Section("亮度", brightness);

        var scrim = new Border { Background = Res("X115Eb.Scrim") };
        // Clicking the dimmed area beside the drawer closes it.
        scrim.PointerPressed += (_, _) => vm.ToggleSettingsPanel();
        SettingsPanelHost.Children.Clear();
        SettingsPanelHost.Children.Add(scrim);
        // The drawer is added after the scrim, so it draws above it and takes its own clicks.
        SettingsPanelHost.Children.Add(new Border
        {
            Width = SettingsPanelWidth, HorizontalAlignment = HorizontalAlignment.Right, Background = Res("X115Eb.PanelBg"),
            Child = new ScrollViewer { Content = body },
        });
        SettingsPanelHost.IsVisible = true;
    }

    /// <summary>
    /// A round text button whose enabled flag lets the caller grey out a step past a limit.
    /// </summary>
    Button Circle(string text, bool enabled, Action run)
    {
        var button = new Button
        {
            Content = text, Width = CircleButtonSize, Height = CircleButtonSize, FontSize = CircleButtonFontSize, IsEnabled = enabled,
            CornerRadius = new CornerRadius(CircleButtonSize / 2), BorderThickness = new Thickness(CircleButtonBorderThickness),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0),
        };
        button.Click += (_, _) => run();
        return button;
    }

    WrapPanel Segments<T>(IEnumerable<T> values, T current, Func<T, string> name, Action<T> pick)
    {
        var row = new WrapPanel();
        foreach (var value in values)
        {
            // The segment equal to the current value, by default equality, is drawn as active.
            bool active = EqualityComparer<T>.Default.Equals(value, current);
            var button = new Button
            {
                Content = name(value), FontSize = SegmentFontSize, CornerRadius = new CornerRadius(SegmentCornerRadius),
                Padding = new Thickness(12, SegmentVerticalPadding), Margin = new Thickness(0, 0, SegmentSpacing, SegmentSpacing),
                Background = active ? Res("X115.ActiveBg") : Brushes.Transparent, Foreground = active ? Res("X115.Brand") : Res("X115.TextMain"),
            };
            button.Click += (_, _) => pick(value);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Moves the change subscription to the new speech model and redraws the bar at once, which
    /// clears it when speech is null.
    /// </summary>
    void AttachSpeech(EbookSpeechViewModel? speech)
    {
        if (_speech != null) _speech.PropertyChanged -= OnSpeechPropertyChanged;
        _speech = speech;
        if (speech != null) speech.PropertyChanged += OnSpeechPropertyChanged;
        UpdateSpeechBar();
    }

    void OnSpeechPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only state, rate and voice changes rebuild the bar.
        if (e.PropertyName is nameof(EbookSpeechViewModel.State) or nameof(EbookSpeechViewModel.Rate)
            or nameof(EbookSpeechViewModel.ZhVoices) or nameof(EbookSpeechViewModel.EnVoices)
            or nameof(EbookSpeechViewModel.ZhVoiceId) or nameof(EbookSpeechViewModel.EnVoiceId)) UpdateSpeechBar();
    }

    /// <summary>朗读进行中（含暂停）时显示：播放/暂停、停止、语速菜单、音色菜单（中文 / 英语各一组）。</summary>
    void UpdateSpeechBar()
    {
        // The host is cleared on every call, so the bar vanishes when speech stops or no view
        // model is attached.
        SpeechBarHost.Children.Clear();
        if (_speech is not { IsActive: true } speech || _vm is null) return;
        var text = ThemeTextBrush(_vm.Settings.Theme);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = SpeechBarSpacing, VerticalAlignment = VerticalAlignment.Center };
        // The first button shows pause while speaking and play otherwise, and both go through
        // Toggle.
        var play = MakeIconButton(speech.IsSpeaking ? "Client/players/audio_player/audio_player_pause" : "Client/players/audio_player/audio_player_play", SpeechPlayIconSize, text);
        play.Name = "EbookSpeechPlayPause";
        play.Click += (_, _) => speech.Toggle();
        var stop = MakeIconButton("Client/players/audio_player/audio_player_stop", SpeechStopIconSize, text);
        stop.Name = "EbookSpeechStop";
        stop.Click += (_, _) => speech.Stop();
        var menu = new MenuFlyout();
        // There is one item per rate in AllCases. Picking one sets speech.Rate, whose change
        // notification rebuilds this bar.
        foreach (var rate in EbookSpeechRateValues.AllCases)
        {
            var item = new MenuItem { Header = rate.DisplayName(), Padding = new Thickness(SpeechRateMenuHorizontalPadding, 4) };
            item.Click += (_, _) => speech.Rate = rate;
            menu.Items.Add(item);
        }
        var rateButton = new Button
        {
            Name = "EbookSpeechRate", Content = speech.Rate.DisplayName(), FontSize = SpeechBarFontSize, Foreground = text,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Flyout = menu, VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(play);
        row.Children.Add(stop);
        row.Children.Add(new Border { Width = 1, Height = SpeechDividerHeight, Background = Res("X115Eb.PanelDivider"), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(rateButton);
        var voices = new MenuFlyout();
        // One table drives both voice groups with their title, voice list, current id and setter.
        // A voice is checked when its identifier equals the current id, so a null id checks none.
        foreach (var (title, list, current, pick) in new (string, IReadOnlyList<EbookSpeechVoice>, string?, Action<string>)[]
                 { ("中文", speech.ZhVoices, speech.ZhVoiceId, id => speech.ZhVoiceId = id), ("英语", speech.EnVoices, speech.EnVoiceId, id => speech.EnVoiceId = id) })
        {
            var group = new MenuItem().LocBind(MenuItem.HeaderProperty, title);
            foreach (var voice in list)
            {
                var item = new MenuItem { Header = voice.Name, ToggleType = MenuItemToggleType.Radio, IsChecked = voice.Identifier == current };
                item.Click += (_, _) => pick(voice.Identifier);
                group.Items.Add(item);
            }
            voices.Items.Add(group);
        }
        row.Children.Add(new Button
        {
            Name = "EbookSpeechVoice", Content = L.T("音色"), FontSize = SpeechBarFontSize, Foreground = text,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Flyout = voices, VerticalAlignment = VerticalAlignment.Center,
        });
        SpeechBarHost.Children.Add(new Border
        {
            Name = "EbookSpeechBar", Background = Res("X115Eb.PanelBg"), CornerRadius = new CornerRadius(20),
            Padding = new Thickness(SpeechBarHorizontalPadding, SpeechBarVerticalPadding), HorizontalAlignment = HorizontalAlignment.Center, Child = row,
            BoxShadow = new BoxShadows(new BoxShadow { Color = Color.FromArgb(38, 0, 0, 0), Blur = SpeechBarShadowBlur, OffsetY = SpeechBarShadowOffsetY }),
        });
    }
}
