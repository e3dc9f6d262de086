/*
 * Keeps the reader's annotation UI in step with the current view model's annotation store and
 * selection controller. It subscribes to their property changes and routes each one to a
 * bookmark-button, side-panel, highlight-redraw, popup or note-editor refresh. Text pages, the
 * scroll host and PDF pages report their selections through callbacks. This code converts each
 * selection rectangle into reader coordinates before passing it on. The floating selection popup
 * is rebuilt from scratch on every change and placed above the selection when there is room,
 * otherwise below it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Zalbelor.Net.Ebook.Reader;
using Talrovik.Desktop.Features.Files;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>电子书设计法阅读器（<c>ebook-reader.html</c>）：沉浸黑底 + 顶栏 + 翻页 + 目录面板 + 底栏 + 进度条。由 <c>EbookBookshelfView</c> 装载。</summary>
public partial class EbookReaderView : UserControl, UI.IWindowChromeHost, IEbookPageCurlHost
{
    // ---------------- 批注（书签 / 笔记 / 划线） ----------------
    EbookNoteDraft? _noteEditorDraft;
    /// <summary>
    /// Stays null whenever no note editor window is showing.
    /// </summary>
    RemarkEditorWindow? _noteEditor;          // 笔记创建 / 编辑窗口（打开期间为非空）
    EbookAnnotationStore? _store;          // 绑定 BookViewModel。
    EbookSelectionController? _selection;  // 绑定 BookViewModel。
    bool _bookmarkTipBound;   // 工具栏书签按钮的 Tooltip 是否已绑定（只绑 1 次，语言切换自动刷新）

    EbookReaderViewModel? _vm;
    EbookSpeechViewModel? _speech;
    bool _scrubbingProgress;
    Panel? _searchResultsHost;
    Panel? _searchHistoryHost;
    StackPanel? _textSpread;
    EbookTextPage? _leftTextPage;
    EbookTextPage? _rightTextPage;
    StackPanel? _imageSpread;
    EbookPdfPageView? _leftImageView;
    EbookPdfPageView? _rightImageView;
    int _imageSpreadGeneration;
    EbookScrollHost? _scrollHost;
    AvaloniaEbookChapterLayout? _highlightSource;
    EbookAutoTurnController? _autoTurn;
    UI.ClientIcon? _autoTurnPlayPauseIcon;
    Slider? _autoTurnSpeedSlider;
    TextBlock? _autoTurnSpeedText;
    bool _syncingAutoTurnSlider;
    DispatcherTimer? _toastTimer;
    EbookPageCurlLayer? _curlLayer;
    uint _curlGeneration;
    bool _curlForward;
    Point? _pointerGrab;
    bool _curlGrabFromPointer;
    CancellationTokenSource? _wheelGesture;

    /// <summary>
    /// Detaches from the old store and controller before switching, so a previous view model's
    /// events stop reaching this view. A null view model leaves both fields null and nothing
    /// subscribed.
    /// </summary>
    void AttachAnnotations(EbookReaderViewModel? vm)
    {
        if (_store != null) _store.PropertyChanged -= OnStorePropertyChanged;
        if (_selection != null) _selection.PropertyChanged -= OnSelectionPropertyChanged;
        _store = vm?.Annotations;
        _selection = vm?.Selection;
        if (_store != null) _store.PropertyChanged += OnStorePropertyChanged;
        if (_selection != null) _selection.PropertyChanged += OnSelectionPropertyChanged;
    }

    void OnStorePropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Property names not listed here are ignored.
        switch (e.PropertyName)
        {
            case nameof(EbookAnnotationStore.CurrentBookmark):
            case nameof(EbookAnnotationStore.CurrentPageBookmarked):
                UpdateBookmarkButton();
                break;
            case nameof(EbookAnnotationStore.Bookmarks):
            case nameof(EbookAnnotationStore.Highlights):
            case nameof(EbookAnnotationStore.Notes):
            case nameof(EbookAnnotationStore.Loading):
                UpdateSidePanel();
                break;
            case nameof(EbookAnnotationStore.VisibleAnnotations):
                // 划线可见性变了 → 重绘当前页
                _leftTextPage?.RefreshHighlight();
                _rightTextPage?.RefreshHighlight();
                break;
            case nameof(EbookAnnotationStore.LastError):
                // Reads the error from the store rather than the event args. A null or empty error
                // raises no toast.
                string? err = _store?.LastError;
                if (!string.IsNullOrEmpty(err)) _vm?.Toast(err, EbookToastKind.Failure);
                break;
        }
    }

    void OnSelectionPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(EbookSelectionController.Selection):
                UpdateSelectionPopup();
                break;
            case nameof(EbookSelectionController.NoteDraft):
                UpdateNoteEditor();
                break;
            case nameof(EbookSelectionController.NoteToPreview):
                UpdateNotePreview();
                break;
            case nameof(EbookSelectionController.Style):
            case nameof(EbookSelectionController.Color):
                UpdateSelectionPopup();   // 弹窗里的选中态
                break;
        }
    }

    /// <summary>把一页（PDF 视图）的文本选区持续转交选择控制器（选区矩形换算到阅读器坐标系）。</summary>
    void WirePdfSelection(EbookPdfPageView page)
    {
        // The callback is assigned rather than added, so wiring the same page again replaces the
        // earlier handler instead of stacking a second one.
        page.SelectionChanged = (pageIndex, text, location, length, rectInPage) =>
        {
            if (_selection == null) return;
            var rect = new Avalonia.Rect(
                page.TranslatePoint(rectInPage.TopLeft, this) ?? rectInPage.TopLeft, rectInPage.Size);
            _selection.UpdatePdfSelection(pageIndex, text, location, length, rect);
        };
        page.SelectionCleared = () => _selection?.Clear();
    }

    /// <summary>点文本以外的区域关闭批注工具条（文字本身可拖选不打断）。</summary>
    void DismissSelectionOnBlankPress(object? sender, PointerPressedEventArgs e)
    {
        if (_selection?.Selection == null) return;
        // Because the ancestor search includes the source itself, a press on or inside selectable
        // text keeps the selection and drag-selecting is not interrupted.
        if (e.Source is Visual source
            && source.FindAncestorOfType<SelectableTextBlock>(true) != null) return;
        _selection.Clear();
    }

    /// <summary>把一页的文本选区持续转交选择控制器（弹窗/快照在这里换算到阅读器坐标系）。</summary>
    void WireSelection(EbookTextPage page)
    {
        page.SelectionChanged = (range, rectInPage) =>
        {
            if (_selection == null) return;
            var rect = new Avalonia.Rect(
                page.TranslatePoint(rectInPage.TopLeft, this) ?? rectInPage.TopLeft, rectInPage.Size);
            _selection.UpdateSelection(range, rect);
        };
        // 光标移动改变选区：先收起旧选区，再把光标位置交给控制器。
        page.CaretMoved = index =>
        {
            _selection?.Clear();
            _selection?.HandleCaretMoved(index);
        };
    }

    /// <summary>持续滚动版同款：把文本滚动视图的选区转交选择控制器（光标移动回调原样转发）。</summary>
    void WireScrollSelection(EbookScrollHost host)
    {
        host.SelectionChanged = (range, rectInHost) =>
        {
            if (_selection == null) return;
            var rect = new Avalonia.Rect(
                host.TranslatePoint(rectInHost.TopLeft, this) ?? rectInHost.TopLeft, rectInHost.Size);
            _selection.UpdateSelection(range, rect);
        };
        host.CaretMoved = index =>
        {
            _selection?.Clear();
            _selection?.HandleCaretMoved(index);
        };
    }

    void UpdateBookmarkButton()
    {
        // The add/remove bookmark button needs both a view model and a store. The list and search
        // buttons below depend only on the panels the view model offers.
        bool supported = _store != null && _vm != null;
        BookmarkButton.IsVisible = supported;
        // A null view model yields no panels, which hides every list button, the table of contents
        // and the search box.
        var panels = _vm?.AvailablePanels ?? Array.Empty<EbookReaderPanel>();
        BookmarkListButton.IsVisible = panels.Contains(EbookReaderPanel.Bookmarks);
        HighlightListButton.IsVisible = panels.Contains(EbookReaderPanel.Highlights);
        NoteListButton.IsVisible = panels.Contains(EbookReaderPanel.Notes);
        TocButton.IsVisible = panels.Contains(EbookReaderPanel.Toc);
        ToolbarSearchBox.IsVisible = panels.Contains(EbookReaderPanel.Search);
        if (!supported) return;
        // Reaching this line means supported was true, so both fields are non-null.
        bool marked = _store!.CurrentPageBookmarked;
        BookmarkIcon.Asset = marked ? UI.ClientIconAsset.BookmarkFilled : UI.ClientIconAsset.Bookmark;
        BookmarkIcon.Foreground = marked ? Res("X115.Brand")! : Res("X115.IconBtn")!;
        BookmarkButton.IsEnabled = _vm!.AssetsAvailable;
        // 工具栏书签按钮的 Tooltip 跟随 AssetsAvailable / 当前页是否已加书签（状态摘要；语言切换刷新）
        if (!_bookmarkTipBound)
        {
            _bookmarkTipBound = true;
            BookmarkButton.LocTip(() => BookmarkTipText());
        }
        else ToolTip.SetTip(BookmarkButton, BookmarkTipText());
    }

    string BookmarkTipText()
    {
        // Unavailable assets take priority over bookmark state. A null view model counts as
        // unavailable.
        if (!(_vm?.AssetsAvailable ?? false)) return L.T("阅读资产暂不可用，无法添加书签");
        return (_store?.CurrentPageBookmarked ?? false) ? L.T("移除本页书签") : L.T("为此页添加书签");
    }

    void ToggleBookmark()
    {
        if (_vm == null || _store == null) return;
        if (!_vm.AssetsAvailable)
        {
            _vm.Toast(L.T("阅读资产暂不可用，无法添加书签"), EbookToastKind.Failure);
            return;
        }
        // The toggle is not awaited here. Its task is handed to the store's Forget, and the button
        // refreshes later through the store's property events.
        _store.Forget(_store.ToggleBookmarkAsync());
    }

    void UpdateSelectionPopup()
    {
        // Clearing first means every call, including style or colour changes, builds a fresh popup
        // rather than patching the old one.
        SelectionPopupHost.Children.Clear();
        var sel = _selection?.Selection;
        if (sel == null || _vm == null) { SelectionPopupHost.IsVisible = false; return; }
        SelectionPopupHost.IsVisible = true;
        // 深色圆角 13 浮层：上层样式 + 颜色一排，细分隔线，下层操作一排。
        var popup = new StackPanel { Spacing = 0, Width = 274 };
        popup.Children.Add(BuildStyleRow());
        popup.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Colors.White, .12) });
        popup.Children.Add(BuildActionRow(sel));
        var host = new Border
        {
            Width = 274, CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Color.FromRgb(27, 27, 30), 1),
            Child = popup, Name = "EbookSelectionPopup",
        };
        double popupW = 274, popupH = 99;
        // Places the popup 6 above the anchor if that keeps it at least 8 from the top. For
        // example, anchor Y 200 gives 200 − 99 − 6 = 95, so it goes above. Anchor Y 50 gives −55,
        // so it goes 6 below the anchor's bottom edge instead.
        double top = sel.AnchorRect.Y - popupH - 6 >= 8 ? sel.AnchorRect.Y - popupH - 6 : sel.AnchorRect.Bottom + 6;
        // Math.Max keeps maxLeft at or above minLeft, which Math.Clamp requires. For example, with
        // a reader 250 wide, 250 − 274 − 8 = −32 becomes 8, and the popup is pinned at the left
        // margin.
        double minLeft = 8, maxLeft = Math.Max(minLeft, Bounds.Width - popupW - minLeft);
        // Centres the popup on the anchor, then clamps it. For example, centre X 100 gives 100 −
        // 137 = −37, which is clamped to 8.
        double left = Math.Clamp(sel.AnchorRect.Center.X - popupW / 2, minLeft, maxLeft);
        Canvas.SetLeft(host, left);
        // The Max only matters for the below-anchor case, since the above case already ensured at
        // least 8.
        Canvas.SetTop(host, Math.Max(8, top));
        SelectionPopupHost.Children.Add(host);
    }

    StackPanel BuildStyleRow()
    {
        // 样式行：3 种划线样式（高亮 / 下划线 / 波浪线）+ 竖分隔 + 可选颜色圆点。
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Height = 44, Margin = new Thickness(10, 0), VerticalAlignment = VerticalAlignment.Center };
        (HighlightStyle Style, string Title)[] styles =
        {
            (HighlightStyle.Background, "高亮"), (HighlightStyle.Underline, "下划线"), (HighlightStyle.Wavy, "波浪线"),
        };
        // Adds one button per style in the order listed: background highlight, underline, wavy.
        foreach (var (style, title) in styles) row.Children.Add(BuildStyleButton(style, title));
        row.Children.Add(new Border { Width = 1, Height = 24, Background = new SolidColorBrush(Colors.White, .12), Margin = new Thickness(9, 0), VerticalAlignment = VerticalAlignment.Center });
        // A dot is added for each pickable palette colour, after the divider.
        foreach (var c in EbookHighlightPalette.Pickable) row.Children.Add(BuildColorDot(c));
        return row;
    }

    Button BuildStyleButton(HighlightStyle style, string title)
    {
        // Without a controller, no style is marked active and the preview colour falls back to
        // yellow.
        bool active = _selection?.Style == style;
        Color c = EbookHighlightPalette.Resolve(_selection?.Color ?? HighlightColor.Yellow);
        var face = new Panel { Width = 34, Height = 32 };
        // The background style previews by tinting behind the letter at 55 % opacity. The other
        // styles keep the letter untinted and draw a bar under it instead.
        face.Children.Add(new TextBlock { Text = "A", FontSize = 15, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = style == HighlightStyle.Background ? new SolidColorBrush(c, .55) : Brushes.Transparent });
        if (style != HighlightStyle.Background)
            face.Children.Add(new Rectangle { Height = style == HighlightStyle.Wavy ? 3 : 1.8, Width = 19, Fill = new SolidColorBrush(c, 1), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 5) });
        var host = new Button
        {
            Content = face, Padding = new Thickness(0), BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
            Background = active ? new SolidColorBrush(c, .2) : Brushes.Transparent, Cursor = new Cursor(StandardCursorType.Hand),
            Name = "EbookPopupStyle" + style.RawValue(),
        };
        host.LocTip(title);
        // Applies the controller's colour as it is at click time, not the colour used to draw this
        // button. The task is passed to the controller's Run rather than awaited.
        host.Click += (_, _) => _selection?.Run(_selection.ApplyHighlightAsync(style, _selection.Color));
        return host;
    }
}
