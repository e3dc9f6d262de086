// Stand-in for the cloud service's API hosts, which can't be reached here. The library, with
// TALROVIK_SERVER set, sends every request for one of its own hosts to
// {server}/_h/{original host}{original path and query}; this server strips that prefix and routes by
// the host's first label ("/passportapi/...", "/webapi/...", "/push/..."). One file per area adds its
// endpoints; state is in State.cs. Admin URLs (/_admin/...) stand in for the user's phone and for
// test set-up.
using CloudServer;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5115");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
State.Load(app.Configuration);

app.UseWebSockets();
app.Use((ctx, next) =>
{
    // /_h/{host}/rest -> /{first label}/rest, keeping the host for the areas (domain, links).
    var path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/_h/", StringComparison.Ordinal))
    {
        var rest = path[4..];
        var slash = rest.IndexOf('/');
        var host = slash < 0 ? rest : rest[..slash];
        ctx.Items["host"] = host;
        ctx.Request.Path = "/" + host.Split('.')[0] + (slash < 0 ? "/" : rest[slash..]);
    }
    return next(ctx);
});
app.UseRouting();

app.MapPost("/_admin/clock/advance", (double seconds) =>
{
    lock (State.Gate) State.ClockOffset += TimeSpan.FromSeconds(seconds);
    return Results.Json(new { now = State.Now.ToUnixTimeSeconds() });
});

Auth.Map(app);
Login.Map(app);
Media.Map(app);
Ebook.Map(app);
Library.Map(app);
Share.Map(app);
Cloud.Map(app);
Push.Map(app);
Files.Map(app);
RecentOps.Map(app);
Update.Map(app);
Transfer.Map(app);
Purchase.Map(app);
Verify.Map(app);

app.MapFallback((HttpContext ctx) =>
{
    Console.WriteLine($"[404] {ctx.Request.Method} {ctx.Items["host"]} {ctx.Request.Path}{ctx.Request.QueryString}");
    return Results.NotFound();
});

app.Run();
