// Stands in for the app-version host: the update check (getVer) and the version-about link
// (getVersionAbout). The latest version, its link, notes and urgency come from the server's config
// (Update:Version, Update:Url, Update:Notes, Update:Type); a test may change them through
// /_admin/update. The release-notes page the about link names is served here too.
namespace CloudServer;

public static class Update
{
    private static string _version = "1.0.0";
    private static string _url = "";
    private static string _notes = "";
    private static string _type = "0";

    public static void Map(WebApplication app)
    {
        var c = app.Configuration;
        _version = c["Update:Version"] ?? _version;
        _url = c["Update:Url"] ?? _url;
        _notes = c["Update:Notes"] ?? _notes;
        _type = c["Update:Type"] ?? _type;

        app.MapGet("/appversion/1/{platform}/{current}/api/getVer", (HttpContext ctx, string platform, string current) =>
        {
            var q = ctx.Request.Query;
            if (string.IsNullOrEmpty(q["app_os"]) || string.IsNullOrEmpty(q["token"]) || !long.TryParse(q["time"], out _))
                return Api.Fail(1001, "参数错误");
            lock (State.Gate)
                return Api.Ok(new
                {
                    version_code = _version,
                    version_url = _url,
                    version_type = _type,
                    version_desc = _notes,
                    app_os_min_version = "",
                });
        });
        app.MapGet("/appversion/1/{platform}/{current}/api/getVersionAbout", (HttpContext ctx, string current) =>
            Results.Json(new { state = 1, data = new { go_url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/_about/{current}" } }));
        app.MapGet("/_about/{version}", (string version) =>
        {
            lock (State.Gate)
                return Results.Content($"<html><body><h1>{System.Net.WebUtility.HtmlEncode(version)}</h1><p>{System.Net.WebUtility.HtmlEncode(_notes)}</p></body></html>", "text/html; charset=utf-8");
        });
        app.MapPost("/_admin/update", (string version, string? url, string? notes, string? type) =>
        {
            lock (State.Gate)
            {
                _version = version;
                _url = url ?? "";
                _notes = notes ?? "";
                _type = type ?? "0";
            }
            return Results.Json(new { version });
        });
    }
}
