using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Auth;

/// <summary>The data of a login reply: the user, the session cookies, or what the server still asks for.</summary>
public sealed class LoginPayload
{
    [JsonPropertyName("user_id")]
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public long? UserId { get; init; }

    /// <summary>The masked mobile a two-step code goes to.</summary>
    [JsonPropertyName("mobile")]
    public string? VerificationMobile { get; init; }

    /// <summary>The token that carries a bind-mobile step on.</summary>
    [JsonPropertyName("token")]
    public string? Token { get; init; }

    [JsonPropertyName("cookie")]
    public Dictionary<string, string>? Cookie { get; init; }

    /// <summary>The session this reply signs in; throws when it carries no cookies or no user.</summary>
    public Session MakeSession()
    {
        if (Cookie is not { Count: > 0 } cookies || UserId is not > 0)
            throw ApiException.Decoding("登录响应缺少会话信息");
        return new Session(new Dictionary<string, string>(cookies, StringComparer.Ordinal), UserId.Value);
    }
}

/// <summary>How a sign-in ended: signed in, or a step the person still has to take.</summary>
public abstract record LoginOutcome
{
    private LoginOutcome() { }

    public sealed record Success(Session Session) : LoginOutcome;
    public sealed record NeedsTwoStep(long UserId, string Mobile) : LoginOutcome;
    public sealed record NeedsBindMobile(string? Token) : LoginOutcome;
}

/// <summary>A QR-login token; <see cref="Qrcode"/> is the text the code shows.</summary>
public sealed record QrToken(string Uid, int Time, string Sign, string Qrcode);

public enum QrStatus
{
    Waiting,
    Scanned,
    Confirmed,
    Expired,
    Canceled,
    NoChange,
}

/// <summary>The password-encryption key that <c>login/getKey</c> hands out.</summary>
internal sealed record RsaKeyData([property: JsonPropertyName("key")] string Key);

/// <summary>A country or region of the mobile-number picker.</summary>
public sealed record Country(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("country_en")] string CountryEn,
    [property: JsonPropertyName("ios2")] string Ios2,
    [property: JsonPropertyName("word")] string Word,
    [property: JsonPropertyName("code")] int Code)
{
    public static Country China { get; } = new("CN", "中国", "China", "CN", "Z", 86);
}

/// <summary>The picker's lists: <see cref="Cy"/> the common ones, <see cref="All"/> every one.</summary>
public sealed record CountryList(
    [property: JsonPropertyName("cy")] IReadOnlyList<Country> Cy,
    [property: JsonPropertyName("all")] IReadOnlyList<Country> All);
