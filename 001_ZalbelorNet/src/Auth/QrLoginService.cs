/*
 * Runs a QR-code login in three steps that callers drive with one QrToken: FetchTokenAsync gets
 * the token, PollStatusAsync checks its scan state, and FinishLoginAsync exchanges it for a
 * session. All requests go through the shared ApiClient, whose ClientInfo supplies the device
 * fields and URL parts. A successful finish also saves the session into the client's SessionStore
 * before returning it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;

namespace Zalbelor.Net.Auth;

/// <summary>
/// 扫码登录：获取二维码 token → 轮询扫码状态（0 等待 / 1 已扫码 /
/// <c>2</c> 已确认 / <c>-1</c> 二维码过期 / <c>-2</c> 中途取消）→ 完成登录拿取会话。
/// </summary>
public sealed class QrLoginService
{
    private readonly ApiClient _client;

    public QrLoginService(ApiClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        _client = client;
    }

    /// <summary>
    /// Reads _client.ClientInfo on every access instead of keeping a copy.
    /// </summary>
    private ClientInfo Info => _client.ClientInfo;

    // MARK: - 数据

    /// <summary>获取二维码 token。</summary>
    public async Task<QrToken> FetchTokenAsync(CancellationToken ct = default)
    {
        // Client type and version go into the path, while the device id and name go into the
        // query.
        string path = $"https://qrcodeapi.115.com/api/1.0/{Info.ClientType}/{Info.ClientVersion}/token";
        var request = Endpoint.Get(path, new Dictionary<string, string>
        {
            ["device_id"] = Info.DeviceId,
            ["device_name"] = Info.DeviceName,
        });
        var data = await _client.SendAsync<TokenData>(request, ct).ConfigureAwait(false);
        // A null or empty qrcode fails with a decoding error instead of returning a token with no
        // QR content.
        if (string.IsNullOrEmpty(data.Qrcode))
        {
            throw ApiException.Decoding("二维码内容缺失（qrcode 为空）");
        }
        // The uid, time and sign returned here are the values PollStatusAsync sends back, and
        // FinishLoginAsync sends the uid as the account.
        return new QrToken(data.Uid, data.Time, data.Sign, data.Qrcode);
    }

    /// <summary>轮询扫码状态。</summary>
    public async Task<QrStatus> PollStatusAsync(QrToken token, CancellationToken ct = default)
    {
        var request = Endpoint.Get("https://qrcodeapi.115.com/get/status/", new Dictionary<string, string>
        {
            ["uid"] = token.Uid,
            ["time"] = token.Time.ToString(CultureInfo.InvariantCulture),
            ["sign"] = token.Sign,
        });
        // The envelope is read directly so that State, Code and Message can be checked here.
        var envelope = await _client.EnvelopeAsync<StatusData>(request, ct).ConfigureAwait(false);
        // 非成功状态按错误上抛
        if (!envelope.State)
        {
            throw ApiException.FromCode(envelope.Code, envelope.Message);
        }
        // A missing data object and a missing status both become NoChange, and an unknown status
        // such as 3 also falls to NoChange.
        var raw = envelope.Data?.Status;
        if (raw is null)
        {
            return QrStatus.NoChange;
        }
        return raw switch
        {
            0 => QrStatus.Waiting,
            1 => QrStatus.Scanned,
            2 => QrStatus.Confirmed,
            -1 => QrStatus.Expired,
            -2 => QrStatus.Canceled,
            _ => QrStatus.NoChange,
        };
    }

    /// <summary>
    /// 完成登录拿取会话（<c>login/qrcode</c>）。
    /// 返回 <see cref="LoginOutcome.Success"/> 或 <see cref="LoginOutcome.NeedsBindMobile"/>（40101030）。
    /// </summary>
    public async Task<LoginOutcome> FinishLoginAsync(QrToken token, CancellationToken ct = default)
    {
        var account = new Dictionary<string, string>
        {
            ["account"] = token.Uid,
            ["device"] = Info.DeviceName,
            ["device_id"] = Info.DeviceId,
            ["network"] = "5",
            ["os"] = PlatformOsLabel.Current(),
        };
        // The account fields are sent as the request body with no query.
        var request = Endpoint.Post(Info.PassportUrl("login/qrcode"), null, account);
        var envelope = await _client.EnvelopeAsync<LoginPayload>(request, ct).ConfigureAwait(false);
        var data = envelope.Data;
        // Building a session is tried first, so a payload that yields one succeeds whatever its
        // code; only otherwise is 40101030 checked.
        if (data is not null && TryMakeSession(data, out var session))
        {
            _client.SessionStore.Save(session);
            return new LoginOutcome.Success(session);
        }
        // 需绑定手机验证后继续
        if (envelope.Code == 40101030)
        {
            // The token is null when the envelope carries no data.
            return new LoginOutcome.NeedsBindMobile(envelope.Data?.Token);
        }
        throw ApiException.FromCode(envelope.Code, envelope.Message);
    }

    /// <summary>
    /// Only an ApiException from MakeSession becomes false; any other exception propagates to
    /// FinishLoginAsync's caller.
    /// </summary>
    private static bool TryMakeSession(LoginPayload payload, [NotNullWhen(true)] out Session? session)
    {
        try
        {
            session = payload.MakeSession();
            return true;
        }
        catch (ApiException)
        {
            session = null;
            return false;
        }
    }

    private sealed record TokenData(
        [property: JsonPropertyName("uid")] string Uid,
        [property: JsonPropertyName("time")] int Time,
        [property: JsonPropertyName("sign")] string Sign,
        [property: JsonPropertyName("qrcode")] string Qrcode);

    /// <summary>
    /// Status is nullable so that a reply without it maps to NoChange.
    /// </summary>
    private sealed record StatusData(
        [property: JsonPropertyName("status")] int? Status,
        [property: JsonPropertyName("msg")] string? Msg);
}
