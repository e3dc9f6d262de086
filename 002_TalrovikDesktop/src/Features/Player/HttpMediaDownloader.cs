/*
 * Downloads a whole resource into memory with one GET. The URL first passes through Zalbelor's
 * HostOverride.Apply, caller headers go only on that request, and the default handler decompresses
 * gzip, deflate and Brotli bodies. Error statuses, transport failures and cancellation surface as
 * exceptions; HlsSegmentCacheSession turns these into null results or prefetch backoff.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 媒体下载栈的生产实现：独立 <see cref="HttpClient"/>，不使用 cookie，自动解压；
/// 请求头只加在单次请求上。
/// </summary>
public sealed class HttpMediaDownloader : IMediaDownloader, IDisposable
{
    private readonly HttpClient _client;

    public HttpMediaDownloader(HttpMessageHandler? handler = null)
    {
        var ownedHandler = handler ?? new SocketsHttpHandler
        {
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.GZip
                                   | DecompressionMethods.Deflate
                                   | DecompressionMethods.Brotli,
            // 每 2 分钟轮换池连接，以便重新解析 DNS。
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };
        // No Timeout is set here, so HttpClient's default applies.
        _client = new HttpClient(ownedHandler, disposeHandler: handler is null);
    }

    public async Task<byte[]> DownloadAsync(
        Uri url,
        IReadOnlyDictionary<string, string>? headers,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(url);

        using var request = new HttpRequestMessage(HttpMethod.Get, Zalbelor.Net.Networking.HostOverride.Apply(url));
        if (headers is not null)
        {
            foreach (var (name, value) in headers) // request-scoped headers — never on the client
                request.Headers.TryAddWithoutValidation(name, value);
        }

        using var response = await _client.SendAsync(request, ct).ConfigureAwait(false);
        // A non-2xx status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    public void Dispose() => _client.Dispose();
}
