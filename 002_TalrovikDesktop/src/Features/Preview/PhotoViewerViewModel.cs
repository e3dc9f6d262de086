using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Talrovik.Desktop.Features.Player;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>The file list the photo viewer belongs to: paging, star updates and delete. A live host may
/// raise <see cref="ItemsChanged"/> on a background thread.</summary>
public interface IPhotoFilesHost
{
    /// <summary>The host's items changed (may be raised off the UI thread).</summary>
    event EventHandler<IReadOnlyList<FileItem>>? ItemsChanged;

    /// <summary>The host's current items.</summary>
    IReadOnlyList<FileItem> Items { get; }

    /// <summary>Loads the next page when <paramref name="item"/> is near the end of the list.</summary>
    void LoadMoreIfNeeded(FileItem item);

    /// <summary>Whether another page is available.</summary>
    bool HasMore { get; }

    /// <summary>Deletes the given files.</summary>
    void Delete(IReadOnlyList<FileItem> items);

    /// <summary>Updates the star flag of the file with <paramref name="id"/> in the host's lists without reloading.</summary>
    void ApplyStarLocally(string id, bool starred);

    /// <summary>The browsed folder's path (null when the host has none).</summary>
    IReadOnlyList<PathNode>? Path => null;
}

/// <summary>Headless MVVM model of the photo viewer. Decoding is behind <see cref="IImageDecoder"/>, the current
/// image is exposed as <see cref="IDecodedImage"/>, and the Live Photo video as a <see cref="LivePhotoAsset"/>.
/// <c>dispatch</c> applies a main-thread change and <c>delay</c> waits between slideshow steps; they default to
/// Dispatcher.UIThread.Post and Task.Delay.</summary>
public sealed partial class PhotoViewerViewModel : ObservableObject, IDisposable
{
    private readonly IPhotoImageLoader _loader;
    private readonly IImageDecoder _decoder;
    private readonly IPhotoFilesHost? _filesHost;
    private readonly ILivePhotoPlayer _livePlayer;
    private readonly IPhotoDownloader _downloader;
    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly string? _shareId;

    /// <summary>True when the last index change went backwards, so neighbor preloading targets the previous
    /// images first.</summary>
    private bool _navBackward;

    /// <summary>Index of the image shown, into <see cref="Items"/>.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current))]
    [NotifyPropertyChangedFor(nameof(IsLive))]
    private int _index;

    /// <summary>The decoded image for <see cref="Current"/> (thumbnail, preview or original as they arrive).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnimatedImage))]
    private IDecodedImage? _image;

    /// <summary>True while nothing is decoded yet for the current image.</summary>
    [ObservableProperty] private bool _isLoading;

    /// <summary>True while the original-size image downloads after a smaller image is shown.</summary>
    [ObservableProperty] private bool _isLoadingOriginal;

    /// <summary>Inline error message; null while viewing normally.</summary>
    [ObservableProperty] private string? _errorMessage;

    /// <summary>Display zoom factor, 1.0 when fit.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDrag))]
    private double _scale = 1;

    /// <summary>Display rotation in degrees.</summary>
    [ObservableProperty] private int _rotation;

    /// <summary>The pan offset.</summary>
    [ObservableProperty] private PhotoOffset _offset = PhotoOffset.Zero;

    /// <summary>Fit / Original zoom mode.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDrag))]
    private PhotoViewMode _viewMode = PhotoViewMode.Fit;

    /// <summary>True while the 3-second slideshow is running.</summary>
    [ObservableProperty] private bool _isSlideshow;

    /// <summary>Exposure/camera metadata for <see cref="Current"/>, or null while not loaded.</summary>
    [ObservableProperty] private PhotoExifInfo? _exifInfo;

    /// <summary>True while Live Photo video playback is running.</summary>
    [ObservableProperty] private bool _isLivePlaying;

    /// <summary>True while fetching the Live Photo video.</summary>
    [ObservableProperty] private bool _isPreparingLive;

    /// <summary>Incremented whenever the thumbnail cache changes; <see cref="TryGetThumbnail"/> reads the cache.</summary>
    [ObservableProperty] private int _thumbnailsVersion;

    /// <summary>Live Photo video playback rotation in degrees, set by <see cref="PlayLive"/>.</summary>
    public int LiveRotationDegrees { get; private set; }

    /// <summary>Spawned by <see cref="ToggleStar"/>; tests await it.</summary>
    internal Task StarTaskForTests { get; private set; } = Task.CompletedTask;

    /// <summary>As <see cref="StarTaskForTests"/> but for <see cref="LoadExif"/>.</summary>
    internal Task ExifTaskForTests { get; private set; } = Task.CompletedTask;

    /// <summary>As <see cref="StarTaskForTests"/> but for <see cref="StartLive"/>.</summary>
    internal Task LiveTaskForTests { get; private set; } = Task.CompletedTask;

    /// <summary>Protects all cache state; no lock is held across an await point.</summary>
    private readonly object _cacheLock = new();

    /// <summary>Preview-info cache, keyed by file id.</summary>
    private readonly Dictionary<string, ImagePreviewInfo> _infoCache = new(StringComparer.Ordinal);

    /// <summary>EXIF cache, keyed by file id.</summary>
    private readonly Dictionary<string, PhotoExifInfo> _exifCache = new(StringComparer.Ordinal);

    /// <summary>LRU decoded-image cache capped at <see cref="ImageCacheCap"/>; the current image is never evicted.</summary>
    private readonly Dictionary<string, IDecodedImage> _imageCache = new(StringComparer.Ordinal);
    private readonly List<string> _imageCacheOrder = new();
    private const int ImageCacheCap = 5;
    private static readonly double[] ZoomStops = [0.1, 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 1.75, 2.0, 2.25, 2.5, 2.75, 3.0];
    private static readonly int[] PreloadOffsets = [1, 2, -1];
    private static readonly int[] PreloadOffsetsBackward = [-1, -2, 1];

    /// <summary>Preloads in flight, each with its own cancellation source so <see cref="CancelPreloads"/> can abort it.</summary>
    private readonly Dictionary<string, (Task Task, CancellationTokenSource Cts)> _preloadTasks = new(StringComparer.Ordinal);

    /// <summary>Downloaded original bytes (LRU, capped by size, current image kept), plus the downloads in
    /// flight that later callers share.</summary>
    private readonly Dictionary<string, byte[]> _originalDataCache = new(StringComparer.Ordinal);
    private readonly List<string> _originalDataOrder = new();
    private readonly Dictionary<string, Task<byte[]?>> _originalDataInFlight = new(StringComparer.Ordinal);
    private const long OriginalDataByteCap = 256L * 1024 * 1024;
    private long _originalDataBytes;
    private int _loadGeneration;
    private CancellationTokenSource? _loadCts;
    private CancellationTokenSource? _slideshowCts;

