/*
 * Builds the preview window's content in code: a top bar with title, subtitle and ‹ › close
 * buttons over a body that Refresh rebuilds to match the bound PreviewViewModel. Setting the
 * DataContext subscribes to the model's PropertyChanged, renders once, then calls Load, and every
 * later property change re-runs Refresh. The Markdown and PDF hosts are cached by reference in
 * fields, so repeated refreshes keep the same web view or page viewer instead of creating new
 * ones. Keys are mapped through PreviewKeyBindings to navigation, close or leaving full screen,
 * and closing is only reported through CloseRequested.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Features.Ebook;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>文件预览窗的内容：顶栏（标题、上一个/下一个、关闭）+ 按类型显示图片、文本、PDF 页或播放控制。</summary>
public sealed class PreviewView : UserControl
{
    private readonly TextBlock _title = new() { FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _subtitle = new() { FontSize = 12, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0) };
    private readonly Button _prev = new() { Content = "‹" };
    private readonly Button _next = new() { Content = "›" };
    private readonly ContentControl _body = new() { HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Stretch };
    /// <summary>
    /// The bound model, or null while the DataContext is something else; kept so the old model's
    /// handler can be removed when the DataContext changes.
    /// </summary>
    private PreviewViewModel? _vm;
    /// <summary>
    /// The exact string instance last sent to the web view; it is compared by reference, so a new
    /// string with equal text still builds a new web view.
    /// </summary>
    private string? _markdownShown;
    private Control? _markdownHost;
    /// <summary>
    /// The document whose page viewer is in _pdfHost; compared by reference in Refresh so the
    /// viewer and its current page survive unrelated property changes.
    /// </summary>
    private IEbookPdfDocument? _pdfShown;
    private Control? _pdfHost;

    /// <summary>
    /// Raised by the close button, the Close shortcut and Escape inside the Markdown web view; the
    /// hosting window decides how to close.
    /// </summary>
    public event EventHandler? CloseRequested;

    public PreviewView()
    {
        var close = new Button { Content = L.T("关闭") };
        close.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        _prev.Click += (_, _) => _vm?.GoPrev();
        _next.Click += (_, _) => _vm?.GoNext();
        var bar = new DockPanel { Margin = new Thickness(12, 8) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _prev, _next, close } };
        DockPanel.SetDock(buttons, Dock.Right);
        bar.Children.Add(buttons);
        bar.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { _title, _subtitle } });
        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_body);
        Content = root;
        // Closing stops the player and releases the PDF.
        DetachedFromVisualTree += (_, _) => { (_markdownHost as IDisposable)?.Dispose(); _vm?.Stop(); };
        Focusable = true;
        // Tunnel routing sees the key before a focused button; focus is posted so keys reach the view once shown.
        AddHandler(KeyDownEvent, OnKeyPressed, RoutingStrategies.Tunnel);
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(() => Focus());
    }

    private void OnKeyPressed(object? sender, KeyEventArgs e)
    {
        // With no hosting Window the full-screen argument below is false.
        var window = TopLevel.GetTopLevel(this) as Window;
        // The view has no text input of its own.
        switch (PreviewKeyBindings.Resolve(e.Key, e.KeyModifiers, false, window?.WindowState == WindowState.FullScreen))
        {
            case PreviewShortcutAction.GoPrev: _vm?.GoPrev(); break;
            case PreviewShortcutAction.GoNext: _vm?.GoNext(); break;
            case PreviewShortcutAction.Close: CloseRequested?.Invoke(this, EventArgs.Empty); break;
            case PreviewShortcutAction.CloseFullScreen: window!.WindowState = WindowState.Normal; break;
            case PreviewShortcutAction.Swallow: break;
            // Unmapped keys return without setting Handled, so they still reach the focused child;
            // Swallow consumes the key and does nothing.
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // The previous model is unsubscribed first, otherwise it would keep driving Refresh on
        // this view after being replaced.
        if (_vm != null) _vm.PropertyChanged -= OnVmChanged;
        _vm = DataContext as PreviewViewModel;
        if (_vm == null) return;
        _vm.PropertyChanged += OnVmChanged;
        // Refresh runs before Load so the header reflects the model at once; property changes
        // raised during loading arrive through OnVmChanged.
        Refresh();
        _vm.Load();
    }

    /// <summary>
    /// Any property change rebuilds header and body; the Markdown and PDF caches keep this from
    /// recreating those controls each time.
    /// </summary>
    private void OnVmChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        if (_vm is not { } vm) return;
        _title.Text = vm.Title;
        _subtitle.Text = vm.Subtitle;
        _prev.IsEnabled = vm.CanGoPrev;
        _next.IsEnabled = vm.CanGoNext;
        // Arms are tried in order: loading beats an error, an error beats content, and Markdown is
        // tried before plain text, so a Markdown file whose Markdown call returns null falls
        // through to the SelectableTextBlock arm. A model with nothing to show leaves the body
        // empty.
        _body.Content = vm switch
        {
            { IsLoading: true } => Centered(L.T("加载中…")),
            { ErrorMessage: { } error } => Centered(error),
            { Image: IImage image } => new Image { Source = image, Stretch = Stretch.Uniform },
            { Text: { } md } when MarkdownPreviewHtml.IsMarkdown(vm.Current?.Ext) && Markdown(md) is { } web => web,
            { Text: { } text } => new ScrollViewer { Content = new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 12) } },
            { PdfDocument: IEbookPdfDocument pdf } => ReferenceEquals(pdf, _pdfShown) ? _pdfHost : _pdfHost = PdfPages(_pdfShown = pdf),
            { Player: not null } => PlayerControls(vm),
            _ => null,
        };
    }

    /// <summary>Markdown 灌入 <see cref="MarkdownPreviewHtml"/> 的壳页，在网页视图里渲染；没有网页视图时返回 null（按纯文本显示）。</summary>
    private Control? Markdown(string markdown)
    {
        // Same string instance means the page already holds this text, so the existing host is
        // returned without reloading.
        if (ReferenceEquals(markdown, _markdownShown)) return _markdownHost;
        (_markdownHost as IDisposable)?.Dispose();
        // When the factory gives no web view, no script runs and only the host is cached and
        // returned.
        var (host, web) = Platform.Web.AppWebViewFactory.Create();
        _markdownShown = markdown;
        _markdownHost = host;
        if (web != null) web.EscapePressed += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        // Rendering is started and not awaited, so Refresh stays synchronous.
        if (web != null) _ = RenderAsync(web);
        return host;

        async Task RenderAsync(Platform.Web.IAppWebView view)
        {
            // Gives up silently if the web view never becomes ready; otherwise the guarded render
            // is retried up to 100 times 50 ms apart, about five seconds, before stopping without
            // an error.
            if (!await view.WaitUntilReadyAsync()) return;
            await view.NavigateToStringAsync(MarkdownPreviewHtml.Shell);
            // The shell answers false until its script has loaded.
            for (var i = 0; i < 100 && await view.ExecuteScriptAsync(MarkdownPreviewHtml.GuardedRenderScript(markdown)) != "true"; i++)
                await Task.Delay(50);
        }
    }

    private static Control Centered(string text)
        => new TextBlock { Text = text, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    /// <summary>The document one page at a time with ‹ n/N ›; <see cref="PdfPageScheduler"/> renders off the UI thread, the current page first.</summary>
    private static Control PdfPages(IEbookPdfDocument pdf)
    {
        var image = new Image { Stretch = Stretch.Uniform, Margin = new Thickness(12) };
        var number = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        // Declared before Show because Show and the scheduler's callback refer to each other; Show
        // is first called after the assignment below.
        PdfPageScheduler? scheduler = null;
        void Show(int page)
        {
            scheduler!.GoTo(page, pdf.PageCount);
            // Label and image use scheduler.Current rather than the requested page, so they show
            // the page GoTo settled on; page 0 of a 12-page file reads 1/12.
            number.Text = $"{scheduler.Current + 1}/{pdf.PageCount}";
            // A page not yet rendered leaves the image blank.
            image.Source = scheduler.TryGetRendered(scheduler.Current, out var rendered) ? rendered?.Native as IImage : null;
        }
        // Pages render on the thread pool through Task.Run; the scheduler's callbacks are run
        // through Dispatcher.UIThread.Post, and its page callback re-enters Show.
        scheduler = new PdfPageScheduler(i => Task.Run(() => pdf.RenderPage(i)), i => Show(i), a => Dispatcher.UIThread.Post(a));
        var prev = new Button { Content = "‹" };
        prev.Click += (_, _) => Show(scheduler.Current - 1);
        var next = new Button { Content = "›" };
        next.Click += (_, _) => Show(scheduler.Current + 1);
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8), Children = { prev, number, next } };
        DockPanel.SetDock(bar, Dock.Bottom);
        Show(0);
        // The bar is added first so DockPanel docks it at the bottom and the image fills the
        // remaining space.
        return new DockPanel { Children = { bar, image } };
    }

    private static Control PlayerControls(PreviewViewModel vm)
    {
        var time = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        var seek = new Slider { Width = 320, VerticalAlignment = VerticalAlignment.Center };
        var syncing = false;
        vm.ObservePlayerProgress((position, duration) =>
        {
            // Both times use the minutes-of-hour format, so 3725 seconds shows as 02:05.
            time.Text = $"{TimeSpan.FromSeconds(position):mm\\:ss} / {TimeSpan.FromSeconds(duration):mm\\:ss}";
            // The slider follows the player; only a user's move seeks.
            syncing = true;
            (seek.Maximum, seek.Value) = (duration, position);
            syncing = false;
        });
        // Only Value changes count, and the syncing flag filters out the updates made from
        // progress callbacks.
        seek.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty && !syncing) vm.SeekPlayer(seek.Value); };
        var play = new Button { Content = L.T("播放") };
        play.Click += (_, _) => vm.ResumePlayer();
        var pause = new Button { Content = L.T("暂停") };
        pause.Click += (_, _) => vm.PausePlayerForTransport();
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { play, pause, seek, time } };
    }
}
