/*
 * Downloads an ebook by pick code and parses it into text or image content. DownloadDataAsync
 * first checks an optional byte cache; otherwise it gets download info through DownloadService,
 * checks the reported size and fetches the bytes with its own HttpClient. LoadContentAsync checks
 * the extension before downloading, then hands the bytes to CbzParser or to the extension's text
 * parser, after which TOC progress is filled in.
 */
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;
using Zalbelor.Net.Transfer;

namespace Zalbelor.Net.Ebook;

public sealed class EbookService : IDisposable
{
    private readonly DownloadService _downloadService;
    private readonly HttpClient _downloadHttp;
    private readonly bool _ownsDownloadHttp;
    private readonly PreviewByteCache? _cache;

    public EbookService(ApiClient client, PreviewByteCache? cache = null)
        : this(BuildDownloadService(client), null, cache)
    {
    }

    internal EbookService(DownloadService downloadService, HttpMessageHandler? downloadHandler, PreviewByteCache? cache = null)
    {
        ArgumentNullException.ThrowIfNull(downloadService);
        _downloadService = downloadService;
        _cache = cache;
        // The service disposes the HttpClient only when it built it without a supplied handler,
        // and it never disposes a supplied handler.
        _ownsDownloadHttp = downloadHandler == null;
        _downloadHttp = downloadHandler == null ? new HttpClient() : new HttpClient(downloadHandler, false);
    }

    private static DownloadService BuildDownloadService(ApiClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        var crypto = CryptoServices.Create();
        return new DownloadService(client, crypto.M115, crypto.Ec115);
    }

    public async Task<EbookContent> LoadContentAsync(
        string pickCode,
        string ext,
        long sizeLimit,
        string displayName = "",
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pickCode);
        ArgumentNullException.ThrowIfNull(ext);
        ArgumentNullException.ThrowIfNull(displayName);
        // cbz is matched without regard to case and skips the parser check; every other extension
        // must have a parser, so unsupported types fail before any download.
        var isImageBook = string.Equals(ext, "cbz", StringComparison.OrdinalIgnoreCase);
        if (!isImageBook && !CanParseText(ext)) throw EbookParseException.UnsupportedFormat(ext);
        var data = await DownloadDataAsync(pickCode, ext, sizeLimit, ct).ConfigureAwait(false);
        // Without a display name, the parsers get a generated name such as ebook-<guid>.epub, or
        // one ending in .dat when ext is empty.
        var name = displayName.Length > 0 ? displayName : $"ebook-{Guid.NewGuid():D}.{(ext.Length == 0 ? "dat" : ext)}";
        if (isImageBook)
        {
            return new EbookContent.Images(CbzParser.Parse(data, name));
        }
        return new EbookContent.Text(ParseTextData(ext, data, name));
    }

    public async Task<EbookDocument> LoadDocumentAsync(
        string pickCode,
        string ext,
        long sizeLimit,
        string displayName = "",
        CancellationToken ct = default)
    {
        var content = await LoadContentAsync(pickCode, ext, sizeLimit, displayName, ct)
            .ConfigureAwait(false);
        // Image books are rejected here, but only after LoadContentAsync has downloaded and parsed
        // them.
        return content switch
        {
            EbookContent.Text text => text.Document,
            EbookContent.Images => throw EbookParseException.UnsupportedFormat(ext),
            _ => throw new InvalidOperationException("未知的 EbookContent 变体")
        };
    }

    public async Task<byte[]> DownloadDataAsync(
        string pickCode,
        string ext,
        long sizeLimit,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pickCode);
        ArgumentNullException.ThrowIfNull(ext);
        // The key ignores ext, so one pick code shares a single cache entry across all extensions.
        var cacheKey = "ebook:" + pickCode;
        var cache = _cache;
        var cached = cache == null ? null : await Task.Run(() => cache.TryRead(cacheKey), ct).ConfigureAwait(false);
        // A cached copy larger than sizeLimit is ignored, and the file is fetched again.
        if (cached != null && cached.LongLength <= sizeLimit) return cached;

        var info = await _downloadService.FetchDownloadInfoAsync(pickCode, ct).ConfigureAwait(false);
        // A FileSize of zero or less is treated as unknown and skips the limit check.
        if (info.FileSize > 0 && info.FileSize > sizeLimit) throw EbookParseException.Corrupted("文件过大");
        using var request = _downloadService.AuthorizedRequest(info.Url, info.CdnCookies);
        using var response = await _downloadHttp.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw ApiException.Http((int)response.StatusCode);
        var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        // The full body is cached as it was received.
        cache?.Write(cacheKey, data);
        return data;
    }

    private static bool CanParseText(string ext)
        => EbookParserFactory.ParserFor(ext) != null;

    private static EbookDocument ParseTextData(string ext, byte[] data, string fileNameHint)
    {
        var parser = EbookParserFactory.ParserFor(ext) ?? throw EbookParseException.UnsupportedFormat(ext);
        var document = parser.Parse(data, fileNameHint);
        // Fills TOC progress from chapter byte offsets for the entries the parser left without
        // one.
        document.FillMissingTocProgress();
        return document;
    }

    public void Dispose()
    {
        if (_ownsDownloadHttp) _downloadHttp.Dispose();
    }
}
