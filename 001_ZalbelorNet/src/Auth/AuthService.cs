/*
 * Wraps the passport login, registration, SMS-code, third-party and mobile-binding requests on top
 * of one ApiClient. Each method builds a form and posts it through one of two calls:
 * EnvelopeAsync, whose result exposes the response code, message, state and data, or SendAsync,
 * whose result is the decoded payload itself. Login-style calls turn the returned LoginPayload
 * into a Session and save it in the client's SessionStore, the only state the methods share.
 * Code-sending and binding calls only check the response state. Password login must fetch an RSA
 * key from login/getKey before it can encrypt and post the password. Some response codes become
 * outcome objects, such as NeedsTwoStep, whose user id and mobile feed the two-step methods.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Support;

namespace Zalbelor.Net.Auth;

/// <summary>认证 API（登录 / 注册 / 短信 / 第三方 / 手机绑定）。</summary>
/// <remarks>
/// 所有方法复用 <see cref="ApiClient"/> 的传输、编解码与会话层。
/// </remarks>
public sealed class AuthService
{
    /// <summary>
    /// Shared client that supplies the transport, the ClientInfo used for URLs and device fields,
    /// and the SessionStore that every login method writes into.
    /// </summary>
    private readonly ApiClient _client;

    public AuthService(ApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// Read through on each use rather than captured, so URLs and device values always come from
    /// the client's current ClientInfo.
    /// </summary>
    private ClientInfo Info => _client.ClientInfo;

    /// <summary>
    /// Builds a fresh dictionary on every access, so methods that copy it and add their own keys
    /// never share or mutate one instance; the network value is sent as it stands.
    /// </summary>
    private IReadOnlyDictionary<string, string> DeviceParams => new Dictionary<string, string>
    {
        ["device"] = Info.DeviceName,
        ["device_id"] = Info.DeviceId,
        ["network"] = "5",
        ["os"] = PlatformOsLabel.Current(),
        ["version"] = Info.ClientVersion,
    };

    // MARK: - 登录

    /// <summary>密码登录。可能返回会话、两步验证或绑定手机三种结果。</summary>
    public async Task<LoginOutcome> PasswordLoginAsync(
        string account,
        string password,
        string? aliCaptcha = null,
        CancellationToken ct = default)
    {
        // A new key is fetched on every call, and its Key is what EncryptPassword uses below, so
        // the encryption cannot run before this request completes.
        var key = await _client.SendAsync<RsaKeyData>(
            Endpoint.Get(Info.PassportUrl("login/getKey")), ct).ConfigureAwait(false);

        // The same Unix-seconds value feeds both the cipher and the time form field, keeping the
        // two in step; it is formatted with the invariant culture so the digits never depend on
        // the machine's locale.
        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var encrypted = PasswordCipher.EncryptPassword(password, time, key.Key);

        var form = new Dictionary<string, string>(DeviceParams)
        {
            ["account"] = account,
            ["passwd"] = encrypted,
            ["cipher_ver"] = "2",
            ["time"] = time.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        // The captcha field is sent only when the caller supplies one.
        if (aliCaptcha is not null) form["ali_captcha"] = aliCaptcha;

        var outcome = await _client.EnvelopeAsync<LoginPayload>(
            Endpoint.Post(Info.PassportUrl("login/login"), form: form), ct).ConfigureAwait(false);

        var payload = outcome.Data;
        // A payload that yields a session wins before the code is looked at; TryMakeSession
        // swallows MakeSession failures so that the code dispatch below can still run.
        if (payload is not null && TryMakeSession(payload, out var session))
        {
            _client.SessionStore.Save(session);
            return new LoginOutcome.Success(session);
        }

        // 40101010 needs a positive user_id and a non-empty verification mobile, otherwise it is
        // raised as a decoding error; 40101030 passes the token through, which may be null; any
        // other code is raised as an ApiException.
        switch (outcome.Code)
        {
            case 40101010:
                if (outcome.Data?.UserId is not long userId || userId <= 0
                    || string.IsNullOrEmpty(outcome.Data?.VerificationMobile))
                {
                    throw ApiException.Decoding("两步验证响应缺少 user_id 或 mobile");
                }
                return new LoginOutcome.NeedsTwoStep(userId, outcome.Data!.VerificationMobile!);
            case 40101030:
                return new LoginOutcome.NeedsBindMobile(outcome.Data?.Token);
            default:
                throw ApiException.FromCode(outcome.Code, outcome.Message);
        }
    }

    /// <summary>
    /// 校验账号密码（与密码登录相同的 <c>login/login</c> 接口，失败时恢复原会话）。
    /// 40101010 / 40101030 视为账号密码已通过，由调用方处理两步验证或绑定手机。
    /// </summary>
    public async Task<long> VerifyAccountPasswordAsync(
        string account,
        string password,
        long expectedUserId,
        string? aliCaptcha = null,
        CancellationToken ct = default)
    {
        // Empty input throws ArgumentException before any request is made, so neither the network
        // nor the session is touched.
        ArgumentException.ThrowIfNullOrEmpty(account);
        ArgumentException.ThrowIfNullOrEmpty(password);

        // The session is captured before the login request so that every failure path below can
        // put it back.
        var snapshot = _client.SessionStore.Session;
        var key = await _client.SendAsync<RsaKeyData>(
            Endpoint.Get(Info.PassportUrl("login/getKey")), ct).ConfigureAwait(false);

        var time = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var encrypted = PasswordCipher.EncryptPassword(password, time, key.Key);

        var form = new Dictionary<string, string>(DeviceParams)
        {
            ["account"] = account,
            ["passwd"] = encrypted,
            ["cipher_ver"] = "2",
            ["time"] = time.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        if (aliCaptcha is not null) form["ali_captcha"] = aliCaptcha;

        try
        {
            var outcome = await _client.EnvelopeAsync<LoginPayload>(
                Endpoint.Post(Info.PassportUrl("login/login"), form: form), ct).ConfigureAwait(false);

            // These two codes count as an accepted password even though the login stopped at
            // two-step verification or mobile binding.
            var passwordOk = outcome.Code is 40101010 or 40101030;
            // Rejects a missing or non-positive user_id, and any nonzero code other than the two
            // accepted ones; for example, code 40101030 with user_id 42 passes, while code 0 with
            // user_id 0 fails.
            if (outcome.Data?.UserId is not long loginUserId || loginUserId <= 0 || (outcome.Code != 0 && !passwordOk))
            {
                RestoreSession(snapshot);
                throw ApiException.FromCode(outcome.Code, outcome.Message);
            }
            // Data is non-null here because the check above required a positive user_id; a
            // different account is refused even when its password was correct.
            if (outcome.Data.UserId.Value != expectedUserId)
            {
                RestoreSession(snapshot);
                throw ApiException.FromCode(outcome.Code, "账号与当前登录账号不一致");
            }
            return expectedUserId;
        }
        catch (ApiException)
        {
            // The ApiExceptions thrown above also land here, so the snapshot is saved once more
            // before rethrowing; other exception types skip this restore.
            RestoreSession(snapshot);
            throw;
        }
    }

    /// <summary>
    /// Does nothing when no session existed before, so the store keeps whatever it holds after the
    /// login call.
    /// </summary>
    private void RestoreSession(Session? snapshot)
    {
        if (snapshot is not null)
            _client.SessionStore.Save(snapshot);
    }

    /// <summary>
    /// Only an ApiException from MakeSession becomes false; any other exception still propagates to
    /// the caller.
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

    /// <summary>向登录用户手机发送两步验证短信。</summary>
    public async Task SendTwoStepCodeAsync(long userId, string aliCaptcha, CancellationToken ct = default)
    {
        // Sends only the user id, the template and the captcha, with no device fields.
        var form = new Dictionary<string, string>
        {
            ["tpl"] = "login_from_two_step",
            ["user_id"] = userId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["cv21"] = "2",
            ["ali_captcha"] = aliCaptcha,
        };
        // EmptyData is decoded because only the response state matters, and CheckState judges that
        // state.
        var response = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Info.PassportUrl("code/sms/login"), form: form), ct).ConfigureAwait(false);
        response.CheckState();
    }

    /// <summary>提交两步验证短信验证码。</summary>
    public async Task<Session> SubmitTwoStepAsync(
        string account,
        string smsCode,
        string country = "CN",
        bool isOLogin = false,
        CancellationToken ct = default)
    {
        // Posts to login/vip with the device fields; is_ologin is added only when isOLogin is
        // true.
        var form = new Dictionary<string, string>(DeviceParams)
        {
            ["account"] = account,
            ["sms_code"] = smsCode,
            ["country"] = country,
        };
        if (isOLogin) form["is_ologin"] = "1";

        // SendAsync yields the payload directly, and the session built from it replaces the stored
        // one.
        var payload = await _client.SendAsync<LoginPayload>(
            Endpoint.Post(Info.PassportUrl("login/vip"), form: form), ct).ConfigureAwait(false);
        var session = payload.MakeSession();
        _client.SessionStore.Save(session);
        return session;
    }

    // MARK: - 手机短信登录 / 注册

    /// <summary>发送手机登录验证码。</summary>
    public async Task SendSmsLoginCodeAsync(
        string mobile,
        string country = "CN",
        string? aliCaptcha = null,
        CancellationToken ct = default)
    {
        // validate_exist is fixed at 0 for the SMS-login template, while the register and bind
        // templates omit it.
        var form = new Dictionary<string, string>
        {
            ["mobile"] = mobile,
            ["country"] = country,
            ["tpl"] = "login_from_sms",
            ["cv21"] = "2",
            ["validate_exist"] = "0",
        };
        if (aliCaptcha is not null) form["ali_captcha"] = aliCaptcha;

        var response = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Info.PassportUrl("code/sms/mobile"), form: form), ct).ConfigureAwait(false);
        response.CheckState();
    }

    /// <summary>手机验证码登录。</summary>
    public async Task<Session> SmsLoginAsync(
        string mobile,
        string smsCode,
        string country = "CN",
        string? aliCaptcha = null,
        CancellationToken ct = default)
    {
        // The mobile goes in the account field, as in the password login form.
        var form = new Dictionary<string, string>(DeviceParams)
        {
            ["account"] = mobile,
            ["sms_code"] = smsCode,
            ["country"] = country,
        };
        if (aliCaptcha is not null) form["ali_captcha"] = aliCaptcha;

        var payload = await _client.SendAsync<LoginPayload>(
            Endpoint.Post(Info.PassportUrl("login/sms"), form: form), ct).ConfigureAwait(false);
        var session = payload.MakeSession();
        _client.SessionStore.Save(session);
        return session;
    }

    /// <summary>发送注册验证码。</summary>
    public async Task SendRegisterCodeAsync(
        string mobile,
        string country = "CN",
        string? aliCaptcha = null,
        CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["mobile"] = mobile,
            ["country"] = country,
            ["tpl"] = "register_mobile",
            ["cv21"] = "2",
        };
        if (aliCaptcha is not null) form["ali_captcha"] = aliCaptcha;

        var response = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Info.PassportUrl("code/sms/mobile"), form: form), ct).ConfigureAwait(false);
        response.CheckState();
    }

    /// <summary>手机注册（密码以 SHA-1 摘要提交）。</summary>
    public async Task<Session> RegisterAsync(
        string mobile,
        string smsCode,
        string password,
        string country = "CN",
        CancellationToken ct = default)
    {
        // The password is sent as a SHA-1 hex digest rather than with the RSA cipher, so no getKey
        // request is made; app carries the client type.
        var form = new Dictionary<string, string>(DeviceParams)
        {
            ["account"] = mobile,
            ["country"] = country,
            ["sms_code"] = smsCode,
            ["reg_canal"] = "8",
            ["passwd"] = PasswordCipher.Sha1Hex(password),
            ["passwd_level"] = "0",
            ["app"] = Info.ClientType,
        };
        var payload = await _client.SendAsync<LoginPayload>(
            Endpoint.Post(Info.PassportUrl("register/index"), form: form), ct).ConfigureAwait(false);
        var session = payload.MakeSession();
        _client.SessionStore.Save(session);
        return session;
    }

    // MARK: - 会话与查询

    /// <summary>国家/地区列表。</summary>
    public Task<CountryList> CountriesAsync(string lang = "cn", CancellationToken ct = default) =>
        _client.SendAsync<CountryList>(
            Endpoint.Get(Info.PassportUrl("check/countries"), new Dictionary<string, string> { ["lang"] = lang }), ct);

    /// <summary>续期会话。</summary>
    public async Task RenewalAsync(CancellationToken ct = default)
    {
        // Posts with no form body; only the response state is checked.
        var response = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Info.PassportUrl("login/renewal"), form: null), ct).ConfigureAwait(false);
        response.CheckState();
    }

    /// <summary>某手机号是否已注册。data 为空时视为未注册。</summary>
    public async Task<bool> IsMobileRegisteredAsync(
        string mobile,
        string country = "CN",
        CancellationToken ct = default)
    {
        // country is included only when it is non-empty.
        var form = new Dictionary<string, string> { ["account"] = mobile };
        if (!string.IsNullOrEmpty(country)) form["country"] = country;

        var response = await _client.EnvelopeAsync<CheckData>(
            Endpoint.Post(Info.PassportUrl("check/account"), form: form), ct).ConfigureAwait(false);
        // A missing data object, a null user_id and a non-positive user_id all count as not
        // registered.
        return response.Data?.UserId is > 0;
    }

    // MARK: - 手机绑定（登录后 / 登录中）

    /// <summary>发送绑定手机验证码。</summary>
    public async Task SendBindMobileCodeAsync(
        string mobile,
        string country = "CN",
        string? aliCaptcha = null,
        CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["mobile"] = mobile,
            ["country"] = country,
            ["tpl"] = "bind_mobile",
            ["cv21"] = "2",
        };
        if (aliCaptcha is not null) form["ali_captcha"] = aliCaptcha;

        var response = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Info.PassportUrl("code/sms/mobile"), form: form), ct).ConfigureAwait(false);
        response.CheckState();
    }

    /// <summary>绑定手机。登录中绑定时传入 token。</summary>
    public async Task BindMobileAsync(
        string mobile,
        string smsCode,
        string country = "CN",
        string? token = null,
        CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["mobile"] = mobile,
            ["country"] = country,
            ["sms_code"] = smsCode,
        };
        // token is added only when given, which is what separates binding during login from
        // binding while logged in.
        if (token is not null) form["token"] = token;

        var response = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Info.PassportUrl("user/bind_mobile"), form: form), ct).ConfigureAwait(false);
        response.CheckState();
    }

    // MARK: - 第三方登录（微信 / QQ / 支付宝）

    /// <summary>使用第三方授权码登录。</summary>
    public async Task<ThirdPartyOutcome> AuthThirdPartyAsync(
        ThirdPartyProvider provider,
        ThirdPartyCredential credential,
        string? mobile = null,
        string? smsCode = null,
        string country = "CN",
        CancellationToken ct = default)
    {
        // Starts from the device fields; Wechat and Qq add code, Alipay adds auth_code, a null
        // credential value is left out, and any other provider value adds no credential field.
        var form = new Dictionary<string, string>(DeviceParams);
        switch (provider)
        {
            case ThirdPartyProvider.Wechat:
            case ThirdPartyProvider.Qq:
                if (credential.Code is not null) form["code"] = credential.Code;
                break;
            case ThirdPartyProvider.Alipay:
                if (credential.AuthCode is not null) form["auth_code"] = credential.AuthCode;
                break;
        }
        if (mobile is not null) form["mobile"] = mobile;
        if (smsCode is not null) form["sms_code"] = smsCode;
        // country is sent only alongside a mobile or an SMS code; for example, mobile set and
        // smsCode null sends mobile and country.
        if (mobile is not null || smsCode is not null) form["country"] = country;

        // The endpoint path comes from the provider's AuthPath.
        var outcome = await _client.EnvelopeAsync<LoginPayload>(
            Endpoint.Post(Info.PassportUrl(provider.AuthPath()), form: form), ct).ConfigureAwait(false);

        // Unlike password login, success also requires the envelope's State to be true.
        if (outcome.State &&
            outcome.Data is { } payload &&
            TryMakeSession(payload, out var sess))
        {
            _client.SessionStore.Save(sess);
            return new ThirdPartyOutcome.Success(sess!);
        }
        // 40101020 and 40101059 map to NeedsBind and AlreadyBound; 40101010 passes the user id as
        // an invariant-culture string together with the mobile, which may be null; other codes
        // throw.
        switch (outcome.Code)
        {
            case 40101020:
                return new ThirdPartyOutcome.NeedsBind();
            case 40101059:
                return new ThirdPartyOutcome.AlreadyBound();
            case 40101010:
                return new ThirdPartyOutcome.NeedsTwoStep(outcome.Data?.UserId?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", outcome.Data?.VerificationMobile);
            default:
                throw ApiException.FromCode(outcome.Code, outcome.Message);
        }
    }

    /// <summary>发送第三方绑定验证码。</summary>
    public async Task SendThirdPartyBindCodeAsync(
        ThirdPartyProvider provider,
        string mobile,
        string country = "CN",
        string? aliCaptcha = null,
        CancellationToken ct = default)
    {
        // The SMS template comes from the provider's BindTpl, so each provider can use its own
        // template.
        var form = new Dictionary<string, string>
        {
            ["mobile"] = mobile,
            ["country"] = country,
            ["tpl"] = provider.BindTpl(),
            ["cv21"] = "2",
        };
        if (aliCaptcha is not null) form["ali_captcha"] = aliCaptcha;

        var response = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Info.PassportUrl("code/sms/mobile"), form: form), ct).ConfigureAwait(false);
        response.CheckState();
    }

    /// <summary>换绑第三方账号到当前登录账号。</summary>
    public async Task<Session> RebindThirdPartyAsync(bool rebind, CancellationToken ct = default)
    {
        // The flag is sent as 1 or 0, and the returned payload becomes the stored session.
        var form = new Dictionary<string, string>
        {
            ["rebind"] = rebind ? "1" : "0",
        };
        var session = (await _client.SendAsync<LoginPayload>(
            Endpoint.Post(Info.PassportUrl("open/rebind"), form: form), ct).ConfigureAwait(false)).MakeSession();
        _client.SessionStore.Save(session);
        return session;
    }

    // MARK: - 登出

    /// <summary>登出：清除会话。</summary>
    public void Logout() => _client.SessionStore.Clear();

    /// <summary>
    /// Decodes only user_id from check/account, and it stays null when the field is absent.
    /// </summary>
    private sealed record CheckData([property: JsonPropertyName("user_id")] long? UserId);
}
