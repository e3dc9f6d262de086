/*
 * Runs a small HTTP listener on the loopback address that takes authorization requests from a web
 * page and hands them to UI-side callbacks. Start binds the first free candidate port and launches
 * an accept loop, and each connection is read, parsed by WebLoginBridge, checked for origin and
 * rate, and then routed. Status, authorize and cancel requests call the delegate properties on the
 * UI thread through OnUiAsync, and the outcome becomes an HTTP status code. A generation counter
 * shared under _gate lets Stop retire accept loops without waiting for them.
 */
using System.Net;
using System.Net.Sockets;
using Zalbelor.Net.Auth;

namespace Talrovik.Desktop.Features.Login;

/// <summary>
/// 网页免登录本地授权服务。把 115 网页版的授权请求桥接到 UI，分配固定回环端口。
/// </summary>
public sealed class WebLoginAuthBridge : IDisposable
{
    /// <summary>授权状态的当前视图。</summary>
    public Func<WebLoginBridge.StatusPayload?> StatusProvider { get; set; } = () => null;

    /// <summary>授权处置。Accepted 对应 202；Busy 对应 409（忙碌/未登录）。</summary>
    public enum AuthorizeOutcome { Accepted, Busy }

    /// <summary>授权处置。返回 Accepted 接受；Busy 忙碌/未登录。</summary>
    public Func<string, long, string, string, AuthorizeOutcome> OnAuthorize { get; set; } =
        (_, _, _, _) => AuthorizeOutcome.Busy;

    /// <summary>取消。UI 要关掉对应面板。</summary>
    public Action<string> OnCancel { get; set; } = _ => { };

    private TcpListener? _listener;
    /// <summary>
    /// Incremented by both Start and Stop; each accept loop keeps the value it was started with and
    /// exits once they differ.
    /// </summary>
    private int _generation;
    private readonly WebLoginBridge.RateGate _rateGate = new();
    private readonly Lock _gate = new();
    /// <summary>
    /// Defaults to posting on the Avalonia UI dispatcher; a custom post delegate (for example a
    /// synchronous one) can be injected.
    /// </summary>
    private readonly Action<Action> _post;
    private readonly Func<DateTime> _clock;

