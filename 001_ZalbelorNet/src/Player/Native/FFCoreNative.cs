using System.Runtime.InteropServices;

namespace Zalbelor.Net.Player.Native;

/// <summary>
/// P/Invoke table of the native player core; "ffcore" is resolved by <see cref="NativeLibraryLoader"/>.
/// Strings are UTF-8; the struct layouts are in FFCoreApi.cs.
/// </summary>
internal static unsafe class FFCoreNative
{
    /// <summary>
    /// The library is resolved by name at the first call, so a missing export only fails when that
    /// function is first used.
    /// </summary>
    private const string Lib = "ffcore";

    /// <summary>
    /// A null pointer from the library becomes an empty string.
    /// </summary>
    internal static string Version() => Marshal.PtrToStringUTF8(ffcore_version()) ?? string.Empty;

    /// <summary>
    /// Unlike Version, this can return null.
    /// </summary>
    internal static string? LastError(IntPtr h) => Marshal.PtrToStringUTF8(ffcore_last_error(h));

    // ---- 生命周期 ----
    [DllImport(Lib)] internal static extern IntPtr ffcore_version();
    [DllImport(Lib)] internal static extern IntPtr ffcore_last_error(IntPtr h);
    [DllImport(Lib)] internal static extern IntPtr ffcore_create();
    [DllImport(Lib)] internal static extern void ffcore_destroy(IntPtr h);
    /// <summary>
    /// The url is marshalled as UTF-8. A non-zero return is read back through LastError.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffcore_open(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, FFOpenOptions* opts);
    [DllImport(Lib)] internal static extern void ffcore_close(IntPtr h);
    [DllImport(Lib)] internal static extern void ffcore_detach_io(IntPtr h);
    [DllImport(Lib)] internal static extern void ffcore_set_cookie(IntPtr h, [MarshalAs(UnmanagedType.LPUTF8Str)] string cookie);
    /// <summary>
    /// fn is a raw function pointer. If it comes from a delegate, that delegate must stay reachable
    /// for as long as the library may call it.
    /// </summary>
    [DllImport(Lib)] internal static extern void ffcore_set_refresh_url_callback(IntPtr h, IntPtr fn, IntPtr userdata);
    /// <summary>
    /// The signature accepts a null path.
    /// </summary>
    [DllImport(Lib)] internal static extern void ffcore_set_log_path([MarshalAs(UnmanagedType.LPUTF8Str)] string? path);
    [DllImport(Lib)] internal static extern int ffcore_punch_file([MarshalAs(UnmanagedType.LPUTF8Str)] string path, long offset, long length);
    [DllImport(Lib)] internal static extern void ffcore_abort_inflight(IntPtr h);
    [DllImport(Lib)] internal static extern void ffcore_clear_abort(IntPtr h);

