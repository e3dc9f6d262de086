/*
 * Turns a preview request into content the window can show. A file is resolved to a download
 * address plus CDN cookies, through the personal or the family-share service depending on whether
 * a share id is given. Its bytes are then fetched with the same authorised headers, or an audio
 * engine is handed those headers to stream it. The file also maps HTTP 403 failures to user-facing
 * text and maps preview key presses to actions. It decodes fetched bytes into Avalonia bitmaps or
 * Pdfium documents, returning null when the data is unusable.
 */
namespace Talrovik.Desktop.Features.Preview;

using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Transfer;
using Talrovik.Desktop.Features.Player;
using Talrovik.Desktop.Localization;
using System.Net;
using System.Net.Http;
using System.Threading;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

/// <summary>一份可直接让 <see cref="HttpClient"/> / 图片解码器读取的地址 + Cookie。Cookie 须按请求带
/// （<c>Cookie</c> 头 / <c>HttpRequestMessage</c>）。</summary>
public sealed record PreviewSource(Uri Url, IReadOnlyDictionary<string, string> CdnCookies);

/// <summary>预览内容加载的真实实现：个人云走 <see cref="DownloadService"/>，家庭空间走
/// <see cref="FamilyShareService"/>；请求头委托给 <see cref="DownloadService.AuthorizedRequest"/>。</summary>
public sealed class PreviewContentLoader : IPreviewContentLoader {
    /// <summary>
    /// The three dependencies are fixed at construction and shared by every call. The client only
    /// feeds the family-share path, the download service serves both resolving and header building,
    /// and the HttpClient carries the byte fetch.
    /// </summary>
    private readonly ApiClient _client;
    private readonly DownloadService _downloadService;
    private readonly HttpClient _http;

