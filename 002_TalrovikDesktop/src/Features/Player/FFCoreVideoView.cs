/*
 * Shows frames pushed from a worker thread. PushFrame converts each frame into a BGRA back buffer
 * under a lock and posts at most one Present to the UI thread. Present copies the newest buffer
 * into a WriteableBitmap and invalidates, so frames that arrive before it runs only overwrite the
 * buffer. Render scales the bitmap by gravity and draws the latest bitmap subtitle under the
 * picture while the last frame timestamp is within the cue's end.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// FFCore 引擎的画面控件（<see cref="IVideoFrameSink"/>）：取帧线程推来的帧先拷进后台缓冲，
/// 再在 UI 线程写入 <see cref="WriteableBitmap"/> 并按填充方式绘制；位图字幕叠在画面下方。
/// </summary>
public sealed class FFCoreVideoView : Control, IVideoFrameSink
{
    /// <summary>
    /// Guards the back buffer fields and _postQueued, which the pushing thread and the UI thread
    /// share.
    /// </summary>
    private readonly object _gate = new();
    private byte[]? _back;
    private int _backW, _backH;
    /// <summary>
    /// True while the back buffer holds a frame not yet copied to the bitmap.
    /// </summary>
    private bool _backDirty;
    private bool _postQueued;
    private WriteableBitmap? _bitmap;
    private WriteableBitmap? _subtitle;
    private double _subtitleEnd;
    private PlayerVideoGravity _gravity;
    /// <summary>
    /// Starts at -1 and returns to -1 on Clear; each Present that copies a frame adds one.
    /// </summary>
    private long _presented = -1;
    private double _lastPts = double.NaN;

    public ColorEQ? ColorFilters { get; private set; }

    public long PresentedFrameCount => Interlocked.Read(ref _presented);

    public double LastPresentedPtsSeconds => Volatile.Read(ref _lastPts);

    public unsafe void PushFrame(VideoFrameData frame)
    {
        if (frame.Width <= 0 || frame.Height <= 0) return;
        lock (_gate)
        {
            // Four bytes per pixel; a 1920×1080 frame needs 8,294,400 bytes. The buffer is
            // reallocated only when this size changes.
            int size = frame.Width * frame.Height * 4;
            if (_back is null || _back.Length != size) _back = new byte[size];
            // The row stride is passed as width × 4, so the buffer holds tightly packed rows.
            fixed (byte* p = _back) RawFrameConverter.WriteFrameInto(frame, (IntPtr)p, frame.Width * 4);
            _backW = frame.Width;
            _backH = frame.Height;
            _backDirty = true;
            Volatile.Write(ref _lastPts, frame.PtsSec);
            // When a Present is already queued, only the buffer is replaced, and that pending
            // Present shows the newest frame.
            if (_postQueued) return;
            _postQueued = true;
        }
        Dispatcher.UIThread.Post(Present, DispatcherPriority.Render);
    }

    private void Present()
    {
        lock (_gate)
        {
            _postQueued = false;
            if (!_backDirty || _back is null) return;
            // The bitmap is recreated only when the frame size changes.
            if (_bitmap is null || _bitmap.PixelSize.Width != _backW || _bitmap.PixelSize.Height != _backH)
            {
                _bitmap?.Dispose();
                _bitmap = new WriteableBitmap(new Avalonia.PixelSize(_backW, _backH), new Vector(96, 96),
                    Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);
            }
            using (ILockedFramebuffer fb = _bitmap.Lock())
            {
                // The copy goes row by row because the framebuffer's RowBytes may be larger than
                // width × 4.
                for (int row = 0; row < _backH; row++)
                    System.Runtime.InteropServices.Marshal.Copy(_back, row * _backW * 4, fb.Address + row * fb.RowBytes, _backW * 4);
            }
            _backDirty = false;
        }
        Interlocked.Increment(ref _presented);
        InvalidateVisual();
    }

    public void PushSubtitleBitmap(SubtitleCueData cue)
    {
        if (cue.Bitmap is not { } data || cue.BitmapWidth <= 0 || cue.BitmapHeight <= 0) return;
        Dispatcher.UIThread.Post(() =>
        {
            var bmp = new WriteableBitmap(new Avalonia.PixelSize(cue.BitmapWidth, cue.BitmapHeight), new Vector(96, 96),
                Avalonia.Platform.PixelFormat.Bgra8888, AlphaFormat.Premul);
            using (ILockedFramebuffer fb = bmp.Lock())
            {
                // Uses the cue's stride when given; otherwise it assumes packed rows of width × 4.
                int stride = cue.BitmapStride > 0 ? cue.BitmapStride : cue.BitmapWidth * 4;
                for (int row = 0; row < cue.BitmapHeight; row++)
                    System.Runtime.InteropServices.Marshal.Copy(data, row * stride, fb.Address + row * fb.RowBytes, cue.BitmapWidth * 4);
            }
            _subtitle?.Dispose();
            _subtitle = bmp;
            _subtitleEnd = cue.EndSec;
            InvalidateVisual();
        });
    }

    public void SetVideoGravity(PlayerVideoGravity gravity)
    {
        _gravity = gravity;
        InvalidateVisual();
    }

    public void SetColorFilters(ColorEQ? filters) => ColorFilters = filters;

    /// <summary>
    /// Discards a frame not yet presented; the frame already on screen stays.
    /// </summary>
    public void DropPendingFrames()
    {
        lock (_gate) _backDirty = false;
    }

    public void Clear()
    {
        lock (_gate)
        {
            _backDirty = false;
            _back = null;
        }
        // Bitmaps are disposed on the UI thread, where Render reads them.
        Dispatcher.UIThread.Post(() =>
        {
            _bitmap?.Dispose();
            _bitmap = null;
            _subtitle?.Dispose();
            _subtitle = null;
            Interlocked.Exchange(ref _presented, -1);
            InvalidateVisual();
        });
    }

    public override void Render(DrawingContext context)
    {
        var bounds = new Rect(Bounds.Size);
        context.FillRectangle(Brushes.Black, bounds);
        if (_bitmap is not { } bmp) return;
        var src = new Rect(0, 0, bmp.PixelSize.Width, bmp.PixelSize.Height);
        // Stretch takes the larger ratio, so the picture covers the control and is clipped; other
        // modes fit inside. For example, 1920×1080 in 800×600 fits at 0.4167 (800×450, centered 75
        // px down), while stretch uses 0.5556 (about 1067×600, clipped).
        double scale = _gravity == PlayerVideoGravity.Stretch
            ? Math.Max(bounds.Width / src.Width, bounds.Height / src.Height)
            : Math.Min(bounds.Width / src.Width, bounds.Height / src.Height);
        var size = new Size(src.Width * scale, src.Height * scale);
        var dest = new Rect(new Point((bounds.Width - size.Width) / 2, (bounds.Height - size.Height) / 2), size);
        using (context.PushClip(bounds))
            context.DrawImage(bmp, src, dest);
        // The subtitle uses the same scale and sits 8 px above the bottom of the picture. It is
        // drawn when no timestamp exists yet or the last pushed timestamp has not passed the cue's
        // end.
        if (_subtitle is { } sub && (!double.IsFinite(_lastPts) || _lastPts <= _subtitleEnd))
        {
            var sSize = new Size(sub.PixelSize.Width * scale, sub.PixelSize.Height * scale);
            context.DrawImage(sub, new Rect(0, 0, sub.PixelSize.Width, sub.PixelSize.Height),
                new Rect(new Point((bounds.Width - sSize.Width) / 2, dest.Bottom - sSize.Height - 8), sSize));
        }
    }
}