    public WebLoginAuthBridge(Action<Action>? post = null, Func<DateTime>? clock = null)
    {
        _post = post ?? (a => Avalonia.Threading.Dispatcher.UIThread.Post(a));
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public int? ListeningPort { get; private set; }
    public IPEndPoint? ListeningEndPoint { get; private set; }

    public void Start()
    {
        lock (_gate)
        {
            // Calling Start while already listening does nothing.
            if (_listener is not null) return;
            // Ports are tried in order; a SocketException on bind moves on to the next one, so the
            // first port that binds wins.
            foreach (var p in WebLoginBridge.CandidatePorts)
            {
                var candidate = new TcpListener(IPAddress.Loopback, p);
                try
                {
                    candidate.Start();
                    _listener = candidate;
                    ListeningPort = p;
                    ListeningEndPoint = candidate.LocalEndpoint as IPEndPoint;
                    var generation = ++_generation;
                    Console.Error.WriteLine($"[weblogin] 回环授权服务就绪：127.0.0.1:{p}");
                    _ = Task.Run(() => AcceptLoopAsync(candidate, generation));
                    return;
                }
                catch (SocketException) { continue; }
            }
            // When every candidate fails, the listener stays null and ListeningPort stays null.
            Console.Error.WriteLine("[weblogin] 回环授权服务启动失败：候选端口全部不可用");
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Bumping the generation first means any loop that accepts a client after this point
            // drops it instead of serving it.
            _generation++;
            _listener?.Stop();
            _listener = null;
            ListeningPort = null;
            ListeningEndPoint = null;
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task AcceptLoopAsync(TcpListener listener, int generation)
    {
        while (true)
        {
            TcpClient client;
            // Stopping the listener makes the pending accept throw, which ends the loop.
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch { break; }
            lock (_gate)
            {
                if (generation != _generation) { client.Dispose(); break; }
            }
            // Each client runs on its own task, so a slow client does not hold up further accepts.
            _ = Task.Run(() => HandleAsync(client));
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            client.ReceiveTimeout = 10000;
            client.SendTimeout = 10000;
            var stream = client.GetStream();
            var buffer = new byte[8192];
            using var accumulated = new MemoryStream();
            while (true)
            {
                // The whole accumulated buffer is parsed again after every read; anything other
                // than Failure or Success means more bytes are needed. The first pass parses zero
                // bytes.
                var outcome = WebLoginBridge.Parse(accumulated.GetBuffer().AsSpan(0, (int)accumulated.Length));
                if (outcome.Status == WebLoginBridge.ParseStatus.Failure)
                {
                    await RespondAsync(stream, outcome.FailureHttpStatus, origin: outcome.Origin).ConfigureAwait(false);
                    return;
                }
                if (outcome.Status == WebLoginBridge.ParseStatus.Success)
                {
                    await RouteAsync(outcome.Request!, stream).ConfigureAwait(false);
                    return;
                }
                // The limit is checked before reading. After two full 8192-byte reads (16384
                // bytes) one more read is still allowed, so up to 24576 bytes can arrive before
                // the connection closes without a reply.
                if (accumulated.Length > 16384) return; // 请求过大
                var n = await stream.ReadAsync(buffer).ConfigureAwait(false);
                if (n <= 0) return;
                accumulated.Write(buffer, 0, n);
            }
        }
        catch { }
    }

    private async Task RouteAsync(WebLoginBridge.ParsedRequest parsed, NetworkStream stream)
    {
        // The origin check runs first, so the rate gate only ever sees requests from allowed
        // origins.
        if (!WebLoginBridge.IsOriginAllowed(parsed.Origin))
        {
            Console.Error.WriteLine($"[weblogin] 拒绝非白名单来源：{parsed.Origin ?? "无 Origin"}");
            await RespondAsync(stream, 403, origin: parsed.Origin).ConfigureAwait(false);
            return;
        }
        if (!_rateGate.Allow(_clock()))
        {
            await RespondAsync(stream, 429, origin: parsed.Origin).ConfigureAwait(false);
            return;
        }
        switch (parsed.Kind)
        {
            case WebLoginBridge.RequestKind.Preflight:
                await RespondAsync(stream, 204, "{}", parsed.Origin).ConfigureAwait(false);
                break;
            case WebLoginBridge.RequestKind.QueryStatus:
                var payload = await OnUiAsync(StatusProvider).ConfigureAwait(false);
                // A null status from the UI gives 404 with an empty JSON body.
                await RespondAsync(stream, payload is null ? 404 : 200, payload is null ? "{}" : payload.ToJson(), parsed.Origin).ConfigureAwait(false);
                break;
            case WebLoginBridge.RequestKind.Authorize:
                Console.Error.WriteLine($"[weblogin] 收到授权请求，来源：{parsed.Origin}");
                // The status check and OnAuthorize run together in one posted UI action, so
                // nothing can change between them. A null status gives 404, Accepted gives 202 and
                // Busy gives 409.
                var outcome = await OnUiAsync(() => StatusProvider() is null
                    ? null : (AuthorizeOutcome?)OnAuthorize(parsed.Uid!, parsed.Time, parsed.Sign!, parsed.Origin!)).ConfigureAwait(false);
                var status = outcome is null ? 404
                    : outcome == AuthorizeOutcome.Accepted ? 202
                    : 409;
                await RespondAsync(stream, status, "{}", parsed.Origin).ConfigureAwait(false);
                break;
            case WebLoginBridge.RequestKind.Cancel:
                // Cancel always answers 200, whether or not the UI had a matching request.
                await OnUiAsync<object?>(() => { OnCancel(parsed.Uid!); return null; }).ConfigureAwait(false);
                await RespondAsync(stream, 200, "{}", parsed.Origin).ConfigureAwait(false);
                break;
        }
    }

    private static async Task RespondAsync(
        NetworkStream stream,
        int status,
        string? body = "{}",
        string? origin = null)
    {
        var data = WebLoginBridge.Response(status, body, origin);
        await stream.WriteAsync(data).ConfigureAwait(false);
        await stream.FlushAsync().ConfigureAwait(false);
    }

    /// <summary>把一次 UI 线程操作桥成 Task。</summary>
    private async Task<T> OnUiAsync<T>(Func<T> func)
    {
        // Continuations run asynchronously, so the network code awaiting this task does not resume
        // inline on the UI thread inside TrySetResult.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // An exception from func is passed to the awaiting task; in HandleAsync that ends the
        // connection without a response.
        _post(() => { try { tcs.TrySetResult(func()); } catch (Exception ex) { tcs.TrySetException(ex); } });
        return await tcs.Task.ConfigureAwait(false);
    }
}
