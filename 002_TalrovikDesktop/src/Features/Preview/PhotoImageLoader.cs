/*
 * Supplies the photo viewer with metadata and pixel bytes. Metadata and star calls pass straight
 * to FileService, while image bytes come through a dedicated cookie-less HttpClient. Both byte
 * paths first look in the optional PreviewByteCache under an "img:" or "share:" key, and write
 * successful downloads back to it. PrepareLiveVideoAsync downloads the preview image, extracts an
 * embedded .mov, writes it through the injectable writer and reports its rotation. Each public
 * fetch turns the exceptions matched by IsSwallowable into a null result; other exceptions
 * propagate.
 */
using System.Threading.Tasks;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Support;
using Zalbelor.Net.Transfer;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// 生产级 <see cref="IPhotoImageLoader"/>:转发元数据 API + 用自己的无 cookie CDN
/// client 做字节下载。FetchData 复用 <see cref="UI.ThumbImageLoader"/> 的认证域判定
/// (认证域 → 鉴权请求 / 其余 → 直接 GET)。
/// <para>网络类异常(HttpRequestException/SocketException/IOException/OperationCanceledException/
/// ApiException/UriFormatException/InvalidOperationException)一律返回 null,由 VM fallback 首图。
/// </para>
/// </summary>
public sealed class PhotoImageLoader : IPhotoImageLoader, IDisposable
{
    /// <summary>临时视频写入委托（可注入，坏盘测试用）。</summary>
    public delegate Task LiveVideoWriter(string path, byte[] bytes, CancellationToken ct);

    private readonly FileService _fileService;
    private readonly DownloadService _downloadService;
    private readonly FamilyShareService _familyShare;
    private readonly HttpClient _cdnClient;
    private readonly Func<string> _tempDirectoryProvider;
    private readonly LiveVideoWriter _liveVideoWriter;
    private readonly PreviewByteCache? _imageCache;

