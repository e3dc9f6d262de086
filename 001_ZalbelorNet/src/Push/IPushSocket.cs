/*
 * Asynchronous text-socket contract: connect with headers, send and receive text, close, and
 * dispose asynchronously, each call cancellable by token.
 */
namespace Zalbelor.Net.Push;

/// <summary>WebSocket 抽象（宿主提供实现）。</summary>
public interface IPushSocket : IAsyncDisposable
{
    Task ConnectAsync(Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken ct);
    Task SendTextAsync(string text, CancellationToken ct);
    Task<string?> ReceiveTextAsync(CancellationToken ct); // null = 对端关闭
    Task CloseAsync(CancellationToken ct);
}