    /// <summary>Thumbnail strip cache, capped at <see cref="ThumbWindowCap"/> with LRU eviction.</summary>
    private readonly Dictionary<string, IDecodedImage> _thumbCache = new(StringComparer.Ordinal);
    private readonly List<string> _thumbOrder = new();
    private readonly HashSet<string> _thumbTasks = new(StringComparer.Ordinal);
    private const int ThumbWindowCap = 400;

    /// <summary>Guards against a second star request while one is running.</summary>
    private bool _starInFlight;

    /// <summary>Prepared Live Photo videos, keyed by file id.</summary>
    private readonly Dictionary<string, LivePhotoAsset> _liveVideoCache = new(StringComparer.Ordinal);

    /// <summary>Whether the user still wants Live Photo playback for the current image.</summary>
    private bool _liveWantsPlay;

    /// <summary>Whether Dispose ran.</summary>
    private bool _disposed;

    /// <summary>The photo files in browse order; <see cref="AppendNewImages"/> replaces it when paging in more.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Current))]
    [NotifyPropertyChangedFor(nameof(IsLive))]
    private IReadOnlyList<FileItem> _items = Array.Empty<FileItem>();

    /// <summary>Spawned by <see cref="Load"/>; tests await it.</summary>
    internal Task LoadTaskForTests { get; private set; } = Task.CompletedTask;

    /// <summary>Spawned while the slideshow runs; tests await it.</summary>
    internal Task SlideshowTaskForTests { get; private set; } = Task.CompletedTask;

    /// <summary><paramref name="dispatch"/> defaults to Dispatcher.UIThread.Post and <paramref name="delay"/>
    /// to Task.Delay; tests pass inline dispatch and a manual delay source.</summary>
    public PhotoViewerViewModel(
        IReadOnlyList<FileItem> items,
        int startIndex,
        string? shareId,
        IPhotoImageLoader loader,
        IImageDecoder decoder,
        ILivePhotoPlayer livePlayer,
        IPhotoDownloader downloader,
        IPhotoFilesHost? filesHost = null,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(loader);
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(livePlayer);
        ArgumentNullException.ThrowIfNull(downloader);
        _loader = loader;
        _decoder = decoder;
        _livePlayer = livePlayer;
        _downloader = downloader;
        _filesHost = filesHost;
        _shareId = shareId;
        // Posting queues the action on the UI thread, so property changes from background
        // continuations reach Avalonia bindings there.
        _dispatch = dispatch ?? (action => Avalonia.Threading.Dispatcher.UIThread.Post(action));
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
        _items = items;
        // The start index is clamped into range. For example, 7 with 5 items becomes 4, and -3
        // becomes 0. With no items it is 0, Current is null, and Load shows nothing.
        _index = Math.Min(Math.Max(0, startIndex), Math.Max(0, items.Count - 1));
        PathNodes = filesHost?.Path ?? Array.Empty<PathNode>();
        // Both subscriptions are undone in Dispose; until then, the player and the host keep a
        // reference to this model.
        _livePlayer.DidReachEnd += OnLiveReachedEnd;
        if (_filesHost is { } host)
        {
            host.ItemsChanged += OnFilesItemsChanged;
        }
    }

    /// <summary>The browsed folder's path.</summary>
    public IReadOnlyList<PathNode> PathNodes { get; }

    /// <summary>Share mode: images come from a shared link; no star, delete, EXIF or Live playback.</summary>
    public bool IsShareMode => _shareId is not null;

    /// <summary>The image shown, or null when <see cref="Index"/> is out of range.</summary>
    public FileItem? Current => Index >= 0 && Index < Items.Count ? Items[Index] : null;

    /// <summary>Whether dragging is offered: Original mode, or zoomed in beyond fit.</summary>
    public bool CanDrag => ViewMode == PhotoViewMode.Original || Scale > 1;

    /// <summary>Whether <see cref="Image"/> has more than one frame.</summary>
    public bool IsAnimatedImage => Image?.FrameCount > 1;

    /// <summary>True when the current file is a Live Photo (<c>.livp</c>, compared case-insensitively).</summary>
    public bool IsLive => string.Equals(Current?.Ext, "livp", StringComparison.OrdinalIgnoreCase);

    /// <summary>A cached thumbnail for the strip.</summary>
    public bool TryGetThumbnail(string id, out IDecodedImage? image)
    {
        lock (_cacheLock)
        {
            if (_thumbCache.TryGetValue(id, out var cached))
            {
                image = cached;
                return true;
            }
        }
        image = null;
        return false;
    }

    /// <summary>Jump to a specific image: bounds- and equality-guarded, stops Live playback, records the
    /// direction, loads, then checks whether to page in more.</summary>
    public void GoTo(int newIndex)
    {
        // The equality guard keeps a click on the current image from cancelling and restarting its
        // load.
        if (newIndex < 0 || newIndex >= Items.Count || newIndex == Index)
        {
            return;
        }
        // StopLive runs before the index changes, so playback of the old Live Photo ends and its
        // pending preparation won't start playback.
        StopLive();
        // The direction is recorded before Load, because PreloadNeighbors, reached through Load,
        // reads it to choose the offsets.
        _navBackward = newIndex < Index;
        Index = newIndex;
        Load();
        LoadMoreIfNeeded(newIndex);
    }

    /// <summary>Step back one image; no-op at the first item.</summary>
    public void GoPrev()
    {
        if (Index > 0)
        {
            GoTo(Index - 1);
        }
    }

    /// <summary>Step forward one image; no-op at the last item.</summary>
    public void GoNext()
    {
        if (Index < Items.Count - 1)
        {
            GoTo(Index + 1);
        }
    }

    /// <summary>Ask the host for the next page when the index is within the last 30 of <see cref="Items"/>.</summary>
    public void LoadMoreIfNeeded(int nearIndex)
    {
        var host = _filesHost;
        // For example, with 100 items any index of 70 or more asks for a page, and 69 does not.
        // With fewer than 30 items the bound is negative, so every index asks.
        if (host is null || !host.HasMore || nearIndex < Items.Count - 30)
        {
            return;
        }
        if (host.Items.Count == 0)
        {
            return;
        }
        // The host is given its own last item, which always passes its near-end test. The viewer's
        // Items holds only images, so its last item may sit earlier in the host's list.
        host.LoadMoreIfNeeded(host.Items[host.Items.Count - 1]);
    }

    /// <summary>The host's items changed; append the new images on the dispatch context.</summary>
    private void OnFilesItemsChanged(object? sender, IReadOnlyList<FileItem> newItems)
    {
        // ItemsChanged may arrive off the UI thread. Items is replaced only through the dispatch,
        // so bindings and index reads see one consistent list.
        _dispatch(() => AppendNewImages(newItems));
    }