    public PhotoImageLoader(
        FileService fileService,
        DownloadService downloadService,
        FamilyShareService familyShare,
        HttpMessageHandler? cdnHandler = null,
        Func<string>? tempDirectoryProvider = null,
        LiveVideoWriter? liveVideoWriter = null,
        PreviewByteCache? imageCache = null)
    {
        ArgumentNullException.ThrowIfNull(fileService);
        ArgumentNullException.ThrowIfNull(downloadService);
        ArgumentNullException.ThrowIfNull(familyShare);
        _fileService = fileService;
        _downloadService = downloadService;
        _familyShare = familyShare;
        // 默认 handler:无 cookie / 解压(GZip/Deflate/Brotli)/2 分钟连接回收
        var handler = cdnHandler ?? new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression =
                System.Net.DecompressionMethods.GZip
                | System.Net.DecompressionMethods.Deflate
                | System.Net.DecompressionMethods.Brotli,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };
        // The handler is disposed with the client only when it was created here; an injected
        // handler is left to its owner.
        _cdnClient = new HttpClient(handler, cdnHandler is null);
        _tempDirectoryProvider = tempDirectoryProvider ?? DefaultLiveVideoDirectory;
        _liveVideoWriter = liveVideoWriter ?? ((path, bytes, ct) => File.WriteAllBytesAsync(path, bytes, ct));
        _imageCache = imageCache;
    }

    /// <summary>ImageCache 键:host 以 thumb 开头的缩略图走 <see cref="ThumbImageCache.KeyFor"/>
    /// 归一化,其余用完整 URL。</summary>
    internal static string ImageCacheKey(Uri url)
    {
        // Thumbnail hosts are keyed through ThumbImageCache.KeyFor. Every other host uses "img:"
        // plus the full absolute URI.
        if (url.Host.StartsWith("thumb", StringComparison.OrdinalIgnoreCase))
        {
            return "img:" + ThumbImageCache.KeyFor(url);
        }
        return "img:" + url.AbsoluteUri;
    }

    private async Task<byte[]?> ReadImageCacheAsync(string key, CancellationToken ct)
    {
        var cache = _imageCache;
        // The cache read runs on the thread pool. The token can only cancel it before it starts,
        // and the resulting OperationCanceledException is absorbed by the callers.
        return cache is null ? null :
            await Task.Run(() => cache.TryRead(key), ct).ConfigureAwait(false);
    }

    /// <summary>生产默认临时目录:AppPaths.LocalDataDir 下的 livephoto/(不存在则创建)。</summary>
    public static string DefaultLiveVideoDirectory()
    {
        var dir = Path.Combine(AppPaths.LocalDataDir, "livephoto");
        Directory.CreateDirectory(dir);
        return dir;
    }

    public Task<ImagePreviewInfo?> ImagePreviewAsync(string pickCode, CancellationToken ct = default) =>
        _fileService.ImagePreviewAsync(pickCode, ct);

    public Task<PhotoExifInfo?> PhotoExifAsync(string fileId, string sha1, CancellationToken ct = default) =>
        _fileService.PhotoExifAsync(fileId, sha1, ct);

    public Task SetStarAsync(IReadOnlyList<string> ids, bool starred, CancellationToken ct = default) =>
        _fileService.SetStarAsync(ids, starred, ct);

    public async Task<byte[]?> FetchDataAsync(Uri url, CancellationToken ct = default)
    {
        // 网络类异常返回 null，由 VM fallback 首图
        try
        {
            var cacheKey = ImageCacheKey(url);
            var cached = await ReadImageCacheAsync(cacheKey, ct).ConfigureAwait(false);
            if (cached is not null) return cached;
            // 认证域走鉴权请求，其余直接 GET
            using var request = ThumbImageLoader.IsAuthDomain(url)
                ? _downloadService.AuthorizedRequest(url, null)
                : new HttpRequestMessage(HttpMethod.Get, url);
            using var response = await _cdnClient.SendAsync(request, ct).ConfigureAwait(false);
            // A failed status returns null without touching the cache.
            if (!response.IsSuccessStatusCode) return null;
            // 按最终请求地址判定服务端错误占位图：非超尺寸占位直接返回 null
            var respUri = response.RequestMessage?.RequestUri ?? url;
            var isPlaceholder = ThumbImageCache.IsServiceErrorPlaceholder(respUri);
            // Oversize placeholders still return their bytes to the caller, but isPlaceholder
            // keeps them out of the cache.
            if (isPlaceholder && !ThumbImageCache.IsOversizePlaceholder(respUri)) return null;
            var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // 占位图字节不写缓存，避免毒化缓存
            if (!isPlaceholder) _imageCache?.Write(cacheKey, data);
            return data;
        }
        catch (Exception ex) when (IsSwallowable(ex)) { return null; }
    }

    /// <summary>分享素材像素:DownloadUrlAsync 返回下载 URL 与 cookie,再用
    /// CDN client 鉴权取字节(AuthorizedRequest 已带 cookie,client 自身无 cookie 不冲突)。</summary>
    public async Task<byte[]?> FetchShareDataAsync(string pickCode, string shareId, CancellationToken ct = default)
    {
        // 共享链接失败同样网络类异常返回 null，VM fallback
        try
        {
            // The key uses share and pick codes rather than the download URL, so a cache hit skips
            // the DownloadUrlAsync round-trip entirely.
            var cacheKey = "share:" + shareId + ":" + pickCode;
            var cached = await ReadImageCacheAsync(cacheKey, ct).ConfigureAwait(false);
            if (cached is not null) return cached;
            var (url, cookies) = await _familyShare.DownloadUrlAsync(pickCode, shareId, ct).ConfigureAwait(false);
            using var request = _downloadService.AuthorizedRequest(url, cookies);
            using var response = await _cdnClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
            // Unlike FetchDataAsync, this path has no placeholder check, so any successful
            // response is cached.
            _imageCache?.Write(cacheKey, data);
            return data;
        }
        catch (Exception ex) when (IsSwallowable(ex)) { return null; }
    }

    /// <summary>Live Photo 内嵌视频:取图片预览地址与 cookie → 经鉴权请求取图字节 →
    /// <see cref="FileService.ExtractLivePhotoVideo"/> 提取 .mov → 写临时文件。
    /// 返回 null 表示静态图(无内嵌视频/任一步失败),不抛。
    /// </summary>
    public async Task<LivePhotoAsset?> PrepareLiveVideoAsync(string id, string pickCode, CancellationToken ct = default)
    {
        // 同 FetchDataAsync,网络异常及临时文件写入的 IOException 都返回 null。
        try
        {
            var (preview, cookies) = await _fileService.ImagePreviewWithCookiesAsync(pickCode, ct).ConfigureAwait(false);
            var previewUrl = preview.SourceUrl;
            // Without a source URL there is nothing to extract from, and the photo is treated as
            // static.
            if (previewUrl is null) return null;

            using var request = _downloadService.AuthorizedRequest(previewUrl, cookies);
            using var response = await _cdnClient.SendAsync(request, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var imageBytes = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);

            // A null result means the image bytes contain no embedded video.
            var mov = FileService.ExtractLivePhotoVideo(imageBytes);
            if (mov is null) return null;

            // The file name depends only on id. Id "42" always maps to "live-42.mov", so a repeat
            // call overwrites the same file.
            var tempPath = Path.Combine(_tempDirectoryProvider(), "live-" + id + ".mov");
            await _liveVideoWriter(tempPath, mov, ct).ConfigureAwait(false);
            // new Uri needs an absolute path. A relative temp directory makes it throw
            // UriFormatException, which is swallowed and yields null.
            return new LivePhotoAsset(id, new Uri(tempPath), Mp4DisplayMatrix.RotationDegrees(mov));
        }
        catch (Exception ex) when (IsSwallowable(ex)) { return null; }
    }

    /// <summary>
    /// ObjectDisposedException derives from InvalidOperationException, so a fetch after Dispose
    /// also returns null instead of throwing.
    /// </summary>
    private static bool IsSwallowable(Exception ex) =>
        ex is HttpRequestException or System.Net.Sockets.SocketException or IOException
            or OperationCanceledException or ApiException or UriFormatException or InvalidOperationException;

    public void Dispose() => _cdnClient.Dispose();
}
