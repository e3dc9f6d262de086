/*
 * ShareService handles share links on a remote web API through one injected ApiClient. Each public
 * method builds a string dictionary of query or form fields, sends a single GET or POST to a path
 * under Base, and maps the reply into public result records. Most calls go through EnvelopeAsync
 * and then CheckState or Result. ListAsync instead reads raw bytes and checks the state flag
 * itself, and AccessUserListAsync reads a bare list through SendAsync. Private records mirror the
 * JSON payloads and read their numbers through Flexible* wrappers; static helpers convert
 * Unix-second timestamps, sort duration options and normalize avatar addresses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Contacts;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享文件调度实现：列表、创建、更新、访问人权限与接收统计都走 webapi.115.com。
/// </summary>
public sealed class ShareService
{
    /// <summary>
    /// The only state the service keeps. Every request goes through it, and its SessionStore
    /// supplies the user id that CreateAsync writes into the form.
    /// </summary>
    private readonly ApiClient _client;

    /// <summary>
    /// Host prefix that every endpoint path here is appended to; only the fallback share address in
    /// ToSnapshot is built from a different prefix.
    /// </summary>
    private const string Base = "https://webapi.115.com";

    public ShareService(ApiClient client)
    {
        // A null client is rejected here, so no method needs to check it again.
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    /// <summary>
    /// 把「创建分享」抛的异常归类。只有消息里带数量上限关键词的服务端错误才归为「分享数量达上限」；
    /// 其余失败照样是失败。
    /// </summary>
    public static ShareCreateErrorDisposition ClassifyCreateError(Exception error)
    {
        // Any exception that is not an ApiException becomes Failed and keeps its raw Message.
        if (error is not ApiException api)
        {
            return new ShareCreateErrorDisposition.Failed(error.Message);
        }

        switch (api.Kind)
        {
            case ApiErrorKind.NotLoggedIn:
                return new ShareCreateErrorDisposition.NotLoggedIn();
            // Cases are tried in order. A Server error counts as CountLimit only if its Message
            // contains at least one keyword under ordinal comparison, and CountLimit keeps the raw
            // server message. A Server error with no keyword falls through to default and reports
            // LocalizedMessage instead.
            case ApiErrorKind.Server when CountLimitKeywords.Any(keyword =>
                api.Message.Contains(keyword, StringComparison.Ordinal)):
                return new ShareCreateErrorDisposition.CountLimit(api.Message);
            case ApiErrorKind.Cancelled:
                return new ShareCreateErrorDisposition.Cancelled();
            default:
                return new ShareCreateErrorDisposition.Failed(api.LocalizedMessage);
        }
    }

    /// <summary>
    /// 查询分享服务协议状态；已同意时返回 null，否则返回协议标题与正文。
    /// </summary>
    public async Task<ShareProtocol?> ShareProtocolStatusAsync(CancellationToken ct = default)
    {
        // Both protocol calls send action=pubshare in the query string; the status check is a GET
        // and the agreement is a POST with no body.
        var queryParameters = new Dictionary<string, string> { ["action"] = "pubshare" };

        var env = await _client.EnvelopeAsync<ProtocolData>(
            Endpoint.Get(Base + "/user/allow_protocol", queryParameters), ct).ConfigureAwait(false);
        // A true state means the user has already agreed. A false state is not thrown here: it is
        // read as "not yet agreed", so callers show the agreement only when the result is
        // non-null.
        if (env.State)
        {
            return null;
        }
        // Title and body sit one level down, under data.data. If the outer or inner object is
        // missing, the built-in default title and body are used, so a non-null result always has
        // text.
        var raw = env.Data?.Data;
        return new ShareProtocol(raw?.Title ?? "115生活用户分享服务协议",
                                 raw?.Content ?? "使用 115 生活分享服务即表示你已阅读并接受《115生活用户分享服务协议》，请严格遵守法律法规，不得分享违法违规内容。");
    }

    public async Task AgreeShareProtocolAsync(CancellationToken ct = default)
    {
        var queryParameters = new Dictionary<string, string> { ["action"] = "pubshare" };

        // No payload is expected. The envelope is only passed to CheckState, and nothing is
        // returned.
        var env = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Base + "/user/allow_protocol", null, queryParameters), ct).ConfigureAwait(false);
        env.CheckState();
    }

    /// <summary>创建分享。当前账号的 user_id 写进表单。</summary>
    public async Task<ShareResult> CreateAsync(IReadOnlyList<string> fileIds, bool ignoreWarn = true, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(fileIds);
        // With no session the form carries user_id "0" and the request is still sent.
        var userId = _client.SessionStore.Session?.UserId ?? 0L;
        var parameters = new Dictionary<string, string>
        {
            ["user_id"] = userId.ToString(CultureInfo.InvariantCulture),
            ["file_ids"] = string.Join(",", fileIds),
            ["ignore_warn"] = ignoreWarn ? "1" : "0",
            ["share_from"] = "0",
        };
        // Result() unwraps the data object. After that, both share_code and share_url must be
        // non-empty, because ShareResult has no fallback for either.
        var data = (await _client.EnvelopeAsync<CreateData>(
            Endpoint.Post(Base + "/share/send", null, parameters), ct).ConfigureAwait(false)).Result();
        if (string.IsNullOrEmpty(data.ShareCode) || string.IsNullOrEmpty(data.ShareUrl))
        {
            throw ApiException.Decoding("创建分享响应缺少 share_code/share_url");
        }

        // An expiry exists only when share_ex_time is above zero; zero, negative or missing gives
        // null. For example, 86400 is read as Unix seconds, one day after the epoch, and shown on
        // the local clock.
        var expire = data.ShareExTime is { Value: > 0 } t ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(t.Value).LocalDateTime : null;
        // Defaults applied: file category 1, sizes and counts 0, and bind-receive-code true only
        // when the server sends exactly 1.
        return new ShareResult(
            data.ShareCode, data.ShareUrl, data.ReceiveCode ?? "", expire,
            data.ShareExDuration ?? "", data.ShareTitle ?? "", data.TotalSize?.Value ?? 0,
            data.FileCategory?.Value ?? 1, data.BindReceiveCode?.Value == 1, data.ShareExCount?.Value ?? 0,
            ParseDurationOptions(data.ShareDurationOptions));
    }

    /// <summary>
    /// `share_duration_options` 形如 {"0": "1 天", "1": "7 天", ...}；键不是整数的项被跳过，
    /// 缺失或为空时返回空集合，不让这个可选字段阻塞分享创建。
    /// </summary>
    private static IReadOnlyList<ShareDurationOption> ParseDurationOptions(IReadOnlyDictionary<string, string>? raw)
    {
        // A missing or empty map yields an empty list rather than an error, so creation and share
        // info never fail on this field.
        if (raw is null || raw.Count == 0)
        {
            return [];
        }
        // Keys are parsed twice: once to filter, once to build. Input
        // {"abc":"x","-1":"p","7":"w","1":"d"} drops "abc" and returns 1, 7, -1. Keys "7" and "07"
        // both parse to 7; both are kept, and the stable OrderBy leaves them in their input order.
        return raw
            .Where(pair => int.TryParse(pair.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .Select(pair => new ShareDurationOption(int.Parse(pair.Key, NumberStyles.Integer, CultureInfo.InvariantCulture), pair.Value))
            // 按天数从小到大排，负值（永久）排在最后。
            .OrderBy(option => option.Days < 0 ? int.MaxValue : option.Days)
            .ToList();
    }

    /// <summary>分享列表。`show_cancel_share=1` 时已取消的分享一并返回。</summary>
    public async Task<SharePage> ListAsync(int offset = 0, int limit = 100, bool showCanceled = false,
        int? shareState = null, CancellationToken ct = default)
    {
        // Offset and limit are sent as given, without range checks. format=json is always
        // included.
        var parameters = new Dictionary<string, string>
        {
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["show_cancel_share"] = showCanceled ? "1" : "0",
            ["format"] = "json",
        };
        // share_state is omitted when null, so the server decides which states to list.
        if (shareState is { } state)
        {
            parameters["share_state"] = state.ToString(CultureInfo.InvariantCulture);
        }
        // This reply keeps state, count, list and the two receive-code flags together at its top
        // level, so it is fetched as raw bytes and read whole into ListResponse rather than
        // through an envelope.
        var bytes = await _client.RawAsync(Endpoint.Get(Base + "/share/slist", parameters), ct).ConfigureAwait(false);
        ListResponse r;
        try
        {
            // A JSON null root is turned into a JsonException, so it is reported through the same
            // Decoding error as malformed JSON.
            r = System.Text.Json.JsonSerializer.Deserialize<ListResponse>(bytes) ?? throw new System.Text.Json.JsonException("响应根为 null");
        }
        catch (System.Text.Json.JsonException error)
        {
            throw ApiException.Decoding($"响应不是合法 JSON：{error.Message}");
        }
        if (!r.State)
        {
            // A missing errno becomes 0 and a missing error becomes an empty string before
            // building the ApiException.
            throw ApiException.FromCode(r.Errno ?? 0, r.Error ?? "");
        }

        // Both flags are page-level and equal 1 only when the server sends exactly 1. They are
        // copied into every snapshot on the page.
        var canDefineCode = r.DefineReceiveCode?.Value == 1;
        var mustBindCode = r.BindReceiveCode?.Value == 1;
        // Every item is validated before any is mapped, so a single item without share_code fails
        // the whole page instead of returning part of it.
        foreach (var raw in r.List ?? [])
        {
            // 每项都必须携带 share_code。
            if (string.IsNullOrEmpty(raw.ShareCode))
            {
                throw ApiException.Decoding("分享列表响应缺少 share_code");
            }
        }
        var items = (r.List ?? []).Select(raw => raw.ToSnapshot(canDefineCode, mustBindCode)).ToList();
        // The total comes only from count; when count is absent it is 0, even if the list has
        // items.
        return new SharePage(items, r.Count?.Value ?? 0);
    }

    /// <summary>
    /// 更新分享设置：有效期、访问码、接收人数上限、动作、自动续期、访问人与免登录下载流量上限。
    /// 访问人列表为空时同时带上 <c>reset_receive_user=1</c>。
    /// </summary>
    public async Task UpdateAsync(IReadOnlyList<string> shareCodes, int? duration = null, string? receiveCode = null,
        int? receiveUserLimit = null, string? action = null, bool? autoRenewal = null,
        IReadOnlyList<string>? accessUserIds = null, long? skipFlowLimitBytes = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(shareCodes);
        var parameters = new Dictionary<string, string>
        {
            ["share_code"] = string.Join(",", shareCodes),
        };
        // The duration is sent unchanged; SetLongTermAsync uses -1 here to make a share permanent.
        if (duration is { } days)
        {
            parameters["share_duration"] = days.ToString(CultureInfo.InvariantCulture);
        }
        if (receiveCode is not null)
        {
            parameters["receive_code"] = receiveCode;
        }
        if (receiveUserLimit is { } userLimit)
        {
            // Negative limits are clamped, so -5 is sent as "0".
            parameters["receive_user_limit"] = Math.Max(0, userLimit).ToString(CultureInfo.InvariantCulture);
        }
        if (action is not null)
        {
            parameters["action"] = action;
        }
        if (autoRenewal is { } on)
        {
            parameters["auto_renewal"] = on ? "1" : "0";
        }
        // Null leaves the access list alone and sends neither field. A non-empty list is sent
        // comma-joined.
        if (accessUserIds is not null)
        {
            parameters["access_user_ids"] = string.Join(",", accessUserIds);
            if (accessUserIds.Count == 0)
            {
                parameters["reset_receive_user"] = "1";
            }
        }
        if (skipFlowLimitBytes is { } flowLimit)
        {
            // The flow limit is sent as a raw number, with no unit conversion.
            parameters["skip_login_down_flow_limit"] = flowLimit.ToString(CultureInfo.InvariantCulture);
        }
        // With every optional argument null, only share_code is posted. Cancel, delete, auto-renew
        // and long-term all reuse this endpoint.
        var env = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Base + "/share/updateshare", null, parameters), ct).ConfigureAwait(false);
        env.CheckState();
    }

    /// <summary>
    /// 分享列表响应。列表项里 `file_category` 缺失按 1 处理，`access_user_ids` 去空白、丢空串，缺失按空集合处理。
    /// </summary>
    private sealed record ListResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errno")] int? Errno,
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("list")] IReadOnlyList<ListRawItem>? List,
        [property: JsonPropertyName("define_receive_code")] FlexibleInt? DefineReceiveCode,
        [property: JsonPropertyName("bind_receive_code")] FlexibleInt? BindReceiveCode);

    /// <summary>
    /// Every field is nullable, so an item with missing or oddly typed values still deserializes.
    /// Defaults are applied only in ToSnapshot.
    /// </summary>
    private sealed record ListRawItem(
        [property: JsonPropertyName("share_code")] string? ShareCode,
        [property: JsonPropertyName("share_title")] string? ShareTitle,
        [property: JsonPropertyName("share_url")] string? ShareUrl,
        [property: JsonPropertyName("receive_code")] string? ReceiveCode,
        [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
        [property: JsonPropertyName("file_category")] FlexibleInt? FileCategory,
        [property: JsonPropertyName("folder_count")] FlexibleInt? FolderCount,
        [property: JsonPropertyName("file_count")] FlexibleInt? FileCount,
        [property: JsonPropertyName("create_time")] FlexibleLong? CreateTime,
        [property: JsonPropertyName("share_ex_time")] FlexibleLong? ShareExTime,
        [property: JsonPropertyName("share_state")] FlexibleInt? ShareState,
        [property: JsonPropertyName("share_state_text")] string? ShareStateText,
        [property: JsonPropertyName("receive_count")] FlexibleInt? ReceiveCount,
        [property: JsonPropertyName("receive_user_limit")] FlexibleInt? ReceiveUserLimit,
        [property: JsonPropertyName("receive_user_nums")] FlexibleInt? ReceiveUserNums,
        [property: JsonPropertyName("access_user_nums")] FlexibleInt? AccessUserNums,
        [property: JsonPropertyName("access_user_ids")] FlexibleString? AccessUserIds,
        [property: JsonPropertyName("skip_login_state")] FlexibleInt? SkipLoginState,
        [property: JsonPropertyName("skip_login_down_flow")] FlexibleLong? SkipLoginDownFlow,
        [property: JsonPropertyName("skip_login_down_flow_limit")] FlexibleLong? SkipLoginDownFlowLimit,
        [property: JsonPropertyName("auto_renewal")] FlexibleInt? AutoRenewal)
    {
        // Timestamps above zero become local times and others become null. Folder and file counts
        // are clamped to at least 0, and auto-renewal is true only for exactly 1. Access ids are
        // split on commas, trimmed and stripped of blanks, so " 12, ,34" gives ["12","34"] and a
        // missing value gives an empty list.
        public ShareSnapshot ToSnapshot(bool canDefineCode, bool mustBindCode)
        {
            var code = ShareCode ?? "";
            var created = CreateTime is { Value: > 0 } c ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(c.Value).LocalDateTime : null;
            var expire = ShareExTime is { Value: > 0 } e ? (DateTime?)DateTimeOffset.FromUnixTimeSeconds(e.Value).LocalDateTime : null;
            var accessIds = (AccessUserIds?.Value ?? "").Split(',')
                .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            return new ShareSnapshot(
                ShareCode: code,
                Title: ShareTitle ?? "",
                // 直接用列表返回的 share_url；缺失时由 ShareCode 构造。
                ShareUrl: string.IsNullOrEmpty(ShareUrl) ? "https://115.com/s/" + code : ShareUrl!,
                ReceiveCode: ReceiveCode ?? "",
                FileSize: FileSize?.Value ?? 0,
                FileCategory: FileCategory?.Value ?? 1,
                FolderCount: Math.Max(0, FolderCount?.Value ?? 0),
                FileCount: Math.Max(0, FileCount?.Value ?? 0),
                CreateTime: created,
                ExpireTime: expire,
                State: ShareState?.Value ?? 0,
                StateText: ShareStateText ?? "",
                ReceiveCount: ReceiveCount?.Value ?? 0,
                ReceiveUserLimit: ReceiveUserLimit?.Value ?? 0,
                ReceiveUserNums: ReceiveUserNums?.Value ?? 0,
                AccessUserNums: AccessUserNums?.Value ?? 0,
                AccessUserIds: accessIds,
                SkipLoginState: SkipLoginState?.Value ?? 0,
                SkipLoginDownFlow: SkipLoginDownFlow?.Value ?? 0,
                SkipLoginDownFlowLimit: SkipLoginDownFlowLimit?.Value ?? 0,
                AutoRenewal: AutoRenewal?.Value == 1,
                DefineReceiveCode: canDefineCode,
                BindReceiveCode: mustBindCode);
        }
    }

    /// <summary>`access_user_list` 的一项；user_id 为空、0 或重复的项会被跳过。</summary>
    private sealed record AccessUserRaw(
        [property: JsonPropertyName("user_id")] FlexibleId? UserId,
        [property: JsonPropertyName("user_name")] string? UserName,
        [property: JsonPropertyName("face_l")] string? FaceL,
        [property: JsonPropertyName("face_m")] string? FaceM,
        [property: JsonPropertyName("face_s")] string? FaceS);

    /// <summary>分享详情中的免登录下载摘要、接收统计与可用有效期选项。</summary>
    private sealed record SkipInfoData(
        [property: JsonPropertyName("skip_login_state")] FlexibleInt? SkipLoginState,
        [property: JsonPropertyName("skip_login_down_flow")] FlexibleString? SkipLoginDownFlow,
        [property: JsonPropertyName("skip_login_down_flow_limit")] FlexibleString? SkipLoginDownFlowLimit,
        [property: JsonPropertyName("receive_count")] FlexibleInt? ReceiveCount,
        [property: JsonPropertyName("receive_user_nums")] FlexibleInt? ReceiveUserNums,
        [property: JsonPropertyName("share_duration")] FlexibleInt? ShareDuration,
        [property: JsonPropertyName("share_duration_options")] IReadOnlyDictionary<string, string>? ShareDurationOptions);

    /// <summary>免登录下载记录的一页；记录里的 share_code 可能为 null。</summary>
    private sealed record SkipDownDetailsData(
        [property: JsonPropertyName("total")] FlexibleInt? Total,
        [property: JsonPropertyName("total_size")] string? TotalSize,
        [property: JsonPropertyName("total_pages")] FlexibleInt? TotalPages,
        [property: JsonPropertyName("list")] IReadOnlyList<SkipDownDetailsRecord>? List);

    /// <summary>
    /// Download records keep the server's size and type text unchanged; only download_time is
    /// reformatted, by FormattedDownloadTime in SkipDownDetailsAsync.
    /// </summary>
    private sealed record SkipDownDetailsRecord(
        [property: JsonPropertyName("share_code")] string? ShareCode,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("file_size")] string? FileSize,
        [property: JsonPropertyName("file_type")] string? FileType,
        [property: JsonPropertyName("download_time")] FlexibleString? DownloadTime,
        [property: JsonPropertyName("share_url")] string? ShareUrl);

    /// <summary>
    /// 创建分享失败时，服务端消息里表示分享数量达上限的关键词。
    /// </summary>
    private static readonly string[] CountLimitKeywords = ["上限", "超过", "超出", "数量", "会员", "年费"];

    /// <summary>
    /// 把 `download_time`（秒级时间戳）转成本地（或指定时区）的中文格式字符串；无法解析时原样返回。
    /// </summary>
    internal static string FormattedDownloadTime(string raw, TimeZoneInfo? timeZone = null)
    {
        // Values that are blank, non-numeric, NaN, infinite, zero or negative are returned
        // unchanged, so callers always get displayable text. Surrounding whitespace is trimmed
        // before parsing.
        if (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
            || !double.IsFinite(number) || number <= 0)
        {
            return raw;
        }
        // Fractional seconds are kept by going through milliseconds: " 1.5 " becomes 1500 ms, and
        // the printed seconds field then shows 01. UtcDateTime gives a Utc kind, which
        // ConvertTimeFromUtc requires.
        var instant = DateTimeOffset.FromUnixTimeMilliseconds((long)(number * 1000)).UtcDateTime;
        var local = TimeZoneInfo.ConvertTimeFromUtc(instant, timeZone ?? TimeZoneInfo.Local);
        // The fixed pattern with invariant digits zero-pads each field, so month 3 prints as 03
        // and hour 7 as 07.
        return string.Format(CultureInfo.InvariantCulture, "{0:D4}年{1:D2}月{2:D2}日 {3:D2}:{4:D2}:{5:D2}",
            local.Year, local.Month, local.Day, local.Hour, local.Minute, local.Second);
    }

    /// <summary>开启/关闭分享的免登录下载，返回开关状态与账号免登录额度。</summary>
    public async Task<SkipLoginQuota> SetSkipLoginDownAsync(string shareCode, bool on, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(shareCode);
        var parameters = new Dictionary<string, string>
        {
            ["share_code"] = shareCode,
            ["skip_login"] = on ? "1" : "0",
        };
        var env = await _client.EnvelopeAsync<SkipLoginDownData>(
            Endpoint.Post(Base + "/share/skip_login_down", null, parameters), ct).ConfigureAwait(false);
        // When skip_quota is missing, CheckState runs and a passing reply returns off with zero
        // quota. When it is present, the state is not checked: a false envelope state only makes
        // the switch read as off, and the quota numbers are still returned.
        var data = env.Data?.SkipQuota;
        if (data is null)
        {
            env.CheckState();
            return new SkipLoginQuota(false, 0, 0);
        }

        return new SkipLoginQuota(
            env.State && env.Data?.SkipState?.Value == 1,
            data.Total?.Value ?? 0, data.Surplus?.Value ?? 0);
    }

    /// <summary>账号级免登录下载额度（总额 / 剩余）。</summary>
    public async Task<SkipLoginQuota> NotLoginDownloadQuotaAsync(CancellationToken ct = default)
    {
        // GET with no query; the quota object is the envelope data itself, not nested.
        var env = await _client.EnvelopeAsync<SkipQuotaRaw>(
            Endpoint.Get(Base + "/user/notlogin_dl_quota", null), ct).ConfigureAwait(false);
        env.CheckState();
        // This endpoint reports no switch state, so the first field is always false.
        return new SkipLoginQuota(false, env.Data?.Total?.Value ?? 0, env.Data?.Surplus?.Value ?? 0);
    }

    /// <summary>
    /// Cancel and delete are both UpdateAsync calls that send only share_code and an action value.
    /// </summary>
    public Task CancelAsync(IReadOnlyList<string> shareCodes, CancellationToken ct = default) =>
        UpdateAsync(shareCodes, action: "cancel", ct: ct);

    public Task DeleteAsync(IReadOnlyList<string> shareCodes, CancellationToken ct = default) =>
        UpdateAsync(shareCodes, action: "delete", ct: ct);

    /// <summary>
    /// 重新激活已取消的分享链接，表单为 `share_code`；失败直接上报给调用方。
    /// </summary>
    public async Task ActivateAsync(IReadOnlyList<string> shareCodes, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(shareCodes);
        var parameters = new Dictionary<string, string>
        {
            ["share_code"] = string.Join(",", shareCodes),
        };
        // Posts share_code only; a failed state is left to CheckState.
        var env = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post(Base + "/share/activeshare", null, parameters), ct).ConfigureAwait(false);
        env.CheckState();
    }

    /// <summary>续期过期链接；可同时设置自动续期与续期后免登录下载。</summary>
    public async Task RenewAsync(IReadOnlyList<string> shareCodes, bool? autoRenewal = null, bool? renewSkipLogin = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(shareCodes);
        // ignore_warn is always sent as 1. The two optional flags are added only when given.
        var parameters = new Dictionary<string, string>
        {
            ["share_code"] = string.Join(",", shareCodes),
            ["ignore_warn"] = "1",
        };
        if (autoRenewal is { } on)
        {
            parameters["auto_renewal"] = on ? "1" : "0";
        }
        if (renewSkipLogin is { } skipLogin)
        {
            parameters["renewal_skip_login"] = skipLogin ? "1" : "0";
        }
        var env = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post(Base + "/share/reshare", null, parameters), ct).ConfigureAwait(false);
        env.CheckState();
    }

    /// <summary>
    /// Sends only share_code and auto_renewal through updateshare.
    /// </summary>
    public Task SetAutoRenewalAsync(IReadOnlyList<string> shareCodes, bool on, CancellationToken ct = default) =>
        UpdateAsync(shareCodes, autoRenewal: on, ct: ct);

    /// <summary>读取分享的指定访问人，按 user_id 去重。</summary>
    public async Task<IReadOnlyList<Contact>> AccessUserListAsync(string shareCode, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(shareCode);
        var parameters = new Dictionary<string, string>
        {
            ["share_code"] = shareCode
        };
        // The reply is read straight as a list through SendAsync, with no envelope state handled
        // here.
        var users = await _client.SendAsync<List<AccessUserRaw>>(
            Endpoint.Get(Base + "/share/access_user_list", parameters), ct).ConfigureAwait(false);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var contacts = new List<Contact>();
        foreach (var raw in users)
        {
            var id = raw.UserId?.Value ?? "";
            // Entries with an empty id, the id "0", or an id already seen are skipped, and the
            // first entry wins. Ids "5", "5", "0" yield one contact.
            if (id.Length == 0 || id == "0" || !seen.Add(id))
            {
                continue;
            }
            // The medium face is preferred, then large, then small. An empty but non-null medium
            // face is still chosen, and AvatarUrl then returns null without trying the others.
            var avatar = AvatarUrl(raw.FaceM ?? raw.FaceL ?? raw.FaceS);
            // An empty user name falls back to the id; the last two arguments are the same fixed
            // values for every contact.
            contacts.Add(new Contact(id, string.IsNullOrEmpty(raw.UserName) ? id : raw.UserName!,
                avatar, false, "0"));
        }
        return contacts;
    }

    private static Uri? AvatarUrl(string? raw)
    {
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        if (value.StartsWith("http://", StringComparison.Ordinal))
        {
            value = "https://" + value["http://".Length..];
        }
        else if (value.StartsWith("//", StringComparison.Ordinal))
        {
            value = "https:" + value;
        }
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) ? uri : null;
    }

    /// <summary>
    /// 分享链接详情中的免登录下载摘要：开关状态、已用流量与上限、接收人数、有效期与可选有效期。
    /// </summary>
    public async Task<ShareSkipInfo> ShareSkipInfoAsync(string shareCode, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(shareCode);
        var parameters = new Dictionary<string, string>
        {
            ["share_code"] = shareCode,
            ["format"] = "json",
        };
        // GET with format=json; a failed state is left to CheckState before any data is read.
        var env = await _client.EnvelopeAsync<SkipInfoData>(
            Endpoint.Get(Base + "/share/shareinfo", parameters), ct).ConfigureAwait(false);
        env.CheckState();
        var data = env.Data;
        // Used flow and flow limit are kept as server text, with empty text when missing.
        // Receive-user count and duration stay null when absent, and options are parsed as in
        // creation.
        var on = data?.SkipLoginState?.Value == 1;
        return new ShareSkipInfo(
            on, data?.SkipLoginDownFlow?.Value ?? "", data?.SkipLoginDownFlowLimit?.Value ?? "",
            data?.ReceiveUserNums?.Value,
            data?.ShareDuration?.Value,
            ParseDurationOptions(data?.ShareDurationOptions));
    }

    /// <summary>重置接收次数。</summary>
    public async Task ResetReceiveCountAsync(string shareCode, CancellationToken ct = default)
    {
        // This is the same reset_receive_user=1 flag that UpdateAsync adds for an empty access
        // list, sent here without changing any other setting.
        ArgumentNullException.ThrowIfNull(shareCode);
        var parameters = new Dictionary<string, string>
        {
            ["share_code"] = shareCode,
            ["reset_receive_user"] = "1",
        };
        var env = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post(Base + "/share/updateshare", null, parameters), ct).ConfigureAwait(false);
        env.CheckState();
    }

    /// <summary>免登录下载记录；可按 share_code 过滤，响应 `file_name`/`file_size`/`share_url` 对齐。</summary>
    public async Task<SkipDownDetailsPage> SkipDownDetailsAsync(string? shareCode = null, int offset = 0, int limit = 20,
        CancellationToken ct = default)
    {
        var parameters = new Dictionary<string, string>
        {
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture)
        };
        // A null or empty share code means no filter, so the records come from every share.
        if (!string.IsNullOrEmpty(shareCode))
        {
            parameters["share_code"] = shareCode;
        }
        var env = await _client.EnvelopeAsync<SkipDownDetailsData>(
            Endpoint.Get(Base + "/share/skip_login_down_details", parameters), ct).ConfigureAwait(false);
        env.CheckState();
        var rows = (env.Data?.List ?? []).Select(r =>
        {
            var code = r.ShareCode ?? "";
            var name = r.FileName ?? "";
            var size = r.FileSize ?? "";
            // A missing file type gets a fixed default label; every other missing text becomes
            // empty.
            var type = r.FileType ?? "其他";
            var raw = r.DownloadTime?.Value ?? "";
            var formatted = FormattedDownloadTime(raw);
            return new SkipDownRecord(
                ShareCode: code,
                FileName: name,
                FileSize: size,
                FileType: type,
                DownloadTime: formatted,
                ShareUrl: r.ShareUrl ?? "");
        }).ToList();
        // If the server omits the totals, the total falls back to the row count of this page and
        // the page count to 1.
        return new SkipDownDetailsPage(
            env.Data?.Total?.Value ?? rows.Count,
            env.Data?.TotalSize ?? "",
            env.Data?.TotalPages?.Value ?? 1,
            rows);
    }

    /// <summary>设为永久有效（share_duration=-1）。</summary>
    public Task SetLongTermAsync(IReadOnlyList<string> shareCodes, CancellationToken ct = default) =>
        UpdateAsync(shareCodes, duration: -1, ct: ct);

    /// <summary>
    /// 获取系统随机访问码。换码后以响应中的新 receive_code 为准，而不是本地猜随机值。
    /// </summary>
    public async Task<string> ChangeAccessCodeAsync(string shareCode, CancellationToken ct = default)
    {
        // receive_code=1 with is_custom_code=0 asks the server to pick the code. The reply data is
        // a map keyed by share code, looked up with the exact code passed in. A missing entry or
        // an empty code throws a Decoding error rather than returning an empty string.
        ArgumentNullException.ThrowIfNull(shareCode);
        var parameters = new Dictionary<string, string>
        {
            ["share_code"] = shareCode,
            ["receive_code"] = "1",
            ["is_custom_code"] = "0",
        };
        var env = await _client.EnvelopeAsync<Dictionary<string, UpdatedShareRaw>>(
            Endpoint.Post(Base + "/share/updateshare", null, parameters), ct).ConfigureAwait(false);
        env.CheckState();
        if (env.Data is null
            || !env.Data.TryGetValue(shareCode, out var updated)
            || string.IsNullOrEmpty(updated.ReceiveCode))
        {
            throw ApiException.Decoding("系统随机访问码响应缺少 receive_code");
        }
        return updated.ReceiveCode;
    }

    /// <summary>
    /// Shape of the creation reply. Only share_code and share_url are required, and CreateAsync
    /// fills every other missing field with a default.
    /// </summary>
    private sealed record CreateData(
        [property: JsonPropertyName("share_code")] string? ShareCode,
        [property: JsonPropertyName("share_url")] string? ShareUrl,
        [property: JsonPropertyName("receive_code")] string? ReceiveCode,
        [property: JsonPropertyName("share_ex_time")] FlexibleLong? ShareExTime,
        [property: JsonPropertyName("share_ex_duration")] string? ShareExDuration,
        [property: JsonPropertyName("share_title")] string? ShareTitle,
        [property: JsonPropertyName("total_size")] FlexibleLong? TotalSize,
        [property: JsonPropertyName("file_category")] FlexibleInt? FileCategory,
        [property: JsonPropertyName("bind_receive_code")] FlexibleInt? BindReceiveCode,
        [property: JsonPropertyName("share_ex_count")] FlexibleInt? ShareExCount,
        [property: JsonPropertyName("share_duration_options")] IReadOnlyDictionary<string, string>? ShareDurationOptions);

    /// <summary>
    /// Nested protocol reply; ShareProtocolStatusAsync reads only the inner title and content and
    /// decides from the envelope state instead.
    /// </summary>
    private sealed record ProtocolData(
        [property: JsonPropertyName("is_allow")] FlexibleInt? IsAllow,
        [property: JsonPropertyName("data")] ProtocolInner? Data);

    /// <summary>
    /// Inner title and body of the agreement; the status method guards both against null.
    /// </summary>
    private sealed record ProtocolInner(
        [property: JsonPropertyName("title")] string Title,
        [property: JsonPropertyName("content")] string Content);

    /// <summary>免登录下载开关响应：开关状态与账号额度。</summary>
    private sealed record SkipLoginDownData(
        [property: JsonPropertyName("skip_state")] FlexibleInt? SkipState,
        [property: JsonPropertyName("skip_quota")] SkipQuotaRaw? SkipQuota);

    /// <summary>账号级免登录额度（总配额 / 剩余）。</summary>
    private sealed record SkipQuotaRaw(
        [property: JsonPropertyName("total")] FlexibleLong? Total,
        [property: JsonPropertyName("surplus")] FlexibleLong? Surplus);

    /// <summary>更新分享响应中的一项，`receive_code` 为新的访问码。</summary>
    private sealed record UpdatedShareRaw(
        [property: JsonPropertyName("receive_code")] string? ReceiveCode);
}
