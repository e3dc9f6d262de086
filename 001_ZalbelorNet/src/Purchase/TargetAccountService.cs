/*
 * Works out who receives a membership bought for someone else. ResolveAsync first normalizes the
 * input. LookupUidAsync then posts it to passport check/mobile_uid to get a uid, and UserInfoAsync
 * reads proapi user_info to build a TargetAccount with name, avatar and the mark3 VIP value. In
 * Xiaomi mode, an ApiException from either step turns into a TargetAccount whose id is the typed
 * mobile number, with no name or face, VIP 0 and the flag set to true. ResolveFengbiRecipientAsync
 * is a separate one-request path against pay.115.com. Every response is read through
 * PaymentResponseParser, and non-JSON bodies become decoding ApiExceptions.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Purchase;

/// <summary>
/// 目标账号解析:给他人购买会员时识别收款人并做进场校验。
///
/// 识别顺序:
///   1. 手机号或 uid → passport check/mobile_uid → uid;
///   2. 取到 uid → proapi user_info(mark3 = vip 状态、face 头像、user_name/user_id)。
///
/// 小米码模式下目标必须形如手机号(^1[3-9]\d{9}$),否则提示「请输入正确的手机号」;
/// 该模式下查询失败时以输入的手机号本身作为目标。
/// </summary>
public sealed partial class TargetAccountService
{
    private readonly ApiClient _client;

    public TargetAccountService(ApiClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>手机号格式:^1[3-9]\d{9}$。</summary>
    [GeneratedRegex(@"^1[3-9]\d{9}$")]
    private static partial Regex MobileRegex();

    /// <summary>国家码前缀 +86- / 86- 的剥离。</summary>
    [GeneratedRegex(@"^[+]?86-")]
    private static partial Regex CountryPrefixRegex();

    /// <summary>国家码剥离 + 去首尾空白。</summary>
    public static string Normalize(string input) => CountryPrefixRegex().Replace(input.Trim(), "");

    public static bool IsMobile(string s) => MobileRegex().IsMatch(s);

    /// <summary>
    /// 解析目标账号。小米码模式下,查账号或查用户信息失败时以输入的手机号本身作为目标;
    /// 其它情况原样抛出错误。
    /// </summary>
    public async Task<TargetAccount> ResolveAsync(string input, bool xiaomiMode = false, CancellationToken ct = default)
    {
        // A null input is treated as empty, so it hits the same prompt. The input is trimmed
        // before the prefix is stripped, so "  +86-13812345678 " becomes "13812345678".
        string normalized = Normalize(input ?? "");
        if (normalized.Length == 0)
            throw ApiException.Decoding("请输入手机号或115账号");

        // 小米码进场校验:目标须为手机号。
        if (xiaomiMode && !IsMobile(normalized))
            throw ApiException.Decoding("请输入正确的手机号");

        string uid;
        try
        {
            // When the lookup finds no usable id, this returns the input unchanged, so uid may
            // still be the mobile number.
            uid = await LookupUidAsync(normalized, ct).ConfigureAwait(false);
        }
        catch (ApiException)
        {
            // 查不到账号时,小米码模式用输入的手机号当目标。
            if (xiaomiMode && IsMobile(normalized))
                return new TargetAccount(normalized, null, null, 0, true);
            // Outside Xiaomi mode the original exception is rethrown with its stack intact.
            throw;
        }

        try
        {
            return await UserInfoAsync(uid, ct).ConfigureAwait(false);
        }
        catch (ApiException)
        {
            // 用户信息获取失败时,小米码模式同样以手机号放行,头像名字留空。
            if (xiaomiMode && IsMobile(normalized))
                return new TargetAccount(normalized, null, null, 0, true);
            throw;
        }
    }

    /// <summary>老乡账号查询(pay.115.com,ct=fengye&amp;ac=account&amp;n=)。</summary>
    public async Task<TargetAccount> ResolveFengbiRecipientAsync(string input, CancellationToken ct = default)
    {
        // Whitespace is removed everywhere, not just at the ends: "138 1234 5678" becomes
        // "13812345678".
        string no = new string(Normalize(input ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (no.Length == 0)
            throw ApiException.Decoding("请输入手机号或115账号");
        var q = new System.Collections.Generic.Dictionary<string, string>
        {
            ["ct"] = "fengye",
            ["ac"] = "account",
            ["n"] = no,
        };
        using var doc = PaymentResponseParser.Json(await _client.RawAsync(Endpoint.Get("https://pay.115.com/", q), ct).ConfigureAwait(false))
            ?? throw ApiException.Decoding("老乡查询响应非 JSON");
        JsonElement root = doc.RootElement;
        // A failing state and a missing or non-object data both lead to the same server error,
        // with "老乡不存在" as its fallback message.
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state"))
            || PaymentResponseParser.Get(root, "data") is not { ValueKind: JsonValueKind.Object } data)
            throw PaymentResponseParser.ServerError(root, "老乡不存在");
        string uid = PaymentResponseParser.Stringify(PaymentResponseParser.Get(data, "user_id"));
        // A user_id of "0" counts as missing, the same as an empty one.
        if (string.IsNullOrEmpty(uid) || uid == "0")
            throw ApiException.Decoding("老乡查询响应缺 user_id");
        string? name = PaymentResponseParser.Get(data, "user_name") is { ValueKind: JsonValueKind.String } un && un.GetString() is { Length: > 0 } ns
            ? ns : null;
        Uri? face = null;
        if (PaymentResponseParser.Get(data, "user_face") is { ValueKind: JsonValueKind.String } uf)
            Uri.TryCreate(uf.GetString(), UriKind.Absolute, out face);
        // This endpoint gives no VIP field here, so the VIP value is 0 and the flag is false.
        return new TargetAccount(uid, name, face, 0, false);
    }

    /// <summary>passport check/mobile_uid → uid;取 data.uid,缺失时取 data.user_id。</summary>
    internal async Task<string> LookupUidAsync(string mobileOrUid, CancellationToken ct)
    {
        // The "mobile" form field carries either a mobile number or a uid, and country is sent
        // empty.
        using var doc = PaymentResponseParser.Json(await _client.RawAsync(
            Endpoint.Post(_client.ClientInfo.PassportUrl("check/mobile_uid"), null, new System.Collections.Generic.Dictionary<string, string>
            {
                ["mobile"] = mobileOrUid,
                ["country"] = "",
            }), ct).ConfigureAwait(false)) ?? throw ApiException.Decoding("账号校验响应非 JSON");
        JsonElement root = doc.RootElement;
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state")))
            throw PaymentResponseParser.ServerError(root, "老乡不存在");
        // 'data.uid || data.user_id'。
        JsonElement? data = PaymentResponseParser.Get(root, "data") is { ValueKind: JsonValueKind.Object } d
            ? (PaymentResponseParser.Get(d, "uid") ?? PaymentResponseParser.Get(d, "user_id"))
            : null;
        if (data is { } payload)
        {
            string v = PaymentResponseParser.Stringify(payload);
            if (v.Length > 0 && v != "0")
                return v;
        }
        return mobileOrUid; // 解析不出:返回原输入交给 user_info 查询
    }

    /// <summary>proapi user_info:mark3(vip) / face / user_name / user_id。</summary>
    internal async Task<TargetAccount> UserInfoAsync(string uid, CancellationToken ct)
    {
        using var doc = PaymentResponseParser.Json(await _client.RawAsync(
            Endpoint.Get("https://my.115.com/proapi/3.0/index.php", new System.Collections.Generic.Dictionary<string, string>
            {
                ["method"] = "user_info",
                ["uid"] = uid,
            }), ct).ConfigureAwait(false)) ?? throw ApiException.Decoding("用户信息响应非 JSON");
        JsonElement root = doc.RootElement;
        if (!PaymentResponseParser.IsSuccess(PaymentResponseParser.Get(root, "state"))
            || PaymentResponseParser.Get(root, "data") is not { ValueKind: JsonValueKind.Object } data)
        {
            ApiException err = PaymentResponseParser.ServerError(root, "获取用户信息失败");
            // Only server code 10002 is rewritten to the "老乡不存在" message. Every other error is
            // rethrown unchanged.
            if (err.Kind == ApiErrorKind.Server && err.Code == 10002)
                throw ApiException.Server(10002, "老乡不存在");
            throw err;
        }
        // mark3 counts as 0 when it is absent or ToInt yields null.
        int vipKind = PaymentResponseParser.ToInt(PaymentResponseParser.Get(data, "mark3")) ?? 0;
        string? name = PaymentResponseParser.Get(data, "user_name") is { ValueKind: JsonValueKind.String } un && un.GetString() is { Length: > 0 } ns
            ? ns : null;
        // 头像:face 字符串,或 face 对象的 face_m / face_s / face_l;没有 face 时取 user_face。
        Uri? face = null;
        // A face field wins even when it gives no usable link. user_face is read only when face is
        // absent. For a face object, face_m is tried before face_s and face_l.
        if (PaymentResponseParser.Get(data, "face") is { } fv)
        {
            if (fv.ValueKind == JsonValueKind.String)
                Uri.TryCreate(fv.GetString(), UriKind.Absolute, out face);
            else if (fv.ValueKind == JsonValueKind.Object
                && (PaymentResponseParser.Get(fv, "face_m") ?? PaymentResponseParser.Get(fv, "face_s") ?? PaymentResponseParser.Get(fv, "face_l")) is { ValueKind: JsonValueKind.String } fs)
                Uri.TryCreate(fs.GetString(), UriKind.Absolute, out face);
        }
        else if (PaymentResponseParser.Get(data, "user_face") is { ValueKind: JsonValueKind.String } uf)
            Uri.TryCreate(uf.GetString(), UriKind.Absolute, out face);
        // The returned id prefers the response's user_id. If that field is missing, or stringifies
        // to empty as checked on the next line, the requested uid is used.
        string outUid = PaymentResponseParser.Get(data, "user_id") is { } uv ? PaymentResponseParser.Stringify(uv) : uid;
        return new TargetAccount(outUid.Length == 0 ? uid : outUid, name, face, vipKind, false);
    }
}
