/*
 * Shows a round, fixed-size user picture, with a user icon underneath that stays visible whenever
 * no picture is shown. Setting AvatarUrl runs OnUrlChanged, which either reuses a bitmap from the
 * shared DecodedCache or starts LoadAsync. LoadAsync fetches bytes through the static AvatarCache,
 * whose loader calls the replaceable Loader delegate (DefaultLoadAsync over one shared HttpClient
 * unless replaced), then decodes them on a worker thread and stores the bitmap for every view.
 * LoadAsync rechecks AvatarUrl after each await, so a slow load for an old URL cannot overwrite a
 * newer one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Zalbelor.Net.Networking;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Main;

// 内存中的原始字节缓存，只保存最近一次成功加载的 URL 及其字节。
public sealed class AvatarCache
{
    /// <summary>
    /// Called on every miss; a null result means a failed load and is passed to the caller but
    /// never stored.
    /// </summary>
    private readonly global::System.Func<global::System.Uri, global::System.Threading.Tasks.Task<byte[]?>> _loader;
    private global::System.Uri? _lastUrl;
    private byte[]? _cachedBytes;

    public AvatarCache(global::System.Func<global::System.Uri, global::System.Threading.Tasks.Task<byte[]?>> loader)
    {
        global::System.ArgumentNullException.ThrowIfNull(loader);
        _loader = loader;
    }

    /// <summary>
    /// A null url returns null without calling the loader. A hit requires the same URL as the last
    /// successful load, so loading A, then B, then A again calls the loader three times; a failed
    /// load keeps the previous entry.
    /// </summary>
    public async global::System.Threading.Tasks.Task<byte[]?> GetAsync(global::System.Uri url)
    {
        if (url is null) return null;
        // Uri's == operator compares addresses rather than references, so a separately built Uri
        // for the same address still hits.
        if (_lastUrl == url && _cachedBytes is not null) return _cachedBytes;
        var bytes = await _loader(url).ConfigureAwait(true);
        if (bytes is not null) { _lastUrl = url; _cachedBytes = bytes; }
        return bytes;
    }
}

// 用户头像显示 - 固定尺寸的圆形小部件。
// 设置 AvatarUrl 时异步下载并解码图像，加载失败时显示用户图标。解码后的
// Bitmap 按 URL 在各实例间共享缓存，避免列表滚动时重复解码。
public class AvatarView : Border
{
    public static readonly StyledProperty<global::System.Uri?> AvatarUrlProperty =
        AvaloniaProperty.Register<AvatarView, global::System.Uri?>(nameof(AvatarUrl));

    public static readonly StyledProperty<double> SizeProperty =
        AvaloniaProperty.Register<AvatarView, double>(nameof(Size), 22);

    /// <summary>
    /// The lambda reads Loader on each call, so replacing Loader later still takes effect through
    /// this already-built cache.
    /// </summary>
    private static readonly AvatarCache Cache = new(url => Loader(url));

    // 解码后的 Bitmap 按 URL 在所有 AvatarView 实例间共享；达到上限时整体清空。
    private static readonly global::System.Collections.Generic.Dictionary<global::System.Uri, Bitmap> DecodedCache = new();
    private const int DecodedCacheLimit = 512;

    // 测试接缝：生产环境中绑定 DefaultLoadAsync；测试可替换为无需联网的桩。
    internal static global::System.Func<global::System.Uri, global::System.Threading.Tasks.Task<byte[]?>> Loader { get; set; } = DefaultLoadAsync;

    /// <summary>
    /// One client serves every view; a request running past 15 seconds throws
    /// TaskCanceledException, which DefaultLoadAsync turns into null.
    /// </summary>
    private static readonly global::System.Net.Http.HttpClient Http = new()
    {
        Timeout = global::System.TimeSpan.FromSeconds(15)
    };

    private readonly Image _image;
    private readonly ClientIcon _fallback;

    static AvatarView()
    {
        AvatarUrlProperty.Changed.AddClassHandler<AvatarView>((x, _) => x.OnUrlChanged());
        SizeProperty.Changed.AddClassHandler<AvatarView>((x, e) => x.ApplySize((double)e.NewValue!));
    }

    public AvatarView()
    {
        ClipToBounds = true;
        VerticalAlignment = VerticalAlignment.Center;
        Bind(BackgroundProperty, this.GetResourceObservable("X115.SearchBg"));

        _image = new Image { Stretch = Stretch.UniformToFill, IsVisible = false };
        _fallback = new ClientIcon { Asset = ClientIconAsset.User };
        _fallback.Bind(ClientIcon.ForegroundProperty, _fallback.GetResourceObservable("X115.Placeholder"));

        var panel = new Panel();
        // The image is added after the icon, so once visible it is drawn over the fallback; hiding
        // it reveals the icon again.
        panel.Children.Add(_fallback);
        panel.Children.Add(_image);
        Child = panel;

        // The default Size of 22 raises no Changed event, so the initial geometry is applied here.
        ApplySize(Size);
    }

    public global::System.Uri? AvatarUrl
    {
        get => GetValue(AvatarUrlProperty);
        set => SetValue(AvatarUrlProperty, value);
    }

    public double Size
    {
        get => GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    // 测试接缝：AvatarView 位图是否可见。
    internal bool HasBitmap => _image.IsVisible;

    // 通过 InsecureRedirectUpgrade 发送请求并跟随重定向；网络错误或超时返回 null。
    private static async global::System.Threading.Tasks.Task<byte[]?> DefaultLoadAsync(global::System.Uri url)
    {
        try
        {
            using var response = await InsecureRedirectUpgrade.SendFollowingAsync(
                Http, url, MakeRequest).ConfigureAwait(true);
            // An error status counts as a failed load, so its body is neither decoded nor cached.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(true);
        }
        catch (global::System.Net.Http.HttpRequestException) { return null; }
        catch (global::System.Threading.Tasks.TaskCanceledException) { return null; }
    }

    // 每个请求附带 User-Agent 与认证 cookie（重定向重发时也会重新生成）。
    private static global::System.Net.Http.HttpRequestMessage MakeRequest(global::System.Uri url)
    {
        var req = new global::System.Net.Http.HttpRequestMessage(global::System.Net.Http.HttpMethod.Get, url);
        var agent = AppServices.Instance?.ClientInfo.UserAgent;
        // A missing AppServices instance, a null agent or an empty string all skip the header.
        if (agent is { Length: > 0 })
        {
            req.Headers.TryAddWithoutValidation("User-Agent", agent);
        }

        ThumbImageLoader.AttachAuthCookie(req, url);
        return req;
    }

    private void ApplySize(double size)
    {
        Width = size;
        Height = size;
        // A radius of half the size rounds the border into a circle, 11 for the default 22.
        CornerRadius = new CornerRadius(size / 2);
        // Circular clip.
        Clip = new global::Avalonia.Media.EllipseGeometry(new global::Avalonia.Rect(0, 0, size, size));
        // The icon takes 62% of the diameter, about 13.64 at the default 22, centered in the
        // panel.
        _fallback.Size = size * 0.62;
        _fallback.HorizontalAlignment = HorizontalAlignment.Center;
        _fallback.VerticalAlignment = VerticalAlignment.Center;
    }

    private void OnUrlChanged()
    {
        var url = AvatarUrl;
        if (url is null)
        {
            _image.Source = null;
            _image.IsVisible = false;
            return;
        }

        // 跨实例解码缓存优先：已解码过的 URL 立即显示，无需重新加载。
        if (DecodedCache.TryGetValue(url, out var cachedBitmap))
        {
            _image.Source = cachedBitmap;
            _image.IsVisible = true;
            return;
        }

        // The returned task is discarded; LoadAsync catches its own exceptions and updates the
        // view when it finishes.
        _ = LoadAsync(url);
    }

    private async global::System.Threading.Tasks.Task LoadAsync(global::System.Uri url)
    {
        byte[]? bytes;
        try
        {
            // Any exception from the loader, including one from a replaced Loader, is treated like
            // a null result.
            bytes = await Cache.GetAsync(url).ConfigureAwait(true);
        }
        catch (global::System.Exception)
        {
            bytes = null;
        }

        var b = bytes;
        // AvatarUrl may have changed during the await; a stale result is dropped so it cannot
        // replace the newer avatar.
        if (AvatarUrl != url) return;
        if (b is null) { _image.Source = null; _image.IsVisible = false; return; }

        try
        {
            // Decoding runs on the thread pool; ConfigureAwait(true) resumes on the captured
            // context before the shared dictionary and the image are touched.
            var bitmap = await global::System.Threading.Tasks.Task.Run(() =>
            {
                using var ms = new global::System.IO.MemoryStream(b, writable: false);
                return new Bitmap(ms);
            }).ConfigureAwait(true);

            // 若其他加载已为同一 URL 缓存了位图，则丢弃新解码的位图并复用缓存项。
            if (DecodedCache.TryGetValue(url, out var cached))
            {
                // Another load for the same URL finished first, so its bitmap is kept and views
                // share one instance.
                bitmap.Dispose();
                bitmap = cached;
            }
            else
            {
                // At 512 entries the whole dictionary is emptied before this insert, so it
                // restarts with one entry instead of evicting single items.
                if (DecodedCache.Count >= DecodedCacheLimit) DecodedCache.Clear();
                DecodedCache[url] = bitmap;
            }

            // The bitmap stays cached even when the URL changed during decoding, so returning to
            // that URL later shows it at once.
            if (AvatarUrl != url) return;
            _image.Source = bitmap;
            _image.IsVisible = true;
        }
        catch (global::System.Exception)
        {
            // A decode failure, such as bytes that are not an image, leaves the fallback icon
            // showing.
            _image.Source = null;
            _image.IsVisible = false;
        }
    }
}
