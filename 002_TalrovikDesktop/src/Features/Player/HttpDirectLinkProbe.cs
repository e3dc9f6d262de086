/*
 * Checks a direct link with one GET that asks only for the first byte and closes the connection
 * afterwards, sending only the caller's headers. ProbeAsync returns once the headers arrive.
 * ReadPrefixAsync then takes a single read of up to 512 body bytes as UTF-8, and the status code
 * and that text form the result. Transport failures become TransportFailure, while cancellation
 * through the caller's token is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 直链预检的生产实现：独立 <see cref="HttpClient"/>，不使用 cookie，只发送调用方给出的请求头。
/// 不做重试；以首字节 Range 请求取状态码和响应体开头。
/// </summary>
public sealed class HttpDirectLinkProbe : IDirectLinkProbe, IDisposable
{
    internal static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);
    private const int BodyPrefixBytes = 512;
    private readonly HttpClient _client;

    public HttpDirectLinkProbe(HttpMessageHandler? handler = null)
    {
        var ownedHandler = handler ?? new SocketsHttpHandler
        {
            UseCookies = false,
            // 每 2 分钟轮换池连接，以便重新解析 DNS。
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        };
        // The client disposes the handler only when it built it. An injected handler stays owned
        // by the caller.
        _client = new HttpClient(ownedHandler, disposeHandler: handler is null)
        {
            Timeout = ProbeTimeout,
        };
    }

    public async Task<DirectLinkProbeResult> ProbeAsync(
        Uri url,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(headers);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // TryAddWithoutValidation returns false for names that cannot go on request headers,
            // and such headers are silently dropped.
            foreach (var (name, value) in headers)
                request.Headers.TryAddWithoutValidation(name, value);

            // 只请求首字节。
            request.Headers.TryAddWithoutValidation("Range", "bytes=0-0");

            // 预检结束即关闭连接。
            request.Headers.ConnectionClose = true;

            // When HttpClient.Timeout expires after 3 s, it throws a cancellation exception while
            // ct is still uncancelled. The rethrow filter does not match, so the result is
            // TransportFailure.
            using var response = await _client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

            var body = await ReadPrefixAsync(response, ct).ConfigureAwait(false);
            // Any status, including 206 for an honored range or an error code, is returned as data
            // rather than thrown.
            return new DirectLinkProbeResult((int)response.StatusCode, body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw; // 调用方取消——向上传播，不编造结果。
        }
        catch (Exception)
        {
            // 传输错误（超时 / DNS / 连接失败等）。
            return DirectLinkProbeResult.TransportFailure;
        }
    }

    /// <summary>
    /// 读响应体开头最多 <see cref="BodyPrefixBytes"/> 字节；
    /// 返回 null 表示响应头已收到但体读取失败。
    /// </summary>
    private static async Task<string?> ReadPrefixAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            var buffer = new byte[BodyPrefixBytes];
            var read = await stream.ReadAsync(buffer.AsMemory(), ct).ConfigureAwait(false);
            // One ReadAsync may return fewer bytes than are available. An empty body gives "",
            // which is distinct from the null returned for a failed read.
            return read <= 0 ? "" : Encoding.UTF8.GetString(buffer, 0, read);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose() => _client.Dispose();
}
