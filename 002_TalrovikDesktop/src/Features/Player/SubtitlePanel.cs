/*
 * Builds the player's subtitle sheet entirely in code by rebuilding Avalonia control trees into
 * the HeaderHost, ListHost, FooterHost and SettingsHost containers. Setting a VideoPlayerViewModel
 * as DataContext subscribes to its PropertyChanged, and each watched property routes to the
 * narrowest rebuild. Navigation between the selection, style, add-source and sync pages sets _page
 * and then calls RebuildAll, which picks the tab filter again and redraws the header, list and
 * settings. Font-size changes are the exception: they patch existing controls through closures
 * collected in _liveValueSyncs, so a slider drag is never torn down. Host work such as
 * downloading, importing from disk and closing the popup goes out through the delegate properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// The player's "字幕" sheet: track selection, adding subtitles, sync adjustment and style settings.
/// </summary>
public partial class SubtitlePanel : UserControl
{
    /// <summary>
    /// Which sub-page is showing; every rebuild method branches on it. Selection is the track list,
    /// the other pages are reached from its action cards or footer, and each one's back arrow
    /// returns to Selection.
    /// </summary>
    private enum PanelPage { Selection, Style, AddSource, Sync }
    /// <summary>
    /// The two tabs of the track list. Builtin holds tracks whose Source is Builtin, and External
    /// holds every other source, matching both the counts and the filter in RebuildList.
    /// </summary>
    private enum TrackFilter { Builtin, External }

    /// <summary>
    /// Held so the handler can be detached from the old view model when DataContext changes. While
    /// null, the header and list are cleared and the settings area is hidden.
    /// </summary>
    private VideoPlayerViewModel? _vm;
    private PanelPage _page = PanelPage.Selection;
    /// <summary>
    /// Overwritten by SelectPreferredFilter on each RebuildAll and on each track-list or selection
    /// change, so a tab the user taps stays chosen only until then.
    /// </summary>
    private TrackFilter _filter = TrackFilter.External;
    /// <summary>
    /// Update closures registered by FontSizeRow while the settings rows are built. They are
    /// cleared at the start of every RebuildSettings and run when SubtitleFontSizePt changes.
    /// </summary>
    private readonly List<Action> _liveValueSyncs = new();

    /// <summary>
    /// Invoked when the panel wants to download `track` (a downloadable row). Awaited so the
    /// row's download button stays disabled meanwhile; a failure shows a toast.
    /// </summary>
    public Func<SubtitleTrack, Task>? DownloadRequested { get; set; }

    /// <summary>
    /// Invoked (not awaited) when the panel wants to import a subtitle file from disk; the host
    /// surfaces its own failures.
    /// </summary>
    public Func<Task>? LocalSubtitleRequested { get; set; }

    public SubtitlePanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Host seam — the host (VideoPlayerPage) owns the popup surface and decides how to close
    /// it. Called after a subtitle row tap so the user sees the new subtitle immediately.
    /// </summary>
    public Action? Dismissed { get; set; }

    /// <summary>
    /// The handler is detached from the previous view model before the new one is attached, so a
    /// stale model can no longer trigger rebuilds. The full rebuild that follows also empties the
    /// panel when the new DataContext is not a VideoPlayerViewModel.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_vm is not null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = DataContext as VideoPlayerViewModel;
        if (_vm is not null) _vm.PropertyChanged += OnViewModelPropertyChanged;
        RebuildAll();
    }

    /// <summary>
    /// Maps each changed view-model property to the smallest rebuild that shows it. Properties not
    /// listed here are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A new track list or selection can change the preferred tab, the total count in the
            // header and which row is highlighted, so the filter, header and list are all redone.
            case nameof(VideoPlayerViewModel.Subtitles):
            case nameof(VideoPlayerViewModel.CurrentSubtitle):
                SelectPreferredFilter();
                RebuildHeader();
                RebuildList();
                break;
            // The dirty flag only decides whether the Style page header shows the reset-to-default
            // button.
            case nameof(VideoPlayerViewModel.IsSubtitleStyleDirty):
                RebuildHeader();
                break;
            // On the Sync page the list shows the offset summary, so the list is rebuilt. On other
            // pages the settings rows are rebuilt, which only produces content on the Style page.
            case nameof(VideoPlayerViewModel.SubtitlePositionIndex)
                or nameof(VideoPlayerViewModel.SubtitleEffectIndex)
                or nameof(VideoPlayerViewModel.SubtitleSyncOffset):
                if (_page == PanelPage.Sync) RebuildList();   // the sync panel displays this value
                else RebuildSettings();
                break;
            case nameof(VideoPlayerViewModel.SubtitleColorHex) or nameof(VideoPlayerViewModel.SubtitleEncoding):
                RebuildSettings();
                break;
            // No rebuild happens here. The registered closures patch the live slider and readout
            // in place. The slider writes this property on every move, so rebuilding would replace
            // the slider under the pointer.
            case nameof(VideoPlayerViewModel.SubtitleFontSizePt):
                foreach (var sync in _liveValueSyncs) sync();
                break;
        }
    }

    private void RebuildAll()
    {
        // The filter is chosen first because RebuildList reads _filter to pick the tab and the
        // rows.
        SelectPreferredFilter();
        RebuildHeader();
        RebuildList();
        RebuildSettings();
        ListDividerHost.Background = PlayerPanelKit.White(0.12);
    }

    // The builtin tab opens when the current subtitle is built-in (or, with none selected, when
    // the video has built-in tracks); otherwise external. Applied on open / sub-page return /
    // track-list change.
    private void SelectPreferredFilter()
    {
        // Example: if the current track is built-in, the Builtin tab opens; if any other track is
        // current, External opens. With no selection and tracks [Builtin, Online], Builtin opens;
        // with only [Online], External opens. A null view model also yields External, because the
        // `== true` test fails on null.
        if (_vm?.CurrentSubtitle?.Source == SubtitleSource.Builtin) { _filter = TrackFilter.Builtin; return; }
        if (_vm?.CurrentSubtitle is not null) { _filter = TrackFilter.External; return; }
        _filter = _vm?.Subtitles.Any(t => t.Source == SubtitleSource.Builtin) == true
            ? TrackFilter.Builtin : TrackFilter.External;
    }

    private void RebuildHeader()
    {
        // The header is rebuilt from scratch into a grid. Column 0 holds the back arrow or the
        // main title, column 1 holds the sub-page title, and column 3 holds the right-aligned
        // count or reset button.
        HeaderHost.Children.Clear();
        if (_vm is null) return;
        switch (_page)
        {
            case PanelPage.Style:
                {
                    var back = PlayerPanelKit.Plain(new TextBlock { Text = "‹", FontSize = 25, Foreground = PlayerPanelKit.White(0.85) },
                        () => { _page = PanelPage.Selection; RebuildAll(); });
                    back.Width = 24; Grid.SetColumn(back, 0);
                    HeaderHost.Children.Add(back);
                    var title = LocBindings.LocText(new TextBlock
                    {
                        FontSize = 18, FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                    }, "字幕样式");
                    Grid.SetColumn(title, 1);
                    HeaderHost.Children.Add(title);
                    // When the view model reports a change to IsSubtitleStyleDirty, the handler
                    // redraws this header, which adds or removes the reset button.
                    if (_vm.IsSubtitleStyleDirty)
                    {
                        var reset = PlayerPanelKit.TextButton(() => L.T("恢复默认"), PlayerPanelKit.Brand,
                            () => _vm?.ResetSubtitleStyle(), 11, true);
                        Grid.SetColumn(reset, 3);
                        HeaderHost.Children.Add(reset);
                    }
                    break;
                }
            case PanelPage.AddSource:
                {
                    var back = PlayerPanelKit.Plain(new TextBlock { Text = "‹", FontSize = 25, Foreground = PlayerPanelKit.White(0.85) },
                        () => { _page = PanelPage.Selection; RebuildAll(); });
                    back.Width = 24; Grid.SetColumn(back, 0);
                    HeaderHost.Children.Add(back);
                    var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                    text.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White }, "添加字幕"));
                    text.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 12, Foreground = PlayerPanelKit.White(0.55) }, "选择字幕来源"));
                    Grid.SetColumn(text, 1);
                    HeaderHost.Children.Add(text);
                    break;
                }
            case PanelPage.Sync:
                {
                    var back = PlayerPanelKit.Plain(new TextBlock { Text = "‹", FontSize = 25, Foreground = PlayerPanelKit.White(0.85) },
                        () => { _page = PanelPage.Selection; RebuildAll(); });
                    back.Width = 24; Grid.SetColumn(back, 0);
                    HeaderHost.Children.Add(back);
                    var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                    text.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 18, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White }, "字幕同步"));
                    // The second line is SyncSubtitleName passed as a delegate, so the current
                    // track's name is read when the text is produced rather than fixed here.
                    text.Children.Add(LocBindings.LocText(new TextBlock
                        {
                            FontSize = 15, Foreground = PlayerPanelKit.White(0.65),
                            TextTrimming = TextTrimming.CharacterEllipsis,
                        }, SyncSubtitleName));
                    Grid.SetColumn(text, 1);
                    HeaderHost.Children.Add(text);
                    break;
                }
            default:
                {
                    var title = LocBindings.LocText(new TextBlock
                    {
                        FontSize = 18, FontWeight = FontWeight.SemiBold,
                        Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                    }, "字幕");
                    Grid.SetColumn(title, 0);
                    HeaderHost.Children.Add(title);
                    // The count covers every track of both tabs, not just the ones in the active
                    // tab.
                    var count = LocBindings.LocText(new TextBlock
                    {
                        FontSize = 12, Foreground = PlayerPanelKit.White(0.55),
                        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                    }, () => L.F("共 {0} 个", _vm.Subtitles.Count));
                    Grid.SetColumn(count, 3);
                    HeaderHost.Children.Add(count);
                    break;
                }
        }
    }

    private void RebuildList()
    {
        // ListHost is always emptied before dispatching, so every page starts from a blank list.
        ListHost.Children.Clear();
        if (_vm is null) return;
        if (_page == PanelPage.AddSource) { RebuildAddSourceList(); return; }
        if (_page == PanelPage.Sync) { RebuildSyncList(); return; }
        // The Style page hides the list, divider and footer and drops the footer button, so
        // SettingsHost is all that remains visible below the header.
        if (_page == PanelPage.Style)
        {
            ListScroll.IsVisible = false;
            ListDividerHost.IsVisible = false;
            FooterHost.IsVisible = false;
            FooterHost.Child = null;
            return;
        }
        ListScroll.IsVisible = true;
        ListDividerHost.IsVisible = false;
        FooterHost.IsVisible = true;

        // The video's file name sits at the top of the list, trimmed with an ellipsis on one line.
        var fileName = LocBindings.LocText(new TextBlock
        {
            FontSize = 12, Foreground = PlayerPanelKit.White(0.55), TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(16, 0, 16, 12),
        }, () => _vm.FileName);
        ListHost.Children.Add(fileName);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 12, 12) };
        actions.Children.Add(ActionCard("Client/players/video_player/video_subtitle_off", "不使用字幕", "关闭画面上的字幕", () =>
        {
            // Passing null leaves no track selected. The sheet is then closed through Dismissed so
            // the user sees the video without subtitles right away.
            _vm?.SelectSubtitle(null, true);
            Dismissed?.Invoke();
        }));
        actions.Children.Add(ActionCard("Client/public/add_circle", "添加字幕", "网盘或本地", () =>
        {
            _page = PanelPage.AddSource;
            RebuildAll();
        }));
        // The detail text is SyncSummary passed as a delegate, so the card shows the offset as it
        // is when the text is produced, for example "未调整" at zero.
        actions.Children.Add(ActionCard("Client/public/auto_time", "字幕同步", () => SyncSummary, () =>
        {
            _page = PanelPage.Sync;
            RebuildAll();
        }));
        ListHost.Children.Add(actions);

        // Both counts are taken once per rebuild and captured in the tab labels. Example: with 5
        // tracks of which 2 are built-in, the tabs read 2 and 3.
        var builtinCount = _vm.Subtitles.Count(t => t.Source == SubtitleSource.Builtin);
        var externalCount = _vm.Subtitles.Count - builtinCount;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(12, 0, 12, 8) };
        tabs.Children.Add(FilterTab(() => L.F("视频自带字幕 {0}", builtinCount), _filter == TrackFilter.Builtin,
            () => { _filter = TrackFilter.Builtin; RebuildList(); }));
        tabs.Children.Add(FilterTab(() => L.F("外挂字幕 {0}", externalCount), _filter == TrackFilter.External,
            () => { _filter = TrackFilter.External; RebuildList(); }));
        ListHost.Children.Add(tabs);

        // Uses the same rule as the counts: in the External tab, anything whose Source is not
        // Builtin is listed.
        var tracks = _vm.Subtitles.Where(t => _filter == TrackFilter.Builtin
            ? t.Source == SubtitleSource.Builtin
            : t.Source != SubtitleSource.Builtin).ToList();
        // An empty tab shows a centered message that names which kind of track is absent.
        if (tracks.Count == 0)
        {
            ListHost.Children.Add(LocBindings.LocText(new TextBlock
            {
                FontSize = 12, Foreground = PlayerPanelKit.White(0.5),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22),
            }, _filter == TrackFilter.Builtin ? "视频没有内置字幕" : "暂无外挂字幕"));
        }
        else
        {
            foreach (var track in tracks)
                ListHost.Children.Add(TrackRow(track));
        }

        // footer: 字幕样式 entry
        var footer = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"), Margin = new Thickness(6, 14) };
        footer.Children.Add(LocBindings.LocText(new TextBlock
        {
            FontSize = 13, Foreground = PlayerPanelKit.White(0.9), VerticalAlignment = VerticalAlignment.Center,
        }, "字幕样式"));
        // The position index is captured at build time. ElementAtOrDefault returns null for an
        // index outside PositionNames (for example -1), and the label then falls back to the
        // translated "底部".
        var pos = _vm.SubtitlePositionIndex;
        var valueText = LocBindings.LocText(new TextBlock
        {
            FontSize = 12, Foreground = PlayerPanelKit.White(0.55),
            Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        }, () => L.F("标准 · {0}", SubtitleStyle.PositionNames.ElementAtOrDefault(pos) ?? L.T("底部")));
        Grid.SetColumn(valueText, 1);
        footer.Children.Add(valueText);
        var chevron = new TextBlock
        {
            Text = "›", FontSize = 20, Foreground = PlayerPanelKit.White(0.55),
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chevron, 2);
        footer.Children.Add(chevron);
        // The whole footer row is a single tap target that opens the Style page.
        var footerButton = PlayerPanelKit.Plain(new Border
        {
            Child = footer,
        }, () => { _page = PanelPage.Style; RebuildAll(); });
        FooterHost.Child = new Border
        {
            BorderBrush = PlayerPanelKit.White(0.12), BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 8, 0, 0),
            Child = footerButton,
        };
        // The selection page never shows settings, so SettingsHost is emptied and hidden here.
        SettingsHost.Child = null;
        SettingsHost.IsVisible = false;
    }

    /// <summary>
    /// The add-source page hides the footer and settings and shows two source rows.
    /// </summary>
    private void RebuildAddSourceList()
    {
        ListHost.Children.Clear();
        ListScroll.IsVisible = true;
        ListDividerHost.IsVisible = false;
        FooterHost.IsVisible = false;
        FooterHost.Child = null;
        SettingsHost.Child = null;
        SettingsHost.IsVisible = false;

        var rows = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
        rows.Children.Add(SourceRow("Client/public/storage_disk", "网盘字幕", "从网盘选择字幕文件", () =>
        {
            // The drive picker is opened through a flag on the view model, and the sheet is then
            // closed so the picker is not covered by it.
            if (_vm != null) _vm.ShowAddSubtitlePicker = true;
            Dismissed?.Invoke();
        }));
        rows.Children.Add(SourceRow("Client/public/device", "电脑本地字幕", "从电脑里选择字幕文件，不占网盘空间", () =>
        {
            // The sheet closes before the import starts. The delegate is copied to a local so the
            // null check and the call see the same value. The returned task is discarded, so any
            // failure must be surfaced by the host.
            Dismissed?.Invoke();
            var action = LocalSubtitleRequested;
            if (action != null) _ = action();
        }));
        ListHost.Children.Add(rows);
    }

    private static Button SourceRow(string iconPath, string title, string detail, Action action)
    {
        var leading = new ClientIcon
        {
            AssetPath = iconPath, Size = 24, Foreground = PlayerPanelKit.White(0.68),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
        };
        var text = new StackPanel { Spacing = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 12, 0) };
        text.Children.Add(LocBindings.LocText(new TextBlock
        {
            FontSize = 16, Foreground = PlayerPanelKit.White(0.92), VerticalAlignment = VerticalAlignment.Center,
        }, title));
        text.Children.Add(LocBindings.LocText(new TextBlock
        {
            FontSize = 12, Foreground = PlayerPanelKit.White(0.55),
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        }, detail));
        var chevronEnd = new TextBlock
        {
            Text = "›", FontSize = 28, Foreground = PlayerPanelKit.White(0.65),
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Layout: a fixed 40px icon column, a flexible text column and a fixed 30px chevron
        // column, all wrapped in one transparent button so the whole row is clickable.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("40,*,30"), Margin = new Thickness(18, 14) };
        row.Children.Add(leading);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        Grid.SetColumn(chevronEnd, 2);
        row.Children.Add(chevronEnd);
        var button = new Button
        {
            Content = row, Background = Brushes.Transparent, BorderThickness = default, Padding = default,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Builds the sync page: earlier/later step buttons around the current offset, an instruction
    /// text, three quick buttons for sentence alignment, and a done button.
    /// </summary>
    private void RebuildSyncList()
    {
        ListHost.Children.Clear();
        ListScroll.IsVisible = true;
        ListDividerHost.IsVisible = false;
        FooterHost.IsVisible = false;
        FooterHost.Child = null;
        SettingsHost.Child = null;
        SettingsHost.IsVisible = false;
        if (_vm is null) return;

        var content = new StackPanel { Spacing = 0, Margin = new Thickness(12, 2, 12, 12) };
        var adjust = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), VerticalAlignment = VerticalAlignment.Center };
        // Each tap steps by 0.1 seconds, and negative values move subtitles earlier. Example:
        // three taps on the later button give about +0.3, shown as "延后 0.3 秒". Tiny floating-point
        // residue is hidden by the "0.0" format.
        var earlier = SyncAdjustButton(() => "‹  " + L.T("提前"), () => _vm!.StepSubtitleSync(-0.1));
        // The offset text is a delegate. A change to SubtitleSyncOffset rebuilds this whole list
        // through the handler while the Sync page is open.
        var value = LocBindings.LocText(new TextBlock
        {
            FontSize = 20, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
            TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.None,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        }, () => SyncSummary);
        var later = SyncAdjustButton(() => L.T("延后") + "  ›", () => _vm!.StepSubtitleSync(0.1));
        Grid.SetColumn(earlier, 0); adjust.Children.Add(earlier);
        Grid.SetColumn(value, 1); adjust.Children.Add(value);
        Grid.SetColumn(later, 2); adjust.Children.Add(later);
        content.Children.Add(adjust);

        content.Children.Add(LocBindings.LocText(new TextBlock
        {
            FontSize = 12, Foreground = PlayerPanelKit.White(0.62), TextWrapping = TextWrapping.Wrap,
            LineHeight = 20, Margin = new Thickness(10, 24, 10, 0),
        }, "字幕比声音晚就点“提前”，比声音早就点“延后”\n每次 0.1 秒，按住连续调整；也可用下面两个按钮按一句对齐"));

        var quick = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 8, Margin = new Thickness(0, 22, 0, 0) };
        // Whether "已记录" shows is decided from the recorded mark at build time. Each tap records
        // the mark and then rebuilds the list so the detail flips. The handler does not watch the
        // mark properties.
        var heard = SyncQuickButton("听到台词", _vm.SubtitleSyncHeardAt.HasValue ? "已记录" : "听到这句台词时点", () =>
        {
            _vm.MarkSubtitleSyncHeard();
            RebuildList();
        });
        var seen = SyncQuickButton("看到字幕", _vm.SubtitleSyncSeenAt.HasValue ? "已记录" : "这句字幕出现时点", () =>
        {
            _vm.MarkSubtitleSyncSeen();
            RebuildList();
        });
        // Reset zeroes the offset and clears both marks. The offset change alone triggers a
        // rebuild, and the explicit RebuildList then reflects the cleared marks.
        var clear = SyncQuickButton("恢复为未调整", "", () =>
        {
            _vm.SubtitleSyncOffset = 0;
            _vm.ClearSubtitleSyncMarks();
            RebuildList();
        });
        Grid.SetColumn(heard, 0); quick.Children.Add(heard);
        Grid.SetColumn(seen, 1); quick.Children.Add(seen);
        Grid.SetColumn(clear, 2); quick.Children.Add(clear);
        content.Children.Add(quick);

        var done = new Button
        {
            Content = new TextBlock { Text = L.T("完成"), FontSize = 16, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            Background = PlayerPanelKit.Brand, BorderThickness = default, Height = 48,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 28, 0, 0), Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Done keeps the offset but clears any half-finished heard/seen marks before returning to
        // the track list.
        done.Click += (_, _) => { _page = PanelPage.Selection; _vm!.ClearSubtitleSyncMarks(); RebuildAll(); };
        content.Children.Add(done);

        ListHost.Children.Add(content);
    }

    private static Button SyncAdjustButton(Func<string> text, Action action)
    {
        // The 112px minimum width keeps the two step buttons at a matching width, so the value
        // between them stays near the center.
        var button = new Button
        {
            Content = LocBindings.LocText(new TextBlock
            {
                FontSize = 14, Foreground = PlayerPanelKit.White(0.92),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            }, text),
            Background = PlayerPanelKit.White(0.1), BorderThickness = default, Padding = new Thickness(16, 12),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            MinWidth = 112, Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => action();
        return button;
    }

    private static Button SyncQuickButton(string title, string detail, Action action)
    {
        var content = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(LocBindings.LocText(new TextBlock
        {
            FontSize = 13, Foreground = PlayerPanelKit.White(0.95),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        }, title));
        // An empty detail, as used by the reset button, leaves out the second line entirely
        // instead of adding an empty text block.
        if (detail.Length > 0)
        {
            content.Children.Add(LocBindings.LocText(new TextBlock
            {
                FontSize = 10, Foreground = PlayerPanelKit.White(0.55),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }, detail));
        }
        var card = new Border
        {
            Background = PlayerPanelKit.White(0.09), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(8, 10),
            VerticalAlignment = VerticalAlignment.Stretch, HorizontalAlignment = HorizontalAlignment.Stretch,
            Child = content,
        };
        // The fixed 68px height keeps the three quick buttons the same size whether or not they
        // have a detail line.
        var button = new Button
        {
            Content = card, Background = Brushes.Transparent, BorderThickness = default, Padding = default,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch,
            Height = 68, Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Overload for a fixed detail key: it wraps the key in a delegate that translates it through
    /// L.T.
    /// </summary>
    private static Button ActionCard(string iconPath, string title, string detail, Action action)
        => ActionCard(iconPath, title, () => L.T(detail), action);

    private static Button ActionCard(string iconPath, string title, Func<string> detail, Action action)
    {
        var stack = new StackPanel { Spacing = 3, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new ClientIcon { AssetPath = iconPath, Size = 17, Foreground = PlayerPanelKit.White(0.85), HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 11, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center }, title));
        stack.Children.Add(LocBindings.LocText(new TextBlock
        {
            FontSize = 9, Foreground = PlayerPanelKit.White(0.55),
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        }, detail));
        // Each card is a fixed 104×76 button, so the three action cards line up in the horizontal
        // row.
        var button = new Button
        {
            Content = new Border
            {
                Background = PlayerPanelKit.White(0.075),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 7),
                Child = stack,
            },
            Background = Brushes.Transparent,
            BorderThickness = default,
            Padding = default,
            Width = 104,
            Height = 76,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// The active flag only changes the fill and text colours. The click action decides what the
    /// tab does.
    /// </summary>
    private static Button FilterTab(Func<string> title, bool active, Action action)
    {
        var button = new Button
        {
            Content = new Border
            {
                Background = active ? PlayerPanelKit.Brand : PlayerPanelKit.White(0.07),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(8, 9),
                Child = LocBindings.LocText(new TextBlock
                {
                    FontSize = 12, Foreground = active ? Brushes.White : PlayerPanelKit.White(0.65),
                    HorizontalAlignment = HorizontalAlignment.Center,
                }, title),
            },
            Background = Brushes.Transparent, BorderThickness = default, Padding = default,
            HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => action();
        return button;
    }

    private Control TrackRow(SubtitleTrack track)
    {
        // Selection is matched by RowId rather than object identity, so a rebuilt track object
        // with the same RowId is still highlighted.
        bool isSelected = _vm?.CurrentSubtitle?.RowId == track.RowId;
        var icon = new ClientIcon
        {
            AssetPath = track.Source == SubtitleSource.Builtin
                ? "Client/players/video_player/video_subtitle"
                : "Client/public/file",
            Size = 17,
            Foreground = isSelected ? PlayerPanelKit.Brand : PlayerPanelKit.White(0.55),
            VerticalAlignment = VerticalAlignment.Top,
        };
        var texts = new StackPanel { Spacing = 3, Margin = new Thickness(8, 0, 6, 0) };
        texts.Children.Add(LocBindings.LocText(new TextBlock
        {
            FontSize = 13, Foreground = isSelected ? PlayerPanelKit.Brand : Brushes.White,
            TextWrapping = TextWrapping.Wrap, MaxLines = 2,
        }, () => DisplayTitle(track)));
        // The list renders 语言名 · 来源 on one line.
        texts.Children.Add(LocBindings.LocText(new TextBlock
        {
            FontSize = 10, Foreground = PlayerPanelKit.White(0.55),
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, () => LanguageName(track) + " · " + SourceDescription(track)));

        // Columns: 26px for the icon, flexible text, and an auto-sized column that only holds the
        // "当前" badge when the row is selected.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("26,*,Auto"),
            Children = { icon },
        };
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        if (isSelected)
        {
            var currentBadge = LocBindings.LocText(new TextBlock
            {
                FontSize = 10, Foreground = PlayerPanelKit.Brand, VerticalAlignment = VerticalAlignment.Center,
            }, "当前");
            Grid.SetColumn(currentBadge, 2);
            grid.Children.Add(currentBadge);
        }
        var button = new Button
        {
            Content = grid,
            Background = isSelected ? PlayerPanelKit.BrandAlpha(.18) : Brushes.Transparent,
            BorderThickness = default,
            Padding = new Thickness(10, 9),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        // Tapping a row selects that track and closes the sheet so the new subtitle is visible
        // immediately.
        button.Click += (_, _) =>
        {
            _vm?.SelectSubtitle(track, true);
            Dismissed?.Invoke();
        };
        // Rows that cannot be downloaded are returned as the bare button. Downloadable ones are
        // wrapped with a download button in a second, auto-sized column.
        if (!track.CanDownload) return button;

        var withDownload = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        withDownload.Children.Add(button);

        // TextButton receives a no-op action. The real work happens in the async Click handler
        // below, so it can disable the button for the duration.
        var download = PlayerPanelKit.TextButton(() => L.T("下载"), PlayerPanelKit.Brand, () => { }, 11, true);
        download.Padding = new Thickness(8, 9, 12, 9);
        // If no host delegate is set when the row is built, the button starts disabled.
        download.IsEnabled = DownloadRequested is not null;
        LocBindings.LocTip(download, "下载字幕文件");
        download.Click += async (_, _) =>
        {
            // The delegate is copied once. The IsEnabled check drops extra clicks that arrive
            // while an earlier download is still being awaited.
            var action = DownloadRequested;
            if (action is null || !download.IsEnabled) return;
            download.IsEnabled = false;
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, so the toast and the
                // IsEnabled reset below run there.
                await action(track).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // Any exception from the host becomes a toast rather than propagating. The finally
                // block re-enables the button on success and on failure alike.
                _vm?.ShowToast(L.T("加入下载列表失败"));
            }
            finally
            {
                download.IsEnabled = true;
            }
        };
        Grid.SetColumn(download, 1);
        withDownload.Children.Add(download);
        return withDownload;
    }

    /// <summary>
    /// Row title: built-in or untitled tracks show the language; otherwise the embedded title
    /// when it differs from the language. Falls back to the track id when both are empty.
    /// </summary>
    private static string DisplayTitle(SubtitleTrack track)
    {
        // Examples: a built-in track always shows its language label. An external track titled
        // "Forced" whose language label is "English" shows "Forced". A whitespace-only title falls
        // back to the language. If the language label is empty, the track's Sid is used.
        var language = SubtitleTrackLabel.DisplayName(track.Title, track.Language);
        if (track.Source == SubtitleSource.Builtin || string.IsNullOrWhiteSpace(track.Title))
            return language.Length > 0 ? language : track.Sid;
        var title = track.Title.Trim();
        // A title equal to the language label shows the language, which avoids repeating the
        // language on the same line.
        return title.Length == 0 || title == language ? language : title;
    }

    private static string LanguageName(SubtitleTrack track)
    {
        var language = SubtitleTrackLabel.DisplayName(track.Title, track.Language);
        // An empty language label becomes the translated "其他", so the "language · source" line
        // never starts with the separator.
        return language.Length > 0 ? language : L.T("其他");
    }

    /// <summary>
    /// The arms are checked in order: Online and Builtin by Source first, then the local-file flag,
    /// then the view model's drive-added check. Anything left shows the same-folder label.
    /// </summary>
    private string SourceDescription(SubtitleTrack track)
        => track.Source switch
        {
            SubtitleSource.Online => L.T("在线字幕"),
            SubtitleSource.Builtin => L.T("视频自带字幕"),
            _ when track.IsLocalFile => L.T("电脑本地"),
            _ when _vm?.IsDriveAddedSubtitle(track) == true => L.T("网盘添加"),
            _ => L.T("与视频同文件夹"),
        };

    /// <summary>
    /// Builds a selectable row with a check mark, a name, an optional source badge and an optional
    /// amber note. The null/non-null checks on sourceTag and styleNote decide which parts appear.
    /// </summary>
    private static Button SubtitleRow(Func<string> title, Func<string>? sourceTag, string? styleNote, bool isSelected, Action onClick)
    {
        var labels = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("14,*,Auto"),
        };
        // The check icon is always added and only its opacity changes, so names in selected and
        // unselected rows start at the same x position.
        var check = new ClientIcon
        {
            Asset = UI.ClientIconAsset.CheckCircle,
            Size = 11, Foreground = PlayerPanelKit.Brand, Opacity = isSelected ? 1 : 0,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left,
        };
        Grid.SetColumn(check, 0);
        labels.Children.Add(check);
        var name = LocBindings.LocText(new TextBlock
        {
            FontSize = 13, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
        }, title);
        Grid.SetColumn(name, 1);
        labels.Children.Add(name);
        if (sourceTag is not null)
        {
            var badge = new Border
            {
                Background = PlayerPanelKit.White(0.08), CornerRadius = new CornerRadius(9),
                Padding = new Thickness(5, 2), VerticalAlignment = VerticalAlignment.Center,
                Child = LocBindings.LocText(new TextBlock { FontSize = 10, FontWeight = FontWeight.Medium, Foreground = PlayerPanelKit.White(0.6) }, sourceTag),
            };
            Grid.SetColumn(badge, 2);
            labels.Children.Add(badge);
        }
        var stack = new StackPanel { Spacing = 3, Children = { labels } };
        // The note is indented by 22px, which lines it up past the 14px check column and the
        // name's 8px margin.
        if (styleNote is not null)
            stack.Children.Add(LocBindings.LocText(new TextBlock
            {
                FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(255, 179, 64), .85),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(22, 0, 0, 0),
            }, styleNote));
        var button = new Button
        {
            Content = stack,
            Background = Brushes.Transparent,
            BorderThickness = default,
            Padding = new Thickness(16, 9),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Style page content: size, position, effect, encoding and colour rows.
    /// </summary>
    private void RebuildSettings()
    {
        // Old syncs are dropped first, so closures bound to discarded slider controls are never
        // run. This also means every page other than Style ends up with an empty list.
        _liveValueSyncs.Clear();
        if (_vm is null)
        {
            SettingsHost.Child = null;
            SettingsHost.IsVisible = false;
            return;
        }
        // Settings only exist on the Style page. Any other page empties and hides SettingsHost.
        if (_page != PanelPage.Style)
        {
            SettingsHost.Child = null;
            SettingsHost.IsVisible = false;
            return;
        }
        var host = new StackPanel { Spacing = 18, Margin = new Thickness(0, 6, 0, 0) };
        // Two formats keep their native look: ASS (embeds its own styles) and PGS/SUP
        // (image frames). Say so, so a non-change isn't mistaken for a bug.
        var current = _vm.CurrentSubtitle;
        // Only ASS/SSA and PGS/SUP tracks produce a note. Other types return null and no note is
        // added.
        if (current is not null && (StyleNote(current) is { } note))
            host.Children.Add(LocBindings.LocText(new TextBlock
            {
                FontSize = 11, Foreground = PlayerPanelKit.Star, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(18, 0, 18, 0),
            }, note));
        host.Children.Add(FontSizeRow());
        // The selected index is read once. A tap writes the view model, and the resulting
        // PropertyChanged rebuilds the settings so the new chip shows as selected.
        host.Children.Add(LabeledChips(() => L.T("位置"), () => SubtitleStyle.PositionNames, _vm.SubtitlePositionIndex, i => _vm.SubtitlePositionIndex = i));
        host.Children.Add(LabeledChips(() => L.T("效果"), () => SubtitleStyle.EffectNames, _vm.SubtitleEffectIndex, i => _vm.SubtitleEffectIndex = i));
        host.Children.Add(EncodingRow());
        host.Children.Add(ColorRow());
        SettingsHost.Child = host;
        SettingsHost.IsVisible = true;
    }

    /// <summary>
    /// Subtitle size slider. Updates the live readout in place and pulls the thumb back only
    /// on external changes, so a drag isn't interrupted.
    /// </summary>
    private Grid FontSizeRow()
    {
        // Non-null here because FontSizeRow is only called from RebuildSettings after its null
        // check.
        var vm = _vm!;
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("32,*,40"),
            Margin = new Thickness(18, 0),
        };
        var label = LocBindings.LocText(new TextBlock { FontSize = 12, Foreground = PlayerPanelKit.White(0.55), VerticalAlignment = VerticalAlignment.Center }, "大小");
        Grid.SetColumn(label, 0);
        row.Children.Add(label);

        // The slider spans 16 to 56 and starts at the stored size.
        var slider = new Slider { Minimum = 16, Maximum = 56, Value = vm.SubtitleFontSizePt, Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center };
        // Every Value change writes the rounded size back. For example, 23.5 becomes 24 and 23.49
        // becomes 23. That write fires the handler, which runs the sync closure below.
        slider.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                vm.SubtitleFontSizePt = (int)Math.Round(slider.Value, MidpointRounding.AwayFromZero);
        };
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);

        var value = new TextBlock
        {
            Text = FontSizeText(vm.SubtitleFontSizePt), FontSize = 12, FontFamily = new FontFamily("monospace"),
            Foreground = PlayerPanelKit.White(0.9), TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(value, 2);
        row.Children.Add(value);

        _liveValueSyncs.Add(() =>
        {
            int pt = vm.SubtitleFontSizePt;
            // The 0.75 tolerance keeps a drag smooth. If the thumb sits at 23.6 and writes 24, the
            // gap is 0.4, so the thumb is left alone. An outside change to 40 while the thumb is
            // at 24 moves it to 40.
            if (Math.Abs(slider.Value - pt) > 0.75) slider.Value = pt;
            value.Text = FontSizeText(pt);
        });
        return row;
    }

    /// <summary>
    /// Invariant culture keeps the digits unaffected by locale; for example, 24 becomes "24px".
    /// </summary>
    internal static string FontSizeText(int pt) => string.Create(CultureInfo.InvariantCulture, $"{pt}px");

    /// <summary>"位置 · chips" row using the shared SettingRow kit.</summary>
    private static Grid LabeledChips(Func<string> label, Func<IReadOnlyList<string>> names, int selected, Action<int> onTap)
    {
        var chips = new List<Control>();
        // names() is called once here to count the chips and again inside each chip's label
        // delegate, where it is read by index.
        var all = names();
        for (int i = 0; i < all.Count; i++)
        {
            // A copy of i is taken per iteration. Capturing the loop variable in the closure
            // directly would make every chip report the final count when tapped.
            int index = i;
            chips.Add(PlayerPanelKit.ChipSolid(() => names()[index], i == selected, () => onTap(index), true));
        }
        // The chips go through the shared SettingRow layout with a 32px label area, and the row
        // then gets the same 18px side margin as the other style rows.
        var row = PlayerPanelKit.SettingRow(label, PlayerPanelKit.ChipsRow(chips), false, 32);
        row.Margin = new Thickness(18, 0);
        return row;
    }

    private string SyncSummary
    {
        get
        {
            // Offsets under 0.001 seconds count as unadjusted. This absorbs the residue that
            // repeated ±0.1 steps can leave instead of landing exactly on zero.
            if (_vm is null || Math.Abs(_vm.SubtitleSyncOffset) < 0.001)
                return L.T("未调整");
            // The magnitude is shown with one decimal, and the sign picks the wording. Example:
            // -0.3 gives "提前 0.3 秒", and 0.2 gives "延后 0.2 秒".
            string amount = Math.Abs(_vm.SubtitleSyncOffset).ToString("0.0", CultureInfo.InvariantCulture);
            return _vm.SubtitleSyncOffset < 0 ? L.F("提前 {0} 秒", amount) : L.F("延后 {0} 秒", amount);
        }
    }

    internal static string SyncText(double offset)
        => Math.Abs(offset) < 0.001 ? "0.0s" : offset.ToString("+0.0;-0.0", CultureInfo.InvariantCulture) + "s";

    private string SyncSubtitleName
    {
        get
        {
            // With no selected track the sync header shows the translated "未选择字幕". Otherwise it
            // prefers the language name and falls back to DisplayTitle only when that name is
            // empty.
            if (_vm?.CurrentSubtitle is not { } track)
                return L.T("未选择字幕");
            string language = LanguageName(track);
            return language.Length > 0 ? language : DisplayTitle(track);
        }
    }

    /// <summary>"编码" button → a flyout list of grouped encodings. A choice applies
    /// immediately on select.</summary>
    private StackPanel EncodingRow()
    {
        // The encoding list is built once per settings rebuild. Choosing an encoding writes the
        // view model, and the resulting PropertyChanged rebuilds this row with the new value and
        // highlight.
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(18, 0) };
        header.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 12, Foreground = PlayerPanelKit.White(0.55), Width = 34, VerticalAlignment = VerticalAlignment.Center }, "编码"));
        var valueContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The label reads the current encoding when the text is produced, and uses "auto" when
        // there is no view model.
        valueContent.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 12, Foreground = PlayerPanelKit.White(0.95), VerticalAlignment = VerticalAlignment.Center }, () => SubtitleStyle.EncodingLabel(_vm?.SubtitleEncoding ?? "auto")));
        valueContent.Children.Add(new ClientIcon { Asset = UI.ClientIconAsset.ArrowDown, Size = 10, Foreground = PlayerPanelKit.White(0.6), VerticalAlignment = VerticalAlignment.Center });
        var penne = new Button
        {
            Content = valueContent,
            Background = PlayerPanelKit.White(0.08),
            BorderThickness = default,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(10, 6),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        var list = new StackPanel { Margin = new Thickness(0, 6) };
        var flyout = new PlayerSheetFlyout(PlayerPanelKit.DrawerBg)
        {
            Content = new Border
            {
                Width = 220,
                Child = new ScrollViewer { Content = list, MaxHeight = 360 },
            },
        };
        // Groups whose Group is null have their items listed without a heading. Headings re-read
        // the group name by index.
        var groups = SubtitleStyle.EncodingGroups;
        for (int i = 0; i < groups.Count; i++)
        {
            int groupIndex = i;
            var group = groups[i];
            if (group.Group is not null)
                list.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold, Foreground = PlayerPanelKit.White(0.4), Margin = new Thickness(14, 8, 14, 4) }, () => SubtitleStyle.EncodingGroups[groupIndex].Group ?? string.Empty));
            foreach (var option in group.Items)
            {
                string value = option.Value;
                // The exact ordinal match decides which option is drawn highlighted. This flag is
                // fixed until the next rebuild.
                bool chosen = string.Equals(_vm?.SubtitleEncoding, value, StringComparison.Ordinal);
                var row = new Button
                {
                    Content = LocBindings.LocText(new TextBlock
                    {
                        FontSize = 12, FontWeight = chosen ? FontWeight.Medium : FontWeight.Normal,
                        Foreground = chosen ? PlayerPanelKit.Brand : PlayerPanelKit.White(0.85),
                        VerticalAlignment = VerticalAlignment.Center,
                    }, () => SubtitleStyle.EncodingLabel(value)),
                    Background = Brushes.Transparent,
                    BorderThickness = default,
                    Padding = new Thickness(14, 0),
                    Height = 32,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                row.Click += (_, _) =>
                {
                    if (_vm is not null) _vm.SubtitleEncoding = value;
                    // The flyout is closed right after the choice, so the selection feels applied
                    // on tap.
                    flyout.Hide();
                };
                list.Children.Add(row);
            }
        }
        penne.Flyout = flyout;
        header.Children.Add(penne);
        return header;
    }

    /// <summary>"颜色" row — live colour swatches.</summary>
    private StackPanel ColorRow()
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, Margin = new Thickness(18, 0) };
        header.Children.Add(LocBindings.LocText(new TextBlock { FontSize = 12, Foreground = PlayerPanelKit.White(0.55), Width = 34, VerticalAlignment = VerticalAlignment.Center }, "颜色"));
        var swatches = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // One tappable dot per preset colour. The selected one gets the brand ring and a thicker
        // stroke.
        foreach (int hex in SubtitleStyle.Colors)
        {
            int value = hex;
            bool isSelected = _vm!.SubtitleColorHex == hex;
            var dot = new Ellipse
            {
                Width = 24, Height = 24,
                Fill = hex == 0xFFFFFF ? PlayerColors.SwatchWhite : new SolidColorBrush(SubtitleOverlay.FromHex(hex)),
                Stroke = isSelected ? PlayerColors.Brand : PlayerColors.White(0.2),
                StrokeThickness = isSelected ? 2.5 : 1,
            };
            var button = PlayerPanelKit.Plain(dot, () =>
            {
                // Writing the colour raises SubtitleColorHex, and the handler rebuilds the
                // settings so the selection ring moves to the tapped dot.
                if (_vm is not null) _vm.SubtitleColorHex = value;
            });
            swatches.Children.Add(button);
        }
        header.Children.Add(swatches);
        return header;
    }

    /// <summary>Short selector name (embedded title or language).</summary>
    internal static string DisplayName(SubtitleTrack track)
    {
        // Unlike DisplayTitle, this ignores the track's own title rule and uses only the language
        // label, falling back to the Sid when that label is empty.
        var language = SubtitleTrackLabel.DisplayName(track.Title, track.Language);
        return language.Length > 0 ? language : track.Sid;
    }

    /// <summary>
    /// Returns a short translated source tag. Any enum value not listed here yields null, which
    /// SubtitleRow treats as no badge.
    /// </summary>
    internal static string? SourceLabel(SubtitleSource source) => source switch
    {
        SubtitleSource.Online => L.T("在线"),
        SubtitleSource.External => L.T("外挂"),
        SubtitleSource.Builtin => L.T("内置"),
        SubtitleSource.Statical => L.T("静态"),
        _ => null,
    };

    internal static bool IsAss(SubtitleTrack track)
    {
        // The type is lower-cased with invariant rules, so a match does not depend on the user's
        // culture, and "ASS", "Ass" and "ass" all count.
        string type = track.Type.ToLowerInvariant();
        return type == "ass" || type == "ssa";
    }

    /// <summary>Note shown for tracks where style settings have no effect.</summary>
    internal static string? StyleNote(SubtitleTrack track)
        => track.Type.ToLowerInvariant() switch
        {
            "ass" or "ssa" => "ASS 特效字幕按其内置样式渲染（大小/颜色设置不生效）",
            "pgs" or "sup" => "图形字幕按片源位图呈现（大小/颜色/位置设置不生效）",
            _ => null,
        };
}
