/*
 * Wraps one native ff_core playback session in a SafeHandle and turns each native export into a
 * managed call that returns plain values or managed copies. Create registers the native library,
 * then stores the pointer that ffcore_create returns; a zero pointer leaves the handle invalid.
 * Many calls run inside a lease: a reference is added before the native call and dropped after it,
 * so a Dispose that arrives meanwhile only destroys the session once the call returns. Many
 * wrappers catch EntryPointNotFoundException and return a neutral value, so a native library that
 * lacks that export still works. Static helpers call EnsureRegistered themselves and need no
 * session.
 */
using System.Runtime.InteropServices;

namespace Zalbelor.Net.Player.Native;

/// <summary>
/// ff_core 会话句柄的 SafeHandle 封装。
/// </summary>
internal sealed partial class FFCoreHandle : SafeHandle
{
    private const int FrameBufferSets = 3;

    private readonly byte[][][] _frameBufs = new byte[FrameBufferSets][][];
    private FFCoreRefreshRegistration? _refresh;

    private int _frameBufSet;

    internal FFCoreHandle()
        : base(IntPtr.Zero, ownsHandle: true)
    {
    }

    /// <summary>
    /// Registration runs before the first P/Invoke. SetHandle takes whatever ffcore_create returns,
    /// so a zero result gives a handle whose IsInvalid is true rather than an exception.
    /// </summary>
    internal static FFCoreHandle Create()
    {
        NativeLibraryLoader.EnsureRegistered();
        var h = new FFCoreHandle();
        h.SetHandle(FFCoreNative.ffcore_create());
        return h;
    }

    /// <summary>
    /// SafeHandle relies on this to skip ReleaseHandle, so ffcore_destroy is never called with a
    /// zero pointer.
    /// </summary>
    public override bool IsInvalid => handle == IntPtr.Zero;

    /// <summary>安装/替换 URL 刷新回调；handler 为 null 时只移除现有回调。</summary>
    internal void SetRefreshUrlHandler(RefreshUrlHandler? handler)
    {
        // The previous registration is disposed before anything else, so a null handler or an
        // invalid handle leaves no callback installed at all.
        _refresh?.Dispose();
        _refresh = null;
        if (handler is null || IsInvalid) return;
        // The registration receives the raw pointer without a lease, which is why the invalid
        // check comes first.
        _refresh = new FFCoreRefreshRegistration(handle, handler);
    }

    /// <summary>更换后续流请求使用的 cookie。</summary>
    internal void SetStreamCookie(string cookie)
    {
        if (IsInvalid) return;
        WithLease(h => FFCoreNative.ffcore_set_cookie(h, cookie));
    }

    /// <summary>
    /// SafeHandle calls this once, after the last DangerousRelease when leases are still open, so
    /// no leased native call can be running while the session is destroyed.
    /// </summary>
    protected override bool ReleaseHandle()
    {
        // 先取消刷新回调。
        _refresh?.Dispose();
        _refresh = null;
        FFCoreNative.ffcore_destroy(handle);
        return true;
    }

    /// <summary>Dispose 与其它线程的 P/Invoke 调用之间的竞态：引用计数令 native 调用期间的 Dispose
    /// 推迟到最后一次 DangerousRelease 时才触发 ReleaseHandle。</summary>
    private bool TryLease()
    {
        var ok = false;
        try
        {
            // DangerousAddRef throws ObjectDisposedException once the handle is closed. The catch
            // turns that into false, so callers return their fallback instead of touching a
            // destroyed session.
            DangerousAddRef(ref ok);
        }
        catch (ObjectDisposedException)
        {
            ok = false;
        }
        return ok;
    }

    private void EndLease() => DangerousRelease();

    /// <summary>
    /// Runs fn with the raw pointer while the reference is held; if the lease fails, fn never runs
    /// and fallback is returned. The finally block always balances the AddRef, even when fn throws.
    /// </summary>
    private T WithLease<T>(T fallback, Func<IntPtr, T> fn)
    {
        if (!TryLease()) return fallback;
        try { return fn(handle); }
        finally { EndLease(); }
    }

