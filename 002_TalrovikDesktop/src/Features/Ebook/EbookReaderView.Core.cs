/*
 * Builds the reader's control tree, looks up its named parts and keeps the screen in step with the
 * EbookReaderViewModel taken from DataContext. Changes to view-model properties arrive in
 * OnViewModelPropertyChanged, which either updates one region or redraws everything through
 * RefreshAll. RefreshAll picks the paginated text spread, the scroll host or the image spread,
 * then fills the footer and the panels. Keys are caught at the window level, and HandleKey maps
 * them to page turns, panel closing, or close and zoom requests that are raised to the host. The
 * lower part holds small builders for brushes, icon buttons and annotation rows, which the other
 * parts of this partial class use.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Ebook.Reader;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>阅读器视图的构造、具名控件与共用小工具（其余部分见 EbookReaderView.*.cs）。</summary>
public partial class EbookReaderView
{
    /// <summary>
    /// The named parts of the layout are assigned in the constructor right after BuildLayout. The
    /// null! placeholders hold only until then, so no method may touch these fields before
    /// construction ends.
    /// </summary>
    Panel ContentHost = null!, SidePanelHost = null!, NoteEditorHost = null!, BookInfoHost = null!, SettingsPanelHost = null!;
    Panel ConfirmHost = null!, AutoTurnBarHost = null!, SpeechBarHost = null!, LoadingOverlay = null!, ErrorOverlay = null!;
    Panel RootPanel = null!, BrightnessOverlay = null!, ProgressBar = null!;
    Panel WindowButtonsHostPanel = null!;
    Canvas SelectionPopupHost = null!;
    Border Toolbar = null!, ToastBubble = null!;
    ClientIcon BookmarkIcon = null!, SpeakIcon = null!, ToastIcon = null!;
    TextBlock TitleText = null!, SubtitleText = null!, ToastText = null!, ErrorText = null!;
    TextBlock PageInfoText = null!, ChapterRemainText = null!, ProgressPercentText = null!;
    TextBox ToolbarSearchBox = null!;
    Rectangle ProgressFill = null!;
    Button BookmarkButton = null!, BookmarkListButton = null!, HighlightListButton = null!, NoteListButton = null!, TocButton = null!;

    public event EventHandler? CloseRequested;
    public event EventHandler? ZoomRequested;

    Panel IWindowChromeHost.WindowButtonsHost => WindowButtonsHostPanel;
    Control IWindowChromeHost.WindowDragArea => Toolbar;

    public EbookReaderView()
    {
        // BuildLayout must run first. Every Find below looks a control up by name and throws
        // InvalidOperationException, carrying that name, if the tree lacks the control or it has
        // another type.
        BuildLayout();
        T Find<T>(string name) where T : class => this.FindControl<Control>(name) as T ?? throw new InvalidOperationException(name);
        ContentHost = Find<Panel>("ContentHost"); SidePanelHost = Find<Panel>("SidePanelHost");
        NoteEditorHost = Find<Panel>("NoteEditorHost"); BookInfoHost = Find<Panel>("BookInfoHost");
        SettingsPanelHost = Find<Panel>("SettingsPanelHost"); ConfirmHost = Find<Panel>("ConfirmHost");
        AutoTurnBarHost = Find<Panel>("AutoTurnBarHost"); SpeechBarHost = Find<Panel>("SpeechBarHost");
        LoadingOverlay = Find<Panel>("LoadingOverlay"); ErrorOverlay = Find<Panel>("ErrorOverlay");
        RootPanel = Find<Panel>("RootPanel"); BrightnessOverlay = Find<Panel>("BrightnessOverlay");
        ProgressBar = Find<Panel>("ProgressBar"); WindowButtonsHostPanel = Find<Panel>("WindowButtonsHost");
        SelectionPopupHost = Find<Canvas>("SelectionPopupHost");
        Toolbar = Find<Border>("Toolbar"); ToastBubble = Find<Border>("ToastBubble");
        BookmarkIcon = Find<ClientIcon>("BookmarkIcon"); SpeakIcon = Find<ClientIcon>("SpeakIcon"); ToastIcon = Find<ClientIcon>("ToastIcon");
        TitleText = Find<TextBlock>("TitleText"); SubtitleText = Find<TextBlock>("SubtitleText");
        ToastText = Find<TextBlock>("ToastText"); ErrorText = Find<TextBlock>("ErrorText");
        PageInfoText = Find<TextBlock>("PageInfoText"); ChapterRemainText = Find<TextBlock>("ChapterRemainText");
        ProgressPercentText = Find<TextBlock>("ProgressPercentText");
        ToolbarSearchBox = Find<TextBox>("ToolbarSearchBox");
        ProgressFill = Find<Rectangle>("ProgressFill");
        BookmarkButton = Find<Button>("BookmarkButton"); BookmarkListButton = Find<Button>("BookmarkListButton");
        HighlightListButton = Find<Button>("HighlightListButton"); NoteListButton = Find<Button>("NoteListButton");
        TocButton = Find<Button>("TocButton");

        // Buttons that have no field are looked up only to hook their click handlers.
        Find<Button>("PrevPageButton").Click += OnPrevPageClick;
        Find<Button>("NextPageButton").Click += OnNextPageClick;
        Find<Button>("PrevChapterButton").Click += OnPrevChapterClick;
        Find<Button>("NextChapterButton").Click += OnNextChapterClick;
        TocButton.Click += OnTocClick;
        BookmarkListButton.Click += OnBookmarkListClick;
        HighlightListButton.Click += OnHighlightListClick;
        NoteListButton.Click += OnNoteListClick;
        Find<Button>("SpeakButton").Click += OnSpeakClick;
        Find<Button>("SettingsButton").Click += OnSettingsClick;
        BookmarkButton.Click += OnBookmarkClick;
        Find<Button>("MoreButton").Click += OnMoreClick;
        Find<Button>("ErrorCloseButton").Click += OnCloseClick;
        ToolbarSearchBox.KeyDown += OnToolbarSearchKey;
        RootPanel.PropertyChanged += OnRootPanelPropertyChanged;
        RootPanel.PointerPressed += DismissSelectionOnBlankPress;
        ContentHost.PropertyChanged += OnContentHostPropertyChanged;
        ContentHost.AttachedToVisualTree += OnContentHostAttached;
        SizeChanged += OnRootSizeChanged;
        DetachedFromVisualTree += OnDetached;
        // Every DataContext change goes through AttachViewModel, which ignores a reassignment of
        // the same view model.
        DataContextChanged += (_, _) => AttachViewModel();
        ContentHost.PointerWheelChanged += OnContentWheel;
        // Keys are heard at the window, tunnelling ahead of a focused button and of the window's Escape-closes, so they
        // reach the reader wherever focus is (a rebuilt panel drops it).
        AttachedToVisualTree += (_, _) => TopLevel.GetTopLevel(this)?.AddHandler(KeyDownEvent, OnReaderKeyDown, RoutingStrategies.Tunnel);
        // The handler is removed on detach, so a reader taken out of its window stops reacting to
        // that window's keys.
        DetachedFromVisualTree += (_, _) => TopLevel.GetTopLevel(this)?.RemoveHandler(KeyDownEvent, OnReaderKeyDown);
    }

    /// <summary>阅读器按键（文本框有焦点时不接管）：←↑ 上一页，→↓ 空格 下一页，Esc 先关开着的面板、否则关阅读器，F 缩放，T 自动翻页。</summary>
    void OnReaderKeyDown(object? sender, KeyEventArgs e)
    {
        // While a text box has focus the keys belong to typing, so none of them turn pages or
        // close the reader.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox) return;
        // Any modifier turns the key into Other, so Ctrl+F or Shift+Space pass through untouched.
        // Unmapped keys also become Other.
        var key = e.KeyModifiers != KeyModifiers.None ? EbookReaderKey.Other : e.Key switch
        {
            Key.Left => EbookReaderKey.Left, Key.Up => EbookReaderKey.Up, Key.Right => EbookReaderKey.Right, Key.Down => EbookReaderKey.Down,
            Key.Space => EbookReaderKey.Space, Key.Escape => EbookReaderKey.Escape, Key.F => EbookReaderKey.F, Key.T => EbookReaderKey.T,
            _ => EbookReaderKey.Other,
        };
        // Only PassThrough leaves the event unhandled. Page turns, panel closing, zoom and close
        // all mark it handled, so the window's own Escape handling and any focused button don't
        // act on the same press.
        switch (HandleKey(key))
        {
            case EbookKeyOutcome.PassThrough: return;
            case EbookKeyOutcome.RequestZoom: RaiseZoom(); break;
            case EbookKeyOutcome.RequestClose: RaiseClose(); break;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Translates a reader key into a view-model action and reports what is left for the caller to
    /// do. With no view model attached, every key passes through.
    /// </summary>
    EbookKeyOutcome HandleKey(EbookReaderKey key)
    {
        if (_vm is not { } vm) return EbookKeyOutcome.PassThrough;
        switch (key)
        {
            case EbookReaderKey.Left or EbookReaderKey.Up: vm.TurnPage(false); break;
            case EbookReaderKey.Right or EbookReaderKey.Down or EbookReaderKey.Space: vm.TurnPage(true); break;
            // The Escape cases are tried in order: an open side panel closes first, then the
            // settings panel, then the book-info sheet. Only when none of these is open does
            // Escape ask the host to close the reader, so reordering the cases changes which layer
            // one press dismisses.
            case EbookReaderKey.Escape when vm.ActivePanel != null: vm.ClosePanel(); break;
            case EbookReaderKey.Escape when vm.ShowSettings: vm.ToggleSettingsPanel(); break;
            case EbookReaderKey.Escape when vm.ShowBookInfo: vm.CloseBookInfoSheet(); break;
            case EbookReaderKey.Escape: return EbookKeyOutcome.RequestClose;
            // Zoom and close are handed back instead of done here, because OnReaderKeyDown raises
            // the matching event for the host.
            case EbookReaderKey.F: return EbookKeyOutcome.RequestZoom;
            case EbookReaderKey.T: vm.AutoTurn.ToggleRunning(); break;
            default: return EbookKeyOutcome.PassThrough;
        }
        return EbookKeyOutcome.Handled;
    }

    /// <summary>
    /// Unhooks the old view model, hooks the new one along with its speech and auto-turn parts, and
    /// registers the view as the curl host. It then pushes the current content size as the page
    /// size before drawing.
    /// </summary>
    void AttachViewModel()
    {
        var vm = DataContext as EbookReaderViewModel;
        if (ReferenceEquals(vm, _vm)) return;
        if (_vm != null) _vm.PropertyChanged -= OnViewModelPropertyChanged;
        _vm = vm;
        // Annotations are attached even when vm is null. The null case still runs RefreshAll, so
        // the title and overlays are cleared.
        AttachAnnotations(vm);
        if (vm == null) { RefreshAll(); return; }
        vm.PropertyChanged += OnViewModelPropertyChanged;
        AttachSpeech(vm.Speech);
        AttachAutoTurn(vm.AutoTurn);
        vm.CurlHost = this;
        ApplyPageSizeFromBounds();
        RefreshAll();
        // Loading starts only for a model that has neither a text document nor an image book and
        // is not already loading, so re-attaching a loaded model does not reload it.
        if (vm.Document == null && vm.ImageBook == null && !vm.IsLoading) vm.Load();
    }

    void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A toast change touches only the toast bubble rather than the whole screen.
            case nameof(EbookReaderViewModel.ToastMessage): UpdateToast(); break;
            // A search query change draws nothing here.
            case nameof(EbookReaderViewModel.SearchQuery): break;
            // A new page size first lets an active speech session relayout, then redraws the page
            // at the new size.
            case nameof(EbookReaderViewModel.PageSize): _speech?.RelayoutIfActive(); RefreshAll(); break;
            case nameof(EbookReaderViewModel.SearchResults):
            case nameof(EbookReaderViewModel.SearchHistory):
            case nameof(EbookReaderViewModel.ActiveSearchQuery):
                // While the search results host exists only its sub-regions are rebuilt; otherwise
                // the whole side panel is built.
                if (_searchResultsHost != null) RefreshSearchSubRegions(); else UpdateSidePanel();
                break;
            // Every other property falls back to a full redraw.
            default: RefreshAll(); break;
        }
    }

    /// <summary>把视图模型的当前状态整体画到界面上（标题、加载/错误、当前页、底栏、面板）。</summary>
    void RefreshAll()
    {
        // Reads _vm once into a local, so the whole redraw works on one view model.
        var vm = _vm;
        // The book's metadata title wins when it is non-empty; otherwise the item's name is shown,
        // or an empty string when there is no view model.
        TitleText.Text = vm?.Document?.Metadata.Title is { Length: > 0 } title ? title : vm?.Item.Name ?? "";
        SubtitleText.Text = vm?.ChapterTitleText(vm.CurrentChapterTitle) ?? "";
        LoadingOverlay.IsVisible = vm?.IsLoading == true;
        ErrorText.Text = vm?.ErrorMessage ?? "";
        ErrorOverlay.IsVisible = !string.IsNullOrEmpty(vm?.ErrorMessage);
        UpdateBookmarkButton();
        // Without a view model only the header, the overlays and the bookmark button are reset,
        // and the page area and panels are left as they are.
        if (vm == null) return;
        if (vm.IsImageBook) ApplyImageSpread(); else ShowTextSpread(vm);
        int pages = vm.CurrentChapterPageCount;
        // Pages are shown 1-based while CurrentPageInChapter is 0-based. With 10 pages and index 3
        // the footer reads page 4/10 and 6 pages left. An empty chapter shows neither line, and
        // Math.Max keeps the remainder from going negative.
        PageInfoText.Text = pages == 0 ? "" : L.F("第 {0}/{1} 页", vm.CurrentPageInChapter + 1, pages);
        ChapterRemainText.Text = pages == 0 ? "" : L.F("本章剩余 {0} 页", Math.Max(0, pages - vm.CurrentPageInChapter - 1));
        ProgressPercentText.Text = TocPercentText(vm.ProgressFraction);
        UpdateProgressGeometry();
        UpdateSidePanel();
        UpdateBookInfo();
        UpdateAutoTurnBar();
        UpdateSettingsPanel();
        // Dimming is done by an overlay. At Brightness 80 its opacity is (100 − 80) / 100 = 0.2,
        // and at 100 it is fully transparent.
        BrightnessOverlay.Opacity = (100 - vm.Settings.Brightness) / 100;
        Find<Panel>("BackgroundPanel").Background = ThemeBackgroundBrush(vm.Settings.Theme);
    }

    /// <summary>
    /// This is the same lookup as the constructor's local helper, used for controls fetched later,
    /// such as BackgroundPanel and MoreButton.
    /// </summary>
    T Find<T>(string name) where T : class => this.FindControl<Control>(name) as T ?? throw new InvalidOperationException(name);

    /// <summary>
    /// Draws a text chapter either as a continuous scroll or as one or two laid-out pages. It does
    /// nothing until the current layout is an AvaloniaEbookChapterLayout.
    /// </summary>
    void ShowTextSpread(EbookReaderViewModel vm)
    {
        if (vm.CurrentLayout is not AvaloniaEbookChapterLayout layout) return;
        if (!vm.Settings.PageMode.IsPaginated())
        {
            // The scroll host is created once, wired for selection when created, and reused for
            // every later chapter.
            if (_scrollHost == null) WireScrollSelection(_scrollHost = new EbookScrollHost());
            var s = vm.Settings;
            // The horizontal padding is the page margin, but never less than
            // ScrollModeMinHorizontalInset.
            _scrollHost.Padding = new Thickness(Math.Max(EbookMetrics.ScrollModeMinHorizontalInset, s.Margin.Horizontal()), EbookMetrics.ScrollModeVerticalInset);
            ShowInContent(_scrollHost);
            // The scroll host gets the chapter's full text plus the inline images composed for the
            // chosen Chinese variant. Image sources are resolved through the view model.
            _scrollHost.Apply(layout.FullText, vm.CurrentChapterIndex, s.FontSize, s.FontFamily, s.LineSpacing, s.Theme,
                EbookTypesetting.Compose(vm.Document!.Chapters[vm.CurrentChapterIndex], s.ChineseVariant).InlineImages, src => vm.ResolveImage(src)!);
            _scrollHost.SetDecorations(layout.Decorations);
            SubscribeHighlight(layout);
            return;
        }
        // Both text pages and their horizontal stack are built on first use and kept afterwards,
        // so selection wiring happens once per page.
        if (_textSpread == null)
        {
            _leftTextPage = new EbookTextPage { Name = "EbookLeftTextPage" };
            _rightTextPage = new EbookTextPage { Name = "EbookRightTextPage" };
            WireSelection(_leftTextPage);
            WireSelection(_rightTextPage);
            _textSpread = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = SpreadGap,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Children = { _leftTextPage, _rightTextPage },
            };
        }
        ShowInContent(_textSpread);
        var text = ThemeTextBrush(vm.Settings.Theme).Color;
        var selection = ThemeSelectionBrush(vm.Settings.Theme).Color;
        int page = vm.CurrentPageInChapter;
        _leftTextPage!.Apply(layout, page, text, selection, vm.PageSize);
        // The right page appears only in two-up mode and only when a following page exists. On the
        // chapter's last page it is hidden and reset, so no stale page is left behind.
        bool right = vm.TwoUp && page + 1 < layout.PageCount;
        _rightTextPage!.IsVisible = right;
        if (right) _rightTextPage.Apply(layout, page + 1, text, selection, vm.PageSize);
        else _rightTextPage.Reset();
        // Resubscribing does nothing when the layout has not changed.
        SubscribeHighlight(layout);
    }

    /// <summary>
    /// Shows one or two page images of an image book and sizes them from the content area.
    /// </summary>
    void ApplyImageSpread()
    {
        if (_vm is not { IsImageBook: true } vm) return;
        if (_imageSpread == null)
        {
            _leftImageView = new EbookPdfPageView();
            _rightImageView = new EbookPdfPageView();
            WirePdfSelection(_leftImageView);
            WirePdfSelection(_rightImageView);
            _imageSpread = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 24,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Children = { _leftImageView, _rightImageView },
            };
        }
        ShowInContent(_imageSpread);
        _imageSpreadGeneration++;
        int page = vm.CurrentPageInChapter;
        // A right image is fetched only in two-up mode with a following page. If that image is
        // unavailable, the spread falls back to a single page.
        var right = vm.TwoUp && page + 1 < vm.CurrentChapterPageCount ? vm.Image(page + 1)?.Native as IImage : null;
        var size = ContentHost.Bounds.Size;
        // Sizes leave a 24-unit border. A single page is capped at three quarters of the area
        // height, so a 1000×800 area gives min(976, 600) = 600 wide and 776 high. A pair splits
        // the width, giving (1000 − 24) / 2 − 12 = 476 wide per page.
        double height = Math.Max(0, size.Height - 24);
        double width = right is null ? Math.Max(0, Math.Min(size.Width - 24, size.Height * 0.75)) : Math.Max(0, (size.Width - 24) / 2 - 12);
        _leftImageView!.PageIndex = page;
        _leftImageView.Source = vm.Image(page)?.Native as IImage;
        _leftImageView.PageText = vm.PageText(page);
        // The right view always gets the next index, but it gets text only when its image exists.
        _rightImageView!.PageIndex = page + 1;
        _rightImageView.Source = right;
        _rightImageView.PageText = right != null ? vm.PageText(page + 1) : null;
        _rightImageView.IsVisible = right != null;
        foreach (var view in new[] { _leftImageView, _rightImageView }) { view.Width = width; view.Height = height; }
    }

    /// <summary>内容区只放当前这一种排版（翻页动画层保留在最上面）。</summary>
    void ShowInContent(Control spread)
    {
        // Other spreads are removed from the children rather than hidden, so only one of them
        // takes part in layout.
        foreach (var other in new Control?[] { _textSpread, _imageSpread, _scrollHost })
            if (other != null && other != spread) ContentHost.Children.Remove(other);
        // Inserting at index 0 puts the spread beneath every other child of ContentHost.
        if (!ContentHost.Children.Contains(spread)) ContentHost.Children.Insert(0, spread);
    }

    /// <summary>
    /// Derives the page size from ContentHost's bounds. It is skipped while the host has no size
    /// yet, so pagination never runs for a zero area.
    /// </summary>
    void ApplyPageSizeFromBounds()
    {
        if (_vm == null) return;
        var size = ContentHost.Bounds.Size;
        if (size.Width <= 0 || size.Height <= 0) return;
        // 80 units of width and 24 of height are held back; in two-up mode the gap is removed and
        // the rest halved. A 1000×700 host in one column gives 920×676, and sizes are floored and
        // kept at least 1.
        double width = size.Width - 80;
        if (_vm.TwoUp) width = (width - SpreadGap) / 2;
        var pageSize = new EbookPageSize(Math.Max(1, Math.Floor(width)), Math.Max(1, Math.Floor(size.Height - 24)));
        // Assigning only on change avoids a relayout when the bounds report the same size again.
        if (pageSize != _vm.PageSize) _vm.PageSize = pageSize;
    }

    void UpdateProgressGeometry()
    {
        // The fraction is clamped to 0–1 so the fill never overshoots the track. A 400-wide bar at
        // 0.35 gets a 140-wide fill.
        var fraction = Math.Clamp(_vm?.ProgressFraction ?? 0, 0, 1);
        ProgressFill.Width = ProgressBar.Bounds.Width * fraction;
    }

    /// <summary>朗读高亮随当前排版变化而重绘（传 null 取消订阅）。</summary>
    void SubscribeHighlight(AvaloniaEbookChapterLayout? layout)
    {
        // The reference check keeps the same layout from being subscribed twice, which would
        // refresh the highlights twice per change.
        if (ReferenceEquals(_highlightSource, layout)) return;
        if (_highlightSource != null) _highlightSource.HighlightChanged -= OnLayoutHighlightChanged;
        _highlightSource = layout;
        if (layout != null) layout.HighlightChanged += OnLayoutHighlightChanged;
    }

    void OnLayoutHighlightChanged(object? sender, EventArgs e)
    {
        // Only the paginated text pages refresh here, and either may not exist yet.
        _leftTextPage?.RefreshHighlight();
        _rightTextPage?.RefreshHighlight();
    }

    /// <summary>
    /// Builds a fresh flyout on each call and shows it at the More button.
    /// </summary>
    void ShowMoreMenu()
    {
        var menu = new MenuFlyout();
        void Add(string title, Action run)
        {
            var item = new MenuItem().LocBind(MenuItem.HeaderProperty, title);
            item.Click += (_, _) => run();
            menu.Items.Add(item);
        }
        Add("书籍信息", () => _vm?.ShowBookInfoSheet());
        Add("自动翻页", () => _vm?.AutoTurn.ToggleRunning());
        // Reload reuses the toolbar's reload handler with a blank event argument.
        Add("重新加载", () => OnReloadClick(null, new Avalonia.Interactivity.RoutedEventArgs()));
        menu.ShowAt(Find<Button>("MoreButton"));
    }

    /// <summary>居中确认框：取消 / 确认（危险操作用警示色）。</summary>
    void ShowConfirm(string title, string message, string confirmText, bool danger, Action onConfirm)
    {
        // The host holds one dialog at a time, so any earlier dialog is cleared first.
        ConfirmHost.Children.Clear();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button { Name = "EbookConfirmCancel" }.LocContent("取消");
        // The confirm text is used as given, while Cancel goes through LocContent.
        var ok = new Button { Name = "EbookConfirmOk", Content = confirmText, Foreground = danger ? Res("X115Eb.Warning") : Res("X115.Brand") };
        cancel.Click += (_, _) => ConfirmHost.IsVisible = false;
        // The dialog is hidden before onConfirm runs, so a callback that opens another
        // confirmation is not hidden straight after.
        ok.Click += (_, _) => { ConfirmHost.IsVisible = false; onConfirm(); };
        buttons.Children.Add(cancel);
        buttons.Children.Add(ok);
        ConfirmHost.Children.Add(new Border
        {
            Width = 320, Padding = new Thickness(20), CornerRadius = new CornerRadius(12), Background = Res("X115Eb.PanelBg"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Res("X115.TextMain") },
                    new TextBlock { Text = message, FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Res("X115.TextSub") },
                    buttons,
                },
            },
        });
        ConfirmHost.IsVisible = true;
    }

    /// <summary>
    /// Jumps to the annotation's chapter through a level-0 TOC entry built from its stored title
    /// and index, then closes the panel.
    /// </summary>
    void JumpToAnnotation(BookAnnotation item)
    {
        if (_vm == null) return;
        _vm.SelectTocEntry(new TocNode { Title = item.ChapterTitle, ChapterIndex = (int)item.ChapterIndex, Level = 0 });
        // PageNo is 1-based. Page 1, or a page past the chapter's current count, leaves the
        // position SelectTocEntry chose. Page 5 becomes index 4, which passes through AlignPage
        // before it is set.
        if (item.PageNo > 1 && item.PageNo <= _vm.CurrentChapterPageCount) _vm.CurrentPageInChapter = _vm.AlignPage(item.PageNo - 1);
        _vm.ClosePanel();
    }

    // ---------------- 小工具 ----------------

    IBrush? Res(string key) => this.TryFindResource(key, ActualThemeVariant, out var value) ? value as IBrush : null;

    /// <summary>
    /// Unpacks a 0xRRGGBB value, so 0x336699 gives red 0x33, green 0x66 and blue 0x99. The byte
    /// casts drop the higher bits, so any top byte is ignored.
    /// </summary>
    static SolidColorBrush HexBrush(uint hex) => new(Color.FromRgb((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex));
    static SolidColorBrush ThemeBackgroundBrush(EbookTheme theme) => HexBrush(theme.BackgroundHex());
    static SolidColorBrush ThemeTextBrush(EbookTheme theme) => HexBrush(theme.TextHex());
    /// <summary>
    /// The selection colour is the same amber in every theme, but more opaque on Dark (alpha 110
    /// versus 90 of 255).
    /// </summary>
    static SolidColorBrush ThemeSelectionBrush(EbookTheme theme)
        => new(theme == EbookTheme.Dark ? Color.FromArgb(110, 255, 204, 0) : Color.FromArgb(90, 255, 204, 0));

    Button MakeIconButton(ClientIconAsset asset, double size, IBrush? foreground)
        => MakeIconButton(new ClientIcon { Asset = asset, Size = size }, foreground);

    Button MakeIconButton(string assetPath, double size, IBrush? foreground)
        => MakeIconButton(new ClientIcon { AssetPath = assetPath, Size = size }, foreground);

    /// <summary>
    /// Icon buttons are borderless and transparent with a hand cursor. A null foreground falls back
    /// to the IconBtn resource.
    /// </summary>
    Button MakeIconButton(ClientIcon icon, IBrush? foreground)
    {
        icon.Foreground = foreground ?? Res("X115.IconBtn");
        return new Button
        {
            Content = icon, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(4),
            Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand), VerticalAlignment = VerticalAlignment.Center,
        };
    }

    Border MakeVerticalDivider() => new() { Width = 1, Height = 18, Margin = new Thickness(10, 0), Background = Res("X115Eb.PanelDivider"), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Builds an annotation row action: a 13-unit icon, warning colour for destructive actions, and
    /// the title as a localized tooltip.
    /// </summary>
    Button BuildRowAction(string title, ClientIconAsset asset, bool danger, Action run)
    {
        var button = MakeIconButton(asset, 13, danger ? Res("X115Eb.Warning") : Res("X115.TextSub"));
        button.LocTip(title);
        button.Click += (_, _) => run();
        return button;
    }

    /// <summary>
    /// Types other than Bookmark and Highlight get the note icon.
    /// </summary>
    static ClientIconAsset IconOf(AnnotationType type) => type switch
    {
        AnnotationType.Bookmark => ClientIconAsset.Bookmark,
        AnnotationType.Highlight => ClientIconAsset.Underline,
        _ => ClientIconAsset.Note,
    };

    /// <summary>
    /// The highlight label is shown only for highlights, and every other type gets the note label.
    /// </summary>
    Border BuildTypeBadge(AnnotationType type) => new()
    {
        CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1), Background = Res("X115.ActiveBg"),
        Child = new TextBlock { FontSize = 11, Foreground = Res("X115.Brand") }.LocText(type == AnnotationType.Highlight ? "划线" : "记事"),
    };

    /// <summary>
    /// Returns an empty string when the annotation has no style.
    /// </summary>
    static string StyleCaption(BookAnnotation item)
        => item.Style is { } style ? EbookHighlightPalette.DisplayName(style) : "";

    string ChapterLabel(BookAnnotation item) => _vm?.ChapterTitleText(item.ChapterTitle) ?? item.ChapterTitle;
    static string PageLabel(BookAnnotation item) => L.F("第 {0} 页", item.PageNo);

    /// <summary>
    /// Excerpts are cut at three lines with an ellipsis.
    /// </summary>
    TextBlock BuildExcerptText(AnnotationType type, BookAnnotation item)
    {
        var text = new TextBlock
        {
            Text = item.Excerpt, FontSize = 13, Foreground = Res("X115.TextMain"),
            TextWrapping = TextWrapping.Wrap, MaxLines = 3, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // A highlight shows its colour behind the text at 25% opacity.
        if (type == AnnotationType.Highlight && item.Color is { } color)
            text.Background = new SolidColorBrush(EbookHighlightPalette.Resolve(color), .25);
        return text;
    }

    /// <summary>
    /// Alpha values 102 and 153 out of 255 make the two scrims 40% and 60% black.
    /// </summary>
    static ResourceDictionary CreateEbookResources() => new()
    {
        ["X115Eb.Scrim"] = new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)),
        ["X115Eb.LoadingScrim"] = new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)),
        ["X115Eb.PanelBg"] = new SolidColorBrush(Colors.White),
        ["X115Eb.PanelDivider"] = new SolidColorBrush(Color.FromArgb(20, 0, 0, 0)),
        ["X115Eb.ProgressTrack"] = new SolidColorBrush(Color.FromArgb(30, 0, 0, 0)),
        ["X115Eb.SpeechShadow"] = new SolidColorBrush(Color.FromArgb(38, 0, 0, 0)),
        ["X115Eb.Warning"] = new SolidColorBrush(Color.FromRgb(245, 108, 108)),
    };

    static Styles CreateEbookStyles() => new();

    /// <summary>
    /// Close and zoom are only requested here; whoever subscribes decides what happens.
    /// </summary>
    void RaiseClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
    void RaiseZoom() => ZoomRequested?.Invoke(this, EventArgs.Empty);
}
