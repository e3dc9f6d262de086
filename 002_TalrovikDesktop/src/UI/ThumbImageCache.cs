/*
 * Fetches thumbnails through an injected fetch delegate, decodes them with an injected decoder,
 * and keeps the decoded results in a count-bounded most-recently-used cache. GetAsync first checks
 * the cache, then joins any load already running for the same key, and otherwise starts LoadAsync,
 * whose result completes a shared TaskCompletionSource. All map, list and in-flight state is
 * guarded by _gate. Loads that fail or are rejected return null and store nothing, so a later call
 * fetches again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.UI;

/// <summary>缩略图请求的结果：状态码、内容类型、最终响应地址与原始字节。</summary>
public sealed record ThumbResponse(int StatusCode, string? ContentType, Uri? ResponseUrl, byte[] Data);

/// <summary>
/// 缩略图位图缓存：按主机+路径去重的 LRU（计数上限 <see cref="DefaultCountLimit"/>）
/// + 同 key 飞行中去并发 + URL → 位图解析。
///
/// 只缓存确认的真缩略图：状态码 2xx、内容类型为 image/*、响应地址不是服务端
/// 错误占位图（路径中含 <c>err</c> 段）且解码成功。
/// **失败结果一律不缓存**（瞬态错误下轮可重试）。
/// </summary>
public sealed class ThumbImageCache
{
    /// <summary>默认计数上限。</summary>
    public const int DefaultCountLimit = 4000;

    private readonly Func<Uri, Task<ThumbResponse>> _fetch;
    private readonly Func<byte[], object> _decode;
    private readonly int _countLimit;
    private readonly bool _decodeInBackground;
    /// <summary>
    /// Guards _map, _lru and _inFlight together; methods ending in Locked expect the caller to hold
    /// it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly Dictionary<string, LinkedListNode<CacheEntry>> _map = new();
    private readonly LinkedList<CacheEntry> _lru = new();
    /// <summary>
    /// Holds the pending task per key, so concurrent callers share one fetch.
    /// </summary>
    private readonly Dictionary<string, Task<object?>> _inFlight = new();

    public ThumbImageCache(
        Func<Uri, Task<ThumbResponse>> fetch,
        Func<byte[], object> decode,
        int countLimit = DefaultCountLimit,
        bool decodeInBackground = false)
    {
        ArgumentNullException.ThrowIfNull(fetch);
        ArgumentNullException.ThrowIfNull(decode);
        ArgumentOutOfRangeException.ThrowIfLessThan(countLimit, 1);
        _fetch = fetch;
        _decode = decode;
        _countLimit = countLimit;
        _decodeInBackground = decodeInBackground;
    }

    internal int Count
    {
        get { lock (_gate) { return _map.Count; } }
    }

    public static string KeyFor(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        return url.Host + url.AbsolutePath;
    }

    /// <summary>响应地址的路径中含 <c>err</c> 段即视为服务端错误占位图。</summary>
    public static bool IsServiceErrorPlaceholder(Uri? responseUrl)
    {
        if (responseUrl is null)
        {
            return false;
        }

        // Only a whole segment matches: /err/x.jpg is a placeholder, but /errors/x.jpg and
        // /x-err.jpg are not; the comparison is case-sensitive.
        foreach (var segment in responseUrl.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (segment == "err")
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>错误占位图中以 <c>413.jpg</c> 结尾的那种（原图过大）。</summary>
    public static bool IsOversizePlaceholder(Uri? responseUrl)
    {
        if (responseUrl is null || !IsServiceErrorPlaceholder(responseUrl))
        {
            return false;
        }

        var segments = responseUrl.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // For example, /err/413.jpg gives true, /err/404.jpg gives false, and /img/413.jpg gives
        // false because it has no err segment.
        return segments.Length != 0 && segments[^1].Equals("413.jpg", StringComparison.OrdinalIgnoreCase);
    }

    public object? Peek(Uri? url)
    {
        if (url is null)
        {
            return null;
        }

        var key = KeyFor(url);
        lock (_gate)
        {
            return TouchLocked(key);
        }
    }

    public Task<object?> GetAsync(Uri? url)
    {
        if (url is null)
        {
            return Task.FromResult<object?>(null);
        }

        var key = KeyFor(url);
        lock (_gate)
        {
            var cached = TouchLocked(key);
            if (cached is not null)
            {
                return Task.FromResult<object?>(cached);
            }

            if (_inFlight.TryGetValue(key, out var pending))
            {
                return pending;
            }

            var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _inFlight[key] = tcs.Task;
            // The task is registered in _inFlight under the lock before the load starts, so a
            // second caller arriving in the meantime reuses it.
            _ = LoadAsync(url, key, tcs);
            return tcs.Task;
        }
    }

    private async Task LoadAsync(Uri url, string key, TaskCompletionSource<object?> tcs)
    {
        var result = await LoadCoreAsync(url, key).ConfigureAwait(false);
        // LoadCoreAsync catches exceptions and returns null, so every waiting caller's task
        // completes, with null on any failure.
        tcs.SetResult(result);
    }

    private async Task<object?> LoadCoreAsync(Uri url, string key)
    {
        try
        {
            var response = await _fetch(url).ConfigureAwait(false);
            if (response is null
                || response.StatusCode < 200
                || response.StatusCode >= 300
                || !IsImageMime(response.ContentType)
                || IsServiceErrorPlaceholder(response.ResponseUrl))
            {
                return null;
            }

            // With decodeInBackground set, the decoder runs on the thread pool; otherwise it runs
            // on whatever thread the fetch continuation resumed on.
            var bitmap = _decodeInBackground
                ? await Task.Run(() => _decode(response.Data)).ConfigureAwait(false)
                : _decode(response.Data);
            if (bitmap is null)
            {
                return null;
            }

            lock (_gate)
            {
                StoreLocked(key, bitmap);
            }

            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // This runs on every path, so a failed key can be requested again; it happens before
            // LoadAsync completes tcs.
            lock (_gate)
            {
                _inFlight.Remove(key);
            }
        }
    }

    private static bool IsImageMime(string? contentType) =>
        contentType is not null && contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);

    private object? TouchLocked(string key)
    {
        if (!_map.TryGetValue(key, out var node))
        {
            return null;
        }

        _lru.Remove(node);
        _lru.AddFirst(node);
        return node.Value.Bitmap;
    }

    private void StoreLocked(string key, object bitmap)
    {
        if (_map.TryGetValue(key, out var existing))
        {
            _lru.Remove(existing);
            _map.Remove(key);
        }

        // Replacing an existing key removes its old node first, so the map and the list stay
        // one-to-one.
        _map[key] = _lru.AddFirst(new CacheEntry(key, bitmap));

        // With a limit of 2 and entries [B, A], storing C gives [C, B, A] and evicts A, the least
        // recently touched.
        while (_map.Count > _countLimit)
        {
            var last = _lru.Last;
            if (last is null)
            {
                break;
            }

            _lru.RemoveLast();
            _map.Remove(last.Value.Key);
        }
    }

    private readonly record struct CacheEntry(string Key, object Bitmap);
}