    /// <summary>
    /// This is the void form of the lease: when the handle is already disposed, the action is
    /// skipped without any error.
    /// </summary>
    private void WithLease(Action<IntPtr> fn)
    {
        if (!TryLease()) return;
        try { fn(handle); }
        finally { EndLease(); }
    }

    #region 静态（不依赖会话）

    /// <summary>静态 API（非会话方法），同样要先 EnsureRegistered。</summary>
    internal static string Version()
    {
        NativeLibraryLoader.EnsureRegistered();
        return FFCoreNative.Version();
    }

    internal static void SetLogPath(string? path)
    {
        NativeLibraryLoader.EnsureRegistered();
        FFCoreNative.ffcore_set_log_path(path);
    }

    #endregion

    #region 会话方法

    internal string? LastError() => WithLease<string?>(null, h => FFCoreNative.LastError(h));

    /// <summary>
    /// Each optional string is marshalled to a UTF-8 copy in CoTaskMem, and null or empty becomes a
    /// zero pointer. Booleans become 1 or 0 in the options struct. The struct lives on the stack
    /// and its address is passed to ffcore_open. The result code from ffcore_open is returned
    /// unchanged.
    /// </summary>
    internal unsafe int Open(
        string url, string? userAgent = null, string? cookie = null, string? referer = null,
        double startAt = 0.0, bool readahead = false, bool discIso = false, string? cachePath = null,
        long cacheCapBytes = 0, long probesize = 0, long analyzeduration = 0, long rwTimeout = 0,
        bool forceSwDecode = false, long adapterLuid = 0, bool cacheReadonly = false,
        bool httpPersistent = false, bool preferSacd = false)
    {
        var ua = MarshalUtf8(userAgent);
        var ck = MarshalUtf8(cookie);
        var rf = MarshalUtf8(referer);
        var cp = MarshalUtf8(cachePath);
        try
        {
            var opts = new FFOpenOptions
            {
                user_agent = ua,
                cookie = ck,
                referer = rf,
                start_at = startAt,
                readahead = readahead ? 1 : 0,
                adapter_luid = adapterLuid,
                cache_path = cp,
                is_iso = discIso ? 1 : 0,
                prefer_sacd = preferSacd ? 1 : 0,
                cache_cap_bytes = cacheCapBytes,
                probesize = probesize,
                analyzeduration = analyzeduration,
                rw_timeout = rwTimeout,
                force_sw_decode = forceSwDecode ? 1 : 0,
                cache_readonly = cacheReadonly ? 1 : 0,
                http_persistent = httpPersistent ? 1 : 0
            };
            return FFCoreNative.ffcore_open(handle, url, &opts);
        }
        finally
        {
            FreeUtf8(ua);
            FreeUtf8(ck);
            FreeUtf8(rf);
            FreeUtf8(cp);
        }
    }

    /// <summary>会话无关的缓存打洞：成功返回 true；库或符号缺失时返回 false。</summary>
    internal static bool PunchFile(string path, long offset, long length)
    {
        NativeLibraryLoader.EnsureRegistered();
        // A native result of 0 counts as success; any other code maps to false, the same as a
        // missing library or export.
        try { return FFCoreNative.ffcore_punch_file(path, offset, length) == 0; }
        catch (DllNotFoundException) { return false; }       // 动态库缺失
        catch (EntryPointNotFoundException) { return false; } // 旧版库无此符号
    }

    internal void CloseMedia() => FFCoreNative.ffcore_close(handle);

    internal void DetachIo() => FFCoreNative.ffcore_detach_io(handle);

    internal double DurationSec() => WithLease(0.0, h => FFCoreNative.ffcore_duration_sec(h));

    internal bool HasVideo() => WithLease(false, h => FFCoreNative.ffcore_has_video(h) != 0);

    internal bool HasAudio() => WithLease(false, h => FFCoreNative.ffcore_has_audio(h) != 0);

    internal double VideoFps() => WithLease(0.0, h => FFCoreNative.ffcore_video_fps(h));

