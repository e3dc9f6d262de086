/*
 * Serves HLS playlists and their assets to a local player through a minimal HTTP/1.1 server on an
 * OS-chosen loopback port. EnsureListeningAsync starts the listener once and launches a background
 * accept loop. Each connection gets its own task, which reads one request, writes one response and
 * closes. Publish stores a standalone playlist under a token, and PublishSession stores a playlist
 * plus a content source whose assets are fetched per request. ParsePath routes /token.m3u8 to
 * playlists and /token/file to sessions, and every other request gets a 404.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Auto-port plaintext HTTP/1.1 loopback for HLS playback.
/// <para>
/// Uses <c>System.Net.Sockets.TcpListener</c> only — no <c>HttpListener</c>.
/// </para>
/// </summary>
public sealed class TcpLoopbackHlsServer : IHlsLoopbackServer, IDisposable
{
    private TcpListener? _listener;
    private int _port;
    /// <summary>
    /// Is 0 or 1: Dispose sets it once through Interlocked, and the accept loop reads it to know
    /// when to stop.
    /// </summary>
    private int _disposed;
    private readonly ConcurrentDictionary<string, string> _playlists = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, (string Playlist, IHlsLoopbackContent Content)> _sessions = new(StringComparer.Ordinal);
    private readonly object _startLock = new();

    /// <summary>Starts the acceptor on first call; subsequent calls are no-ops returning the same port.</summary>
    public Task<int> EnsureListeningAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A positive port means a listener is already running. If starting fails, the port stays
        // 0, so a later call tries again.
        if (Volatile.Read(ref _port) > 0) return Task.FromResult(_port);

        lock (_startLock)
        {
            if (_port > 0) return Task.FromResult(_port);
            try
            {
                // Port 0 lets the OS pick a free port, and the real port is read back from
                // LocalEndpoint.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                _port = ((IPEndPoint)listener.LocalEndpoint).Port;
                // Assigned before the loop starts, because AcceptLoopAsync reads _listener only
                // once, on entry.
                _listener = listener;
                _ = Task.Run(AcceptLoopAsync, CancellationToken.None);
            }
            catch (SocketException)
            {
                // Loopback unavailable.
                _port = 0;
            }
        }

        return Task.FromResult(_port);
    }

    public void Publish(string token, string playlist, int maxRetained)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(playlist);

        // All entries are dropped once the count exceeds maxRetained. For example, with
        // maxRetained 2, the fourth publish clears three entries and leaves one.
        if (_playlists.Count > maxRetained) _playlists.Clear();
        _playlists[token] = playlist;
    }

    public void PublishSession(string token, string playlist, IHlsLoopbackContent content, int maxRetained)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(playlist);
        ArgumentNullException.ThrowIfNull(content);

        // Uses the same clear-all cap as Publish.
        if (_sessions.Count > maxRetained) _sessions.Clear();
        _sessions[token] = (playlist, content);
    }

    public void Dispose()
    {
        // Only the first call goes on. Stopping the listener makes the pending accept throw, which
        // ends the accept loop.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { _listener?.Stop(); } catch (SocketException) { /* ignore */ }
        _playlists.Clear();
    }

    private async Task AcceptLoopAsync()
    {
        var listener = _listener;
        if (listener is null) return;

        while (Volatile.Read(ref _disposed) == 0)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (Exception) { break; }

            // Serving each client on its own task keeps a slow peer from blocking new accepts.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                // Only one read of up to 64 KB is made, so the request line must arrive in it; any
                // later data is ignored.
                var buffer = new byte[64 * 1024];
                var n = await stream.ReadAsync(buffer).ConfigureAwait(false);
                if (n <= 0) return;

                var request = Encoding.UTF8.GetString(buffer, 0, n);
                var response = await BuildResponseAsync(request).ConfigureAwait(false);
                await stream.WriteAsync(response).ConfigureAwait(false);
                await stream.FlushAsync().ConfigureAwait(false);
            }
            catch (Exception) { /* peer reset / malformed request */ }
        }
    }

    private async Task<byte[]> BuildResponseAsync(string request)
    {
        var (token, tail) = ParsePath(request);
        // A token with no tail is the singleton shape. The two dictionaries are looked up
        // separately, so the same token may exist in both.
        if (token is not null && tail is null && _playlists.TryGetValue(token, out var playlist))
            return Ok(Encoding.UTF8.GetBytes(playlist), "application/vnd.apple.mpegurl");

        if (token is not null && tail is not null && _sessions.TryGetValue(token, out var session))
        {
            // The session playlist is served from memory, and any other tail is handed to the
            // content source.
            if (tail == "index.m3u8")
                return Ok(Encoding.UTF8.GetBytes(session.Playlist), "application/vnd.apple.mpegurl");

            try
            {
                var asset = await session.Content.GetAsync(tail, CancellationToken.None).ConfigureAwait(false);
                // A null asset or a failed read falls through to the 404.
                if (asset is { } a)
                    return Ok(a.Body, a.ContentType);
            }
            catch (Exception) { /* asset read failure */ }
        }

        return Encoding.UTF8.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
    }

    private static byte[] Ok(byte[] body, string contentType)
    {
        // The length is formatted with the invariant culture so the header digits never depend on
        // the current locale.
        var head = "HTTP/1.1 200 OK\r\nContent-Type: " + contentType +
                   "\r\nContent-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) +
                   "\r\nConnection: close\r\n\r\n";
        var headBytes = Encoding.UTF8.GetBytes(head);
        // For example, a 120-byte header and a 500-byte body produce one 620-byte array, with the
        // header first.
        var output = new byte[headBytes.Length + body.Length];
        Span<byte> span = output;
        headBytes.CopyTo(span[..headBytes.Length]);
        body.CopyTo(span[headBytes.Length..]);
        return output;
    }

    /// <summary>
    /// Parses the request path for two supported shapes:
    /// singleton playlist <c>GET /&lt;token&gt;.m3u8</c> and per-session surface
    /// <c>GET /&lt;token&gt;/&lt;playlist|chunk-file&gt;</c>.
    /// </summary>
    private static (string? Key, string? Tail) ParsePath(string request)
    {
        // For example, "GET /abc/seg1.ts HTTP/1.1" splits into method, path and version. The
        // method is never checked.
        var line = request.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (line.Length < 2) return (null, null);
        // Trimming turns "/abc/seg1.ts" into "abc/seg1.ts", which then splits at the first slash
        // into token "abc" and tail "seg1.ts".
        var raw = line[1].Trim('/');

        var slash = raw.IndexOf('/');
        if (slash > 0)
        {
            var token = raw[..slash];
            var tail = raw[(slash + 1)..];
            // Disallow traversal + nested paths; only single-segment assets.
            if (tail.Length == 0 || tail.Contains('/') || tail.Contains('\\') || tail.Contains("..", StringComparison.Ordinal))
                return (null, null);
            return (token, tail);
        }

        // The suffix is optional, so both "/abc.m3u8" and "/abc" yield the token "abc".
        if (raw.EndsWith(".m3u8", StringComparison.Ordinal))
            raw = raw[..^".m3u8".Length];
        // A bare "/" or "/.m3u8" leaves an empty token and is rejected.
        if (raw.Length == 0) return (null, null);
        return (raw, null);
    }
}