    // ---- 信息 ----
    [DllImport(Lib)] internal static extern double ffcore_duration_sec(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_has_video(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_has_audio(IntPtr h);
    [DllImport(Lib)] internal static extern double ffcore_video_fps(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_audio_sample_rate(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_audio_channels(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_video_is_hw(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_video_hw_available(IntPtr h);
    [DllImport(Lib)] internal static extern long ffcore_bytes_received(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_net_403_seen(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_reopen_in_flight(IntPtr h);
    /// <summary>
    /// The block counts are filled through out parameters. Only the int return carries status.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffcore_cache_overlay_state(IntPtr h, out long cachedBlocks, out long totalBlocks);

    // ---- 视频 ----
    [DllImport(Lib)] internal static extern int ffcore_copy_next_video_frame_raw(IntPtr h, FFRawFrame* frame, double* pts, int* status, FFVideoColor* color);
    [DllImport(Lib)] internal static extern int ffcore_set_raw_output(IntPtr h, int asBgra, int maxWidth, int maxHeight);
    [DllImport(Lib)] internal static extern int ffcore_set_tonemap(IntPtr h, int enabled);
    [DllImport(Lib)] internal static extern int ffcore_set_color_eq(IntPtr h, int brightness, int contrast, int saturation, int hue, int gamma);
    [DllImport(Lib)] internal static extern double ffcore_video_drop_until(IntPtr h);
    [DllImport(Lib)] internal static extern void ffcore_set_video_drop_until(IntPtr h, double seconds);
    [DllImport(Lib)] internal static extern void ffcore_set_present_floor(IntPtr h, double seconds);
    [DllImport(Lib)] internal static extern int ffcore_set_gpu_output(IntPtr h, FFGpuOutConfig* config, int enable);
    [DllImport(Lib)] internal static extern int ffcore_gpu_output_active(IntPtr h);
    /// <summary>
    /// The pool generation, slot and frame id pass through as given. Values from an older pool
    /// generation are the library's to reject.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffcore_gpu_claim_frame(IntPtr h, uint poolGen, int slot, uint frameId);
    [DllImport(Lib)] internal static extern int ffcore_copy_next_video_frame_gpu(IntPtr h, FFGpuFrame* frame, double* pts, int* status);

    // ---- 音频 ----
    [DllImport(Lib)] internal static extern int ffcore_read_audio_pcm(IntPtr h, float* buffer, int maxFrames, double* pts, int* status);
    [DllImport(Lib)] internal static extern int ffcore_audio_out_start(IntPtr h);
    [DllImport(Lib)] internal static extern void ffcore_audio_out_stop(IntPtr h);
    [DllImport(Lib)] internal static extern void ffcore_audio_out_pause(IntPtr h, int paused);
    [DllImport(Lib)] internal static extern void ffcore_audio_out_set_volume(IntPtr h, float volume);
    [DllImport(Lib)] internal static extern int ffcore_audio_out_running(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_audio_out_starved(IntPtr h);
    /// <summary>
    /// clocks and rates must each hold at least max entries. The return value is taken as the
    /// number written.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffcore_audio_out_take_rate_switches(IntPtr h, double* clocks, float* rates, int max);
    /// <summary>
    /// Same contract as above, but with ulong positions instead of double clocks.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffcore_audio_take_rate_switches(IntPtr h, ulong* at, float* rates, int max);
    [DllImport(Lib)] internal static extern double ffcore_audio_buffered_sec(IntPtr h);
    [DllImport(Lib)] internal static extern double ffcore_audio_ring_sec(IntPtr h);
    [DllImport(Lib)] internal static extern double ffcore_audio_clock_sec(IntPtr h);
    [DllImport(Lib)] internal static extern void ffcore_audio_clock_reset(IntPtr h, double basePts);
    [DllImport(Lib)] internal static extern int ffcore_set_rate(IntPtr h, float rate);
    /// <summary>
    /// gains points to an array whose length is fixed by the library.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffcore_set_equalizer(IntPtr h, int enabled, float preamp, float* gains);

    // ---- 轨道 / 章节 ----
    [DllImport(Lib)] internal static extern int ffcore_audio_track_count(IntPtr h);
    /// <summary>
    /// Name, meta, chapter and subtitle lookups write UTF-8 into caller buffers bounded by the size
    /// arguments.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffcore_audio_track_name(IntPtr h, int index, byte* buf, int size);
    [DllImport(Lib)] internal static extern int ffcore_audio_track_meta(IntPtr h, int index, byte* layout, int layoutSize, int* channels, byte* lang, int langSize, byte* title, int titleSize);
    [DllImport(Lib)] internal static extern int ffcore_audio_track_index(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_select_audio_track(IntPtr h, int index);
    [DllImport(Lib)] internal static extern int ffcore_subtitle_track_count(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_subtitle_track_name(IntPtr h, int index, byte* buf, int size);
    [DllImport(Lib)] internal static extern int ffcore_subtitle_track_is_bitmap(IntPtr h, int index);
    [DllImport(Lib)] internal static extern int ffcore_subtitle_track_index(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_select_subtitle_track(IntPtr h, int index);
    [DllImport(Lib)] internal static extern int ffcore_chapter_count(IntPtr h);
    [DllImport(Lib)] internal static extern int ffcore_chapter_at(IntPtr h, int index, double* start, double* end, byte* title, int titleSize);

    // ---- 跳转 ----
    [DllImport(Lib)] internal static extern int ffcore_seek(IntPtr h, double seconds);
    [DllImport(Lib)] internal static extern int ffcore_seek_precise(IntPtr h, double seconds);
    [DllImport(Lib)] internal static extern int ffcore_seek_precise_from(IntPtr h, double from, double until);
    [DllImport(Lib)] internal static extern int ffcore_seek_thumb(IntPtr h, double seconds);
    /// <summary>
    /// This takes the int result of a seek call, not a handle.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffcore_seek_result_is_retryable(int result);

    // ---- 字幕 ----
    [DllImport(Lib)] internal static extern int ffcore_copy_next_subtitle_raw(IntPtr h, FFSubtitleEvent* evt, FFRawFrame* canvas, int* status);
    [DllImport(Lib)] internal static extern int ffcore_render_ass_at_raw(IntPtr h, double seconds, FFRawFrame* canvas, int* status);
    /// <summary>
    /// Each ffext handle from a create call must be released with its own free call. ASS, PGS and
    /// VobSub handles are not interchangeable.
    /// </summary>
    [DllImport(Lib)] internal static extern IntPtr ffext_ass_create(byte* utf8, nuint length, int frameWidth, int frameHeight);
    /// <summary>
    /// The ffext renderers take time in milliseconds, while the core calls above take seconds as
    /// double.
    /// </summary>
    [DllImport(Lib)] internal static extern int ffext_ass_render_raw(IntPtr h, long nowMs, FFRawFrame* frame, int* has);
    [DllImport(Lib)] internal static extern void ffext_ass_free(IntPtr h);
    [DllImport(Lib)] internal static extern IntPtr ffext_pgs_create(byte* data, nuint length);
    [DllImport(Lib)] internal static extern int ffext_pgs_render_raw(IntPtr h, long nowMs, FFRawFrame* frame, int* has);
    [DllImport(Lib)] internal static extern void ffext_pgs_free(IntPtr h);
    [DllImport(Lib)] internal static extern IntPtr ffext_vobsub_create(byte* sub, nuint subLength, byte* idx, nuint idxLength);
    [DllImport(Lib)] internal static extern int ffext_vobsub_render_raw(IntPtr h, long nowMs, FFRawFrame* frame, int* has);
    [DllImport(Lib)] internal static extern void ffext_vobsub_free(IntPtr h);
}
