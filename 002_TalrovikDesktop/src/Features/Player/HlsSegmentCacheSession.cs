/*
 * Serves the segments of one HLS media playlist from a disk directory, downloading and storing any
 * that are missing, and fills the directory in the background. The constructor adopts non-empty
 * files already present. GetAsync maps a path such as "12.ts" to GetSegmentAsync, which records
 * the playhead, reads from disk or downloads, and passes new data to Store. The single prefetch
 * loop picks uncached segments starting at that playhead. Both paths download through the same
 * one-slot semaphore, so they never download at once. The _cached flags are guarded by _lock, and
 * Dispose stops prefetch and further serving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 单路 HLS 源的磁盘分片缓存会话：按需供给分片（命中读盘，缺失下载后写盘），
/// 并在后台从播放位置起顺序预取，直到全部就位或会话预算用尽。<see cref="Dispose"/> 取消预取、停止供给。
/// </summary>
public sealed class HlsSegmentCacheSession : IHlsLoopbackContent, IDisposable
{
    private readonly string _dir;
    private readonly IReadOnlyList<HlsMediaSegment> _segments;
    private readonly IReadOnlyDictionary<string, string>? _headers;
    private readonly IMediaDownloader _downloader;
    private readonly SemaphoreSlim _net = new(1, 1); // 同一时刻只下载一个分片
    private readonly CancellationTokenSource _cts = new();
    private readonly long _budgetBytes;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Action<string>? _diag;
    /// <summary>
    /// _cached[i] means file i is on disk and its length is counted. After construction it changes
    /// only under _lock.
    /// </summary>
    private readonly bool[] _cached;
    private readonly double[] _startSec; // 分片 i 的起始时间（秒）
    private long _bytesCached;
    private int _playhead; // 最近请求的分片号
    private volatile bool _disposed;
    private readonly object _lock = new();

    public double TotalDurationSec { get; }
    public string CacheDir => _dir;
    internal Task? PrefetchTask { get; private set; }

    public HlsSegmentCacheSession(string dir, HlsMediaPlaylist playlist,
        IReadOnlyDictionary<string, string>? headers, IMediaDownloader downloader,
        long budgetBytes, Func<TimeSpan, CancellationToken, Task> delay, Action<string>? diag = null)
    {
        ArgumentNullException.ThrowIfNull(playlist);
        _dir = dir;
        _segments = playlist.Segments;
        _headers = headers;
        _downloader = downloader;
        _budgetBytes = budgetBytes;
        _delay = delay;
        _diag = diag;
        TotalDurationSec = playlist.TotalDurationSec;
        _cached = new bool[_segments.Count];
        _startSec = new double[_segments.Count];
        double t = 0;
        for (var i = 0; i < _segments.Count; i++)
        {
            _startSec[i] = t;
            t += _segments[i].DurationSec;
        }
        Directory.CreateDirectory(_dir);
        // 复用目录里已存在的非空分片文件。
        for (var i = 0; i < _segments.Count; i++)
        {
            var f = new FileInfo(SegmentPath(i));
            // Zero-length files are ignored and fetched again on demand. Adopted files count
            // toward the budget from the start.
            if (f.Exists && f.Length > 0) { _cached[i] = true; _bytesCached += f.Length; }
        }
    }

    public IReadOnlyList<CachedRange> CachedRanges()
    {
        if (TotalDurationSec <= 0) return Array.Empty<CachedRange>();
        bool[] snapshot;
        lock (_lock) snapshot = (bool[])_cached.Clone();
        return McioCacheMapReader.MergeBits(snapshot,
            i => _startSec[i] / TotalDurationSec,
            i => Math.Min(1.0, (_startSec[i] + _segments[(int)i].DurationSec) / TotalDurationSec));
    }

    public void StartPrefetch()
    {
        if (PrefetchTask != null || _disposed) return;
        PrefetchTask = Task.Run(() => RunPrefetchAsync(_cts.Token));
    }

    public async Task<HlsLoopbackResponse?> GetAsync(string subPath, CancellationToken ct)
    {
        // Only "<number>.ts" paths are served: "12.ts" gives segment 12, while "a.ts" or "12.m3u8"
        // give null. A parsed negative number is rejected by the range check in GetSegmentAsync.
        if (!subPath.EndsWith(".ts", StringComparison.Ordinal) ||
            !int.TryParse(subPath.AsSpan(0, subPath.Length - 3), out var seq))
            return null;
        var bytes = await GetSegmentAsync(seq, ct).ConfigureAwait(false);
        return bytes is null ? null : new HlsLoopbackResponse(bytes, "video/mp2t");
    }

    /// <summary>
    /// 取某分片：已缓存则读盘，读失败或未缓存则下载并写盘。失败或取消时返回 null。
    /// </summary>
    public async Task<byte[]?> GetSegmentAsync(int seq, CancellationToken ct)
    {
        if (_disposed || seq < 0 || seq >= _segments.Count) return null;
        // The playhead is written before the cache check, so prefetch re-centers on the requested
        // segment even when it is served from disk.
        Volatile.Write(ref _playhead, seq);
        try
        {
            if (IsCached(seq))
            {
                // A failed read, such as a deleted file, clears the flag and falls through to
                // download. Cancellation is not caught here and becomes a null result below.
                try { return await File.ReadAllBytesAsync(SegmentPath(seq), ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { MarkUncached(seq); }
            }
            // 未缓存或读盘失败：独占下载通道后直连下载。
            await _net.WaitAsync(ct).ConfigureAwait(false);
            byte[] data;
            try { data = await _downloader.DownloadAsync(_segments[seq].Url, _headers, ct).ConfigureAwait(false); }
            finally { _net.Release(); }
            // Store may skip writing (budget reached or empty data), but the downloaded bytes are
            // still returned.
            Store(seq, data);
            return data;
        }
        catch (OperationCanceledException) { return null; }
        catch (Exception ex)
        {
            _diag?.Invoke($"HLS 分片供给失败 seq={seq}（{ex.GetType().Name}）→ 404 交 demuxer 走既有恢复");
            return null;
        }
    }

    public void Dispose()
    {
        // Setting the flag stops StartPrefetch and new GetSegmentAsync calls. Cancelling ends a
        // prefetch download in flight, while requests already running use their own token.
        _disposed = true;
        _cts.Cancel();
        _cts.Dispose();
    }

    private string SegmentPath(int seq) => Path.Combine(_dir, seq + ".ts");
    private bool IsCached(int seq) { lock (_lock) return _cached[seq]; }
    private void MarkUncached(int seq) { lock (_lock) { if (_cached[seq]) { _cached[seq] = false; } } }

    private void Store(int seq, byte[] data)
    {
        // The budget is checked before writing, so the total can overshoot it by one segment. With
        // 95 MB cached of 100 MB, a 10 MB segment is still stored, reaching 105 MB.
        if (data.Length == 0 || Volatile.Read(ref _bytesCached) >= _budgetBytes) return;
        var path = SegmentPath(seq);
        // Writing to a unique temp name and then moving it means a reader never sees a
        // half-written segment. Two concurrent stores of one segment never share a temp file.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tmp, data);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception)
        {
            try { File.Delete(tmp); } catch (Exception) { /* best effort */ }
            return; // 写失败静默；该分片保持未缓存
        }
        lock (_lock)
        {
            // The size is counted only if the flag was clear, so a segment stored by both a
            // request and prefetch adds its size once.
            if (!_cached[seq]) { _cached[seq] = true; _bytesCached += data.Length; }
        }
    }

    /// <summary>下一个未缓存分片：先从播放位置往后找，再从头找到播放位置；全部就位返回 -1。</summary>
    private int PickNext()
    {
        var ph = Volatile.Read(ref _playhead);
        lock (_lock)
        {
            // With 5 segments, playhead 3 and only segment 4 uncached, this returns 4. If 4 were
            // cached and 0 were not, the wrap-around scan returns 0.
            for (var i = ph; i < _cached.Length; i++) if (!_cached[i]) return i;
            for (var i = 0; i < ph && i < _cached.Length; i++) if (!_cached[i]) return i;
        }
        return -1;
    }

    private async Task RunPrefetchAsync(CancellationToken ct)
    {
        var consecutiveFailures = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var seq = PickNext();
                if (seq < 0) { _diag?.Invoke("HLS 分片缓存：全部分片已就位，预取收工"); return; }
                if (Volatile.Read(ref _bytesCached) >= _budgetBytes)
                { _diag?.Invoke($"HLS 分片缓存：会话预算已满（{_bytesCached >> 20}MB），停止预取"); return; }
                try
                {
                    await _net.WaitAsync(ct).ConfigureAwait(false);
                    byte[] data;
                    try { data = await _downloader.DownloadAsync(_segments[seq].Url, _headers, ct).ConfigureAwait(false); }
                    finally { _net.Release(); }
                    Store(seq, data);
                    // A clear flag while budget remains means the write failed or the data was
                    // empty, so it becomes an exception to get backoff. When the budget is full,
                    // the skip is expected and the next iteration ends the loop.
                    if (!IsCached(seq) && Volatile.Read(ref _bytesCached) < _budgetBytes)
                        throw new IOException("segment not stored");
                    consecutiveFailures = 0;
                    await _delay(PrefetchGap, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    // The delay is 5 s after the first consecutive failure, 15 s after the second
                    // and 60 s after every later one, until a success resets the count.
                    var backoff = PrefetchFailureBackoffs[Math.Min(consecutiveFailures, PrefetchFailureBackoffs.Length - 1)];
                    consecutiveFailures++;
                    _diag?.Invoke($"HLS 分片预取失败 seq={seq}（{ex.GetType().Name}）→ 退避 {backoff.TotalSeconds:0}s 重试");
                    await _delay(backoff, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) { /* 会话已取消 */ }
    }

    /// <summary>两次成功预取之间的间隔。</summary>
    internal static readonly TimeSpan PrefetchGap = TimeSpan.FromMilliseconds(200);
    internal static readonly TimeSpan[] PrefetchFailureBackoffs =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60),
    };
}