    /// <summary>构造。任一参数为 <c>null</c> 时立即抛 <c>ArgumentNullException</c>。</summary>
    public PreviewContentLoader(ApiClient client, DownloadService downloadService, HttpClient http) {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _downloadService = downloadService ?? throw new ArgumentNullException(nameof(downloadService));
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    /// <inheritdoc />
    public async Task<PreviewSource> ResolveSourceAsync(string pickCode, string shareId, CancellationToken ct = default) {
        // A null or empty share id selects the personal-cloud path. Any other value, even
        // whitespace, goes to the family-share service.
        if (string.IsNullOrEmpty(shareId)) {
            var info = await _downloadService.FetchDownloadInfoAsync(pickCode, ct).ConfigureAwait(false);
            return new PreviewSource(info.Url, info.CdnCookies);
        } else {
            // A new share service is built for each call and disposed when this branch returns, so
            // it holds no state between previews.
            using var share = new FamilyShareService(_client);
            var (url, cookies) = await share.DownloadUrlAsync(pickCode, shareId, ct).ConfigureAwait(false);
            return new PreviewSource(url, cookies);
        }
    }

    /// <inheritdoc />
    public async Task<byte[]> FetchBytesAsync(PreviewSource source, CancellationToken ct = default) {
        using var request = _downloadService.AuthorizedRequest(source.Url, source.CdnCookies);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The status is compared as an int, so only 200 through 299 count as success. A 3xx that
        // the handler did not follow also ends up in the error branch.
        var statusCode = (int)response.StatusCode;
        if (statusCode < 200 || statusCode > 299) {
            var body = await ReadErrorBodyAsync(response, ct).ConfigureAwait(false);
            // The exception carries the truncated body so that PreviewFetchFailure.Explain can
            // look for the concurrency marker. For example, a 403 whose body is 2000 characters
            // reaches it as its first 512 characters.
            throw ApiException.Http((int)response.StatusCode, body);
        } else {
            return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>HTTP 错误时把 CDN 返回的正文读出来（最多截取前 512 个字符）；
    /// 读取失败返回 <c>null</c>。</summary>
    private static async Task<string?> ReadErrorBodyAsync(HttpResponseMessage response, CancellationToken ct) {
        try {
            // The cut is by UTF-16 chars, so a 512-char body is returned whole and a 513-char one
            // loses its last char.
            const int ErrorBodyPrefixLength = 512;
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return text.Length <= ErrorBodyPrefixLength
                ? text
                : text[..ErrorBodyPrefixLength];
        } catch (Exception ex) when (ex is not OperationCanceledException) {
            // Cancellation still propagates. Any other read failure yields null, so the caller
            // throws the HTTP error without a body instead of masking it with a read error.
            return null;
        }
    }
}

/// <summary>把"记录浏览"委托给 <see cref="DocumentPreviewService.RecordBrowseAsync"/>。</summary>
public sealed class DocumentPreviewBrowseRecorder : IDocumentBrowseRecorder {
    private readonly DocumentPreviewService _service;

    public DocumentPreviewBrowseRecorder(DocumentPreviewService service)
        => _service = service ?? throw new ArgumentNullException(nameof(service));

    /// <inheritdoc />
    public Task RecordBrowseAsync(string pickCode, CancellationToken ct = default)
        => _service.RecordBrowseAsync(pickCode, ct);
}

/// <summary>图片平移偏移量（宽 / 高两个分量）。</summary>
public readonly record struct PhotoOffset(double Width, double Height) {
    /// <summary>无位移恒等量。</summary>
    public static PhotoOffset Zero => default;
}

/// <summary>预览音频播放契约。</summary>
public interface IPreviewAudioPlayer {
    /// <summary>用地址与 CDN Cookie 开始播放；返回的引用给 <see cref="ObserveProgress"/> /
    /// <see cref="Pause"/> / <see cref="ResumePlayback"/> / <see cref="Seek"/> 用。</summary>
    object Play(Uri url, IReadOnlyDictionary<string, string> cdnCookies);

    /// <summary>
    /// This is the only member without a default body. ResumePlayback, Seek and ObserveProgress do
    /// nothing for implementers that do not override them.
    /// </summary>
    void Pause(object player);

    /// <summary>从暂停的进度继续。</summary>
    void ResumePlayback(object player) { }

    /// <summary>定位到绝对秒数。</summary>
    void Seek(object player, double seconds) { }

    /// <summary>订阅播放位置（秒）与总时长（秒）的变化。</summary>
    void ObserveProgress(object player, Action<double, double> onProgress) { }
}

/// <summary>生产实现 —— 把 <see cref="IPreviewAudioPlayer"/> 接到 <see cref="IAudioPlayerEngine"/>。</summary>
public sealed class PreviewAudioPlayer : IPreviewAudioPlayer {
    private readonly DownloadService _downloadService;
    private readonly Func<IAudioPlayerEngine> _engineFactory;

    /// <summary>构造。<paramref name="downloadService"/> 提供授权请求头生成 <c>AuthorizedRequest</c>，
    /// <paramref name="engineFactory"/> 让装配层决定具体引擎实现。</summary>
    public PreviewAudioPlayer(DownloadService downloadService, Func<IAudioPlayerEngine> engineFactory) {
        ArgumentNullException.ThrowIfNull(downloadService);
        ArgumentNullException.ThrowIfNull(engineFactory);
        _downloadService = downloadService;
        _engineFactory = engineFactory;
    }

    /// <summary>
    /// The headers are built before the engine exists, so a bad URL or cookie set fails without
    /// creating an engine.
    /// </summary>
    public object Play(Uri url, IReadOnlyDictionary<string, string> cdnCookies) {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(cdnCookies);
        var headers = BuildPlaybackHeaders(url, cdnCookies);

        // A new engine is made on every call, and nothing here stops or disposes a previous one.
        var engine = _engineFactory();
        if (engine is null) throw new InvalidOperationException("音频引擎工厂返回了 null。");

        // The core reads the address itself, so it goes where the app's own requests for the service's hosts go.
        engine.Load(HostOverride.Apply(url), headers, startAt: 0.0);
        engine.Play();
        // The engine goes back as an opaque handle, and the other members only act when given an
        // IAudioPlayerEngine.
        return engine;
    }

    public void Pause(object player) {
        ArgumentNullException.ThrowIfNull(player);
        // A handle that is not an engine is silently ignored here and in ResumePlayback and Seek.
        // Only a null handle throws.
        if (player is IAudioPlayerEngine engine) engine.Pause();
    }

    public void ResumePlayback(object player) {
        ArgumentNullException.ThrowIfNull(player);
        if (player is IAudioPlayerEngine engine) engine.Play();
    }

    public void Seek(object player, double seconds) {
        ArgumentNullException.ThrowIfNull(player);
        if (player is IAudioPlayerEngine engine) engine.Seek(seconds);
    }

    public void ObserveProgress(object player, Action<double, double> onProgress) {
        ArgumentNullException.ThrowIfNull(player);
        if (player is not IAudioPlayerEngine engine) return;
        // A null callback detaches both engine handlers, which is how a caller stops progress
        // updates.
        if (onProgress is null) {
            engine.OnTimeChanged = null;
            engine.OnDurationChanged = null;
            return;
        }
        // The duration is kept in the closure, so time ticks that arrive before the first duration
        // event report a duration of 0. For example, a tick at t=3 reports (3, 0) until a duration
        // of 240 arrives, and later ticks report (t, 240).
        double duration = 0;
        engine.OnDurationChanged = d => {
            duration = d;
            onProgress(0, d);
        };
        // Both handlers are assigned rather than added, so each call replaces whatever an earlier
        // ObserveProgress attached.
        engine.OnTimeChanged = t => onProgress(t, duration);
    }

    /// <summary>取授权请求上的全部请求头，按名字拼成字典（同名多值以 <c>"; "</c> 连接）。</summary>
    private Dictionary<string, string> BuildPlaybackHeaders(Uri url, IReadOnlyDictionary<string, string> cdnCookies) {
        // The request is only a carrier for the headers AuthorizedRequest sets. It is disposed
        // once they are copied into plain strings for the engine.
        using var request = _downloadService.AuthorizedRequest(url, cdnCookies);
        var headersStrings = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only request headers are copied, never content headers. A header with values "a" and "b"
        // becomes "a; b", and names are compared ordinally.
        foreach (var header in request.Headers)
            headersStrings[header.Key] = string.Join("; ", header.Value);
        return headersStrings;
    }
}

/// <summary>把"取预览失败"翻成人话；只处理 HTTP 403，其余返回 <c>null</c>。</summary>
internal static class PreviewFetchFailure {
    /// <summary>CDN 返回正文中表示同文件连接数超限的标记。</summary>
    private const string FileConcurrencyMarker = "115 pmt";

    /// <summary>"该文件正在下载中"提示文案。</summary>
    public static string FileBusy => L.T("该文件正在下载中，115 限制同一个文件最多 2 个连接，预览取不到数据。\n（请等下载完成，或先暂停该文件的下载再预览）");

    /// <summary>HTTP 403 时：正文含并发标记返回 <see cref="FileBusy"/>，否则按探测结果返回防盗链 / 限流文案；
    /// 其余错误返回 <c>null</c>。</summary>
    public static string? Explain(ApiException error) {
        // A 403 with any other error kind, or any other HTTP code, gets no special text, and the
        // caller shows its own message.
        if (error.Kind != ApiErrorKind.Http || error.Code != 403)
            return null;

        // A null body is treated as empty, so it skips the marker check and goes straight to the
        // probe classification.
        var body = error.HttpBody ?? string.Empty;
        if (body.Contains(FileConcurrencyMarker, StringComparison.OrdinalIgnoreCase))
            return FileBusy;

        // A synthetic probe result with status 403 and the same body is reused. An AntiLeech
        // verdict yields the anti-leech text, and every other verdict falls back to the throttling
        // text.
        return Player.PlaybackFailureClassifier.ReadProbe(new Player.DirectLinkProbeResult(403, body))
            switch {
                Player.DirectLinkVerdict.AntiLeech => Player.PlaybackFailureText.AntiLeech,
                _ => Player.PlaybackFailureText.Throttled,
            };
    }
}

/// <summary>预览窗口的键盘映射。</summary>
public static class PreviewKeyBindings {
    /// <summary>把一次按键转成 <see cref="PreviewShortcutAction"/>。
    /// 有修饰键或焦点在文本输入框时一律返回 <c>None</c>；<c>←</c> / <c>→</c> 切换上一项 / 下一项，
    /// <c>Escape</c> 在全屏时退出全屏、否则关闭预览，<c>Space</c> 被吞掉。</summary>
    public static PreviewShortcutAction Resolve(
        Key key, KeyModifiers modifiers, bool textInputFocused, bool fullScreen) {
        // For example, Ctrl+Left gives None, and so does a plain Left while a text box has focus,
        // so typing and system shortcuts pass through.
        if (textInputFocused || modifiers != KeyModifiers.None)
            return PreviewShortcutAction.None;
        // Space maps to Swallow so that it is consumed instead of reaching other handlers.
        return key switch {
            Key.Left => PreviewShortcutAction.GoPrev,
            Key.Right => PreviewShortcutAction.GoNext,
            Key.Escape => fullScreen ? PreviewShortcutAction.CloseFullScreen : PreviewShortcutAction.Close,
            Key.Space => PreviewShortcutAction.Swallow,
            _ => PreviewShortcutAction.None,
        };
    }
}

/// <summary><see cref="IPreviewImageDecoder"/> 的 Avalonia 实现：把字节解成 <see cref="Avalonia.Media.Imaging.Bitmap"/>，
/// 空数据、解码失败或尺寸非法时返回 <c>null</c>。</summary>
public sealed class AvaloniaPreviewImageDecoder : IBackgroundPreviewImageDecoder, IPreviewImageDecoder {
    /// <inheritdoc />
    public object? Decode(byte[] data) {
        // Null or empty input returns null without touching the decoder.
        if (data is null || data.Length == 0) return null;
        try {

            // The stream wraps the caller's array read-only and is disposed once the bitmap
            // constructor returns.
            using var stream = new MemoryStream(data, writable: false);
            var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
            // A bitmap that decodes but reports a zero or negative dimension is disposed here
            // before returning null, so no native resource is left behind.
            if (bitmap.PixelSize.Width <= 0 || bitmap.PixelSize.Height <= 0) {
                bitmap.Dispose();
                return null;
            }
            return bitmap;
        } catch (Exception) {
            // Every decode exception, whatever its kind, becomes null, so callers treat a bad
            // image the same as an empty one.
            return null;
        }
    }
}

/// <summary>委托给 <see cref="PdfiumPreviewPdfLoader"/> 的 <see cref="IPreviewPdfLoader"/>。</summary>
public sealed class PreviewPdfLoaderPlaceholder : IBackgroundPreviewPdfLoader, IPreviewPdfLoader {
    /// <summary>
    /// All loads go through one inner loader instance created with this object.
    /// </summary>
    private readonly PdfiumPreviewPdfLoader _inner = new();

    /// <inheritdoc />
    public object Load(byte[] data) => _inner.Load(data);
}

/// <summary>用 <c>PdfiumDocument.TryOpen</c> 打开 PDF 字节的 <see cref="IPreviewPdfLoader"/>。</summary>
public sealed class PdfiumPreviewPdfLoader : IBackgroundPreviewPdfLoader, IPreviewPdfLoader {
    /// <inheritdoc />
    public object? Load(byte[] data) => Ebook.PdfiumDocument.TryOpen(data);
}
