namespace Talrovik.Desktop.Features.Player;

/// <summary>Coordinates master/session publication on a shared loopback server.</summary>
public sealed class LoopbackHlsMasterProxy : IHlsMasterProxy
{
    private const int MaxRetained = 8;
    private readonly IHlsLoopbackServer _server;
    private readonly Func<string> _tokenFactory;

    public LoopbackHlsMasterProxy(IHlsLoopbackServer server, Func<string>? tokenFactory = null)
    {
        ArgumentNullException.ThrowIfNull(server);
        _server = server;
        // By default each publish gets a new GUID written as 32 hex digits with no hyphens, which
        // fits directly into a URL path.
        _tokenFactory = tokenFactory ?? (() => Guid.NewGuid().ToString("N"));
    }

    public async Task<Uri?> ServeAsync(string playlist, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(playlist);
        var port = await _server.EnsureListeningAsync(ct).ConfigureAwait(false);
        if (port <= 0) return null;

        var token = _tokenFactory();
        _server.Publish(token, playlist, MaxRetained);
        return new Uri($"http://127.0.0.1:{port.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{token}.m3u8");
    }

    public async Task<Uri?> ServeSessionAsync(
        string mediaPlaylist,
        IHlsLoopbackContent segments,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(mediaPlaylist);
        ArgumentNullException.ThrowIfNull(segments);
        var port = await _server.EnsureListeningAsync(ct).ConfigureAwait(false);
        if (port <= 0) return null;

        var token = _tokenFactory();
        _server.PublishSession(token, mediaPlaylist, segments, MaxRetained);
        return new Uri($"http://127.0.0.1:{port.ToString(System.Globalization.CultureInfo.InvariantCulture)}/{token}/index.m3u8");
    }
}