    /// <summary>Append every image of <paramref name="filesItems"/> not already shown, preserving their order;
    /// <see cref="Index"/> is untouched.</summary>
    private void AppendNewImages(IReadOnlyList<FileItem> filesItems)
    {
        // Ids already present are skipped, so an event that repeats known items adds nothing. New
        // items only ever append, so Index stays valid.
        HashSet<string> existing = new(Items.Select(i => i.Id), StringComparer.Ordinal);
        var more = filesItems.Where(i => !i.IsFolder && PhotoPreviewKind.IsImage(i) && !existing.Contains(i.Id)).ToList();
        if (more.Count == 0)
        {
            return;
        }
        // A new list is assigned instead of changing the old one, so Items and Current raise
        // change notifications.
        Items = [.. Items, .. more];
    }

    /// <summary>Zoom in to the next larger preset above <see cref="Scale"/>, falling back to 3.0.</summary>
    public void ZoomIn()
    {
        // The 0.001 margin skips the stop the scale already sits on. For example, 1.0 goes to
        // 1.25, 1.1 goes to 1.25, and 3.0 finds no match and stays at the 3.0 fallback.
        var next = FirstOrDefault(ZoomStops, step => step > Scale + 0.001, 3.0);
        ApplyScale(next);
    }

    /// <summary>Zoom out to the next smaller preset below <see cref="Scale"/>, falling back to 0.1; at fit or
    /// below the pan offset is cleared.</summary>
    public void ZoomOut()
    {
        // For example, 1.0 goes to 0.75, 0.3 goes to 0.25, and 0.1 stays at the 0.1 fallback.
        var next = LastOrDefault(ZoomStops, step => step < Scale - 0.001, 0.1);
        ApplyScale(next);
        // At fit or smaller the offset is cleared rather than scaled; in Fit mode CanDrag is false
        // at this scale.
        if (Scale <= 1.0)
        {
            Offset = PhotoOffset.Zero;
        }
    }

    /// <summary>Sets the scale and rescales the pan offset by the same factor.</summary>
    private void ApplyScale(double value)
    {
        var previous = Scale;
        Scale = value;
        if (Scale != previous && previous != 0)
        {
            // The pan offset scales in step with the zoom. For example, offset (40, -20) zoomed
            // from 1.5 to 2.0 becomes (53.3, -26.7). The previous != 0 check guards the division.
            Offset = new PhotoOffset(Offset.Width * Scale / previous, Offset.Height * Scale / previous);
        }
    }

    /// <summary>Set an exact zoom percentage (clamped to 10–300); the pan offset scales along, and clears at
    /// fit or below.</summary>
    public void SetScalePercent(int pct)
    {
        var previous = Scale;
        // For example, 250 gives 2.5, 5 clamps to 0.1, and 400 clamps to 3.0. Dividing by 100.0
        // avoids integer division.
        Scale = Math.Max(0.1, Math.Min(3.0, pct / 100.0));
        if (Scale != previous && previous != 0)
        {
            Offset = new PhotoOffset(Offset.Width * Scale / previous, Offset.Height * Scale / previous);
        }
        if (Scale <= 1.0)
        {
            Offset = PhotoOffset.Zero;
        }
    }

    /// <summary>Rotate the displayed image 90° clockwise.</summary>
    public void Rotate() => Rotation += 90;

    /// <summary>Toggle Fit / Original and reset zoom and pan.</summary>
    public void ToggleViewMode()
    {
        ViewMode = ViewMode == PhotoViewMode.Fit ? PhotoViewMode.Original : PhotoViewMode.Fit;
        Scale = 1;
        Offset = PhotoOffset.Zero;
    }

    /// <summary>Reset zoom, rotation and pan offset, and return to fit mode.</summary>
    public void ResetTransform()
    {
        Scale = 1;
        Rotation = 0;
        Offset = PhotoOffset.Zero;
        ViewMode = PhotoViewMode.Fit;
    }

    /// <summary>Sets the pan offset.</summary>
    public void SetOffset(PhotoOffset value) => Offset = value;

    /// <summary>First stop matching <paramref name="predicate"/>, else <paramref name="fallback"/>.</summary>
    private static double FirstOrDefault(double[] stops, Func<double, bool> predicate, double fallback)
    {
        foreach (var stop in stops)
        {
            if (predicate(stop))
            {
                return stop;
            }
        }
        return fallback;
    }

    /// <summary>Last stop matching <paramref name="predicate"/>, else <paramref name="fallback"/>.</summary>
    private static double LastOrDefault(double[] stops, Func<double, bool> predicate, double fallback)
    {
        for (var i = stops.Length - 1; i >= 0; i--)
        {
            if (predicate(stops[i]))
            {
                return stops[i];
            }
        }
        return fallback;
    }

    /// <summary>Start the 3-second auto-advance.</summary>
    public void StartSlideshow()
    {
        if (IsSlideshow)
        {
            return;
        }
        IsSlideshow = true;
        var source = new CancellationTokenSource();
        _slideshowCts = source;
        SlideshowTaskForTests = RunSlideshowAsync(source.Token);
    }

