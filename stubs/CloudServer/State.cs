// The stand-in server's state: accounts (loaded from accounts.json), sessions, each account's
// folder tree with file bytes, and what the areas add (partial classes). All in memory; one lock.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CloudServer;

public sealed partial class Account
{
    [JsonPropertyName("user_id")] public long UserId { get; set; }
    [JsonPropertyName("user_name")] public string UserName { get; set; } = "";
    [JsonPropertyName("password")] public string? Password { get; set; }
    [JsonPropertyName("mobile")] public string Mobile { get; set; } = "";
    [JsonPropertyName("country")] public string Country { get; set; } = "CN";
    [JsonPropertyName("two_step")] public bool TwoStep { get; set; }
    [JsonPropertyName("quota")] public long Quota { get; set; } = 15L << 30;
    /// <summary>sha1hex of the password, as the client's cipher carries it.</summary>
    [JsonIgnore] public string PasswordSha1 { get; set; } = "";
    [JsonIgnore] public int VipMark { get; set; }
    [JsonIgnore] public string VipName { get; set; } = "";
    [JsonIgnore] public DateTimeOffset? VipExpire { get; set; }
    [JsonIgnore] public List<Node> Nodes { get; } = [];
    [JsonIgnore] public long UsedBytes => Nodes.Where(n => !n.IsDir).Sum(n => (long)(n.Data?.Length ?? 0));
}

/// <summary>A file or folder of an account's tree (id 0 is the root).</summary>
public sealed partial class Node
{
    public long Id { get; set; }
    public long ParentId { get; set; }
    public string Name { get; set; } = "";
    public bool IsDir { get; set; }
    public byte[]? Data { get; set; }
    public string PickCode { get; set; } = "";
    public DateTimeOffset Created { get; set; }
    public DateTimeOffset Modified { get; set; }
    public bool Deleted { get; set; }
    public string Sha1 => Data is null ? "" : Convert.ToHexString(SHA1.HashData(Data));
}

public sealed class Session
{
    public required string Seid { get; init; }
    public required Dictionary<string, string> Cookies { get; init; }
    public required long UserId { get; init; }
    public string DeviceId { get; init; } = "";
    public DateTimeOffset Renewed { get; set; }
    public string? KickedMessage { get; set; }
}

public static partial class State
{
    public static readonly Lock Gate = new();
    public static TimeSpan ClockOffset;
    public static DateTimeOffset Now => DateTimeOffset.UtcNow + ClockOffset;
    public static readonly List<Account> Accounts = [];
    public static readonly Dictionary<string, Session> Sessions = new(StringComparer.Ordinal);
    public static JsonElement Countries;
    public static TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    public static TimeSpan QrTtl = TimeSpan.FromMinutes(5);
    private static long _nextId = 1000;

    public static long NextId() => Interlocked.Increment(ref _nextId);

    public static string RandomHex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    public static void Load(IConfiguration config)
    {
        var path = config["Accounts"] ?? Path.Combine(AppContext.BaseDirectory, "accounts.json");
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        foreach (var a in doc.RootElement.GetProperty("accounts").Deserialize<List<Account>>()!)
        {
            a.PasswordSha1 = Sha1Hex(a.Password ?? RandomHex(16));
            Accounts.Add(a);
        }
        Countries = doc.RootElement.GetProperty("countries").Clone();
        if (config["QrTtl"] is { } ttl) QrTtl = TimeSpan.FromSeconds(double.Parse(ttl));
        Console.WriteLine($"[state] {Accounts.Count} account(s) from {path}");
    }

    public static string Sha1Hex(string s) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(s)));

    public static Account? FindAccount(string key) => Accounts.FirstOrDefault(a =>
        a.Mobile == key || a.UserName == key || a.UserId.ToString() == key);

    /// <summary>The domain the request was sent to, without the host's first label.</summary>
    public static string Domain(HttpContext ctx) =>
        ctx.Items["host"] is string h && h.IndexOf('.') is var i and > 0 ? h[(i + 1)..] : "localhost";

    /// <summary>The signed-in session of the request (cookies UID + SEID), or null.</summary>
    public static Session? SessionOf(HttpContext ctx)
    {
        var c = ctx.Request.Cookies;
        return c["SEID"] is { } seid && Sessions.TryGetValue(seid, out var s) && c["UID"] == s.Cookies["UID"] ? s : null;
    }

    /// <summary>The request's account, or the error reply (not signed in / expired / kicked).</summary>
    public static Account? User(HttpContext ctx, out IResult error)
    {
        error = Api.Fail(990009, "请先登录");
        if (SessionOf(ctx) is not { } s || s.KickedMessage is not null) return null;
        if (Now - s.Renewed > SessionLifetime)
        {
            error = Api.Fail(40101032, "登录已过期，请重新登录");
            return null;
        }
        return Accounts.First(a => a.UserId == s.UserId);
    }
}

/// <summary>Replies in the envelope the library decodes (ApiEnvelope), and reads arguments.</summary>
public static class Api
{
    public static IResult Ok(object? data = null) => Results.Json(new { state = true, code = 0, message = "", data });

    public static IResult Fail(int code, string message, object? data = null) =>
        Results.Json(new { state = false, code, message, data });

    /// <summary>Query and form arguments together (form wins).</summary>
    public static async Task<Dictionary<string, string>> Args(HttpContext ctx)
    {
        var args = ctx.Request.Query.ToDictionary(q => q.Key, q => q.Value.ToString());
        if (ctx.Request.HasFormContentType)
            foreach (var f in await ctx.Request.ReadFormAsync()) args[f.Key] = f.Value.ToString();
        return args;
    }

    public static string Arg(this Dictionary<string, string> args, string key) => args.GetValueOrDefault(key) ?? "";
}
