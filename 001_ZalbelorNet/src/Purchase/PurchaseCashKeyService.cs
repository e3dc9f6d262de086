/*
 * Wraps the security-key calls of the purchase flow: checking whether the cart needs a key,
 * reading the key status, verifying a key the user entered, and building the cash_key/rt pair sent
 * with a payment. NeedsKeyAsync and VerifyAsync parse raw JSON through PaymentResponseParser,
 * while KeyStatusAsync uses the typed envelope. Encrypt derives an AES key from the user id and a
 * Unix-second timestamp and returns that same timestamp as rt. NoKey sends -1 with a fresh
 * timestamp instead.
 */
using System.Security.Cryptography;
using System.Text;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Purchase;

/// 安全密钥状态:`IsNew` 缺失时视为可用。
public sealed record SecurityKeyStatus(bool IsSet, bool? IsNew)
{
    /// <summary>
    /// Both flags must allow use. Not set is always unusable, and a missing is_new counts as true.
    /// So (true, null) is usable, but (true, false) is not.
    /// </summary>
    public bool IsUsable => IsSet && (IsNew ?? true);
}

/// 获客服务的安全密钥 API（对齐 `CashKeyService.swift`）。
public sealed class CashKeyService
{
    private readonly ApiClient _client;

    public CashKeyService(ApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// 购物车是否需要安全密钥（`check_secret_token`）,`true` = 需填写;解析失败返 `null`。
    public async Task<bool?> NeedsKeyAsync(string column = "vip_service", CancellationToken ct = default)
    {
        using var doc = PaymentResponseParser.Json(await _client.RawAsync(Endpoint.Get(
            "https://my.115.com/proapi/3.0/index.php",
            new Dictionary<string, string>
            {
                ["method"] = "check_secret_token",
                ["client"] = "web",
                ["column"] = column,
            }), ct).ConfigureAwait(false));

        // A non-JSON response gives null instead of throwing, so callers can tell "unknown" apart
        // from a real false.
        if (doc is null)
        {
            return null;
        }
        var root = doc.RootElement;
        // A failed state also gives null, not false.
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state")))
        {
            return null;
        }
        var en = PaymentResponseParser.Get(root, "en");
        // A missing en is treated as 0. Any other string form, for example 1, means a key is
        // needed.
        var enString = en.HasValue ? PaymentResponseParser.Stringify(en) : "0";
        return enString != "0";
    }

    /// 安全密钥状态（`user/security_key_status`,机器网域:`ClientInfo.PassportUrl`;iOS `keyStatus`）。
    /// `is_set` 缺失视为 false;`is_new` 缺失保留为 null。
    public async Task<SecurityKeyStatus> KeyStatusAsync(CancellationToken ct = default)
    {
        var result = await _client.EnvelopeAsync<StatusData>(Endpoint.Get(
            _client.ClientInfo.PassportUrl("user/security_key_status"), null), ct).ConfigureAwait(false);
        // CheckState runs before the data is read, so a failed envelope throws. A missing is_set
        // becomes false, while is_new stays null.
        result.CheckState();
        return new SecurityKeyStatus(result.Data?.IsSet?.Value ?? false, result.Data?.IsNew?.Value);
    }

    /// 校验自设安全密钥（`checkspw`,网域 `vip.115.com`）。
    public async Task VerifyAsync(string plain, CancellationToken ct = default)
    {
        // Only the MD5 hex of the entered key is posted, never the plain text.
        var spw = PurchaseCrypto.Md5Hex(plain);
        using var doc = PaymentResponseParser.Json(await _client.RawAsync(Endpoint.Post(
            "https://vip.115.com/forever/checkspw/",
            null,
            new Dictionary<string, string> { ["spw"] = spw }), ct).ConfigureAwait(false))
            ?? throw ApiException.Decoding("密钥校验响应非 JSON");
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(doc.RootElement, "state")))
        {
            // A failed state throws a server error with the fallback message; a successful call
            // returns nothing.
            throw PaymentResponseParser.ServerError(doc.RootElement, "安全密钥验证失败");
        }
    }

    /// 有密钥时的 `cash_key`/`rt` —— AES-256-CBC(IV 全 0）,key 取 `md5(userId&rt&115cash)`（32 hex 即 32 字节）,Base64 编码。
    public static CashKeyPayload Encrypt(string plain, string userId, DateTime? now = null)
    {
        // rt feeds both the key material and the returned payload, so both must come from this one
        // value.
        var rt = RequestTime(now);
        // The 32 hex characters of the MD5 are taken as ASCII bytes, which gives exactly the
        // 32-byte key that AES-256 needs.
        var keyAscii = Encoding.ASCII.GetBytes(PurchaseCrypto.Md5Hex($"{userId}&{rt}&115cash"));
        var cipher = Aes256CbcEncrypt(Encoding.UTF8.GetBytes(plain), keyAscii);
        return new CashKeyPayload(Convert.ToBase64String(cipher), rt);
    }

    /// 无密钥 / 密钥付费关闭 = `-1`。
    public static CashKeyPayload NoKey(DateTime? now = null) =>
        new("-1", RequestTime(now));

    // MARK: - 内部

    private static long RequestTime(DateTime? now) =>
        (long)Math.Ceiling(((now ?? DateTime.UtcNow) - DateTime.UnixEpoch).TotalSeconds);

    /// 固定 IV 全 0 的 AES-256-CBC 加密（PKCS7,对齐 `Aes256CbcEncrypt`）。
    public static byte[] Aes256CbcEncrypt(byte[] plain, byte[] keyAscii)
    {
        // Checks the 32-byte length before Aes.Create, so a wrong key length surfaces as a
        // decoding ApiException.
        if (keyAscii.Length != 32)
        {
            throw ApiException.Decoding("AES key 长度必须为 32 字节");
        }
        using var aes = Aes.Create();
        aes.Key = keyAscii;
        aes.IV = new byte[16]; // 固定零 IV（对齐旧版）
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var encryptor = aes.CreateEncryptor();
        // PKCS7 always adds 1 to 16 bytes. A 5-byte input therefore yields one 16-byte block, and
        // a 16-byte input yields 32 bytes.
        return encryptor.TransformFinalBlock(plain, 0, plain.Length);
    }

    /// `user/security_key_status` 的状态数据（iOS `StatusData`/`KeyStatusData`）。
    private sealed record StatusData(
        [property: System.Text.Json.Serialization.JsonPropertyName("is_set")] FlexibleBool? IsSet,
        [property: System.Text.Json.Serialization.JsonPropertyName("is_new")] FlexibleBool? IsNew);
}