    internal int AudioSampleRate() => WithLease(0, h => FFCoreNative.ffcore_audio_sample_rate(h));

    internal int AudioChannels() => WithLease(0, h => FFCoreNative.ffcore_audio_channels(h));

    internal bool VideoIsHardware() => WithLease(false, h => FFCoreNative.ffcore_video_is_hw(h) != 0);

    /// <summary>
    /// The lease sits inside the try, so a missing export is caught whether it surfaces during the
    /// call or from the lambda.
    /// </summary>
    internal bool HwDecodeAvailable()
    {
        try { return WithLease(false, h => FFCoreNative.ffcore_video_hw_available(h) != 0); }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>读下一个已解码视频帧（平面数据）。</summary>
    internal unsafe FFStatus TryReadNextVideoFrameRaw(out RawVideoFrame? frame)
    {
        frame = null;
        FFRawFrame raw = default;
        double pts = 0.0;
        int status = -1;
        FFVideoColor color = default;
        // The native call fills the local raw descriptor, the pts and the color info through stack
        // addresses. On any non-OK code, frame stays null and the code is passed back.
        var rc = (FFStatus)FFCoreNative.ffcore_copy_next_video_frame_raw(handle, &raw, &pts, &status, &color);
        if (rc != FFStatus.FF_OK) return rc;
        frame = SnapshotRawFrame(&raw, pts, color.mode);
        return FFStatus.FF_OK;
    }

    /// <summary>读取 float32 PCM 到 buffer，返回帧数。</summary>
    internal unsafe int ReadAudioPcm(Span<float> buffer, int maxFrames, out double ptsSec, out FFStatus status)
    {
        double pts = 0;
        int st = -1;
        int n;
        fixed (float* p = &buffer.GetPinnableReference())
            n = FFCoreNative.ffcore_read_audio_pcm(handle, p, maxFrames, &pts, &st);
        ptsSec = pts;
        status = (FFStatus)st;
        return n;
    }

    internal int AudioOutStart() => WithLease(-1, h => FFCoreNative.ffcore_audio_out_start(h));

    internal void AudioOutStop() => WithLease(h => FFCoreNative.ffcore_audio_out_stop(h));

    internal void AudioOutPause(bool paused) => WithLease(h => FFCoreNative.ffcore_audio_out_pause(h, paused ? 1 : 0));

    internal double AudioBufferedSec()
    {
        try { return WithLease(0.0, h => FFCoreNative.ffcore_audio_buffered_sec(h)); }
        catch (EntryPointNotFoundException) { return 0; }     // 旧版原生库无此符号
    }

    internal double AudioRingSec()
    {
        try { return WithLease(0.0, h => FFCoreNative.ffcore_audio_ring_sec(h)); }
        catch (EntryPointNotFoundException) { return AudioBufferedSec(); }  // 旧版原生库无此符号
    }

    internal bool Net403Seen()
    {
        try { return WithLease(false, h => FFCoreNative.ffcore_net_403_seen(h) != 0); }
        catch (EntryPointNotFoundException) { return false; }
    }

    // reopen 重连是否进行中。
    internal bool ReopenInFlight()
    {
        try { return WithLease(false, h => FFCoreNative.ffcore_reopen_in_flight(h) != 0); }
        catch (EntryPointNotFoundException) { return false; }  // 旧版原生库无此符号
    }

    internal bool AudioOutRunning()
    {
        try { return WithLease(false, h => FFCoreNative.ffcore_audio_out_running(h) != 0); }
        catch (EntryPointNotFoundException) { return true; }  // 旧版原生库无此符号：保持原先放行行为
    }

    /// <summary>
    /// Only the shorter span length is offered to native code. For example, 8 clocks and 5 rates
    /// give n = 5, and both arrays are pinned for that one call. The result is what the native call
    /// reports; an empty span, a failed lease or a missing export all give 0.
    /// </summary>
    internal unsafe int AudioOutTakeRateSwitches(Span<double> clocks, Span<float> rates)
    {
        var n = Math.Min(clocks.Length, rates.Length);
        if (n <= 0) return 0;
        if (!TryLease()) return 0;
        try
        {
            fixed (double* c = &clocks.GetPinnableReference())
            fixed (float* r = &rates.GetPinnableReference())
                return FFCoreNative.ffcore_audio_out_take_rate_switches(handle, c, r, n);
        }
        catch (EntryPointNotFoundException) { return 0; }
        finally { EndLease(); }
    }

    /// <summary>
    /// Works like AudioOutTakeRateSwitches, except that the first span holds ulong stamps instead
    /// of double clocks.
    /// </summary>
    internal unsafe int AudioTakeRateSwitches(Span<ulong> at, Span<float> rates)
    {
        var n = Math.Min(at.Length, rates.Length);
        if (n <= 0) return 0;
        if (!TryLease()) return 0;
        try
        {
            fixed (ulong* ap = &at.GetPinnableReference())
            fixed (float* r = &rates.GetPinnableReference())
                return FFCoreNative.ffcore_audio_take_rate_switches(handle, ap, r, n);
        }
        catch (EntryPointNotFoundException) { return 0; }
        finally { EndLease(); }
    }

    internal void AudioOutSetVolume(float v) => WithLease(h => FFCoreNative.ffcore_audio_out_set_volume(h, v));

    internal bool AudioOutStarved() => WithLease(
        false, h => FFCoreNative.ffcore_audio_out_starved(h) != 0);

    /// <summary>
    /// NaN is the fallback, so callers can tell a disposed handle from a real clock reading of 0.
    /// </summary>
    internal double AudioClockSec() => WithLease(double.NaN, h => FFCoreNative.ffcore_audio_clock_sec(h));

    internal void AudioClockReset(double basePts) => WithLease(
        h => FFCoreNative.ffcore_audio_clock_reset(h, basePts));

    internal int SetRate(float rate) => WithLease(-1, h => FFCoreNative.ffcore_set_rate(h, rate));

    /// <summary>
    /// The length is checked before the lease, so a wrong gains span throws even on a disposed
    /// handle. A failed lease returns -1, the same sentinel the other setters use.
    /// </summary>
    internal unsafe int SetEqualizer(bool enabled, float preamp, ReadOnlySpan<float> gains)
    {
        if (gains.Length != 10)
            throw new ArgumentException("gains 必须为 10 段（31..16000 Hz）", nameof(gains));
        if (!TryLease()) return -1;
        try
        {
            fixed (float* p = &gains.GetPinnableReference())
                return FFCoreNative.ffcore_set_equalizer(
                    handle, enabled ? 1 : 0, preamp, p);
        }
        finally { EndLease(); }
    }

    internal int SetTonemap(bool enabled) => WithLease(-1, h => FFCoreNative.ffcore_set_tonemap(h, enabled ? 1 : 0));

    /// <summary>选择是否输出 BGRA，并设置输出像素上限。</summary>
    internal int SetRawOutput(bool asBgra, int maxWidth, int maxHeight)
        => WithLease(-1, h => FFCoreNative.ffcore_set_raw_output(h, asBgra ? 1 : 0, maxWidth, maxHeight));

    internal int SetColorEq(int brightness, int contrast, int saturation, int hue, int gamma)
        => WithLease(-1, h => FFCoreNative.ffcore_set_color_eq(h, brightness, contrast, saturation, hue, gamma));

    /// <summary>
    /// The track count is read under the same lease as the names, so both come from one live
    /// session.
    /// </summary>
    internal unsafe string[] AudioTrackTitles()
    {
        if (!TryLease()) return Array.Empty<string>();
        try
        {
            return ReadTrackNames(
                FFCoreNative.ffcore_audio_track_count(handle),
                (i, buf, size) => FFCoreNative.ffcore_audio_track_name(handle, i, buf, size));
        }
        finally { EndLease(); }
    }

    /// <summary>带声道/语言/标题信息的音轨列表（缓冲区 128/64/256）。</summary>
    internal unsafe AudioTrackMeta[] AudioTrackMetas()
    {
        if (!TryLease()) return Array.Empty<AudioTrackMeta>();
        try { return AudioTrackMetasCore(); }
        finally { EndLease(); }
    }

    /// <summary>
    /// The three stack buffers are reused for every track, and each string is copied out before the
    /// next native call overwrites them. A track whose meta call returns non-zero is skipped. For
    /// example, n = 3 with track 1 failing gives a 2-element array holding tracks 0 and 2, so array
    /// positions then differ from native track indexes.
    /// </summary>
    private unsafe AudioTrackMeta[] AudioTrackMetasCore()
    {
        int n = FFCoreNative.ffcore_audio_track_count(handle);
        if (n <= 0) return Array.Empty<AudioTrackMeta>();
        byte* layout = stackalloc byte[128], lang = stackalloc byte[64], title = stackalloc byte[256];
        var metas = new AudioTrackMeta[n];
        int kept = 0;
        for (int i = 0; i < n; i++)
        {
            int chans = 0;
            if (FFCoreNative.ffcore_audio_track_meta(handle, i, layout, 128, &chans, lang, 64, title, 256) != 0) continue;
            metas[kept++] = new AudioTrackMeta(Utf8(layout, 128), chans, Utf8(lang, 64), Utf8(title, 256));
        }
        // The array is sliced only when something was skipped; otherwise the full array is
        // returned without a copy.
        return kept == n ? metas : metas[..kept];
    }

    internal int AudioTrackIndex() => WithLease(-1, h => FFCoreNative.ffcore_audio_track_index(h));

    internal int SelectAudioTrack(int index) => FFCoreNative.ffcore_select_audio_track(handle, index);

    internal (string Title, bool IsBitmap)[] SubtitleTracks()
    {
        if (!TryLease()) return Array.Empty<(string, bool)>();
        try { return SubtitleTracksCore(); }
        finally { EndLease(); }
    }

    /// <summary>
    /// The names are read first; after that, each position in the result is paired with the bitmap
    /// flag that native code reports for that same position.
    /// </summary>
    private unsafe (string Title, bool IsBitmap)[] SubtitleTracksCore()
    {
        int n = FFCoreNative.ffcore_subtitle_track_count(handle);
        if (n <= 0) return Array.Empty<(string, bool)>();
        var titles = ReadTrackNames(n, (i, buf, size) => FFCoreNative.ffcore_subtitle_track_name(handle, i, buf, size));
        var tuples = new (string Title, bool IsBitmap)[titles.Length];
        for (int i = 0; i < titles.Length; i++)
            tuples[i] = (titles[i], FFCoreNative.ffcore_subtitle_track_is_bitmap(handle, i) != 0);
        return tuples;
    }

    internal int SubtitleTrackIndex() => WithLease(-1, h => FFCoreNative.ffcore_subtitle_track_index(h));

    internal int SelectSubtitleTrack(int index) => FFCoreNative.ffcore_select_subtitle_track(handle, index);

    internal (double StartSec, double EndSec, string Title)[] Chapters()
    {
        if (!TryLease()) return Array.Empty<(double, double, string)>();
        try { return ChaptersCore(); }
        finally { EndLease(); }
    }

    /// <summary>章节列表（标题缓冲区 256）。</summary>
    private unsafe (double StartSec, double EndSec, string Title)[] ChaptersCore()
    {
        // Same skip-and-slice pattern as the audio metadata: a chapter whose lookup fails is left
        // out, and a single 256-byte title buffer is reused for every chapter.
        int n = FFCoreNative.ffcore_chapter_count(handle);
        if (n <= 0) return Array.Empty<(double, double, string)>();
        var list = new (double StartSec, double EndSec, string Title)[n];
        byte* buf = stackalloc byte[256];
        int kept = 0;
        for (int i = 0; i < n; i++)
        {
            double s = 0, e = 0;
            if (FFCoreNative.ffcore_chapter_at(handle, i, &s, &e, buf, 256) != 0) continue;
            list[kept++] = (s, e, Utf8(buf, 256));
        }
        return kept == n ? list : list[..kept];
    }

    /// <summary>累计下载字节数。</summary>
    internal long BytesReceived() => WithLease(0L, h => FFCoreNative.ffcore_bytes_received(h));

    /// <summary>视频丢帧截止点（秒）；句柄不可用时返回 NaN。</summary>
    internal double VideoDropUntil() => WithLease(double.NaN, h => FFCoreNative.ffcore_video_drop_until(h));

    /// <summary>设置视频丢帧截止点（秒）。</summary>
    internal void SetVideoDropUntil(double seconds) => WithLease(
        0, h =>
        {
            FFCoreNative.ffcore_set_video_drop_until(h, seconds);
            return 0;
        });

    /// <summary>
    /// The lambda cannot capture out parameters, so locals receive the native values and are copied
    /// out afterwards. A failed lease yields 0, so the method returns false with both counts at 0.
    /// </summary>
    internal bool CacheOverlayState(out long cachedBlocks, out long totalBlocks)
    {
        long cached = 0, total = 0;
        var ok = WithLease(0, h => FFCoreNative.ffcore_cache_overlay_state(h, out cached, out total)) != 0;
        cachedBlocks = cached;
        totalBlocks = total;
        return ok;
    }

    /// <summary>置位 abort：打断进行中的 IO。</summary>
    internal void AbortInFlight() => WithLease(0, h =>
    {
        FFCoreNative.ffcore_abort_inflight(h);
        return 0;
    });

    /// <summary>清除 abort 标志，供后续调用。</summary>
    internal void ClearAbort() => WithLease(0, h =>
    {
        FFCoreNative.ffcore_clear_abort(h);
        return 0;
    });

    /// <summary>取下一条字幕事件；文本与位图画布均拷贝到托管内存。</summary>
    internal unsafe FFStatus TryReadNextSubtitle(out SubtitleCueRaw? cue)
    {
        cue = null;
        FFSubtitleEvent evt = default;
        FFRawFrame raw = default;
        int status = -1;
        // The native call writes the event and the canvas descriptor into stack locals. The raw
        // pointers inside them are only read by the copies below.
        var rc = (FFStatus)FFCoreNative.ffcore_copy_next_subtitle_raw(
            handle, &evt, &raw, &status);
        if (rc != FFStatus.FF_OK) return rc;

        // The canvas is copied whatever the event kind, so Bitmap may be null even for bitmap cues
        // when no valid canvas was supplied.
        byte[]? bitmap = CopySubtitleCanvas(ref raw, out var bw, out var bh, out var bs);
        string text = string.Empty;
        // Text is decoded only for non-bitmap events, from a field read with a 2048-byte cap;
        // bitmap cues keep an empty string.
        if (evt.is_bitmap == 0)
            text = Utf8(evt.text, 2048);

        cue = new SubtitleCueRaw
        {
            StartSec = evt.start_sec,
            EndSec = evt.end_sec,
            IsBitmap = evt.is_bitmap != 0,
            Text = text,
            Bitmap = bitmap,
            BitmapWidth = bw,
            BitmapHeight = bh,
            BitmapStride = bs
        };
        return FFStatus.FF_OK;
    }

    /// <summary>
    /// The result is a point-in-time render: StartSec and EndSec are both set to the queried time.
    /// A library without this export yields FF_ERR.
    /// </summary>
    internal unsafe FFStatus TryRenderAssAt(double seconds, out SubtitleCueRaw? cue)
    {
        cue = null;
        FFRawFrame raw = default;
        int status = -1;
        int rc;
        try
        {
            rc = FFCoreNative.ffcore_render_ass_at_raw(handle, seconds, &raw, &status);
        }
        catch (EntryPointNotFoundException)
        {
            return FFStatus.FF_ERR;
        }

        if (rc != (int)FFStatus.FF_OK)
            return (FFStatus)rc;

        byte[]? bitmap = CopySubtitleCanvas(ref raw, out var bw, out var bh, out var bs);
        cue = new SubtitleCueRaw
        {
            StartSec = seconds,
            EndSec = seconds,
            IsBitmap = true,
            Bitmap = bitmap,
            BitmapWidth = bw,
            BitmapHeight = bh,
            BitmapStride = bs
        };
        return FFStatus.FF_OK;
    }

    /// <summary>字幕画布深拷贝；无有效画布返回 null。</summary>
    private static unsafe byte[]? CopySubtitleCanvas(ref FFRawFrame raw, out int width, out int height, out int stride)
    {
        width = height = stride = 0;
        // The canvas is rejected when any of its four fields is unusable, and then width, height
        // and stride all stay 0.
        if (raw.plane0 == IntPtr.Zero || raw.stride[0] <= 0 || raw.w <= 0 || raw.h <= 0)
            return null;
        width = raw.w;
        height = raw.h;
        stride = raw.stride[0];
        // The size is stride times height, not width times height. For example, stride 512 and
        // height 100 copy 51200 bytes starting at plane0.
        var arr = new byte[stride * height];
        Marshal.Copy(raw.plane0, arr, 0, arr.Length);
        return arr;
    }

    private unsafe delegate int TrackNameReader(int index, byte* buf, int bufSize);

    /// <summary>
    /// Each name is read into one shared 256-byte stack buffer, and names whose read returns
    /// anything other than FF_OK are dropped. As with the track metadata, positions then close up
    /// over the gaps.
    /// </summary>
    private static unsafe string[] ReadTrackNames(int count, TrackNameReader read)
    {
        if (count <= 0) return Array.Empty<string>();
        byte* buf = stackalloc byte[256];
        var names = new string[count];
        int kept = 0;
        for (int i = 0; i < count; i++)
        {
            if (read(i, buf, 256) != (int)FFStatus.FF_OK) continue;
            names[kept++] = Utf8(buf, 256);
        }
        return kept == count ? names : names[..kept];
    }

    /// <summary>
    /// Scans for a NUL terminator but never past capacity. For example, a buffer of 256 bytes with
    /// no NUL decodes all 256 bytes, and a leading NUL gives an empty string.
    /// </summary>
    private static unsafe string Utf8(byte* buf, int capacity)
    {
        int len = 0;
        while (len < capacity && buf[len] != 0) ++len;
        return len == 0 ? string.Empty : System.Text.Encoding.UTF8.GetString(buf, len);
    }

    internal void SetPresentFloor(double seconds)
    {
        try { FFCoreNative.ffcore_set_present_floor(handle, seconds); }
        catch (EntryPointNotFoundException) { }
    }

    internal int Seek(double seconds) => WithLease(-1, h => FFCoreNative.ffcore_seek(h, seconds));

    internal int SeekPrecise(double seconds) => WithLease(
        -1, h => FFCoreNative.ffcore_seek_precise(h, seconds));

    /// <summary>
    /// When the export is missing, the fallback seeks precisely to until and ignores from. The try
    /// sits inside the lambda, so the fallback runs under the same lease.
    /// </summary>
    internal int SeekPreciseFrom(double from, double until) =>
        WithLease(-1, h =>
        {
            try { return FFCoreNative.ffcore_seek_precise_from(h, from, until); }
            catch (EntryPointNotFoundException) { return FFCoreNative.ffcore_seek_precise(h, until); }
        });

    /// <summary>
    /// A library without the thumbnail seek export falls back to a precise seek to the same time.
    /// </summary>
    internal int SeekThumb(double seconds) =>
        WithLease(-1, h =>
        {
            try { return FFCoreNative.ffcore_seek_thumb(h, seconds); }
            catch (EntryPointNotFoundException) { return FFCoreNative.ffcore_seek_precise(h, seconds); }
        });

    internal static bool SeekResultIsRetryable(int result)
    {
        return FFCoreNative.ffcore_seek_result_is_retryable(result) != 0;
    }

    // ---- GPU 零拷贝输出 ----

    internal bool GpuOutputActive()
    {
        try { return FFCoreNative.ffcore_gpu_output_active(handle) != 0; }
        catch (EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// Static, so one missing export disables claiming for every session in the process. Volatile
    /// access makes the flag set by one thread visible to the others.
    /// </summary>
    private static bool s_gpuClaimUnsupported;

    /// <summary>
    /// Native 0 means the claim succeeded. When the export is missing, the flag is set and every
    /// later call returns true without calling native code. A disposed handle returns false.
    /// </summary>
    internal bool TryClaimGpuFrame(uint poolGen, int slot, uint frameId)
    {
        if (System.Threading.Volatile.Read(ref s_gpuClaimUnsupported)) return true;
        if (!TryLease()) return false;
        try { return FFCoreNative.ffcore_gpu_claim_frame(handle, poolGen, slot, frameId) == 0; }
        catch (EntryPointNotFoundException) { System.Threading.Volatile.Write(ref s_gpuClaimUnsupported, true); return true; }
        finally { EndLease(); }
    }

    internal unsafe FFStatus TryReadNextVideoFrameGpu(out GpuVideoFrame? frame)
    {
        frame = null;
        FFGpuFrame raw = default;
        double pts = 0.0;
        int status = -1;
        try
        {
            var rc = (FFStatus)FFCoreNative.ffcore_copy_next_video_frame_gpu(
                handle, &raw, &pts, &status);
            if (rc != FFStatus.FF_OK) return rc;
            // Every field is copied out of the native struct, and the shared handle is converted
            // to IntPtr, so the result holds no reference to the stack descriptor.
            frame = new GpuVideoFrame
            {
                PtsSec = raw.pts_sec,
                Width = raw.w,
                Height = raw.h,
                Slot = raw.slot,
                PoolGen = raw.pool_gen,
                SharedHandle = (IntPtr)raw.shared_handle,
                AcquireKey = raw.acquire_key,
                ReleaseKey = raw.release_key,
                HandleIsNt = raw.handle_is_nt != 0,
                FrameId = raw.frame_id,
            };
            return FFStatus.FF_OK;
        }
        catch (EntryPointNotFoundException) { return FFStatus.FF_ERR; }
    }

    #endregion

    #region UTF-8 helpers

    /// <summary>
    /// Null and empty strings both become a zero pointer, so native code sees them the same way.
    /// </summary>
    private static IntPtr MarshalUtf8(string? s)
        => string.IsNullOrEmpty(s) ? IntPtr.Zero : Marshal.StringToCoTaskMemUTF8(s);

    /// <summary>
    /// A zero pointer is skipped, which matches the zero that MarshalUtf8 returns for null or empty
    /// strings.
    /// </summary>
    private static void FreeUtf8(IntPtr p)
    {
        if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p);
    }

    #endregion
}

/// <summary>
/// Holds one audio track's metadata, with each string decoded from its own fixed-size native
/// buffer.
/// </summary>
internal readonly record struct AudioTrackMeta(string ChannelLayout, int ChannelCount, string Language, string Title);

/// <summary>
/// A subtitle cue held fully in managed memory. For text cues, Bitmap may be null and the sizes 0.
/// For bitmap cues, Text is empty, and Bitmap holds BitmapStride times BitmapHeight bytes, where
/// the stride may exceed the visible width.
/// </summary>
internal sealed class SubtitleCueRaw
{
    public double StartSec { get; init; }
    public double EndSec { get; init; }
    public bool IsBitmap { get; init; }
    public string Text { get; init; } = string.Empty;
    public byte[]? Bitmap { get; init; }
    public int BitmapWidth { get; init; }
    public int BitmapHeight { get; init; }
    public int BitmapStride { get; init; }
}

/// <summary>
/// 单帧原始视频数据：平面数据 + 布局 + 帧元信息。
/// </summary>
internal sealed class RawVideoFrame
{
    /// <summary>首平面数据的 native 指针。</summary>
    public required IntPtr NativePlane0 { get; init; }
    public int NativeStride0 { get; init; }

    public byte[][] Planes { get; init; } = [];
    public int[] Strides { get; init; } = [];
    public double PtsSec { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int PixFmt { get; init; }
    /// <summary>颜色模式（native FF_VIDEO_COLOR_*）。</summary>
    public int ColorMode { get; init; }
}