    /// <summary>Waits 3 seconds, then advances (wrapping to the first image) on the dispatch context, until cancelled.</summary>
    private async Task RunSlideshowAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // ConfigureAwait(false) resumes on a pool thread, so the advance must go through
                // _dispatch.
                await _delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            if (ct.IsCancellationRequested)
            {
                return;
            }
            _dispatch(() =>
            {
                // Re-checked inside the posted action because StopSlideshow can run after posting
                // but before execution. Without this check, a stopped slideshow would take one
                // more step.
                if (ct.IsCancellationRequested)
                {
                    return;
                }
                // At the last index the slideshow wraps to 0. GoTo treats the wrap as a backward
                // move, so preloading after it uses offsets -1, -2 and 1, and only +1 exists at
                // index 0.
                var next = Index >= Items.Count - 1 ? 0 : Index + 1;
                GoTo(next);
            });
        }
    }

    /// <summary>Stop the auto-advance.</summary>
    public void StopSlideshow()
    {
        _slideshowCts?.Cancel();
        _slideshowCts = null;
        IsSlideshow = false;
    }

    /// <summary>Start or stop the slideshow.</summary>
    public void ToggleSlideshow()
    {
        if (IsSlideshow)
        {
            StopSlideshow();
        }
        else
        {
            StartSlideshow();
        }
    }

    /// <summary>Stop everything in flight without tearing the model down: cancel the load, stop the slideshow
    /// and Live playback, cancel preloads and release the image caches.</summary>
    public void Stop()
    {
        _loadCts?.Cancel();
        StopSlideshow();
        StopLive();
        CancelPreloads();
        lock (_cacheLock)
        {
            _imageCache.Clear();
            _imageCacheOrder.Clear();
            _thumbCache.Clear();
            _thumbOrder.Clear();
            _thumbTasks.Clear();
            _originalDataInFlight.Clear();
            _originalDataCache.Clear();
            _originalDataOrder.Clear();
            _originalDataBytes = 0;
        }
        // The bump makes the strip re-read TryGetThumbnail and find the cleared cache.
        BumpThumbnailsVersion();
    }

    /// <summary>Detach the event handlers and cancel outstanding work. Idempotent.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so a second call returns before touching the sources again.
        _disposed = true;
        if (_filesHost is { } host)
        {
            host.ItemsChanged -= OnFilesItemsChanged;
        }
        _livePlayer.DidReachEnd -= OnLiveReachedEnd;
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _slideshowCts?.Cancel();
        _slideshowCts?.Dispose();
        CancelPreloads();
    }

    private void BumpThumbnailsVersion()
    {
        // The strip watches this counter, because changes to the cache itself raise no
        // notification.
        ThumbnailsVersion++;
    }

    /// <summary>Load the current image: cancels the previous load and preloads, clears the image, error and
    /// transform, then shows a cached decode or starts the load flow.</summary>
    public void Load()
    {
        // The previous token is cancelled before the new one replaces it, so the old flow's Stale
        // checks start returning true.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        CancelPreloads();
        Image = null;
        ErrorMessage = null;
        IsLoadingOriginal = false;
        ResetTransform();
        ExifInfo = null;
        if (Current is not { } item)
        {
            return;
        }
        IDecodedImage? cached;
        bool hit;
        lock (_cacheLock)
        {
            hit = _imageCache.TryGetValue(item.Id, out cached);
        }
        if (hit)
        {
            Image = cached;
            IsLoading = false;
            IsLoadingOriginal = false;
            // The shown image becomes most recent; CacheImage also never evicts Current.
            TouchCache(item.Id);
            PreloadNeighbors();
            return;
        }
        if (string.IsNullOrEmpty(item.PickCode))
        {
            ErrorMessage = L.T("无法预览：缺少提取码");
            return;
        }
        IsLoading = true;
        // When the strip already has a thumbnail for this id, the flow skips fetching one.
        bool havePlaceholder;
        lock (_cacheLock)
        {
            havePlaceholder = _thumbCache.ContainsKey(item.Id);
        }
        // The generation advances only when a flow starts. Cache hits and missing pick codes don't
        // advance it, but the old flow's token was already cancelled above.
        _loadGeneration++;
        var generation = _loadGeneration;
        // LoadFlowAsync runs on the caller's thread until its first await.
        LoadTaskForTests = LoadFlowAsync(item, item.PickCode, generation, havePlaceholder, cts.Token);
    }

    /// <summary>Current preload offsets for the last navigation direction.</summary>
    private int[] CurrentPreloadOffsets => _navBackward ? PreloadOffsetsBackward : PreloadOffsets;

    /// <summary>Test accessor: completes when all preloads in flight complete.</summary>
    internal Task PreloadTasksForTests
    {
        get
        {
            Task[] tasks;
            lock (_cacheLock)
            {
                // The tasks are copied under the lock, so PreloadOneAsync removing entries can't
                // disturb the enumeration.
                tasks = _preloadTasks.Values.Select(static entry => entry.Task).ToArray();
            }
            return Task.WhenAll(tasks);
        }
    }

    /// <summary>Whether the original bytes for <paramref name="id"/> still have to be downloaded.</summary>
    private bool OriginalNeedsNetwork(string id)
    {
        lock (_cacheLock)
        {
            return !_originalDataCache.ContainsKey(id);
        }
    }

    /// <summary>Test accessor for the decoded-image cache contents, oldest first.</summary>
    internal IReadOnlyList<string> DecodedCacheIdsForTests
    {
        get
        {
            lock (_cacheLock)
            {
                return [.. _imageCacheOrder];
            }
        }
    }

    /// <summary>Test accessor: whether original bytes are cached for <paramref name="id"/>.</summary>
    internal bool HasOriginalBytesForTests(string id)
    {
        lock (_cacheLock)
        {
            return _originalDataCache.ContainsKey(id);
        }
    }

    /// <summary>Test accessor: drop a decoded image from the cache.</summary>
    internal void EvictDecodedImageForTests(string id)
    {
        lock (_cacheLock)
        {
            _imageCache.Remove(id);
            _imageCacheOrder.Remove(id);
        }
    }

    /// <summary>True when a newer <see cref="Load"/> has superseded the flow that captured
    /// <paramref name="generation"/>, or its CancellationToken fired.</summary>
    private bool Stale(int generation, CancellationToken ct) => generation != _loadGeneration || ct.IsCancellationRequested;

    /// <summary>The progressive load: preview info (cached per file), then thumbnail (unless a strip thumbnail
    /// already exists), preview and original, each shown as it decodes; the original is cached. Share mode
    /// goes through <see cref="LoadShareImageAsync"/>.</summary>
    internal async Task LoadFlowAsync(FileItem item, string pickCode, int generation, bool havePlaceholder, CancellationToken ct)
    {
        try
        {
            if (IsShareMode)
            {
                await LoadShareImageAsync(item, pickCode, generation, havePlaceholder, ct).ConfigureAwait(false);
                return;
            }
            ImagePreviewInfo? cachedInfo;
            lock (_cacheLock)
            {
                _infoCache.TryGetValue(item.Id, out cachedInfo);
            }
            ImagePreviewInfo info;
            if (cachedInfo is not null)
            {
                info = cachedInfo;
            }
            else
            {
                // A failure here reaches the catch below as the error message, and nothing is
                // cached, so the next Load retries.
                info = await _loader.ImagePreviewAsync(pickCode, ct).ConfigureAwait(false);
                lock (_cacheLock)
                {
                    _infoCache[item.Id] = info;
                }
            }
            // A stale check follows every await, because the flow continues on pool threads after
            // Load may have moved on to another image.
            if (Stale(generation, ct))
            {
                return;
            }
            if (!havePlaceholder && info.ThumbUrl is { } thumbUrl)
            {
                var thumb = await FetchDecodedAsync(thumbUrl, ct).ConfigureAwait(false);
                if (Stale(generation, ct))
                {
                    return;
                }
                if (thumb != null)
                {
                    // Each dispatched update re-checks Stale, because a newer Load can run between
                    // posting the update and executing it.
                    _dispatch(() =>
                    {
                        if (Stale(generation, ct))
                        {
                            return;
                        }
                        Image = thumb;
                        IsLoading = false;
                        // The original-loading indicator shows only while the original bytes are
                        // not yet in the byte cache.
                        IsLoadingOriginal = OriginalNeedsNetwork(item.Id);
                    });
                }
            }
            // A preview with the same URL as the thumbnail is not downloaded twice.
            if (info.PreviewUrl is { } previewUrl && previewUrl != info.ThumbUrl)
            {
                var preview = await FetchDecodedAsync(previewUrl, ct).ConfigureAwait(false);
                if (Stale(generation, ct))
                {
                    return;
                }
                if (preview != null)
                {
                    _dispatch(() =>
                    {
                        if (Stale(generation, ct))
                        {
                            return;
                        }
                        Image = preview;
                        IsLoading = false;
                    });
                }
            }
            // The same rule applies to an original with the same URL as the preview.
            if (info.OriginalUrl is { } originalUrl && originalUrl != info.PreviewUrl)
            {
                if (OriginalNeedsNetwork(item.Id))
                {
                    _dispatch(() =>
                    {
                        // The indicator appears only over an image already shown; with nothing
                        // shown, IsLoading covers the wait.
                        if (!Stale(generation, ct) && Image != null)
                        {
                            IsLoadingOriginal = true;
                        }
                    });
                }
                var data = await FetchOriginalDataAsync(item.Id, originalUrl, ct).ConfigureAwait(false);
                // The stale check comes after the byte fetch, so the bytes still land in the byte
                // cache for a later visit even when the user has moved on.
                if (Stale(generation, ct))
                {
                    return;
                }
                if (data != null)
                {
                    var original = await DecodeAsync(data, ct).ConfigureAwait(false);
                    if (Stale(generation, ct))
                    {
                        return;
                    }
                    if (original != null)
                    {
                        _dispatch(() =>
                        {
                            if (Stale(generation, ct))
                            {
                                return;
                            }
                            Image = original;
                            // Only the original decode enters the decoded cache; thumbnails and
                            // previews are shown but never cached. A cache hit in Load therefore
                            // always yields the full image.
                            CacheImage(original, item.Id);
                        });
                    }
                }
            }
            // This runs after all steps. Image being null here means no step produced anything,
            // which becomes the generic error. Neighbour preloading begins only after this flow is
            // done.
            _dispatch(() =>
            {
                if (Stale(generation, ct))
                {
                    return;
                }
                IsLoadingOriginal = false;
                if (Image == null)
                {
                    ErrorMessage = L.T("图片加载失败");
                }
                PreloadNeighbors();
            });
        }
        catch (Exception ex) when (!IsCancellation(ex))
        {
            // Only a flow that is still current posts its error. Cancellations, including a
            // cancelled ApiException, are filtered out and end silently.
            if (!Stale(generation, ct))
            {
                var message = LocalizedMessage(ex);
                _dispatch(() =>
                {
                    if (!Stale(generation, ct))
                    {
                        ErrorMessage = message;
                    }
                });
            }
        }
        // IsLoading is cleared on every path that reaches here, errors included. A stale flow
        // leaves it to the newer load.
        _dispatch(() =>
        {
            if (!Stale(generation, ct))
            {
                IsLoading = false;
            }
        });
    }

    /// <summary>Share-mode load: the item's thumbnail (unless a strip thumbnail already exists), then the
    /// original bytes from the share.</summary>
    private async Task LoadShareImageAsync(FileItem item, string pickCode, int generation, bool havePlaceholder, CancellationToken ct)
    {
        // Share items carry their own thumbnail URL, and share mode makes no preview-info call.
        if (!havePlaceholder && item.ThumbUrl is { } thumbUrl)
        {
            var thumb = await FetchDecodedAsync(thumbUrl, ct).ConfigureAwait(false);
            if (Stale(generation, ct))
            {
                return;
            }
            if (thumb != null)
            {
                _dispatch(() =>
                {
                    if (Stale(generation, ct))
                    {
                        return;
                    }
                    Image = thumb;
                    IsLoading = false;
                    IsLoadingOriginal = OriginalNeedsNetwork(item.Id);
                });
            }
        }
        var data = await FetchShareOriginalDataAsync(item.Id, pickCode, ct).ConfigureAwait(false);
        // As in the regular flow, the fetched bytes are already cached by this point, whether or
        // not this flow is still current.
        if (data != null)
        {
            if (Stale(generation, ct))
            {
                return;
            }
            var original = await DecodeAsync(data, ct).ConfigureAwait(false);
            if (Stale(generation, ct))
            {
                return;
            }
            if (original != null)
            {
                _dispatch(() =>
                {
                    if (Stale(generation, ct))
                    {
                        return;
                    }
                    Image = original;
                    CacheImage(original, item.Id);
                });
            }
        }
        _dispatch(() =>
        {
            if (Stale(generation, ct))
            {
                return;
            }
            IsLoadingOriginal = false;
            if (Image == null)
            {
                ErrorMessage = L.T("图片加载失败");
            }
            PreloadNeighbors();
        });
        _dispatch(() =>
        {
            if (!Stale(generation, ct))
            {
                IsLoading = false;
            }
        });
    }

    /// <summary>Download <paramref name="url"/> and decode it; null when nothing was downloaded.</summary>
    private async Task<IDecodedImage?> FetchDecodedAsync(Uri url, CancellationToken ct)
    {
        var data = await _loader.FetchDataAsync(url, ct).ConfigureAwait(false);
        return data == null ? null : await DecodeAsync(data, ct).ConfigureAwait(false);
    }

    /// <summary>Decode bytes; on a thread-pool thread for decoders declaring <see cref="IBackgroundImageDecoder"/>.</summary>
    private Task<IDecodedImage?> DecodeAsync(byte[] data, CancellationToken ct)
    {
        // Decoders marked IBackgroundImageDecoder run on the thread pool; any other decoder runs
        // on the calling thread.
        if (_decoder is IBackgroundImageDecoder)
        {
            // Task.Run's token only prevents a decode that hasn't started yet; a running decode is
            // not interrupted.
            return Task.Run(() => ImageDecoding.Decode(_decoder, data), ct);
        }
        // The synchronous path checks cancellation itself before decoding.
        ct.ThrowIfCancellationRequested();
        return Task.FromResult<IDecodedImage?>(ImageDecoding.Decode(_decoder, data));
    }

    /// <summary>Original bytes for <paramref name="id"/>: from the cache, by joining a download in flight, or by
    /// starting one whose result is cached.</summary>
    private async Task<byte[]?> FetchOriginalDataAsync(string id, Uri url, CancellationToken ct)
    {
        // The download task is created and registered under the same lock that checks the cache
        // and the in-flight map. Two callers asking for the same id therefore start only one
        // download, and the second awaits the first one's task.
        Task<byte[]?>? shared = null;
        Task<byte[]?>? fetch = null;
        lock (_cacheLock)
        {
            if (_originalDataCache.TryGetValue(id, out var cached))
            {
                TouchOriginalDataLocked(id);
                return cached;
            }
            if (_originalDataInFlight.TryGetValue(id, out var inFlight))
            {
                shared = inFlight;
            }
            else
            {
                fetch = _loader.FetchDataAsync(url, ct);
                _originalDataInFlight[id] = fetch;
            }
        }
        if (shared != null)
        {
            // A caller that joins an existing download returns the shared result without caching
            // it. The caller that started the download caches it once in its finally block.
            try
            {
                return await shared.ConfigureAwait(false);
            }
            catch (Exception ex) when (IsCancellation(ex) && !ct.IsCancellationRequested)
            {
                // The joined download was cancelled by its starter; download again with this token.
                lock (_cacheLock)
                {
                    if (_originalDataInFlight.TryGetValue(id, out var current) && current == shared)
                    {
                        _originalDataInFlight.Remove(id);
                    }
                }
                return await FetchOriginalDataAsync(id, url, ct).ConfigureAwait(false);
            }
        }
        byte[]? data = null;
        try
        {
            data = await fetch!.ConfigureAwait(false);
        }
        finally
        {
            // The in-flight entry is removed even when the download throws or is cancelled, so a
            // later request starts a fresh download. Only non-null bytes enter the byte cache.
            lock (_cacheLock)
            {
                _originalDataInFlight.Remove(id);
                if (data != null)
                {
                    CacheOriginalDataLocked(data, id);
                }
            }
        }
        return data;
    }

    /// <summary>As <see cref="FetchOriginalDataAsync"/> but downloading from the share.</summary>
    private async Task<byte[]?> FetchShareOriginalDataAsync(string id, string pickCode, CancellationToken ct)
    {
        Task<byte[]?>? shared = null;
        Task<byte[]?>? fetch = null;
        lock (_cacheLock)
        {
            if (_originalDataCache.TryGetValue(id, out var cached))
            {
                TouchOriginalDataLocked(id);
                return cached;
            }
            if (_originalDataInFlight.TryGetValue(id, out var inFlight))
            {
                shared = inFlight;
            }
            else
            {
                fetch = _shareId is { } shareId
                    ? _loader.FetchShareDataAsync(pickCode, shareId, ct)
                    : Task.FromResult<byte[]?>(null);
                _originalDataInFlight[id] = fetch;
            }
        }
        if (shared != null)
        {
            try
            {
                return await shared.ConfigureAwait(false);
            }
            catch (Exception ex) when (IsCancellation(ex) && !ct.IsCancellationRequested)
            {
                lock (_cacheLock)
                {
                    if (_originalDataInFlight.TryGetValue(id, out var current) && current == shared)
                    {
                        _originalDataInFlight.Remove(id);
                    }
                }
                return await FetchShareOriginalDataAsync(id, pickCode, ct).ConfigureAwait(false);
            }
        }
        byte[]? data = null;
        try
        {
            data = await fetch!.ConfigureAwait(false);
        }
        finally
        {
            lock (_cacheLock)
            {
                _originalDataInFlight.Remove(id);
                if (data != null)
                {
                    CacheOriginalDataLocked(data, id);
                }
            }
        }
        return data;
    }

    private void TouchOriginalDataLocked(string id)
    {
        _originalDataOrder.Remove(id);
        _originalDataOrder.Add(id);
    }

    private void CacheOriginalDataLocked(byte[] data, string id)
    {
        // When an id is replaced, the old size is subtracted first, so _originalDataBytes always
        // equals the sum of the cached lengths.
        if (_originalDataCache.TryGetValue(id, out var old))
        {
            _originalDataBytes -= old.Length;
        }
        _originalDataCache[id] = data;
        _originalDataBytes += data.Length;
        TouchOriginalDataLocked(id);

        // Count > 1 keeps at least the newest entry, even when it alone exceeds the cap. For
        // example, with 200 MiB cached, a 100 MiB original brings the total to 300 MiB, and the
        // oldest entries are dropped until the total is at or under 256 MiB or one entry is left.
        // The loop ends because only one id can equal Current, and after it moves to the back a
        // different id becomes the oldest.
        while (_originalDataBytes > OriginalDataByteCap && _originalDataOrder.Count > 1)
        {
            // Drop the oldest entry, but keep the current image's bytes even when they push the store over the cap.
            var oldest = _originalDataOrder[0];
            if (oldest == Current?.Id)
            {
                _originalDataOrder.RemoveAt(0);
                _originalDataOrder.Add(oldest);
                continue;
            }
            _originalDataOrder.RemoveAt(0);
            if (_originalDataCache.Remove(oldest, out var removed))
            {
                _originalDataBytes -= removed.Length;
            }
        }
    }

    private void CancelPreloads()
    {
        lock (_cacheLock)
        {
            // The tasks are only signalled here and keep running until they observe their token.
            // Clearing the map lets a new round of preloads register the same ids at once.
            foreach (var (_, cts) in _preloadTasks.Values)
            {
                cts.Cancel();
            }
            _preloadTasks.Clear();
        }
    }

    /// <summary>Warm the decoded-image cache for the neighbors of the current index in the last navigation
    /// direction, skipping images already cached or preloading.</summary>
    private void PreloadNeighbors()
    {
        foreach (var offset in CurrentPreloadOffsets)
        {
            // Forward offsets at index 5 preload 6, 7 and 4; backward offsets preload 4, 3 and 6.
            // Indices outside the list are skipped.
            var neighborIndex = Index + offset;
            if (neighborIndex < 0 || neighborIndex >= Items.Count)
            {
                continue;
            }
            var item = Items[neighborIndex];
            var id = item.Id;
            if (!PhotoPreviewKind.IsImage(item) || string.IsNullOrEmpty(item.PickCode))
            {
                continue;
            }
            var cts = new CancellationTokenSource();
            lock (_cacheLock)
            {
                // The check and the insert happen under one lock, so an id already decoded or
                // already preloading is never started twice. An unused source is disposed.
                if (_imageCache.ContainsKey(id) || _preloadTasks.ContainsKey(id))
                {
                    cts.Dispose();
                }
                else
                {
                    var preloadTask = PreloadOneAsync(item, item.PickCode, id, cts.Token);
                    _preloadTasks[id] = (preloadTask, cts);
                }
            }
        }
    }

    /// <summary>The preload body: decode the image, drop the preload entry and cache the result unless cancelled.</summary>
    private async Task PreloadOneAsync(FileItem item, string pickCode, string id, CancellationToken ct)
    {
        var img = await DecodedOriginalAsync(item, pickCode, ct).ConfigureAwait(false);
        lock (_cacheLock)
        {
            _preloadTasks.Remove(id);
        }
        // The cancel check skips caching after Load, Stop or Dispose cancelled the preload. The
        // cache insert itself runs on the dispatch context.
        if (img is not null && !ct.IsCancellationRequested)
        {
            _dispatch(() => CacheImage(img, id));
        }
    }

    /// <summary>The full-size decode for a file: the share original in share mode; otherwise the original via
    /// the (cached) preview info, falling back to the preview or thumbnail. A failed preview-info lookup gives null.</summary>
    private async Task<IDecodedImage?> DecodedOriginalAsync(FileItem item, string pickCode, CancellationToken ct)
    {
        if (IsShareMode)
        {
            var shareData = await FetchShareOriginalDataAsync(item.Id, pickCode, ct).ConfigureAwait(false);
            return shareData == null ? null : await DecodeAsync(shareData, ct).ConfigureAwait(false);
        }
        ImagePreviewInfo? info;
        lock (_cacheLock)
        {
            _infoCache.TryGetValue(item.Id, out info);
        }
        if (info is null)
        {
            // Any failure here, including cancellation, yields null and leaves the info uncached.
            try
            {
                info = await _loader.ImagePreviewAsync(pickCode, ct).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
            lock (_cacheLock)
            {
                _infoCache[item.Id] = info;
            }
        }
        // The original is preferred; the preview, then the thumbnail, is used only when there is
        // no original URL.
        if (info.OriginalUrl is { } originalUrl)
        {
            var data = await FetchOriginalDataAsync(item.Id, originalUrl, ct).ConfigureAwait(false);
            // Preloads use the same byte cache and in-flight map as the load flow, so a preload
            // and a later load for the same id download only once.
            return data == null ? null : await DecodeAsync(data, ct).ConfigureAwait(false);
        }
        var fallbackUrl = info.PreviewUrl ?? info.ThumbUrl;
        return fallbackUrl == null ? null : await FetchDecodedAsync(fallbackUrl, ct).ConfigureAwait(false);
    }

    private void CacheImage(IDecodedImage img, string id)
    {
        lock (_cacheLock)
        {
            // Remove followed by Add moves an existing id to the most-recent end instead of
            // duplicating it.
            _imageCacheOrder.Remove(id);
            _imageCacheOrder.Add(id);
            _imageCache[id] = img;
            // The order list and the dictionary hold the same ids. For example, with A (current),
            // B, C, D and E cached, adding F moves A to the back and evicts B, leaving C, D, E, F,
            // A. The loop ends because only one id can be Current.
            while (_imageCacheOrder.Count > ImageCacheCap)
            {
                // Never evict the image in view; move it behind instead.
                var oldest = _imageCacheOrder[0];
                _imageCacheOrder.RemoveAt(0);
                if (oldest == Current?.Id)
                {
                    _imageCacheOrder.Add(oldest);
                }
                else
                {
                    _imageCache.Remove(oldest);
                }
            }
        }
    }

    /// <summary>Cache hit refreshes the entry (move to most recent).</summary>
    private void TouchCache(string id)
    {
        lock (_cacheLock)
        {
            if (!_imageCache.ContainsKey(id))
            {
                return;
            }
            _imageCacheOrder.Remove(id);
            _imageCacheOrder.Add(id);
        }
    }

    /// <summary>Download and decode the file's thumbnail for a strip tile, caching the result.</summary>
    public void LoadThumbnail(FileItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        Uri thumbUrl;
        lock (_cacheLock)
        {
            // A cache hit only refreshes the entry's LRU position.
            if (_thumbCache.ContainsKey(item.Id))
            {
                TouchThumbLocked(item.Id);
                return;
            }
            if (_thumbTasks.Contains(item.Id))
            {
                return;
            }
            if (item.ThumbUrl is not { } url)
            {
                return;
            }
            // The id is registered under the same lock as the checks, so concurrent calls start
            // only one download.
            _thumbTasks.Add(item.Id);
            thumbUrl = url;
        }
        // The task is not awaited; LoadThumbnailAsync catches download failures itself.
        _ = LoadThumbnailAsync(item, thumbUrl);
    }

    private async Task LoadThumbnailAsync(FileItem item, Uri url)
    {
        IDecodedImage? img;
        try
        {
            // With no token, thumbnail downloads run to completion even after navigation.
            img = await FetchDecodedAsync(url, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            img = null;
        }
        // Nothing to show: drop the registration so a later request retries.
        if (img is not { } image)
        {
            lock (_cacheLock)
            {
                _thumbTasks.Remove(item.Id);
            }
            return;
        }
        // The insert, the eviction and the version bump happen together on the dispatch context.
        // The id stays registered until then, so requests in between return without a second
        // download.
        _dispatch(() =>
        {
            lock (_cacheLock)
            {
                _thumbTasks.Remove(item.Id);
                _thumbCache[item.Id] = image;
                TouchThumbLocked(item.Id);
                EvictOldThumbsLocked();
            }
            BumpThumbnailsVersion();
        });
    }

    /// <summary>Marks the thumb most-recent in the LRU queue. Call with <see cref="_cacheLock"/> held.</summary>
    private void TouchThumbLocked(string id)
    {
        _thumbOrder.Remove(id);
        _thumbOrder.Add(id);
    }

    /// <summary>Drop the oldest thumb-cache entries until the cache is back at <see cref="ThumbWindowCap"/>.
    /// Call with <see cref="_cacheLock"/> held.</summary>
    private void EvictOldThumbsLocked()
    {
        // For example, 401 entries give an excess of 1, and the oldest id is dropped. Ids in the
        // order list with no cache entry are removed without counting.
        var excess = _thumbCache.Count - ThumbWindowCap;
        while (excess > 0 && _thumbOrder.Count > 0)
        {
            var id = _thumbOrder[0];
            _thumbOrder.RemoveAt(0);
            if (_thumbCache.Remove(id))
            {
                excess--;
            }
        }
    }

    private static bool IsCancellation(Exception ex)
    {
        if (ex is OperationCanceledException)
        {
            return true;
        }
        // An ApiException marked cancelled counts as a cancellation, so it is never shown as an
        // error.
        return ex is ApiException api && api.IsCancelled;
    }

    private static string LocalizedMessage(Exception ex) => ex is ApiException api ? api.LocalizedMessage : ex.Message;

    /// <summary>Star/unstar the current image, then update the item and the host's lists. Guarded against
    /// double-taps.</summary>
    public void ToggleStar()
    {
        if (IsShareMode || Current is not { } item || _starInFlight)
        {
            return;
        }
        // The flag is cleared through _dispatch once the request ends, on success or failure.
        // Until then, further taps are ignored.
        _starInFlight = true;
        // The target value comes from the state at tap time; the item itself changes only after
        // the request succeeds.
        var newValue = !item.IsStarred;
        StarTaskForTests = ToggleStarAsync(item, newValue);
    }

    private async Task ToggleStarAsync(FileItem item, bool newValue)
    {
        try
        {
            await _loader.SetStarAsync([item.Id], newValue, CancellationToken.None).ConfigureAwait(false);
            _dispatch(() =>
            {
                // The item is updated only while it is still shown. The host is updated
                // regardless, so its lists reflect the new star state even after navigation.
                if (Index >= 0 && Index < Items.Count && Items[Index].Id == item.Id)
                {
                    Items[Index].IsStarred = newValue;
                    // Current returns the same object, so its change notification is raised
                    // explicitly for bindings to re-read it.
                    OnPropertyChanged(nameof(Current));
                }
                _filesHost?.ApplyStarLocally(item.Id, newValue);
            });
        }
        catch (Exception ex) when (!IsCancellation(ex))
        {
            var message = LocalizedMessage(ex);
            _dispatch(() => ErrorMessage = message);
        }
        finally
        {
            _dispatch(() => _starInFlight = false);
        }
    }

    /// <summary>Delete the current image: hand it to the host, drop it from <see cref="Items"/>, then load the
    /// next index or, if it was the last image, call <paramref name="onEmpty"/>.</summary>
    public void DeleteCurrent(Action onEmpty)
    {
        ArgumentNullException.ThrowIfNull(onEmpty);
        if (IsShareMode || Current is not { } item)
        {
            return;
        }
        // The local list is updated right after this call, without waiting for any result from the
        // host.
        _filesHost?.Delete([item]);
        var remaining = new List<FileItem>(Items);
        // Removing at Index leaves Index on the following image. For example, with 5 items,
        // deleting index 2 shows the old item 3 at index 2, and deleting index 4 pulls Index back
        // to 3.
        remaining.RemoveAt(Index);
        Items = remaining;
        if (Items.Count == 0)
        {
            // Items is empty here and Current is null; Index keeps its old value.
            onEmpty();
            return;
        }
        if (Index >= Items.Count)
        {
            Index = Items.Count - 1;
        }
        // Load is called directly because the item at Index changed even when the index value did
        // not; GoTo's equality guard would skip it.
        Load();
    }

    /// <summary>Download the current image.</summary>
    public void Download()
    {
        // Like the load flow, a download needs a pick code. The share id is null outside share
        // mode.
        if (Current is not { } item || string.IsNullOrEmpty(item.PickCode))
        {
            return;
        }
        _downloader.Download(item, _shareId);
    }

    /// <summary>Fetch EXIF metadata for the current image; cached per file id.</summary>
    public void LoadExif()
    {
        if (IsShareMode || Current is not { } item)
        {
            return;
        }
        PhotoExifInfo? cached;
        lock (_cacheLock)
        {
            _exifCache.TryGetValue(item.Id, out cached);
        }
        if (cached is { } info)
        {
            ExifInfo = info;
            return;
        }
        ExifTaskForTests = LoadExifAsync(item);
    }

    private async Task LoadExifAsync(FileItem item)
    {
        PhotoExifInfo info;
        try
        {
            // With no token, the request finishes even after navigation. The result is cached
            // either way, and it is shown only if the image is still current.
            info = await _loader.PhotoExifAsync(item.Id, item.Sha1, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // EXIF failures are silent.
            return;
        }
        lock (_cacheLock)
        {
            _exifCache[item.Id] = info;
        }
        _dispatch(() =>
        {
            // Only show if still the current image.
            if (Current?.Id == item.Id)
            {
                ExifInfo = info;
            }
        });
    }

    /// <summary>Start Live Photo video playback for the current image from a cached asset, or prepare one.</summary>
    public void StartLive()
    {
        if (IsShareMode || Current is not { } item
            || !string.Equals(item.Ext, "livp", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(item.PickCode))
        {
            LiveDiag($"startLive rejected share={IsShareMode} ext={Current?.Ext ?? "-"} pcLen={Current?.PickCode?.Length ?? 0}");
            return;
        }
        LiveDiag($"startLive id={item.Id} ext={item.Ext}");
        // The wish is recorded before the cache check. StopLive clears it, and PrepareLiveAsync
        // reads it before playing.
        _liveWantsPlay = true;
        LivePhotoAsset? cached;
        lock (_cacheLock)
        {
            _liveVideoCache.TryGetValue(item.Id, out cached);
        }
        if (cached is { } asset)
        {
            LiveDiag("startLive cache-hit");
            PlayLive(asset);
            return;
        }
        // Only one preparation runs at a time, whatever image it is for.
        if (IsPreparingLive)
        {
            LiveDiag("startLive already-preparing");
            return;
        }
        IsPreparingLive = true;
        LiveTaskForTests = PrepareLiveAsync(item, item.PickCode);
    }

    /// <summary>Live Photo diagnostics, written through the player's diagnostic log.</summary>
    internal static void LiveDiag(string message) => FFCoreVideoPlayerEngine.PlayerDiag($"live: {message}");

    private async Task PrepareLiveAsync(FileItem item, string pickCode)
    {
        try
        {
            LivePhotoAsset asset;
            try
            {
                // A null result means there is nothing to play; the outer finally still clears
                // IsPreparingLive.
                if (await _loader.PrepareLiveVideoAsync(item.Id, pickCode, CancellationToken.None).ConfigureAwait(false) is not { } prepared)
                {
                    LiveDiag("prepare returned null (无 source_url / 非 2xx / 包里没视频条目)");
                    return;
                }
                asset = prepared;
                LiveDiag($"prepare ok url={asset.VideoUrl}");
                // The asset is cached before the still-wanted check, so a later StartLive plays it
                // at once.
                lock (_cacheLock)
                {
                    _liveVideoCache[item.Id] = asset;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, and playback simply doesn't start.
                LiveDiag($"prepare threw {ex.GetType().Name}: {ex.Message}");
                return;
            }
            // Play only if the user still wants it for this image.
            _dispatch(() =>
            {
                // Both conditions are needed: the user may have stopped playback, or moved to
                // another image, while the video was being prepared.
                if (_liveWantsPlay && Current?.Id == item.Id)
                {
                    PlayLive(asset);
                }
                else
                {
                    LiveDiag($"prepare done but skipped wants={_liveWantsPlay} same={Current?.Id == item.Id}");
                }
            });
        }
        finally
        {
            // The outer finally posts the reset on every path, including the early returns above.
            _dispatch(() => IsPreparingLive = false);
        }
    }

    /// <summary>Start playback of <paramref name="asset"/>.</summary>
    private void PlayLive(LivePhotoAsset asset)
    {
        LiveDiag($"playLive → player.Play rotation={asset.RotationDegrees}");
        // The rotation is set before Play starts the asset.
        LiveRotationDegrees = asset.RotationDegrees;
        _livePlayer.Play(asset);
        IsLivePlaying = true;
    }

    /// <summary>The player reached the end; stop Live playback on the dispatch context.</summary>
    private void OnLiveReachedEnd(object? sender, EventArgs e)
    {
        // StopLive runs through _dispatch, because the player raises this event on whatever thread
        // it uses.
        _dispatch(StopLive);
    }

    /// <summary>Test accessor for the Live Photo player.</summary>
    internal ILivePhotoPlayer LivePlayerForTests => _livePlayer;

    /// <summary>Stop Live Photo playback if any.</summary>
    public void StopLive()
    {
        // Clearing the wish first stops a preparation that finishes later from starting playback
        // on its own.
        _liveWantsPlay = false;
        _livePlayer.StopPlayback();
        IsLivePlaying = false;
    }
}
