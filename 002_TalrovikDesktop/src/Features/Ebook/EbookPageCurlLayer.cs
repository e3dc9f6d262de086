/*
 * Draws a page-turn effect over a reading surface. Render paints the settled page, then works in a
 * tilted frame whose X axis is the turning axis. In that frame it uncovers the next page behind
 * the fold and shades the edges. The curled paper comes from strips that EbookPageCurlGeometry
 * builds from Progress and Forward. The paper is drawn either as Skia triangle meshes inside a
 * custom draw operation or, as a fallback, as clipped and transformed bitmap draws. AnimateAsync
 * and SettleAsync drive Progress frame by frame. Each cancels the previous run through the shared
 * _cts, so only one animation moves Progress at a time. The mesh path caches one reference-counted
 * texture per page bitmap, and each queued draw operation holds its own reference.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using SkiaSharp;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// Before is the page being turned away and After the page it reveals. Tilt is an angle in radians
/// that turns the turning axis, and Region limits the effect when it is larger than one unit each
/// way.
/// </summary>
public sealed class EbookPageCurlLayer : Control
{
    /// <summary>
    /// Target frame step, roughly 16.7 ms. It is also the delay handed to a caller-supplied
    /// frameDelay.
    /// </summary>
    public static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1d / 60d);
    /// <summary>
    /// Upper bound on waiting for an animation frame. When no frame arrives, for example while
    /// nothing is rendering, the animation still advances by wall clock.
    /// </summary>
    private static readonly TimeSpan FrameTimeout = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Strip counts passed to EbookPageCurlGeometry.Strips. Together they set how finely the curled
    /// page is cut and therefore how many meshes or draws each frame costs.
    /// </summary>
    private const int RollStripCount = 72;
    private const int PeelStripCount = 8;

    /// <summary>
    /// Token source of the running animation. Cancel and each new animation replace it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private double _progress;

    public EbookPageCurlLayer()
    {
        // DrawImage scales the page bitmaps to the layout bounds, so medium-quality filtering
        // applies to every frame.
        RenderOptions.SetBitmapInterpolationMode(this, BitmapInterpolationMode.MediumQuality);
    }

    public Bitmap? Before { get; set; }
    public Bitmap? After { get; set; }
    public Rect Region { get; set; }
    public bool Forward { get; set; } = true;
    public Color PaperColor
    {
        get => _paperColor;
        set
        {
            _paperColor = value;
            // One immutable brush reused by every paint instead of allocating
            // a fresh SolidColorBrush per call — Render runs every frame.
            _paperBrush = new ImmutableSolidColorBrush(value);
        }
    }
    public double Tilt { get; set; }
    /// <summary>
    /// Chooses the Skia mesh path. When it is false, or when the mesh cannot be drawn, Render uses
    /// the clip-and-transform CPU path.
    /// </summary>
    internal bool UseMesh { get; set; } = true;

    public double Progress
    {
        get => _progress;
        set
        {
            // Out-of-range input is clamped to 0..1. A change smaller than 0.0001 is dropped so
            // that tiny gesture jitter does not trigger a repaint.
            double v = Math.Clamp(value, 0, 1);
            if (Math.Abs(_progress - v) < 0.0001) return;
            _progress = v;
            InvalidateVisual();
        }
    }

    public async Task AnimateAsync(
        Func<TimeSpan, CancellationToken, Task>? frameDelay = null,
        CancellationToken ct = default)
    {
        // Stops any animation or settle already running, so two loops never write Progress at
        // once.
        Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts = cts;
        Func<TimeSpan, CancellationToken, Task> delay = frameDelay ?? WaitNextFrameAsync;
        double from = Progress;
        // Duration scales with the distance left. From 0 it runs 0.45 s; from 0.8 it would be 0.09
        // s, which is raised to the 0.14 s floor.
        double duration = Math.Max(0.14, 0.45 * (1 - from));
        var clock = Stopwatch.StartNew();
        // Caps the loop at eight times the expected frame count. For 0.45 s that is 27 frames × 8
        // = 216. The loop still ends if the clock barely advances between delays.
        int maxFrames = Math.Max(1, (int)Math.Round(duration / FrameInterval.TotalSeconds)) * 8;
        for (int i = 0; i < maxFrames; i++)
        {
            if (cts.IsCancellationRequested) return;
            // Time is read from the stopwatch rather than counted in frames, so a late frame jumps
            // ahead instead of slowing the turn.
            double t = clock.Elapsed.TotalSeconds / duration;
            if (t >= 1) break;
            Progress = from + (1 - from) * EbookPageCurlGeometry.Ease(t);
            try
            {
                await delay(FrameInterval, cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        // A cancelled run leaves Progress where it stopped; only a completed run snaps it to
        // exactly 1.
        if (cts.IsCancellationRequested) return;
        Progress = 1;
    }

    // Settle from wherever the gesture stopped: run the rest of the way when
    // committing, or roll back to rest when the change is cancelled.
    public async Task SettleAsync(
        bool commit,
        Func<TimeSpan, CancellationToken, Task>? frameDelay = null,
        CancellationToken ct = default)
    {
        Cancel();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts = cts;
        Func<TimeSpan, CancellationToken, Task> delay = frameDelay ?? WaitNextFrameAsync;
        double from = Progress;
        double to = commit ? 1.0 : 0.0;
        // Distance to travel. When it is nearly zero, the target is set at once and no frames are
        // waited on.
        double remaining = Math.Abs(to - from);
        if (remaining < 0.0001)
        {
            Progress = to;
            return;
        }
        // Same timing rule as AnimateAsync. A settle from 0.3 back to 0 has remaining 0.3, giving
        // 0.135 s, which is raised to 0.14 s.
        double duration = Math.Max(0.14, 0.45 * remaining);
        var clock = Stopwatch.StartNew();
        // Frame cap with the same factor of eight as in AnimateAsync.
        int maxFrames = Math.Max(1, (int)Math.Round(duration / FrameInterval.TotalSeconds)) * 8;
        for (int i = 0; i < maxFrames; i++)
        {
            if (cts.IsCancellationRequested) return;
            double t = clock.Elapsed.TotalSeconds / duration;
            if (t >= 1) break;
            // Eases from the gesture position toward the target. This works in either direction
            // because (to - from) may be negative.
            Progress = from + (to - from) * EbookPageCurlGeometry.Ease(t);
            try
            {
                await delay(FrameInterval, cts.Token).ConfigureAwait(true);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
        if (cts.IsCancellationRequested) return;
        // Lands exactly on 0 or 1 after the eased steps, which stop short of t = 1.
        Progress = to;
    }

    private async Task WaitNextFrameAsync(TimeSpan fallback, CancellationToken ct)
    {
        // Without a TopLevel (control not attached) no animation frame can be requested, so a
        // plain timed delay stands in.
        var top = TopLevel.GetTopLevel(this);
        if (top == null)
        {
            await Task.Delay(fallback, ct).ConfigureAwait(true);
            return;
        }
        // Continuations run asynchronously, so the awaiting loop does not resume inside the frame
        // callback.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        top.RequestAnimationFrame(_ => tcs.TrySetResult());
        try
        {
            // A timeout is swallowed and the method simply returns, so the caller steps on by
            // clock. Cancellation still throws to the caller.
            await tcs.Task.WaitAsync(FrameTimeout, ct).ConfigureAwait(true);
        }
        catch (TimeoutException) { }
    }

    public void Cancel()
    {
        // Cancels before disposing, so an awaiting loop sees the cancellation. Calling this with
        // no running animation is harmless.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Source rectangle covering the whole bitmap in pixels, so each DrawImage scales the full page
    /// to its destination.
    /// </summary>
    private static Rect SourceRect(Bitmap bitmap) =>
        new(0, 0, bitmap.PixelSize.Width, bitmap.PixelSize.Height);

    public override void Render(DrawingContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Local coordinates from the control's own size; a control of one unit or less in either
        // direction draws nothing.
        var bounds = new Rect(Bounds.Size);
        if (bounds.Width <= 1 || bounds.Height <= 1)
            return;

        // Paper colour first, then the settled page across the whole control. Everything after
        // draws on top inside the clip.
        context.FillRectangle(_paperBrush, bounds);
        if (Before is { } settled)
            context.DrawImage(settled, SourceRect(settled), bounds);

        // A degenerate Region (one unit or less either way) falls back to the full bounds.
        var clip = Region.Width > 1 && Region.Height > 1 ? Region : bounds;
        using var _ = context.PushClip(clip);
        var center = clip.Center;
        // rot maps the tilted turn frame back to the screen, and rotInv maps the screen into it.
        // With Tilt = 0 both are identity.
        var rot = Rotation(center, -Tilt);
        var rotInv = Rotation(center, Tilt);
        // Corners of the clip expressed in the turn frame. Their X range is the extent of the page
        // along the turning axis, and their Y range its height.
        var quad = new[]
        {
            rotInv.Transform(clip.TopLeft),
            rotInv.Transform(clip.TopRight),
            rotInv.Transform(clip.BottomRight),
            rotInv.Transform(clip.BottomLeft),
        };
        double minTurn = double.MaxValue, maxTurn = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        foreach (var p in quad)
        {
            minTurn = Math.Min(minTurn, p.X);
            maxTurn = Math.Max(maxTurn, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }

        double fold = EbookPageCurlGeometry.FoldX(minTurn, maxTurn, Progress, Forward);
        var strips = EbookPageCurlGeometry.Strips(
            minTurn, maxTurn, Progress, Forward, RollStripCount, PeelStripCount);

        // Inside this transform, coordinates are in the turn frame: X runs along the turning axis
        // and the fold is a vertical line at x = fold.
        using (context.PushTransform(rot))
        {
            // Where the turn has uncovered the page beneath, paint it over
            // the paper colour.
            var reveal = Forward
                ? new Rect(fold, minY, Math.Max(0, maxTurn - fold), maxY - minY)
                : new Rect(minTurn, minY, Math.Max(0, fold - minTurn), maxY - minY);
            // Clips to the uncovered band in the turn frame. Pushing rotInv cancels rot, so After
            // lands upright on the control bounds and shows only through the band.
            if (reveal.Width > 0.5 && After is { } target)
            {
                using var __ = context.PushClip(reveal);
                context.FillRectangle(_paperBrush, reveal);
                using var ___ = context.PushTransform(rotInv);
                context.DrawImage(target, SourceRect(target), bounds);
            }

            // This return leaves Render entirely, so with no strips neither the shadows nor the
            // mesh path run.
            if (strips.Count == 0)
                return;

            int direction = Forward ? 1 : -1;

            // The leading edge of the curled paper. Going forward it is the largest strip DestMax
            // and never less than the fold; going backward it is the smallest DestMin.
            double shadowStart = fold;
            foreach (var strip in strips)
            {
                shadowStart = Forward
                    ? Math.Max(shadowStart, strip.DestMax)
                    : Math.Min(shadowStart, strip.DestMin);
            }
            // The leading-edge shadow falls away from the turning paper, in the turn direction.
            DrawEdgeShadow(context, shadowStart, direction, minY, maxY);

            // The curled page can also reach back past the fold; that edge
            // gets a matching shadow so the lifted page does not float on the
            // paper with a hard seam round it.
            double gutterStart = fold;
            foreach (var strip in strips)
            {
                gutterStart = Forward
                    ? Math.Min(gutterStart, strip.DestMin)
                    : Math.Max(gutterStart, strip.DestMax);
            }
            // A gutter shadow is drawn only if some strip reaches more than half a unit behind the
            // fold.
            if (Math.Abs(gutterStart - fold) > 0.5)
                DrawEdgeShadow(context, gutterStart, -direction, minY, maxY);

            // On the CPU-only path the curled paper is painted here, while rot is still pushed.
            if (!UseMesh)
                DrawCurledPaper(context, strips, quad, rot, rotInv, bounds);
        }

        // The mesh path paints with upright coordinates of its own (the
        // rotation rides in the vertex positions), so it must run on the
        // untransformed context; only its CPU fallback re-applies `rot`.
        if (UseMesh && !TryDrawCurledPaperMesh(context, strips, quad, rot, bounds))
        {
            // Fallback when the mesh cannot be drawn (no Skia, a missing page, no texture). The
            // CPU painter needs the turn frame, so rot is pushed again.
            using var ____ = context.PushTransform(rot);
            DrawCurledPaper(context, strips, quad, rot, rotInv, bounds);
        }
    }

    // A soft shadow along the visible edge of the page, fading outward.
    private static void DrawEdgeShadow(
        DrawingContext context, double edge, int outward, double vMin, double vMax)
    {
        // The band is 32 units wide, starting at the edge and extending outward. For outward = -1
        // and edge = 100 it covers x = 68..100.
        double width = 32;
        if (width <= 0.5 || vMax - vMin <= 0.5)
            return;
        var band = outward > 0
            ? new Rect(edge, vMin, width, vMax - vMin)
            : new Rect(edge - width, vMin, width, vMax - vMin);
        // Relative points make the gradient run across the band. It starts at alpha 42 black on
        // the edge side and fades to transparent outward.
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(outward > 0 ? 0 : 1, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(outward > 0 ? 1 : 0, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(42, 0, 0, 0), 0),
                new GradientStop(Colors.Transparent, 1),
            },
        };
        context.FillRectangle(brush, band);
    }

    private void DrawCurledPaper(
        DrawingContext context,
        IReadOnlyList<EbookCurlStrip> strips,
        Point[] quad,
        Matrix rot,
        Matrix rotInv,
        Rect bounds)
    {
        // Mirrors X about the horizontal centre of the bounds: x becomes Left + Right - x. With
        // bounds 0..800, x = 100 maps to 700. It is used to show the back of the paper.
        var flip = Matrix.CreateScale(-1, 1)
                   * Matrix.CreateTranslation(bounds.Left + bounds.Right, 0);
        var visible = new List<(EbookCurlStrip Strip, Point[] Outline)>(strips.Count);
        double band0 = double.MaxValue; // projected silhouette on destination
        double band1 = double.MinValue;
        double band2 = double.MaxValue;
        double band3 = double.MinValue;
        foreach (var strip in strips)
        {
            // Strips narrower than 0.02 units on screen are dropped, as are strips whose outline
            // falls outside the page.
            if (strip.DestMax - strip.DestMin <= 0.02)
                continue;

            var outline = Outline(quad, strip);
            if (outline == null)
                continue;

            visible.Add((strip, outline));
            // band0..band1 is the X extent of the visible strips and band2..band3 their Y extent.
            // Together they give the rectangle filled with paper under the silhouette.
            band0 = Math.Min(band0, strip.DestMin);
            band1 = Math.Max(band1, strip.DestMax);
            foreach (var p in outline)
            {
                band2 = Math.Min(band2, p.Y);
                band3 = Math.Max(band3, p.Y);
            }
        }

        if (visible.Count == 0)
            return;

        // Clip to the union of the visible strips rather than to one half of
        // the page, so the lifted page is drawn out to its real edge.
        var paper = Silhouette(visible);
        // Built only after at least one strip is visible, so none of the extremes is still at its
        // MaxValue or MinValue seed.
        var band = new Rect(band0, band2, band1 - band0, band3 - band2);
        PaintCurledPaper(
            context, visible, strips, paper, band, rotInv, bounds, flip);
    }

    private void PaintCurledPaper(
        DrawingContext context,
        List<(EbookCurlStrip Strip, Point[] Outline)> visible,
        IReadOnlyList<EbookCurlStrip> strips,
        StreamGeometry silhouette,
        Rect band,
        Matrix rotInv,
        Rect bounds,
        Matrix flip)
    {
        // The band's left and right bound the shade gradient drawn after the bitmaps.
        double minDest = band.Left;
        double maxDest = band.Right;
        using (context.PushGeometryClip(silhouette))
        {
            // Paper colour under the strips shows wherever a strip has no bitmap or no solvable
            // mapping.
            context.FillRectangle(_paperBrush, band);
            int i0 = 0;
            while (i0 < visible.Count)
            {
                var (strip0, _) = visible[i0];
                // Backside strips show the After page and front strips the Before page. A strip
                // whose page is null is left as bare paper.
                var onBack = strip0.Backside ? After : Before;
                if (onBack is not { } paper0)
                {
                    i0++;
                    continue;
                }

                (double Scale, double Offset)? affine = Affine(strip0);
                if (affine == null)
                {
                    i0++;
                    continue;
                }

                var dest = affine.Value;
                // Adjacent strips showing the same bitmap with the same map
                // are drawn together, clipped to the union of their outlines.
                var span = BoundsOf(visible[i0].Outline);
                int i = i0 + 1;
                // Extends the run while the next strip uses the same bitmap and the same scale and
                // offset, within 1e-9 and 1e-6. Each run costs one DrawImage instead of one per
                // strip.
                while (i < visible.Count && ReferenceEquals(
                    visible[i].Strip.Backside ? After : Before, onBack))
                {
                    var next = Affine(visible[i].Strip);
                    if (next == null)
                        break;
                    var match = next.Value;
                    if (Math.Abs(match.Scale - dest.Scale) >= 1e-9
                        || Math.Abs(match.Offset - dest.Offset) >= 1e-6)
                        break;
                    span = span.Union(BoundsOf(visible[i].Outline));
                    i++;
                }

                // The rectangular clip of the run works inside the silhouette clip already pushed,
                // so the draw is bounded by both.
                using (context.PushClip(span))
                {
                    // Undo the rotation, then map the source onto the
                    // destination projection; the backside is mirrored first.
                    var placement =
                        Matrix.CreateScale(dest.Scale, 1)
                        * Matrix.CreateTranslation(dest.Offset, 0);
                    // Matrices apply left to right. A screen point is mirrored first for the
                    // backside, then taken into the turn frame, then moved along X from source to
                    // destination. The outer rot carries the result back to the screen.
                    Matrix final = strip0.Backside
                        ? flip * rotInv * placement
                        : rotInv * placement;
                    using var ____ = context.PushTransform(final);
                    context.DrawImage(onBack, SourceRect(onBack), bounds);
                }
                i0 = i;
            }
        }
        // Shading goes on top of all the bitmap runs, through the same silhouette.
        DrawShade(context, strips, silhouette, minDest, maxDest);
    }

    // The strip's map from source to destination along the turning axis:
    // dest = Scale * source + Offset. Null when the source range is too small
    // to solve for it.
    private static (double Scale, double Offset)? Affine(EbookCurlStrip strip)
    {
        // Example: source 100..110 mapped to dest 200..190 gives scale -1 and offset 300, so dest
        // = 300 - source.
        double range = strip.SourceEnd - strip.SourceStart;
        if (Math.Abs(range) <= 1e-9)
            return null;
        double scale = (strip.DestEnd - strip.DestStart) / range;
        return (scale, strip.DestStart - scale * strip.SourceStart);
    }

    private static StreamGeometry Silhouette(
        List<(EbookCurlStrip Strip, Point[] Outline)> visible)
    {
        var geometry = new StreamGeometry();
        using var ctx = geometry.Open();
        // NonZero fill with every outline as its own closed figure makes the clip the union of the
        // strips, overlaps included.
        ctx.SetFillRule(FillRule.NonZero);
        foreach (var (_, o) in visible)
        {
            ctx.BeginFigure(o[0], true);
            for (int i = 1; i < o.Length; i++)
                ctx.LineTo(o[i], true);
            ctx.EndFigure(true);
        }
        return geometry;
    }

    // The strip's destination interval, widened by half a unit, with the
    // vertical extent the page has at each of its source boundaries.
    private static Point[]? Outline(Point[] quad, EbookCurlStrip strip)
    {
        // Vertical extent of the page quad at each of the strip's two source positions. For an
        // untilted page both are the clip's top and bottom.
        var (minA, maxA) = VerticalSpan(quad, strip.SourceStart);
        var (minB, maxB) = VerticalSpan(quad, strip.SourceEnd);
        // A boundary outside the page borrows the other boundary's extent.
        if (maxA < minA) (minA, maxA) = (minB, maxB);
        if (maxB < minB) (minB, maxB) = (minA, maxA);
        // When both boundaries lie outside the page, both stay at the (0, -1) sentinel, and the
        // negative height rejects the strip.
        if (maxA - minA <= 0.02 || maxB - minB <= 0.02)
            return null;

        // Widen on both sides so neighbouring strips overlap, and keep the
        // corners in winding order whichever way the strip maps.
        int direction = strip.DestEnd >= strip.DestStart ? 1 : -1;
        // Example: DestStart 200, DestEnd 190 gives direction -1, so tA = 200.5 and tB = 189.5.
        // Since tA > tB, the second ordering is returned, starting from x = 189.5.
        double tA = strip.DestStart - 0.5 * direction;
        double tB = strip.DestEnd + 0.5 * direction;
        return tA <= tB
            ? [new Point(tA, minA), new Point(tB, minB), new Point(tB, maxB), new Point(tA, maxA)]
            : [new Point(tB, minB), new Point(tA, minA), new Point(tA, maxA), new Point(tB, maxB)];
    }

    /// <summary>
    /// Axis-aligned bounding box of an outline, used to clip a run of strips.
    /// </summary>
    private static Rect BoundsOf(Point[] outline)
    {
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        foreach (var p in outline)
        {
            minX = Math.Min(minX, p.X);
            maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y);
            maxY = Math.Max(maxY, p.Y);
        }
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    private const int ShadeSamples = 96;

    /// <summary>
    /// 256 shared brushes, one per alpha byte, created on first use. Shade 0.5 gives 255 × 0.5 =
    /// 127.5, truncated to key 127.
    /// </summary>
    private static readonly IBrush[] ShadeBrushes = new IBrush[256];

    private static IBrush ShadeBrush(double shade)
    {
        byte key = (byte)Math.Clamp(255 * shade, 0, 255);
        return ShadeBrushes[key] ??= new ImmutableSolidColorBrush(
            Color.FromArgb(key, 0, 0, 0));
    }

    // One gradient sampled from the strips' shade, filled through the
    // silhouette.
    private static void DrawShade(
        DrawingContext context,
        IReadOnlyList<EbookCurlStrip> strips,
        StreamGeometry silhouette,
        double bandLo,
        double bandHi)
    {
        // bandLo..bandHi is the X extent of the visible strips in the turn frame; a span of half a
        // unit or less gets no shade.
        double span = bandHi - bandLo;
        if (span <= 0.5)
            return;

        var shade = new double[ShadeSamples];
        bool any = false;
        foreach (var strip in strips)
        {
            // Maps the strip's X range onto the 96 samples. With band 0..960 and a strip at
            // 100..200, lo = 10 and hi = 20, so samples 10 through 19 take its shade. A later
            // strip overwrites an earlier one where they overlap.
            int lo = (int)Math.Floor((strip.DestMin - bandLo) / span * ShadeSamples);
            int hi = (int)Math.Ceiling((strip.DestMax - bandLo) / span * ShadeSamples);
            for (int i = Math.Max(0, lo); i < Math.Min(ShadeSamples, hi); i++)
                shade[i] = strip.Shade;
            // If no strip's shade reaches 0.004, drawing is skipped.
            any |= strip.Shade > 0.004;
        }
        if (!any)
            return;

        // Absolute points in the turn frame give a horizontal gradient from bandLo to bandHi. Each
        // stop sits at the centre of its sample, at (i + 0.5) / 96.
        var brush = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(bandLo, 0, RelativeUnit.Absolute),
            EndPoint = new RelativePoint(bandHi, 0, RelativeUnit.Absolute),
        };
        for (int i = 0; i < ShadeSamples; i++)
        {
            byte alpha = (byte)Math.Clamp(255 * shade[i], 0, 255);
            brush.GradientStops.Add(new GradientStop(
                Color.FromArgb(alpha, 0, 0, 0), (i + 0.5) / ShadeSamples));
        }
        context.DrawGeometry(brush, null, silhouette);
    }

    private static (double Min, double Max) VerticalSpan(Point[] quad, double u)
    {
        // Intersects the vertical line x = u with each edge of the quad and keeps the lowest and
        // highest crossing. An edge parallel to the line adds both of its endpoints.
        double min = double.MaxValue, max = double.MinValue;
        for (int i = 0; i < quad.Length; i++)
        {
            var a = quad[i];
            var b = quad[(i + 1) % quad.Length];
            if (u < Math.Min(a.X, b.X) || u > Math.Max(a.X, b.X))
                continue;
            double dx = b.X - a.X;
            if (Math.Abs(dx) < 1e-9)
            {
                min = Math.Min(min, Math.Min(a.Y, b.Y));
                max = Math.Max(max, Math.Max(a.Y, b.Y));
            }
            else
            {
                double y = a.Y + (b.Y - a.Y) * (u - a.X) / dx;
                min = Math.Min(min, y);
                max = Math.Max(max, y);
            }
        }
        // (0, -1) marks a position outside the quad. Callers detect it as max < min.
        return min > max ? (0, -1) : (min, max);
    }

    private static Matrix Rotation(Point centre, double radians)
    {
        // Turns about the centre by moving it to the origin, rotating, and moving back. Matrices
        // apply left to right. A near-zero angle returns Identity.
        if (Math.Abs(radians) < 1e-9)
            return Matrix.Identity;
        return Matrix.CreateTranslation(-centre.X, -centre.Y)
               * Matrix.CreateRotation(radians)
               * Matrix.CreateTranslation(centre.X, centre.Y);
    }

    // --- mesh paint path -------------------------------------------------
    //
    // Draws the curled page as triangle meshes straight from the page
    // bitmaps through Skia, one mesh per run of strips showing the same side
    // of the paper. The shade is carried in the vertex colours.

    private static bool SkiaAvailable => _skiaProbe;
    /// <summary>
    /// Starts true and is set to false for good, for every instance, the first time a mesh
    /// operation finds no Skia lease. Every later render then uses the CPU path.
    /// </summary>
    private static bool _skiaProbe = true;

    // One strip ready for the mesh: its two boundaries in destination and
    // source coordinates, the vertical extent at each, its shade and which
    // side of the paper it shows.
    private readonly record struct StripSpan(
        double DestA, double DestB, double SourceA, double SourceB,
        double LoA, double HiA, double LoB, double HiB,
        double Shade, bool Backside);

    private bool TryDrawCurledPaperMesh(
        DrawingContext context,
        IReadOnlyList<EbookCurlStrip> strips,
        Point[] quad,
        Matrix rot,
        Rect bounds)
    {
        // The mesh path needs both pages, since one texture is sampled for each side of the paper.
        if (!SkiaAvailable || Before is not { } front || After is not { } back)
            return false;

        // Any false return below makes Render fall back to the CPU painter for this frame.
        var spans = Spans(quad, strips);
        if (spans.Count == 0)
            return false;

        var flip = Matrix.CreateScale(-1, 1)
                   * Matrix.CreateTranslation(bounds.Left + bounds.Right, 0);
        var runs = BuildRuns(spans, rot, flip, front, back, bounds);
        if (runs.Count == 0)
            return false;

        // Reuses the cached texture when the bitmap reference is unchanged, and rebuilds it
        // otherwise.
        var frontTexture = Texture(front, ref _frontKey, ref _frontTexture);
        var backTexture = Texture(back, ref _backKey, ref _backTexture);
        if (frontTexture == null || backTexture == null)
            return false;

        // Positions are already on screen, so the operation is queued on the untransformed context
        // and runs later with a Skia canvas.
        context.Custom(new MeshOperation(
            MeshBounds(runs), runs, frontTexture, backTexture));
        return true;
    }

    private static Rect MeshBounds(List<MeshRun> runs)
    {
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;
        foreach (var run in runs)
            foreach (var p in run.Positions)
            {
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
        // Bounds of every vertex, widened by one unit each side. A degenerate set gives an empty
        // rect.
        return maxX > minX && maxY > minY
            ? new Rect(minX - 1, minY - 1, maxX - minX + 2, maxY - minY + 2)
            : default;
    }

    private static List<StripSpan> Spans(
        Point[] quad, IReadOnlyList<EbookCurlStrip> strips)
    {
        var spans = new List<StripSpan>(strips.Count);
        foreach (var strip in strips)
        {
            // Applies the same rejections as the CPU path (too narrow, no source range, no outline
            // height), and also rejects a scale of almost zero.
            if (strip.DestMax - strip.DestMin <= 0.02)
                continue;
            double range = strip.SourceEnd - strip.SourceStart;
            if (Math.Abs(range) <= 1e-9)
                continue;
            double scale = (strip.DestEnd - strip.DestStart) / range;
            if (Math.Abs(scale) <= 1e-12)
                continue;

            var (lo0, hi0) = VerticalSpan(quad, strip.SourceStart);
            var (lo1, hi1) = VerticalSpan(quad, strip.SourceEnd);
            // A boundary outside the page borrows the other boundary's extent.
            if (hi0 < lo0) (lo0, hi0) = (lo1, hi1);
            if (hi1 < lo1) (lo1, hi1) = (lo0, hi0);
            if (hi0 - lo0 <= 0.02 || hi1 - lo1 <= 0.02)
                continue;

            spans.Add(new StripSpan(
                strip.DestStart, strip.DestEnd, strip.SourceStart, strip.SourceEnd,
                lo0, hi0, lo1, hi1,
                strip.Shade, strip.Backside));
        }
        return spans;
    }

    private static List<MeshRun> BuildRuns(
        List<StripSpan> spans,
        Matrix rot,
        Matrix flip,
        Bitmap before,
        Bitmap after,
        Rect bounds)
    {
        // The shade at each boundary between strips is the mean of the two
        // strips beside it; the outer boundaries take their strip's own shade.
        var shade = new double[spans.Count + 1];
        // Callers pass at least one span. Example: shades 0.2, 0.4, 0.6 give boundary shades 0.2,
        // 0.3, 0.5, 0.6.
        shade[0] = spans[0].Shade;
        shade[^1] = spans[^1].Shade;
        for (int i = 1; i < spans.Count; i++)
            shade[i] = 0.5 * (spans[i - 1].Shade + spans[i].Shade);

        var runs = new List<MeshRun>(2);
        int start = 0;
        // Runs to i == Count so that the final run of same-side spans is flushed. A run closes
        // wherever Backside changes.
        for (int i = 0; i <= spans.Count; i++)
        {
            if (i < spans.Count && spans[i].Backside == spans[start].Backside)
                continue;

            var onBack = spans[start].Backside;
            var face = onBack ? after : before;
            // Texture coordinates are in bitmap pixels, scaled from layout
            // units by the bitmap's pixel size over the bounds.
            double overlayWidth = bounds.Width > 0 ? face.PixelSize.Width / bounds.Width : 1;
            double overlayHeight = bounds.Height > 0 ? face.PixelSize.Height / bounds.Height : 1;
            double textureWidth = overlayWidth;
            double textureHeight = overlayHeight;

            int count = i - start;
            var positions = new SKPoint[count * 6];
            var uvs = new SKPoint[count * 6];
            var colors = new SKColor[count * 6];
            for (int k = 0; k < count; k++)
            {
                var span = spans[start + k];
                double shadeA = shade[start + k];
                double shadeB = shade[start + k + 1];

                var (topDest, topUv) = Vertex(
                    span.DestA, span.SourceA, span.LoA, rot, flip,
                    onBack, textureWidth, textureHeight);
                var (bottomDest, bottomUv) = Vertex(
                    span.DestA, span.SourceA, span.HiA, rot, flip,
                    onBack, textureWidth, textureHeight);
                var (topDest2, topUv2) = Vertex(
                    span.DestB, span.SourceB, span.LoB, rot, flip,
                    onBack, textureWidth, textureHeight);
                var (bottomDest2, bottomUv2) = Vertex(
                    span.DestB, span.SourceB, span.HiB, rot, flip,
                    onBack, textureWidth, textureHeight);

                var colorA = Shade(shadeA);
                var colorB = Shade(shadeB);
                // Two triangles per strip, (topA, topB, bottomB) and (topA, bottomB, bottomA).
                // Positions, texture coordinates and colours share the same index.
                int v = k * 6;
                positions[v] = topDest;
                positions[v + 1] = topDest2;
                positions[v + 2] = bottomDest2;
                positions[v + 3] = topDest;
                positions[v + 4] = bottomDest2;
                positions[v + 5] = bottomDest;
                uvs[v] = topUv;
                uvs[v + 1] = topUv2;
                uvs[v + 2] = bottomUv2;
                uvs[v + 3] = topUv;
                uvs[v + 4] = bottomUv2;
                uvs[v + 5] = bottomUv;
                // A-boundary vertices take the A shade and B-boundary vertices the B shade, so the
                // darkening blends smoothly across the strip.
                colors[v] = colorA;
                colors[v + 1] = colorB;
                colors[v + 2] = colorB;
                colors[v + 3] = colorA;
                colors[v + 4] = colorB;
                colors[v + 5] = colorA;
            }

            runs.Add(new MeshRun(onBack, positions, uvs, colors));
            start = i;
        }
        return runs;
    }

    internal readonly record struct MeshRun(
        bool Backside, SKPoint[] Positions, SKPoint[] TexCoords, SKColor[] Colors);

    // A boundary point's position on screen, and its texture coordinate: the
    // same point at its source position, mirrored on the backside, scaled
    // to bitmap pixels.
    private static (SKPoint Dest, SKPoint Uv) Vertex(
        double dest,
        double source,
        double v,
        Matrix rot,
        Matrix flip,
        bool backside,
        double texWidth,
        double texHeight)
    {
        // Screen position: the destination point taken out of the turn frame, because the mesh
        // draws on the untransformed context.
        var projected = rot.Transform(new Point(dest, v));
        // Texture point: the same page point at its flat source position, rotated back to screen
        // layout coordinates. It is mirrored on the backside, like the CPU path's flip.
        var turned = rot.Transform(new Point(source, v));
        if (backside)
            turned = flip.Transform(turned);
        return (
            new SKPoint((float)projected.X, (float)projected.Y),
            new SKPoint(
                (float)(turned.X * texWidth), (float)(turned.Y * texHeight)));
    }

    private static SKColor Shade(double shade)
    {
        // The strip mask is black with alpha == shade: out alpha = shade,
        // out rgb = 255 * (1 - shade).
        byte k = (byte)Math.Clamp(255 * (1 - shade), 0, 255);
        // Drawn with Modulate, the grey multiplies the page colour. Shade 0.25 gives k = 191,
        // about 75 % brightness.
        return new SKColor(k, k, k, 255);
    }

    internal sealed class MeshTexture
    {
        private SKBitmap _pixels;
        /// <summary>
        /// References held by the layer cache and by each queued MeshOperation. The image and pixel
        /// copy are disposed when the count falls to zero.
        /// </summary>
        private int _refs;

        public MeshTexture(SKImage image, SKBitmap pixels)
        {
            Image = image;
            _pixels = pixels;
            _refs = 1; // owned by the layer cache until it invalidates
        }

        public SKImage Image { get; }

        public bool Released => Volatile.Read(ref _refs) <= 0;

        public MeshTexture AddRef()
        {
            Interlocked.Increment(ref _refs);
            return this;
        }

        public void Release()
        {
            // Only the release that brings the count to zero disposes. The image wraps the pixels,
            // so both are disposed together.
            if (Interlocked.Decrement(ref _refs) != 0)
                return;
            Image.Dispose();
            _pixels.Dispose();
        }
    }

    /// <summary>
    /// Carries one frame's meshes to the renderer. Its texture references keep the images alive
    /// even if the layer replaces its cache before the draw runs.
    /// </summary>
    private sealed class MeshOperation : ICustomDrawOperation
    {
        private readonly Rect _bounds;
        private readonly List<MeshRun> _runs;
        private readonly MeshTexture _front;
        private readonly MeshTexture _back;
        private int _disposed;

        public MeshOperation(
            Rect bounds,
            List<MeshRun> runs,
            MeshTexture front,
            MeshTexture back)
        {
            _bounds = bounds;
            _runs = runs;
            _front = front.AddRef();
            _back = back.AddRef();
        }

        public Rect Bounds => _bounds;

        public bool HitTest(Point p) => false;

        /// <summary>
        /// Reference equality makes every frame's operation distinct from the last.
        /// </summary>
        public bool Equals(ICustomDrawOperation? other) => ReferenceEquals(this, other);

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose release the textures, so each
            // reference is dropped once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            _front.Release();
            _back.Release();
        }

        public void Render(ImmediateDrawingContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            var feature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
            if (feature == null)
            {
                // Without a Skia lease nothing is drawn this frame, and later renders take the CPU
                // path.
                _skiaProbe = false;
                return;
            }

            using var lease = feature.Lease();
            using var paint = new SKPaint { IsAntialias = false };
            var sampling = SKFilterQuality.Medium.ToSamplingOptions();
            foreach (var run in _runs)
            {
                // Clamp tiling repeats the edge pixels for texture coordinates that fall just
                // outside the bitmap.
                using var shader = SKShader.CreateImage(
                    (run.Backside ? _back : _front).Image,
                    SKShaderTileMode.Clamp,
                    SKShaderTileMode.Clamp,
                    sampling);
                paint.Shader = shader;
                lease.SkCanvas.DrawVertices(
                    SKVertexMode.Triangles,
                    run.Positions,
                    run.TexCoords,
                    run.Colors,
                    SKBlendMode.Modulate,
                    null,
                    paint);
                // The paint's shader is detached before the using scope disposes it at the end of
                // the iteration.
                paint.Shader = null;
            }
        }
    }

    // Textures cached per page bitmap: the page bitmaps stay the same for a
    // whole turn, so each is uploaded once per turn rather than every frame.
    private Bitmap? _frontKey;
    private MeshTexture? _frontTexture;
    private Bitmap? _backKey;
    private MeshTexture? _backTexture;
    private Color _paperColor = Colors.White;
    private IBrush _paperBrush = new ImmutableSolidColorBrush(Colors.White);

    // Drops the cached page textures.
    internal void ReleaseMeshCache()
    {
        // Drops the cache's reference only. A texture still held by a queued draw operation lives
        // until that operation is disposed.
        _frontTexture?.Release();
        _backTexture?.Release();
        _frontTexture = null;
        _frontKey = null;
        _backTexture = null;
        _backKey = null;
    }

    private static MeshTexture? Texture(
        Bitmap source, ref Bitmap? key, ref MeshTexture? texture)
    {
        // Cache hit only for the very same bitmap instance. A new bitmap, even one with equal
        // pixels, is copied again.
        if (ReferenceEquals(key, source) && texture != null)
            return texture;

        // The old texture's cache reference is dropped before building, so any failure below
        // leaves the cache empty and the method returns null.
        texture?.Release();
        texture = null;
        key = null;

        try
        {
            var pixelSize = source.PixelSize;
            if (pixelSize.Width <= 0 || pixelSize.Height <= 0)
                return null;

            var format = new SKImageInfo(
                pixelSize.Width,
                pixelSize.Height,
                ColorType(source),
                AlphaType(source));

            // Copy the bitmap's pixels into an immutable SKBitmap and wrap it
            // as an image; the texture keeps both alive until released.
            var pixels = new SKBitmap();
            if (!pixels.TryAllocPixels(format))
            {
                pixels.Dispose();
                return null;
            }

            // Copies into a buffer that matches the bitmap's own pixel format and alpha type, so
            // no conversion happens here.
            source.CopyPixels(
                new PixelRect(0, 0, pixelSize.Width, pixelSize.Height),
                pixels.GetPixels(),
                format.BytesSize,
                format.RowBytes);
            // Marking the pixels immutable lets SKImage.FromBitmap share them.
            pixels.SetImmutable();

            var image = SKImage.FromBitmap(pixels);
            if (image == null)
            {
                pixels.Dispose();
                return null;
            }

            texture = new MeshTexture(image, pixels);
            key = source;
            return texture;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static SKColorType ColorType(Bitmap source)
    {
        if (source.Format is { } format)
        {
            if (format == PixelFormat.Bgra8888)
                return SKColorType.Bgra8888;
            if (format == PixelFormat.Rgba8888)
                return SKColorType.Rgba8888;
            if (format == PixelFormat.Rgb565)
                return SKColorType.Rgb565;
        }
        // Formats other than these three, or no reported format, use Skia's platform colour type.
        return SKImageInfo.PlatformColorType;
    }

    private static SKAlphaType AlphaType(Bitmap source)
    {
        // An unknown alpha format is treated as premultiplied.
        return source.AlphaFormat switch
        {
            AlphaFormat.Unpremul => SKAlphaType.Unpremul,
            AlphaFormat.Opaque => SKAlphaType.Opaque,
            AlphaFormat.Premul => SKAlphaType.Premul,
            _ => SKAlphaType.Premul,
        };
    }
}
