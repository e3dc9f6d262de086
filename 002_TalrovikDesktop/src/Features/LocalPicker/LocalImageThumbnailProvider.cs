/*
 * Decodes local image files into thumbnails and keeps them in an LRU cache keyed by path, file
 * size, modification ticks and width bucket. GetAsync first checks the cache, then a map of
 * pending loads so that callers asking for the same key while a decode runs share one task.
 * Otherwise it starts a background load that waits for a decode slot, decodes on the thread pool,
 * caches a non-null result and then drops the pending entry. Peek only reads the cache. One lock
 * guards both the cache and the pending map.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>
/// 把本地图片文件解码成卡片缩略图：解码结果按 (路径, 大小, 修改时间, 档位) 做 LRU 缓存，
/// 同一条目只解码一次；解码在线程池上完成，并发数受 <see cref="DecodeConcurrency"/> 限制。
/// </summary>
public sealed class LocalImageThumbnailProvider : ILocalThumbnailProvider, IDisposable
{
    /// <summary>
    /// When storing pushes the count past 512, StoreLocked evicts least recently used entries until
    /// the count is back at 512.
    /// </summary>
    private const int CacheLimit = 512;
    /// <summary>
    /// Used as both the initial and maximum semaphore count, so at most four decodes run at the
    /// same time.
    /// </summary>
    private const int DecodeConcurrency = 4;

    public static LocalImageThumbnailProvider Shared { get; } = new();

    /// <summary>
    /// Matching ignores case, so ".JPG" qualifies; other extensions never get a thumbnail.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tif", ".tiff"
    };

    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _decodeSlots = new(DecodeConcurrency, DecodeConcurrency);
    // Dictionary 持有节点引用，LinkedList 维护最近使用顺序
    private readonly Dictionary<string, LinkedListNode<CacheEntry>> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly LinkedList<CacheEntry> _lru = [];
    /// <summary>
    /// Holds one pending task per key until its load finishes.
    /// </summary>
    private readonly Dictionary<string, Task<IImage?>> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only the semaphore is released here; cached images are left as they are.
    /// </summary>
    public void Dispose() => _decodeSlots.Dispose();

    public bool CanProvide(LocalEntry entry) =>
        !entry.IsDirectory && ImageExtensions.Contains(System.IO.Path.GetExtension(entry.Path));

    /// <summary>
    /// Never starts a decode; a hit also marks the entry as most recently used.
    /// </summary>
    public IImage? Peek(LocalEntry entry, int pixelSize)
    {
        if (!CanProvide(entry)) return null;
        // Uses the same bucket as GetAsync, so a 100 px request finds the cached 128 px thumbnail.
        string key = CacheKey(entry, PixelBucket(pixelSize));
        lock (_gate)
            return TouchLocked(key);
    }

    public Task<IImage?> GetAsync(LocalEntry entry, int pixelSize)
    {
        if (!CanProvide(entry)) return Task.FromResult<IImage?>(null);
        int bucket = PixelBucket(pixelSize);
        string key = CacheKey(entry, bucket);
        lock (_gate)
        {
            IImage? cached = TouchLocked(key);
            if (cached is not null) return Task.FromResult<IImage?>(cached);
            if (_inFlight.TryGetValue(key, out var running)) return running;
            // Continuations run asynchronously, so awaiting callers do not resume inline on the
            // thread that sets the result.
            var completion = new TaskCompletionSource<IImage?>(TaskCreationOptions.RunContinuationsAsynchronously);
            _inFlight[key] = completion.Task;
            // Not awaited; LoadAsync turns every failure into null, so the completion always
            // receives a result.
            _ = CompleteLoadAsync(entry.Path, bucket, key, completion);
            return completion.Task;
        }
    }

    /// <summary>把请求边长映射到少数几个固定档位，避免不同布局来回产生新的缓存键。</summary>
    internal static int PixelBucket(int pixelSize) => pixelSize switch
    {
        <= 64 => 64,
        <= 128 => 128,
        _ => 256,
    };

    /// <summary>
    /// A null decode is not cached, so a later GetAsync for that key will try again.
    /// </summary>
    private async Task<IImage?> LoadAsync(string path, int pixelSize, string key)
    {
        try
        {
            await _decodeSlots.WaitAsync().ConfigureAwait(false);
            // This try is entered only after a slot is acquired, so Release runs only for a slot
            // that is held.
            try
            {
                IImage? image = await Task.Run(() => Decode(path, pixelSize)).ConfigureAwait(false);
                if (image is null) return null;
                lock (_gate)
                    StoreLocked(key, image);
                return image;
            }
            finally
            {
                _decodeSlots.Release();
            }
        }
        catch
        {
            // 解码或等待失败都按无缩略图处理
            return null;
        }
        finally
        {
            // The image is cached before this removal, so a request arriving in between finds it
            // in the cache.
            lock (_gate)
                _inFlight.Remove(key);
        }
    }

    private async Task CompleteLoadAsync(
        string path,
        int pixelSize,
        string key,
        TaskCompletionSource<IImage?> completion)
    {
        IImage? image = await LoadAsync(path, pixelSize, key).ConfigureAwait(false);
        completion.TrySetResult(image);
    }

    private static IImage? Decode(string path, int pixelSize)
    {
        try
        {
            // Sharing ReadWrite and Delete lets other processes keep writing to or deleting the
            // file while it is read.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 16 * 1024,
                FileOptions.SequentialScan);
            var bitmap = Bitmap.DecodeToWidth(stream, pixelSize, BitmapInterpolationMode.HighQuality);
            // A bitmap with zero width or height counts as no thumbnail.
            if (bitmap.PixelSize is not { Width: > 0, Height: > 0 })
                return DisposeAndReturnNull(bitmap);

            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    private static IImage? DisposeAndReturnNull(Bitmap bitmap)
    {
        bitmap.Dispose();
        return null;
    }

    /// <summary>
    /// NUL separators keep the fields apart, and a missing Modified counts as 0 ticks. A changed
    /// size or time gives a new key, so edited files are decoded again.
    /// </summary>
    private static string CacheKey(LocalEntry entry, int pixelSize) =>
        string.Create(CultureInfo.InvariantCulture, $"{entry.Path}\0{entry.Size}\0{entry.Modified?.Ticks ?? 0L}\0{pixelSize}");

    /// <summary>命中时把节点挪到最近使用端并返回；未命中返回 null。</summary>
    private IImage? TouchLocked(string key)
    {
        if (!_cache.TryGetValue(key, out var node)) return null;
        _lru.Remove(node);
        _lru.AddFirst(node);
        return node.Value.Image;
    }

    private void StoreLocked(string key, IImage image)
    {
        if (_cache.TryGetValue(key, out var existing))
        {
            _lru.Remove(existing);
            _cache.Remove(key);
        }

        var node = _lru.AddFirst(new CacheEntry(key, image));
        _cache[key] = node;
        // Evicts from the tail, which is the least recently used end.
        while (_cache.Count > CacheLimit && _lru.Last is { } oldest)
        {
            _lru.RemoveLast();
            _cache.Remove(oldest.Value.Key);
        }
    }

    private sealed record CacheEntry(string Key, IImage Image);
}
