/*
 * Adapts a ClientWebSocket to IPushSocket for text-only push traffic. Header values go into the
 * socket options, and the URL goes through HostOverride.Apply before connecting. A send writes the
 * string as one complete UTF-8 text message. A receive gathers fragments until the message ends,
 * or returns null on a close frame. Close sends a close frame only when the socket state allows
 * it, and disposal runs once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zalbelor.Net.Push;

/// <summary>
/// Default <see cref="IPushSocket"/> backed by <see cref="ClientWebSocket"/>; the headers are
/// set before the connect handshake.
/// </summary>
public sealed class ClientWebSocketAdapter : IPushSocket, IAsyncDisposable
{
    private readonly ClientWebSocket _socket = new();
    private bool _disposed;

    public async Task ConnectAsync(Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(url);
        ArgumentNullException.ThrowIfNull(headers);

        foreach (var header in headers)
        {
            // Headers must be set before ConnectAsync, because the handshake reads these options.
            _socket.Options.SetRequestHeader(header.Key, header.Value);
        }

        await _socket.ConnectAsync(Zalbelor.Net.Networking.HostOverride.Apply(url), ct).ConfigureAwait(false);
    }

    public Task SendTextAsync(string text, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(text);

        var bytes = Encoding.UTF8.GetBytes(text);
        return _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
    }

    public async Task<string?> ReceiveTextAsync(CancellationToken ct)
    {
        using var buffer = new MemoryStream();
        // A 20,000-byte message takes three reads (8192, 8192, 3616). It is decoded only after all
        // are buffered, so characters split across chunks stay intact.
        var chunk = new byte[8192];

        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(new ArraySegment<byte>(chunk), ct).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // Any partial data already buffered is discarded.
                return null;
            }

            buffer.Write(chunk, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    public Task CloseAsync(CancellationToken ct)
    {
        // CloseOutputAsync sends this side's close frame without waiting for the peer's. In any
        // other state, nothing is sent.
        return _socket.State is WebSocketState.Open or WebSocketState.CloseReceived
            ? _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, statusDescription: null, ct)
            : Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        if (!_disposed)
        {
            _disposed = true;
            _socket.Dispose();
        }

        return ValueTask.CompletedTask;
    }
}
