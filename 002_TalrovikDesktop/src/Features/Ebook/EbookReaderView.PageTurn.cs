/*
 * Builds the book-info side sheet and the toast bubble, and drives the page-curl animation used in
 * paged reading modes. A wheel gesture or a view model request starts a curl. The curl snapshots
 * the current content and an off-screen render of the spread being turned to, lays an
 * `EbookPageCurlLayer` over `ContentHost`, then animates or settles it. When the curl finishes it
 * calls `NextPage` or `PrevPage` and removes the layer on a later Loaded-priority dispatcher pass.
 * The fields `_curlLayer`, `_curlForward` and `_curlGeneration` are shared by every curl path; a
 * continuation whose generation or layer no longer matches returns without acting. `_wheelGesture`
 * and `_pointerGrab` track the open wheel gesture and where the pointer was.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Diagnostics;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>The native ebook reader host.</summary>
public partial class EbookReaderView : UserControl, IWindowChromeHost, IEbookPageCurlHost
{
    private void UpdateBookInfo()
    {
        // The sheet is rebuilt from scratch on every call, so old children are cleared even when
        // it ends up hidden.
        BookInfoHost.Children.Clear();
        var vm = _vm;
        if (vm is null || !vm.ShowBookInfo) { BookInfoHost.IsVisible = false; return; }
        BookInfoHost.IsVisible = true;
        var scrim = new Border { Background = Res("X115Eb.Scrim") };
        // The handlers read `_vm` when they fire, not the `vm` captured here, so they do nothing
        // once the view model is gone.
        scrim.PointerPressed += delegate { _vm?.CloseBookInfoSheet(); };
        BookInfoHost.Children.Add(scrim);
        var stack = new StackPanel { Spacing = 0 };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(16) };
        // The title uses the server file name and falls back to the item name; it wraps to at most
        // two lines and then ends in an ellipsis.
        header.Children.Add(new TextBlock
        {
            Text = vm.ServerFile?.FileName ?? vm.Item.Name,
            FontSize = 14, FontWeight = FontWeight.SemiBold, Foreground = Res("X115.TextMain"),
            TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        });
        var close = new Button
        {
            Classes = { "tool" }, Padding = new Thickness(5), Name = "EbookBookInfoClose",
            Content = new ClientIcon { Asset = ClientIconAsset.Close, Size = 14, Foreground = Res("X115.TextSub") },
        };
        close.Click += delegate { _vm?.CloseBookInfoSheet(); };
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        stack.Children.Add(header);
        stack.Children.Add(new Border { Height = 1, Background = Res("X115.Hairline") });
        var rows = new StackPanel { Spacing = 0, Margin = new Thickness(0, 6) };
        // Rows appear in the order they are added; the author row is skipped when the document has
        // no metadata author or it is empty.
        AddInfoRow(rows, "格式", vm.FormatBadge);
        var author = vm.Document?.Metadata.Author;
        if (!string.IsNullOrEmpty(author)) AddInfoRow(rows, "作者", author);
        // The size falls back to the item's own size when there is no server file.
        AddInfoRow(rows, "大小", Formatters.FormatBytes(vm.ServerFile?.FileSize ?? vm.Item.Size));
        var file = vm.ServerFile;
        if (file is not null)
        {
            // These rows need a server file. The hash and location rows are skipped when empty,
            // and path segments are joined with " / ", so ["A","B"] becomes "A / B". The create
            // and update rows are always added but show a dash for non-positive times.
            if (file.FileSha1.Length > 0) AddInfoRow(rows, "SHA1", file.FileSha1);
            if (file.Path.Count > 0) AddInfoRow(rows, "位置", string.Join(" / ", file.Path));
            AddInfoRow(rows, "创建时间", UnixTimeText(file.CreateTime));
            AddInfoRow(rows, "修改时间", UnixTimeText(file.UpdateTime));
            if (file.LastOpenTime > 0) AddInfoRow(rows, "上次打开", UnixTimeText(file.LastOpenTime));
        }
        else if (!vm.AssetsAvailable)
        {
            // Without a server file this notice row appears only when reading assets are
            // unavailable; its value goes through `L.T`, while row titles are localized by
            // `AddInfoRow`.
            AddInfoRow(rows, "提示", L.T("阅读资产暂不可用，仅显示本地信息"));
        }
        // The chapter count uses invariant digits and shows a dash when no document is loaded.
        AddInfoRow(rows, "章节数", vm.Document?.Chapters.Count.ToString(CultureInfo.InvariantCulture) ?? "—");
        stack.Children.Add(rows);
        var sheet = new Border
        {
            Width = 440, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(12), Background = Res("X115Eb.PanelBg"), Child = stack,
        };
        BookInfoHost.Children.Add(sheet);
    }

    private void AddInfoRow(Panel host, string title, string value)
    {
        // Label column fixed at 66 pixels, value column takes the rest; the value is a
        // `SelectableTextBlock` so it can be selected and copied.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("66,*"), Margin = new Thickness(16, 6) };
        row.Children.Add(LocBindings.Loc(new TextBlock
        {
            Text = title, FontSize = 12, Foreground = Res("X115.TextSub"),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0),
        }));
        var value_text = new SelectableTextBlock
        {
            Text = value, FontSize = 12, Foreground = Res("X115.TextMain"), TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(value_text, 1);
        row.Children.Add(value_text);
        host.Children.Add(row);
    }

    /// <summary>
    /// Non-positive timestamps render as a dash; otherwise seconds since the Unix epoch convert to
    /// local time, e.g. 86400 is 2 Jan 1970 00:00 UTC shown in the local zone.
    /// </summary>
    private static string UnixTimeText(long timestamp)
    {
        if (timestamp <= 0L) return "—";
        return Formatters.FormatDateTime(
            DateTimeOffset.FromUnixTimeSeconds(timestamp).LocalDateTime);
    }

    private void UpdateToast()
    {
        // Stopping first gives each new message a full `ToastDuration` instead of letting an
        // earlier countdown hide it.
        _toastTimer?.Stop();
        if (string.IsNullOrEmpty(_vm?.ToastMessage))
        {
            ToastBubble.IsVisible = false;
            return;
        }
        // Only the failure kind gets the warning icon and colour; every other kind shows the
        // success check.
        bool fail = _vm!.ToastKind == EbookToastKind.Failure;
        ToastIcon.Asset = fail ? ClientIconAsset.Warning : ClientIconAsset.CheckCircle;
        ToastIcon.Foreground = fail ? Res("X115Eb.Warning") : Res("X115.Success");
        ToastText.Text = _vm.ToastMessage;
        ToastBubble.IsVisible = true;
        // The timer is created once and reused; removing the handler before adding it keeps
        // repeated calls from attaching it twice.
        _toastTimer ??= new DispatcherTimer { Interval = ToastDuration };
        _toastTimer.Interval = ToastDuration;
        _toastTimer.Tick -= OnToastTick;
        _toastTimer.Tick += OnToastTick;
        _toastTimer.Start();
    }

    private void OnToastTick(object? sender, EventArgs e)
    {
        _toastTimer?.Stop();
        ToastBubble.IsVisible = false;
        // Clearing the message on the view model keeps its state in step with the hidden bubble.
        if (_vm is not null) _vm.ToastMessage = null;
    }

    // MARK: - Rendered page curl

    /// <summary>Spacing between the pages of a two-up spread.</summary>
    private const double SpreadGap = 56;

    /// <summary>
    /// Passed as is to the layer's `AnimateAsync` and `SettleAsync` calls to control the wait
    /// between frames.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task>? CurlFrameDelay { get; set; }

    /// <summary>
    /// A curl counts as active exactly while a layer is attached.
    /// </summary>
    bool IEbookPageCurlHost.IsCurlActive => _curlLayer is not null;

    /// <summary>
    /// When set, replaces `Task.Delay` for the idle wait that ends a wheel gesture.
    /// </summary>
    internal Func<TimeSpan, CancellationToken, Task>? WheelIdleDelay { get; set; }

    /// <summary>Paged modes turn one page per wheel gesture: its first notch turns (the curl grabbed at the pointer), the
    /// rest only keep the gesture open until <see cref="WheelIdle"/> passes without one.</summary>
    private void OnContentWheel(object? sender, PointerWheelEventArgs e)
    {
        // Only paginated modes consume the wheel; in other modes the event stays unhandled and
        // scrolls normally.
        if (_vm is not { } vm || !vm.Settings.PageMode.IsPaginated()) return;
        e.Handled = true;
        // The pointer is recorded on every notch, so a grab ratio read later uses the latest
        // position.
        _pointerGrab = e.GetPosition(ContentHost);
        // A gesture counts as open while `_wheelGesture` holds a token source.
        var phase = _wheelGesture is null ? EbookScrollPhase.Began : EbookScrollPhase.Changed;
        if (EbookWheelTrace.IsEnabled) EbookWheelTrace.Wheel(e.Delta.X, e.Delta.Y, phase, _curlLayer?.Progress ?? -1);
        if (phase == EbookScrollPhase.Began)
        {
            // The flag is true only during this call, so a `PlayCurl` the view model makes inside
            // `HandleScroll` grabs at the pointer height instead of mid-page.
            _curlGrabFromPointer = true;
            vm.HandleScroll(e.Delta.X, e.Delta.Y, phase);
            _curlGrabFromPointer = false;
        }
        // Every notch, including the first, pushes the idle deadline back.
        RestartWheelIdle();
    }

    private void RestartWheelIdle()
    {
        // The new source is installed before the old one is cancelled. The old wait then either
        // throws `OperationCanceledException` or, if its delay already finished, no longer matches
        // `_wheelGesture` and returns.
        var previous = _wheelGesture;
        var timer = new CancellationTokenSource();
        _wheelGesture = timer;
        previous?.Cancel();
        previous?.Dispose();
        _ = EndWheelGestureAfterIdle(timer);
    }

    private async Task EndWheelGestureAfterIdle(CancellationTokenSource cts)
    {
        try
        {
            // `ConfigureAwait(true)` resumes on the UI thread, where the view fields and the view
            // model are touched afterwards.
            await (WheelIdleDelay ?? Task.Delay).Invoke(WheelIdle, cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // A newer notch replaced the source after this delay completed; that newer wait ends the
        // gesture instead.
        if (!ReferenceEquals(_wheelGesture, cts))
        {
            return;
        }
        _wheelGesture = null;
        if (EbookWheelTrace.IsEnabled)
        {
            EbookWheelTrace.Idle(_curlLayer?.Progress ?? -1);
        }
        // The Ended phase with zero deltas closes the gesture in the view model; the pointer grab
        // is cleared after it.
        _vm?.HandleScroll(0, 0, EbookScrollPhase.Ended);
        _pointerGrab = null;
    }

    /// <summary>
    /// Drops the pending idle wait without sending an Ended phase to the view model.
    /// </summary>
    private void CancelWheelGesture()
    {
        _wheelGesture?.Cancel();
        _wheelGesture?.Dispose();
        _wheelGesture = null;
        _pointerGrab = null;
    }

    bool IEbookPageCurlHost.PlayCurl(bool forward)
    {
        // Grabs at the pointer height when called from the first wheel notch, otherwise at mid
        // height (0.5).
        double ratio = _curlGrabFromPointer ? PointerGrabRatio(forward) : 0.5;
        if (!BeginCurl(forward, ratio)) return false;
        // After `BeginCurl` succeeds, `_curlLayer` and the just-incremented `_curlGeneration`
        // identify this animation for its continuation.
        _ = PlayCurlAsync(_curlLayer!, _curlGeneration);
        return true;
    }

    /// <summary>Grab-height ratio for a one-shot keyboard curl, read under the
    /// pointer so the page peels from its corner the way the reference does
    /// instead of from dead centre.</summary>
    private double PointerGrabRatio(bool forward)
    {
        // Mid height is the fallback when no pointer position is recorded or there is no view
        // model.
        if (_pointerGrab is not { } grab || _vm is not { } vm) return 0.5;
        var region = CurlRegion(vm, ContentHost.Bounds.Size, forward);
        // The pointer Y is taken relative to the curl region and clamped: with top 0 and height
        // 800, y 200 gives 0.25 and y -50 gives 0.
        return region.Height > 0 ? Math.Clamp((grab.Y - region.Top) / region.Height, 0, 1) : 0.5;
    }

    /// <summary>Snapshots the two pages and drapes the curl over the current
    /// one. False when the layer cannot be set up; the caller then turns the
    /// page without animation.</summary>
    private bool BeginCurl(bool forward, double grabRatio)
    {
        // Only one curl can exist at a time; a second request is refused while a layer is
        // attached.
        if (_vm is not { } vm || _curlLayer is not null) return false;
        // A view that is not attached to a presentation source cannot be rendered, so the curl is
        // skipped.
        if (this.GetPresentationSource() is null) return false;
        var size = ContentHost.Bounds.Size;
        if (size.Width <= 1 || size.Height <= 1) return false;
        // Render scaling comes from the top level and is 1 when there is none.
        double scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        var saved = ContentHost.Background;
        RenderTargetBitmap? before;
        try
        {
            // The theme background is applied only for the snapshot so the captured page has
            // opaque paper; `finally` restores the old brush even if rendering throws.
            ContentHost.Background = ThemeBackgroundBrush(vm.Settings.Theme);
            before = RenderToBitmap(ContentHost, size, scaling);
        }
        finally
        {
            ContentHost.Background = saved;
        }
        if (before is null) return false;
        var after = RenderTargetSpread(vm, forward, size, scaling);
        // The first snapshot is disposed here because no layer will take ownership of it.
        if (after is null) { before.Dispose(); return false; }
        var layer = new EbookPageCurlLayer
        {
            Name = "EbookPageCurlLayer",
            Before = before,
            After = after,
            Forward = forward,
            PaperColor = ThemeBackgroundBrush(vm.Settings.Theme).Color,
            Region = CurlRegion(vm, size, forward),
            Tilt = EbookPageCurlGeometry.Tilt(grabRatio),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
        };
        // Drawn above the page content; the layer is not hit-test visible, so input still reaches
        // what lies beneath.
        layer.ZIndex = 1000;
        _curlLayer = layer;
        _curlForward = forward;
        // Incrementing invalidates any continuation still waiting from an earlier curl.
        _curlGeneration++;
        ContentHost.Children.Add(layer);
        return true;
    }

    /// <summary>Drag begin: same draping, but the grab height is read from the
    /// point the finger went down so the animated tail unwraps from the same
    /// edge instead of jumping.</summary>
    bool IEbookPageCurlHost.BeginInteractiveCurl(bool forward, Point grabPoint)
    {
        if (_vm is not { } vm) return false;
        var region = CurlRegion(vm, ContentHost.Bounds.Size, forward);
        // Same clamped ratio as `PointerGrabRatio`, but measured from the point where the drag
        // started.
        double ratio = region.Height > 0
            ? Math.Clamp((grabPoint.Y - region.Top) / region.Height, 0, 1)
            : 0.5;
        return BeginCurl(forward, ratio);
    }

    /// <summary>Wheel begin: the grab edge tracks the pointer.</summary>
    bool IEbookPageCurlHost.BeginInteractiveCurlAtPointer(bool forward)
    {
        return BeginCurl(forward, PointerGrabRatio(forward));
    }

    void IEbookPageCurlHost.UpdateInteractiveCurl(double progress)
    {
        // Progress is clamped to 0..1 and ignored when no curl is active.
        if (_curlLayer is { } layer) layer.Progress = Math.Clamp(progress, 0, 1);
    }

    void IEbookPageCurlHost.EndInteractiveCurl(bool commit)
    {
        if (_curlLayer is not { } layer) return;
        _ = SettleCurlAsync(layer, _curlGeneration, commit);
    }

    void IEbookPageCurlHost.FinishCurlImmediately()
    {
        if (_curlLayer is null) return;
        // Bumping the generation first makes any pending animate or settle continuation return
        // without turning a page or removing the layer again.
        _curlGeneration++;
        TeardownCurlLayer();
    }

    private async Task PlayCurlAsync(EbookPageCurlLayer layer, uint generation)
    {
        // Animation exceptions are swallowed; the page still turns afterwards as long as this curl
        // is still current.
        try { await layer.AnimateAsync(CurlFrameDelay).ConfigureAwait(true); }
        catch (Exception) { }
        // The check returns early when the curl was finished immediately or replaced while the
        // animation ran.
        if (generation != _curlGeneration || !ReferenceEquals(_curlLayer, layer)) return;
        // Original turns the "after" page at the end of the curl
        // (HandleStopCurl/InternalGotoPageWithOptions): the underlying
        // content changes once, under the animation's hands.
        if (_curlForward) _vm?.NextPage(); else _vm?.PrevPage();
        // One Loaded-priority cycle later - past the arrange/measure/render
        // passes of the page swap the GotoPage populated - the layer comes
        // off, so the page it shows cross-fades underneath it rather than
        // seeing a navigate-plus-destroy clear race.
        Dispatcher.UIThread.Post(() =>
        {
            if (generation != _curlGeneration || !ReferenceEquals(_curlLayer, layer)) return;
            TeardownCurlLayer();
        }, DispatcherPriority.Loaded);
    }

    private async Task SettleCurlAsync(EbookPageCurlLayer layer, uint generation, bool commit)
    {
        try { await layer.SettleAsync(commit, CurlFrameDelay).ConfigureAwait(true); }
        catch (Exception) { }
        if (generation != _curlGeneration || !ReferenceEquals(_curlLayer, layer)) return;
        // Only a committed settle turns the page; a cancelled one just removes the layer after it
        // has animated back.
        if (commit)
        {
            if (_curlForward) _vm?.NextPage(); else _vm?.PrevPage();
        }
        Dispatcher.UIThread.Post(() =>
        {
            // The same deferred, generation-checked removal as in `PlayCurlAsync`.
            if (generation != _curlGeneration || !ReferenceEquals(_curlLayer, layer)) return;
            TeardownCurlLayer();
        }, DispatcherPriority.Loaded);
    }

    private void TeardownCurlLayer()
    {
        if (_curlLayer is not { } layer) return;
        // Clearing the field first makes `IsCurlActive` false and lets `BeginCurl` start again.
        // The layer is then stopped, detached, and its mesh and both snapshots released.
        _curlLayer = null;
        layer.Cancel();
        ContentHost.Children.Remove(layer);
        layer.ReleaseMeshCache();
        layer.Before?.Dispose();
        layer.After?.Dispose();
        layer.Before = null;
        layer.After = null;
    }

    /// <summary>The region a curl covers: the whole reader in single-page
    /// mode, the turning page's half in two-up mode (the other page stays).</summary>
    private static Rect CurlRegion(EbookReaderViewModel vm, Size size, bool forward)
    {
        // Example: at width 1200 in two-up mode, a forward curl covers Rect(600, 0, 600, h) and a
        // backward curl covers the left half.
        if (!vm.TwoUp) return new Rect(size);
        double half = size.Width / 2;
        return forward ? new Rect(half, 0, half, size.Height)
                       : new Rect(0, 0, half, size.Height);
    }

    private static RenderTargetBitmap? RenderToBitmap(Control control, Size size, double scaling)
    {
        // DPI scales from 96, and pixel sizes round up: 800×600 at scaling 1.5 gives a 1200×900
        // bitmap at 144 DPI.
        double dpi = 96 * (scaling > 0 ? scaling : 1);
        int w = (int)Math.Ceiling(size.Width * scaling);
        int h = (int)Math.Ceiling(size.Height * scaling);
        // Degenerate sizes and any render exception both yield null, and callers treat null as
        // "turn without a curl".
        if (w <= 1 || h <= 1) return null;
        try
        {
            var bitmap = new RenderTargetBitmap(new PixelSize(w, h), new Vector(dpi, dpi));
            bitmap.Render(control);
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>What the turned-to spread will look like - the page drawn under
    /// the curl, and the one the reference paints behind it (EPUBPageCurlView
    /// drawRect copies `_nextCurlView`, rendered before the animation).
    /// The layout is read-only here; the live reader keeps its own page.</summary>
    private static RenderTargetBitmap? RenderTargetSpread(
        EbookReaderViewModel vm, bool forward, Size size, double scaling)
    {
        // With no spread to peek in that direction, null makes `BeginCurl` fail, so the page turns
        // unanimated.
        if (vm.PeekSpread(forward) is not { } peek) return null;
        var (target, leftPage) = peek;
        if (vm.IsImageBook) return RenderTargetImageSpread(vm, leftPage, size, scaling);
        // Text books need an `AvaloniaEbookChapterLayout` for the target chapter; any other layout
        // gives no snapshot.
        if (vm.Layout(target) is not AvaloniaEbookChapterLayout layout) return null;
        var text = ThemeTextBrush(vm.Settings.Theme).Color;
        var highlight = ThemeSelectionBrush(vm.Settings.Theme).Color;
        var pageSize = vm.PageSize;
        var pane = new EbookTextPage();
        pane.Apply(layout, leftPage, text, highlight, pageSize);
        // Same composition as the live two-up spread - pages face the spine
        // and the gap between them is the real gutter - so the shot
        // the curl shows is the page it lands on.
        var spread = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = SpreadGap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        spread.Children.Add(pane);
        // The right page is added only in two-up mode and only if it exists in the chapter, so an
        // odd last page renders alone.
        if (vm.TwoUp && leftPage + 1 < layout.PageCount)
        {
            var right = new EbookTextPage();
            right.Apply(layout, leftPage + 1, text, highlight, pageSize);
            spread.Children.Add(right);
        }
        var host = new Panel
        {
            Background = ThemeBackgroundBrush(vm.Settings.Theme), Width = size.Width, Height = size.Height,
            Children = { spread },
        };
        // The detached host is measured and arranged at the reader's size so it can be rendered
        // without joining the visual tree.
        host.Measure(size);
        host.Arrange(new Rect(size));
        host.UpdateLayout();
        return RenderToBitmap(host, size, scaling);
    }

    private static RenderTargetBitmap? RenderTargetImageSpread(
        EbookReaderViewModel vm, int leftPage, Size size, double scaling)
    {
        var leftImage = vm.Image(leftPage)?.Native as IImage;
        if (leftImage is null) return null;
        // The right image is used only in two-up mode and when the next index is within the
        // current chapter's page count.
        var rightImage = vm.TwoUp && leftPage + 1 < vm.CurrentChapterPageCount
            ? vm.Image(leftPage + 1)?.Native as IImage : null;
        // Height leaves a 24-pixel margin. A single image is capped at three quarters of the
        // height; a pair splits the width. Example: 1224×824 gives height 800 and single width
        // min(1200, 618) = 618, or 588 each for a pair.
        double height = Math.Max(0, size.Height - 24);
        double width = rightImage is null
            ? Math.Max(0, Math.Min(size.Width - 24, size.Height * 0.75))
            : Math.Max(0, (size.Width - 24) / 2 - 12);
        var spread = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 24,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = {
                new Image { Source = leftImage, Stretch = Stretch.Uniform, Width = width, Height = height },
            },
        };
        if (rightImage is not null)
        {
            spread.Children.Add(new Image { Source = rightImage, Stretch = Stretch.Uniform, Width = width, Height = height });
        }
        var host = new Panel
        {
            Background = ThemeBackgroundBrush(vm.Settings.Theme), Width = size.Width, Height = size.Height,
            Children = { spread },
        };
        host.Measure(size);
        host.Arrange(new Rect(size));
        host.UpdateLayout();
        return RenderToBitmap(host, size, scaling);
    }
}
