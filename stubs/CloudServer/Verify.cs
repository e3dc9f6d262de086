// Stands in for the service's security verification (code 911). POST /_admin/verify?user_id= makes that
// user's API requests answer the 911 envelope, with data.url on the captcha host (Login.cs's page, with a
// ticket), until the page's "Verify" has posted the ticket back here; then the client's retry goes through.
namespace CloudServer;

public static class Verify
{
    private static readonly Dictionary<long, string> Pending = [];  // user id -> ticket

    public static void Map(WebApplication app)
    {
        app.MapPost("/_admin/verify", (long user_id) =>
        {
            lock (State.Gate) return Results.Json(new { user_id, ticket = Pending[user_id] = State.RandomHex(8) });
        });
        app.MapPost("/captchaapi/", (string? ticket) =>
        {
            lock (State.Gate)
                foreach (var p in Pending.Where(p => p.Value == ticket).ToList())
                    Pending.Remove(p.Key);
            return Api.Ok();
        });
        app.Use((ctx, next) =>
        {
            if (ctx.Items["host"] is not string host || host.Split('.')[0] is "captchaapi" or "push" || ctx.WebSockets.IsWebSocketRequest)
                return next(ctx);
            string? ticket;
            lock (State.Gate)
                ticket = State.SessionOf(ctx) is { } s && Pending.TryGetValue(s.UserId, out var t) ? t : null;
            if (ticket is null) return next(ctx);
            Console.WriteLine($"[verify] 911 for {ctx.Request.Path}");
            var url = $"https://captchaapi.{State.Domain(ctx)}/?ac=security_verify&ticket={ticket}";
            return Api.Fail(911, "请完成安全验证", new { url }).ExecuteAsync(ctx);
        });
    }
}
