using System.Text;
using System.Text.Json;

namespace Zalbelor.Net.Networking;

/// <summary>
/// A security-verification challenge returned by the service (code 911); <see cref="ServerVerifyUrl"/> is the
/// verification page URL from data.url, or null if the response carried none.
/// </summary>
public sealed record SecurityVerificationChallenge(
    string? ServerVerifyUrl);

/// <summary>
/// Detects a security-verification challenge in a JSON business response ({"state":…,"code":911,"data":{"url":…}}).
/// </summary>
public static class SecurityVerificationDetector
{
    private const int MaxBodyBytes = 8192;

    /// <summary>
    /// The challenge extracted from the JSON body, or null: the body must be smaller than 8 KiB, be a JSON object
    /// whose "state" is falsy and whose "code" is 911; the URL is taken from data.url when it is a string.
    /// Malformed JSON yields null.
    /// </summary>
    public static SecurityVerificationChallenge? Challenge(ReadOnlySpan<byte> body)
    {
        // Bodies of 8192 bytes or more are skipped without parsing.
        if (body.Length >= MaxBodyBytes) return null;
        try
        {
            // The span is copied because JsonDocument.Parse takes memory, not a span.
            using var document = JsonDocument.Parse(body.ToArray());
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // A truthy or missing state marks an ordinary reply, never a challenge.
            if (StateOf(root)) return null;
            // The string "911" counts the same as the number 911.
            if (!root.TryGetProperty("code", out var code) || CodeOf(code) != 911) return null;
            string? url = null;
            if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("url", out var urlProp) && urlProp.ValueKind == JsonValueKind.String)
                url = urlProp.GetString();
            // A challenge without a usable data.url is still returned, with a null URL.
            return new SecurityVerificationChallenge(url);
        }
        catch (JsonException)
        {
            // Only JsonException is caught; any other exception propagates to the caller.
            return null;
        }
    }

    /// <summary>
    /// The "state" envelope field: false, 0, an empty string, "0", "false" or "False" are falsy; true, any other number or
    /// string, any other JSON kind, and a missing field are truthy.
    /// </summary>
    private static bool StateOf(JsonElement root)
    {
        if (!root.TryGetProperty("state", out var state)) return true; // Absent state: treat as truthy
        return state.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => state.TryGetInt64(out var n) && n != 0,
            JsonValueKind.String => state.GetString() is { Length: > 0 } s && s is not ("0" or "false" or "False"),
            _ => true,
        };
    }

    /// <summary>code: a JSON number or numeric string; anything else yields null.</summary>
    private static int? CodeOf(JsonElement code) => code.ValueKind switch
    {
        JsonValueKind.Number when code.TryGetInt32(out var n) => n,
        JsonValueKind.String when int.TryParse(code.GetString(), out var n) => n,
        _ => null,
    };
}
