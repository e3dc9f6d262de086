/*
 * Wraps an ApiClient for the push channel. GetWebSocketHostAsync fetches the server, session and
 * user for a WebSocket connection. CheckLoginStatusAsync queries the passport check/sso endpoint
 * with the device id and reduces the reply to a LoginStatus. ParseLoginCheckDelay reads
 * check_login from a raw message. The private records mirror only the JSON fields each reply
 * needs.
 */
using System.Text.Json;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Push;

public sealed record WebSocketHost(string Server, string SessionId, long UserId)
{
    /// <summary>
    /// The server string is used unchanged as the host part, followed by a root path.
    /// </summary>
    public string WsUrl => $"wss://{Server}/";
}

public sealed record LoginStatus(bool IsOnline, string Message);

public sealed class PushService
{
    private readonly ApiClient _client;

    public PushService(ApiClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    /// <summary>
    /// user_id is nullable so that a reply without it can fall back to the stored session.
    /// </summary>
    private sealed record Data115([property: System.Text.Json.Serialization.JsonPropertyName("server")] string Server,
        [property: System.Text.Json.Serialization.JsonPropertyName("session_id")] string SessionId,
        [property: System.Text.Json.Serialization.JsonPropertyName("user_id")] long? UserId);

    public async Task<WebSocketHost> GetWebSocketHostAsync(CancellationToken ct = default)
    {
        var bodyData = await _client.SendAsync<Data115>(
            Endpoint.Get("https://msg.115.com/?ct=im&ac=get_websocket_host", null),
            ct).ConfigureAwait(false);

        var server = bodyData.Server;
        var sessionId = bodyData.SessionId;
        // Falls back to the stored session's user id, then to 0 when neither is present.
        var userId = bodyData.UserId ?? _client.SessionStore.Session?.UserId ?? 0L;
        return new WebSocketHost(server, sessionId, userId);
    }

    private sealed record CheckSsoResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("state")] int? State,
        [property: System.Text.Json.Serialization.JsonPropertyName("code")] int? Code,
        [property: System.Text.Json.Serialization.JsonPropertyName("message")] string? Message);

    public async Task<LoginStatus> CheckLoginStatusAsync(CancellationToken ct = default)
    {
        var data = await _client.RawAsync(
            Endpoint.Get(_client.ClientInfo.PassportUrl("check/sso"), new Dictionary<string, string>
            {
                ["device_id"] = _client.ClientInfo.DeviceId,
            }),
            ct).ConfigureAwait(false);

        CheckSsoResponse? payload;
        try
        {
            // A reply that fails to deserialize is handled the same as an empty result.
            payload = JsonSerializer.Deserialize<CheckSsoResponse>(data);
        }
        catch (JsonException)
        {
            payload = null;
        }

        if (payload is null)
        {
            // An unreadable reply is reported as online, so a parse failure never signals a
            // logout.
            return new LoginStatus(IsOnline: true, Message: "");
        }

        // The result is offline only when state is 1 and code is neither 99 nor 990001: state 1
        // with code 99 is online, state 1 with code 5 is offline, and a missing state is online.
        var codeIndicatesOnline = payload.Code == 99 || payload.Code == 990001;
        return new LoginStatus(IsOnline: payload.State != 1 || codeIndicatesOnline, Message: payload.Message ?? "");
    }

    private sealed record LoginCheckPayload([property: System.Text.Json.Serialization.JsonPropertyName("check_login")] int? CheckLogin);

    /// <summary>
    /// Returns check_login from a JSON message, or null when the field is absent, the JSON is
    /// invalid, or the value is not an integer.
    /// </summary>
    public static int? ParseLoginCheckDelay(byte[] data)
    {
        try
        {
            var payload = JsonSerializer.Deserialize<LoginCheckPayload>(data);
            return payload?.CheckLogin;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
