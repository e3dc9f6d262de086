// Stands in for the IM host (get_websocket_host) and the push websocket server: per-user event list,
// pull frames answered with {data:{max_id,is_left,list}}, a kick (the session is ended elsewhere,
// the client is told to re-check login) and notifications that other areas may raise.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace CloudServer;

public static class Push
{
    private sealed record Event(long Id, int T, object? Data);

    private sealed class Client(WebSocket socket, long userId)
    {
        public WebSocket Socket { get; } = socket;
        public long UserId { get; } = userId;
        public SemaphoreSlim SendLock { get; } = new(1, 1);
    }

    private static readonly Dictionary<string, long> PushSessions = [];
    private static readonly Dictionary<long, List<Event>> Events = [];
    private static readonly List<Client> Clients = [];
    private static long _lastEventId;

    public static void Map(WebApplication app)
    {
        app.MapGet("/msg/", (HttpContext ctx, string? ct, string? ac) =>
        {
            if (ct != "im" || ac != "get_websocket_host") return Results.NotFound();
            lock (State.Gate)
            {
                if (State.User(ctx, out var error) is not { } a) return error;
                var session = State.RandomHex(16);
                PushSessions[session] = a.UserId;
                return Api.Ok(new { server = "push." + State.Domain(ctx), session_id = session, user_id = a.UserId });
            }
        });
        app.Map("/push/", Connect);
        app.MapPost("/_admin/kick", async (long user_id, string? message) =>
        {
            lock (State.Gate)
                foreach (var s in State.Sessions.Values.Where(s => s.UserId == user_id && s.KickedMessage is null))
                    s.KickedMessage = message ?? "您的账号已在其他设备登录";
            return Results.Json(new { sent = await SendAsync(user_id, new { type = 511, body = "{\"state\":0}" }) });
        });
        app.MapPost("/_admin/push", async (long user_id, int t) => Results.Json(new { sent = await NotifyAsync(user_id, t, null) }));
    }

    /// <summary>Adds an event for the user and tells the user's sockets to pull.</summary>
    public static Task<int> NotifyAsync(long userId, int t, object? data)
    {
        lock (State.Gate)
        {
            if (!Events.TryGetValue(userId, out var list)) Events[userId] = list = [];
            list.Add(new Event(++_lastEventId, t, data));
        }
        return SendAsync(userId, new { type = 116 });
    }

    private static async Task<int> SendAsync(long userId, object frame)
    {
        Client[] clients;
        lock (State.Gate) clients = Clients.Where(c => c.UserId == userId).ToArray();
        foreach (var c in clients) await SendAsync(c, frame);
        return clients.Length;
    }

    private static async Task SendAsync(Client c, object frame)
    {
        await c.SendLock.WaitAsync();
        try
        {
            await c.Socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame), WebSocketMessageType.Text, true, default);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            c.SendLock.Release();
        }
    }

    private static async Task Connect(HttpContext ctx)
    {
        long userId;
        lock (State.Gate)
        {
            var q = ctx.Request.Query;
            if (!ctx.WebSockets.IsWebSocketRequest || !PushSessions.TryGetValue(q["session"].ToString(), out userId) || q["uid"] != userId.ToString())
            {
                ctx.Response.StatusCode = 401;
                return;
            }
        }
        var client = new Client(await ctx.WebSockets.AcceptWebSocketAsync(), userId);
        lock (State.Gate) Clients.Add(client);
        try
        {
            // Tells a fresh connection that there is something to pull (its first pull sets max_id).
            await SendAsync(client, new { type = 511, body = "{\"state\":1}" });
            var buffer = new byte[8192];
            while (true)
            {
                using var text = new MemoryStream();
                WebSocketReceiveResult r;
                do
                {
                    r = await client.Socket.ReceiveAsync(buffer, ctx.RequestAborted);
                    text.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage && r.MessageType != WebSocketMessageType.Close);
                if (r.MessageType == WebSocketMessageType.Close) break;
                await HandleAsync(client, text.ToArray());
            }
            await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            lock (State.Gate) Clients.Remove(client);
        }
    }

    /// <summary>Heartbeats ({"cmd_key":2}) need no answer; a pull (cmd_key 16781314) gets the events after its id.</summary>
    private static async Task HandleAsync(Client c, byte[] frame)
    {
        using var doc = JsonDocument.Parse(frame);
        if (!doc.RootElement.TryGetProperty("cmd_key", out var cmd) || cmd.GetInt32() != 16781314) return;
        using var body = JsonDocument.Parse(doc.RootElement.GetProperty("body").GetString() ?? "{}");
        var after = long.TryParse(body.RootElement.GetProperty("id").GetString(), out var id) ? id : 0;
        object reply;
        lock (State.Gate)
        {
            var list = Events.GetValueOrDefault(c.UserId) ?? [];
            var items = list.Where(e => e.Id > after).Select(e => new { t = e.T, data = e.Data }).ToList();
            var maxId = list.Count > 0 ? Math.Max(after, list[^1].Id) : after;
            reply = new { data = new { max_id = maxId.ToString(), is_left = 0, list = items } };
        }
        await SendAsync(c, new { type = 511, body = JsonSerializer.Serialize(reply) });
    }
}
