/*
 * Builds parts of the files tab directly in code from FilesViewModel state: the pager bar and its
 * status lead, the toast overlay, the dispatch that opens an item, and small vector widgets such
 * as checkboxes, sort arrows, score stars and status badges. BuildPagerBar and RebuildToast create
 * new controls from the model's current values each time they are called. OpenItem sends folders
 * to OpenDirectoryAsync and files to OpenFileByKind. OpenFileByKind tries ISO, torrent, archive
 * and document-window handling before falling back to PreviewKindClassifier and the window
 * service. Every widget takes its colours from theme keys through Brush, which returns gray when a
 * key is missing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Zalbelor;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Features.Cloud;
using Talrovik.Desktop.Features.Preview;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Brushes = Avalonia.Media.Brushes;
using Path = Avalonia.Controls.Shapes.Path;
namespace Talrovik.Desktop.Features.Files;

/// <summary>文件夹 Tab — 面包屑 / 搜索 / 两种视图 / 操作栏 / 右键菜单 / 分页。</summary>
public partial class FilesView : UserControl
{
    // ---------------------------------------------------------- 分页栏

    PagerBar BuildPagerBar(FilesViewModel vm)
    {
        // TrailingContent：左侧统计 +「已选 N 项」+ 后台解压状态条 + loading 转圈（WPF 也把它们叠在分页条左侧）。
        var lead = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
        // Counts are shown only when the page has items. With 5 items of which 3 are folders,
        // files is 2, so both parts go into bits and are joined inside full-width parentheses. A
        // page of only folders shows only the folder part.
        if (vm.Items.Count > 0)
        {
            int folders = vm.Items.Count(item => item.IsFolder);
            int files = vm.Items.Count - folders;
            var bits = new List<string>();
            if (files > 0) bits.Add(L.F("文件 {0} 个", files));
            if (folders > 0) bits.Add(L.F("文件夹 {0} 个", folders));
            string breakdown = bits.Count == 0 ? "" : $"（{string.Join("，", bits)}）";
            var stat = Text(L.F("本页 {0} 个{1}", vm.Items.Count, breakdown), 11, "X115.TextMuted");
            // With trimming, a long statistic ends in an ellipsis instead of widening the lead
            // panel.
            stat.TextTrimming = TextTrimming.CharacterEllipsis;
            lead.Children.Add(stat);
        }
        if (vm.Selection.Count > 0)
            lead.Children.Add(Text(L.F("已选 {0} 项", vm.Selection.Count), 11, "X115.TextMuted"));
        if (vm.HistoryKindValue == FilesViewModel.HistoryKind.Receive)
        {
            // Width is read once, when the bar is built. If StatusHost is narrower than 1250, or
            // has not been laid out yet and so has zero width, the note is left out.
            double availableWidth = StatusHost.Bounds.Width;
            if (availableWidth >= 1250)
            {
                var note = Text(L.T("文件操作仅影响网盘文件，不改变此历史记录显示"), 11, "X115.TextMuted");
                note.TextTrimming = TextTrimming.CharacterEllipsis;
                // The tooltip repeats the full sentence, because the visible text may be trimmed.
                ToolTip.SetTip(note, L.T("文件操作仅影响网盘文件，不改变此历史记录显示"));
                lead.Children.Add(note);
            }
        }

        // The chip appears only when AppServices exists and an extraction is current; a null at
        // either step hides it.
        var bgState = AppServices.Instance?.BackgroundExtract.Current;
        if (bgState is not null)
        {
            var chip = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center
            };
            chip.Children.Add(new LoadingSpinner
            {
                Diameter = 16,
                VerticalAlignment = VerticalAlignment.Center
            });
            chip.Children.Add(new TextBlock
            {
                Text = L.F("后台解压 {0}… {1}%", bgState.FileName, bgState.Progress),
                FontSize = 11,
                Foreground = Brush("X115.Brand"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Wrapping the chip in a plain button makes the whole chip a click target for the
            // extraction panel.
            var openBtn = PlainButton(chip);
            openBtn.Click += (_, _) => ShowBackgroundExtractPanel(vm);
            lead.Children.Add(openBtn);
        }
        if (vm.IsLoading) lead.Children.Add(new LoadingSpinner { Diameter = 16, VerticalAlignment = VerticalAlignment.Center });

        // OnPage hands page changes to the view model. A page-size change is written to settings
        // through FilesPagingSettings and is not pushed into the view model here.
        var bar = new PagerBar
        {
            CurrentPage = vm.Page,
            TotalPages = vm.PageCount,
            PageSize = vm.FetchLimit,
            TotalCount = vm.TotalCount,
            Unit = "个",
            PageSizeOptions = FilesPagingSettings.SizeOptions,
            TrailingContent = lead,
            OnPage = vm.ChangePage,
            OnPageSize = size => FilesPagingSettings.SetPageSize(vm.Environment.Settings, size),
        };
        // Rebuild runs after every property is assigned, so it uses the final values.
        bar.Rebuild();
        return bar;
    }

    void RebuildToast()
    {
        // Without a FilesViewModel the host is both hidden and emptied, so no earlier toast stays
        // behind.
        if (Vm is not FilesViewModel vm) { ToastHost.IsVisible = false; ToastHost.Child = null; return; }

        // Move progress takes priority over a text toast: while MovingProgress is set, vm.Toast is
        // not shown.
        if (vm.MovingProgress is { } progress)
        {
            ToastHost.Background = Brush("X115F.ToastBg");
            ToastHost.CornerRadius = new CornerRadius(999);
            ToastHost.Padding = new Thickness(16, 9);
            // Disabling hit testing lets clicks pass through the overlay to the list beneath.
            ToastHost.IsHitTestVisible = false;
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new ProgressBar
                    {
                        // Only the bar value is clamped; the text shows the raw percent. A
                        // reported 120 gives a full bar with the label 120%.
                        Minimum = 0,
                        Maximum = 100,
                        Value = Math.Clamp(progress.Percent, 0, 100),
                        Width = 140,
                        Height = 4,
                        Foreground = Brushes.White,
                        Background = new SolidColorBrush(Colors.White, 0.25),
                        MinWidth = 0,
                        MinHeight = 0,
                        VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = L.F("正在移动 {0} 个文件… {1}%", progress.Count, progress.Percent),
                        FontSize = CrumbFontSize,
                        Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
            ToastHost.Child = stack;
            ToastHost.IsVisible = true;
            return;
        }

        // When there is neither progress nor a toast, the host is cleared in the same way as when
        // there is no model.
        if (vm.Toast is not { } toast) { ToastHost.IsVisible = false; ToastHost.Child = null; return; }
        // Error toasts use the danger background; all other toasts use the normal toast
        // background.
        ToastHost.Background = toast.IsError
            ? Brush("X115F.Danger")
            : Brush("X115F.ToastBg");
        ToastHost.CornerRadius = new CornerRadius(999);
        ToastHost.Padding = new Thickness(16, 9);
        ToastHost.IsHitTestVisible = false;
        ToastHost.Child = new TextBlock { Text = toast.Text, FontSize = CrumbFontSize, Foreground = Brushes.White };
        ToastHost.IsVisible = true;
    }

    // ---------------------------------------------------------- 打开 / 预览

    /// <summary>Double-click on a row or cell: a folder opens in the list, a file by its kind.</summary>
    void OpenItem(FilesViewModel vm, FileItem item)
    {
        // The directory load is started and not awaited.
        if (item.IsFolder) _ = vm.OpenDirectoryAsync(item.Id);
        else OpenFileByKind(vm, item);
    }

    void OpenFileByKind(FilesViewModel vm, FileItem item)
    {
        // An item counts as ISO by its Ext field or by the extension in its name, ignoring case,
        // so "Disk.ISO" with a null Ext still matches. A folder named like this falls through to
        // the later checks.
        if ((item.Ext ?? string.Empty).ToLowerInvariant() == "iso" || System.IO.Path.GetExtension(item.Name).Equals(".iso", StringComparison.OrdinalIgnoreCase))
        {
            if (!item.IsFolder)
            {
                if (AppServices.Instance?.Windows is null)
                    vm.ShowToast("预览窗口尚未接入（窗口编排层未接线）", true);
                else
                    OpenDisc(vm, item);
                return;
            }
        }
        // Torrents are handled only when a cloud model exists: the BT flow starts and the cloud
        // download page opens. Without a cloud model, a torrent falls through to the archive,
        // document and preview checks.
        if (IsTorrent(item) && vm.Environment.CloudModel is { } cloud) { cloud.StartBtFlow(item); vm.Environment.OpenCloudDownloadPage?.Invoke(); return; }
        if (IsArchive(item)) { ShowArchivePreview(vm, item); return; }

        // Office 文档（docx/pptx/xlsx…）能 OfficeEdit 的文档编辑器时，优先进原生编辑窗口（对齐 pywebview）。
        if (TryOpenInDocWindow(vm, item)) return;

        // The classifier runs only after the ISO, torrent, archive and document-window checks, so
        // those special cases come first.
        var kind = PreviewKindClassifier.Of(item);
        if (kind == PreviewKind.Unsupported)
        {
            vm.ShowToast(L.T("暂不支持预览该类型文件"));
            return;
        }
        // Every preview below needs the window service; without it the user gets an error toast.
        var windows = AppServices.Instance?.Windows;
        if (windows is null) { vm.ShowToast("预览窗口尚未接入（窗口编排层未接线）", true); return; }
        switch (kind)
        {
            case PreviewKind.Video:
                // Video opens with the single item, not its siblings, and receives the current
                // sort order.
                windows.OpenVideoPlayer(new[] { item }, 0, null, vm.Sort);
                break;
            case PreviewKind.Audio:
                {
                    // Audio and images open with the other files of the same kind on the current
                    // page, so the player can step through them.
                    var (list, index) = MediaSiblings(vm, item, PreviewKind.Audio);
                    windows.OpenAudioPlayer(list, index);
                    break;
                }
            case PreviewKind.Image:
                {
                    var (list, index) = MediaSiblings(vm, item, PreviewKind.Image);
                    windows.OpenPhotoViewer(list, index, null, new FilesPhotoHost(vm));
                    break;
                }
            case PreviewKind.Book:
            {
                // The book VIP gate applies only when AppServices exists. If EnsureVip returns
                // false, nothing opens, and the membership guide callback is handed to the gate.
                var services = AppServices.Instance;
                if (services is not null && !Talrovik.Desktop.Features.Ebook.EbookVipGate.EnsureVip(
                        services.IsVip,
                        () => services.ShowMembershipGuide(UI.MembershipGuideConfig.Ebook)))
                    return;
                windows.OpenEbookReader(item);
                break;
            }
            case PreviewKind.Pdf:
            case PreviewKind.Text:
            {
                // PDF and text files share one navigation list, so stepping from a PDF can reach a
                // text file.
                var files = vm.Items.Where(f =>
                    !f.IsFolder
                    && PreviewKindClassifier.Of(f)
                        is PreviewKind.Pdf or PreviewKind.Text).ToList();
                // FindIndex compares references, so an equal-looking copy of the item is not
                // found. Its -1 becomes index 0.
                int index = Math.Max(0, files.FindIndex(f => ReferenceEquals(f, item)));

                // If the page holds no PDF or text files, for example when the item is not in
                // Items, the viewer opens the item alone at index 0.
                windows.OpenPreview(
                    files.Count > 0 ? files : [item],
                    index);
                break;
            }
            default:
                vm.ShowToast(L.T("暂不支持预览该类型文件"));
                break;
        }
    }

    /// <summary>可编辑的文档或 html 文件在文档窗口中打开并返回 true（缺少提取码时提示）；
    /// 其余返回 false，交给后续的按类型预览。</summary>
    bool TryOpenInDocWindow(FilesViewModel vm, FileItem item)
    {
        // A null Ext is treated as empty, so it is neither editable nor html.
        string ext = (item.Ext ?? string.Empty).ToLowerInvariant();
        bool isHtml = ext is "html" or "htm";
        // Returning false here lets OpenFileByKind go on to classifier-based preview.
        if (!Talrovik.Desktop.Features.Docs.DocEditorUrls.IsEditable(ext) && !isHtml) return false;
        // 文档查看窗口需要窗口编排宿主（把独立窗口挂到主应用）；装配已接线 → AppServices.Instance。
        if (AppServices.Instance is not { } services) return false;
        // A null preview URI means the pick code is missing. The method still returns true, so no
        // other preview is tried for this file.
        var previewUri = Talrovik.Desktop.Features.Docs.DocEditorUrls.OfficePreview(item.PickCode, ext, item.Sha1);
        if (previewUri is null)
        {
            vm.ShowToast(L.T("无法预览：缺少提取码"), isError: true);
            return true;
        }
        // The window gets download and share callbacks that go back through this view. Its owner
        // is null when the top level is not a Window.
        Talrovik.Desktop.Features.Docs.DocEditorWindow.Present(services, item, item.Name, previewUri,
            file => vm.Environment.Download?.Invoke(file),
            onShare: file => ShowShareDialog(vm, [file]),
            owner: TopLevel.GetTopLevel(this) as Window);
        return true;
    }

    /// <summary>
    /// Collects files of one preview kind from the current page. For the page [a.mp3, folder,
    /// b.mp3] with item b.mp3, the list is [a.mp3, b.mp3] and the index is 1. An empty match gives
    /// a one-item list; a missing item gives index 0.
    /// </summary>
    static (IReadOnlyList<FileItem> List, int Index) MediaSiblings(FilesViewModel vm, FileItem item, PreviewKind kind)
    {
        var list = vm.Items.Where(f => !f.IsFolder && PreviewKindClassifier.Of(f) == kind).ToList();
        if (list.Count == 0) return (new[] { item }, 0);
        int index = list.FindIndex(f => ReferenceEquals(f, item));
        return (list, Math.Max(0, index));
    }

    /// <summary>
    /// Walks visual parents from the event source up to, but not including, the container, and
    /// returns true if any of them is a Button. A source that is not a Visual gives false. If the
    /// container is not an ancestor, the walk runs to the root.
    /// </summary>
    static bool FromChildButton(object? source, Visual container)
    {
        for (Visual? v = source as Visual; v is not null && !ReferenceEquals(v, container); v = v.GetVisualParent())
            if (v is Button) return true;
        return false;
    }

    // ---------------------------------------------------------- 构件（设计 4.2）

    Button BuildCheckbox(bool checked_, Action action) => BuildCheckbox(checked_, action, out _);

    /// <summary>
    /// The border is returned through the out parameter so a caller can later restyle it with
    /// ApplyCheckboxState instead of rebuilding the button.
    /// </summary>
    Button BuildCheckbox(bool checked_, Action action, out Border box)
    {
        box = new Border { Width = 15, Height = 15, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.5), VerticalAlignment = VerticalAlignment.Center };
        ApplyCheckboxState(box, checked_);
        var button = PlainButton(box);
        button.Click += (_, _) => action();
        return button;
    }

    void ApplyCheckboxState(Border box, bool checked_)
    {
        // Checked state uses brand fill and border with a 9-unit tick. Unchecked state uses
        // surface fill, the checkbox border colour and no child.
        box.Background = checked_ ? Brush("X115.Brand") : Brush("X115.Surface");
        box.BorderBrush = checked_ ? Brush("X115.Brand") : Brush("X115.CheckboxBorder");
        box.Child = checked_ ? BuildCheckMark(9) : null;
    }

    /// <summary>对勾路径（3.2,7.5 → 6,10.2 → 11,4.2）按 size 缩放；
    /// 画布比 size 大 4，使笔画完整可见。</summary>
    Path BuildCheckMark(double size, string? colorKey = null) => new()
    {
        Data = Geometry.Parse("M 3.2,7.5 L 6,10.2 L 11,4.2"),
        Stroke = colorKey is null ? Brushes.White : Brush(colorKey), StrokeThickness = 1.6,
        StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round,
        Width = size + 4, Height = size + 4, Stretch = Stretch.Uniform,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>排序表头指示：上下两个小三角（WPF Sort.update_sort_arrows）。
    /// 排序项升序时上三角点亮、降序时下三角点亮；其余项两个都灰。
    /// 三角垂直居中对齐。</summary>
    StackPanel BuildSortIndicator(bool active, bool ascending) => new()
    {
        Spacing = 3,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            SortTriangle(up: true,  lit: active &&  ascending),
            SortTriangle(up: false, lit: active && !ascending),
        },
    };

    /// <summary>
    /// Builds a triangle 6 wide and 4 high: up puts the apex at the top, down puts it at the
    /// bottom. Invariant formatting keeps '.' as the decimal mark, so Geometry.Parse reads the path
    /// the same way in every culture.
    /// </summary>
    Path SortTriangle(bool up, bool lit)
    {
        double width = 6, height = 4;
        return new Path
        {
            Data = Geometry.Parse(up
                ? FormattableString.Invariant($"M 0,{height} L {width / 2},0 L {width},{height} Z")
                : FormattableString.Invariant($"M 0,0 L {width / 2},{height} L {width},0 Z")),
            Fill = Brush(lit ? "X115.Brand" : "X115.Meta"), HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    /// <summary>五角星路径，按 size 缩放，用给定颜色填充。</summary>
    Path BuildStar(double size, string colorKey) => new()
    {
        Data = Geometry.Parse("M 12,2 L 15,9 L 22,9.3 L 16.5,14 L 18.5,21 L 12,17 L 5.5,21 L 7.5,14 L 2,9.3 L 9,9 Z"),
        Fill = Brush(colorKey), Width = size, Height = size, Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center,
    };

    StackPanel? BuildScoreStars(int score, double size)
    {
        // A score of zero or less gives no panel. Scores above 5 are capped, so 7 draws 5 stars.
        if (score <= 0) return null;
        int count = Math.Min(score, 5);
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Each star after the first is shifted left by step so the stars overlap. canvas is the
        // size of the larger white star drawn behind each brand star, which shows as an outline.
        double step = size * FilesMetrics.ScoreStarOverlapRatio;
        double canvas = size * FilesMetrics.ScoreStarOutlineRatio;
        for (int i = 0; i < count; i++)
        {
            var cell = new Avalonia.Controls.Panel
            {
                Width = canvas, Height = canvas, VerticalAlignment = VerticalAlignment.Center,
                Margin = i == 0 ? default : new Thickness(-step, 0, 0, 0),
            };
            var shadow = BuildStar(canvas, "X115.SurfaceElevated");
            // The fill from the theme key is replaced with white, so the backing star is always
            // white.
            shadow.Fill = Brushes.White;
            shadow.HorizontalAlignment = HorizontalAlignment.Center;
            cell.Children.Add(shadow);
            var mark = BuildStar(size, "X115.Brand");
            mark.HorizontalAlignment = HorizontalAlignment.Center;
            cell.Children.Add(mark);
            row.Children.Add(cell);
        }
        // WPF 评分星带「X 星评分」工具提示（_score_star_panel ToolTipText）。
        ToolTip.SetTip(row, L.F("{0} 星评分", count));
        return row;
    }

    /// <summary>状态角标：实心圆。</summary>
    Ellipse BuildStatusDot(double size, string colorKey) => new()
    {
        Width = size, Height = size, Fill = Brush(colorKey), VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>状态角标：色底白勾圆（勾按直径缩放）。</summary>
    Panel BuildStatusCheck(double size, string colorKey)
    {
        // A filled circle with a white tick at 62% of the diameter, centred over it.
        var panel = new Panel { Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new Ellipse { Width = size, Height = size, Fill = Brush(colorKey) });
        panel.Children.Add(new Path
        {
            Data = Geometry.Parse("M 0,3.2 L 2.6,5.8 L 7.4,1"),
            Stroke = Brushes.White, StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Stretch = Stretch.Uniform,
            Width = size * 0.62, Height = size * 0.62,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        });
        return panel;
    }

    /// <summary>播放三角：点（0,0）→（9,5）→（0,10），比例 9:10。</summary>
    Path BuildPlayTriangle(double size, string colorKey) => new()
    {
        Data = Geometry.Parse("M 0,0 L 9,5 L 0,10 Z"),
        Fill = Brush(colorKey), Width = size, Height = size, Stretch = Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center
    };

    // The theme/text/icon builders every FilesView part uses (the same helpers the dialogs beside it carry).
    IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : Brushes.Gray;

    /// <summary>
    /// Brush already returns solid gray for a missing key. This method also returns gray for a
    /// non-solid brush.
    /// </summary>
    Color BrushColor(string key) => Brush(key) is ISolidColorBrush solid ? solid.Color : Colors.Gray;

    /// <summary>
    /// Foreground is set only when a colour key is given; otherwise the control keeps its own
    /// default.
    /// </summary>
    ClientIcon Icon(ClientIconAsset asset, double size, string? colorKey = null)
    {
        var icon = new ClientIcon { Asset = asset, Size = size };
        if (colorKey != null) icon.Foreground = Brush(colorKey);
        return icon;
    }

    /// <summary>
    /// Text defaults to the main text colour at normal weight, centred vertically.
    /// </summary>
    TextBlock Text(string text, double size, string colorKey = "X115.TextMain", FontWeight weight = FontWeight.Normal) =>
        new() { Text = text, FontSize = size, Foreground = Brush(colorKey), FontWeight = weight, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Strips the button chrome: transparent background, no border or padding, no minimum size, and
    /// a hand cursor. The tooltip is set only when one is given.
    /// </summary>
    static Button PlainButton(Control content, string? tooltip = null)
    {
        var button = new Button
        {
            Content = content, Background = Brushes.Transparent, BorderThickness = default, Padding = default,
            MinWidth = 0, MinHeight = 0, Cursor = new Cursor(StandardCursorType.Hand),
        };
        if (tooltip != null) ToolTip.SetTip(button, tooltip);
        return button;
    }
}
