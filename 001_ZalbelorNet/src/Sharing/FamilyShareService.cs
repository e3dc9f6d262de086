/*
 * Wraps the family-sharing web API. Each public method builds a form dictionary that always
 * carries format=json and sends it as a GET or POST to a path under Base through the shared
 * ApiClient. The reply is decoded into one of the private records below and mapped to a public
 * model, with missing fields filled in as empty strings, zero, false or null. Most calls go
 * through the client's envelope decoding, but AddFolderAsync, FileListAsync and
 * DownloadTargetAsync read the raw body and check its root-level state themselves. Timestamps go
 * through TsDate and image links through FaceUrl. Report screenshots take two steps: an init call
 * through the client, then a multipart POST through a separate HttpClient that Dispose releases
 * only when this service created it.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Sharing;

/// <summary>家庭共享服务。</summary>
public sealed class FamilyShareService : IDisposable
{
    /// <summary>
    /// Root for every share endpoint. ReportFilesAsync removes the "/usershare" segment from it to
    /// reach the files report path, so changing this string changes that endpoint as well.
    /// </summary>
    private const string Base = "https://webapi.115.com/usershare";

    /// <summary>
    /// Carries every request except the multipart screenshot upload. It comes from the caller and
    /// is never disposed here.
    /// </summary>
    private readonly ApiClient _client;
    /// <summary>
    /// Sends only the direct multipart upload to the host returned by the image init call, outside
    /// the ApiClient pipeline.
    /// </summary>
    private readonly HttpClient _uploadHttp;
    /// <summary>
    /// True only when no handler was injected and this service built the HttpClient itself, so
    /// Dispose knows whether it owns _uploadHttp.
    /// </summary>
    private readonly bool _ownsUploadHttp;

    /// <summary>
    /// The public constructor passes a null handler, so the service always builds and later
    /// disposes its own upload client.
    /// </summary>
    public FamilyShareService(ApiClient client) : this(client, null) { }

    /// <summary>
    /// A caller-supplied handler is wrapped with disposeHandler false, so it stays alive after this
    /// service is disposed and remains the caller's to release.
    /// </summary>
    internal FamilyShareService(ApiClient client, HttpMessageHandler? uploadHandler)
    {
        // Fails fast on a null client, because every method except BuildMultipartBody dereferences
        // _client.
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _ownsUploadHttp = uploadHandler == null;
        _uploadHttp = uploadHandler == null ? new HttpClient() : new HttpClient(uploadHandler, disposeHandler: false);
    }

    // MARK: - 解码 DTO

    private sealed record ListRawItem(
        [property: JsonPropertyName("share_id")] FlexibleString? ShareId,
        [property: JsonPropertyName("share_uid")] FlexibleString? ShareUid,
        [property: JsonPropertyName("share_fid")] FlexibleString? ShareFid,
        [property: JsonPropertyName("share_state")] FlexibleInt? ShareState,
        [property: JsonPropertyName("share_user_name")] string? ShareUserName,
        [property: JsonPropertyName("share_user_avatar")] string? ShareUserAvatar,
        [property: JsonPropertyName("join_time")] FlexibleLong? JoinTime,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("pick_code")] string? PickCode,
        [property: JsonPropertyName("file_type")] string? FileType,
        [property: JsonPropertyName("share_type")] string? ShareType,
        [property: JsonPropertyName("file_count")] FlexibleInt? FileCount,
        [property: JsonPropertyName("total_size")] FlexibleLong? TotalSize);

    /// <summary>
    /// When count is missing, ListAsync reports the number of decoded items as the total instead.
    /// </summary>
    private sealed record ListData(
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("list")] IReadOnlyList<ListRawItem>? List);

    /// <summary>
    /// Decoded through the envelope's Result(), so ShareInfoAsync reads these fields without a
    /// separate state check.
    /// </summary>
    private sealed record ShareInfoData(
        [property: JsonPropertyName("share_id")] FlexibleString? ShareId,
        [property: JsonPropertyName("share_uid")] FlexibleString? ShareUid,
        [property: JsonPropertyName("share_fid")] FlexibleString? ShareFid,
        [property: JsonPropertyName("share_ctime")] FlexibleLong? ShareCtime,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("file_count")] FlexibleInt? FileCount,
        [property: JsonPropertyName("share_count_limit")] FlexibleInt? ShareCountLimit);

    /// <summary>
    /// Only share_id is read. SetShareAsync returns an empty string when it is absent, for example
    /// when a share is cancelled.
    /// </summary>
    private sealed record SetShareData(
        [property: JsonPropertyName("share_id")] FlexibleString? ShareId);

    /// <summary>
    /// The add_folder reply puts state, error, errno and cid at the root rather than inside a data
    /// wrapper, so AddFolderAsync decodes it from raw bytes with this record.
    /// </summary>
    private sealed record AddFolderResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errno")] FlexibleInt? Errno,
        [property: JsonPropertyName("cid")] FlexibleString? Cid);

    /// <summary>
    /// display_uid may be absent, in which case MembersAsync falls back to user_id. user_privi is a
    /// CSV string parsed into flags.
    /// </summary>
    private sealed record MembersRawItem(
        [property: JsonPropertyName("user_id")] FlexibleString? UserId,
        [property: JsonPropertyName("display_uid")] FlexibleString? DisplayUid,
        [property: JsonPropertyName("user_name")] string? UserName,
        [property: JsonPropertyName("face")] string? Face,
        [property: JsonPropertyName("user_role")] FlexibleInt? UserRole,
        [property: JsonPropertyName("user_privi")] string? UserPrivi);

    /// <summary>
    /// A null list yields an empty member list rather than an exception.
    /// </summary>
    private sealed record MembersData(
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("list")] IReadOnlyList<MembersRawItem>? List);

    /// <summary>
    /// notice_set is compared with 1 to produce a boolean, and user_privi is parsed from CSV like
    /// the member list.
    /// </summary>
    private sealed record MemberInfoData(
        [property: JsonPropertyName("notice_set")] FlexibleInt? NoticeSet,
        [property: JsonPropertyName("user_role")] FlexibleInt? UserRole,
        [property: JsonPropertyName("user_privi")] string? UserPrivi,
        [property: JsonPropertyName("join_time")] FlexibleLong? JoinTime);

    /// <summary>
    /// Shared by GenerateInviteAsync and LastJoinAsync, because both replies carry only the invite
    /// URL and code.
    /// </summary>
    private sealed record GenerateInviteData(
        [property: JsonPropertyName("invite_url")] string? InviteUrl,
        [property: JsonPropertyName("invite_code")] string? InviteCode);

    /// <summary>
    /// user_is_joined is read as a 0/1 flag, and a missing invite_code is replaced by the code the
    /// caller passed in.
    /// </summary>
    private sealed record InviteInfoData(
        [property: JsonPropertyName("share_id")] FlexibleString? ShareId,
        [property: JsonPropertyName("invite_code")] string? InviteCode,
        [property: JsonPropertyName("user_is_joined")] FlexibleInt? UserIsJoined,
        [property: JsonPropertyName("user_name")] string? UserName,
        [property: JsonPropertyName("face")] string? Face,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("wechat_link")] string? WechatLink);

    /// <summary>
    /// failed_uids entries are flexible values that SendInviteAsync unwraps to plain strings.
    /// </summary>
    private sealed record SendInviteData(
        [property: JsonPropertyName("sent_count")] FlexibleInt? SentCount,
        [property: JsonPropertyName("failed_uids")] IReadOnlyList<FlexibleString>? FailedUids);

    /// <summary>
    /// A missing id is replaced with a fresh GUID in ActionsAsync.
    /// </summary>
    private sealed record ActionsRawItem(
        [property: JsonPropertyName("id")] FlexibleString? Id,
        [property: JsonPropertyName("user_id")] FlexibleString? UserId,
        [property: JsonPropertyName("action_detail")] string? ActionDetail,
        [property: JsonPropertyName("create_time")] FlexibleLong? CreateTime,
        [property: JsonPropertyName("user_name")] string? UserName,
        [property: JsonPropertyName("face")] string? Face);

    private sealed record ActionsData(
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("list")] IReadOnlyList<ActionsRawItem>? List);

    /// <summary>
    /// Keys match the wire format exactly. FileListAsync treats fc equal to 0 as a folder, passes u
    /// through FaceUrl, and keeps vdi only when iv equals 1.
    /// </summary>
    private sealed record FileListRawFile(
        [property: JsonPropertyName("fid")] FlexibleString? Fid,
        [property: JsonPropertyName("cid")] FlexibleString? Cid,
        [property: JsonPropertyName("n")] string? N,
        [property: JsonPropertyName("s")] FlexibleLong? S,
        [property: JsonPropertyName("fc")] FlexibleInt? Fc,
        [property: JsonPropertyName("pc")] string? Pc,
        [property: JsonPropertyName("te")] FlexibleLong? Te,
        [property: JsonPropertyName("ico")] string? Ico,
        [property: JsonPropertyName("sha")] string? Sha,
        [property: JsonPropertyName("iv")] FlexibleInt? Iv,
        [property: JsonPropertyName("vdi")] FlexibleInt? Vdi,
        [property: JsonPropertyName("play_long")] FlexibleInt? PlayLong,
        [property: JsonPropertyName("u")] string? U,
        [property: JsonPropertyName("funame")] string? Funame,
        [property: JsonPropertyName("fuuid")] FlexibleString? Fuuid,
        [property: JsonPropertyName("fvs")] FlexibleInt? Fvs);

    /// <summary>
    /// One breadcrumb node per path entry, kept in server order.
    /// </summary>
    private sealed record FileListRawPath(
        [property: JsonPropertyName("cid")] FlexibleString? Cid,
        [property: JsonPropertyName("name")] string? Name);

    /// <summary>
    /// Read from the raw body like AddFolderResponse: state and errno sit at the root, next to the
    /// file list and the path.
    /// </summary>
    private sealed record FileListResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errno")] FlexibleInt? Errno,
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("data")] IReadOnlyList<FileListRawFile>? Data,
        [property: JsonPropertyName("path")] IReadOnlyList<FileListRawPath>? Path);

    /// <summary>
    /// The url must be non-empty and absolute. An empty sha1 becomes null in the result.
    /// </summary>
    private sealed record DownloadData(
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("sha1")] string? Sha1);

    /// <summary>
    /// When state is true but the url is missing or not absolute, the call still fails, with the
    /// server errno or 0.
    /// </summary>
    private sealed record DownloadResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errno")] FlexibleInt? Errno,
        [property: JsonPropertyName("data")] DownloadData? Data);

    /// <summary>举报快照条目。</summary>
    private sealed record ReportItem(
        [property: JsonPropertyName("file_id")] string FileId,
        [property: JsonPropertyName("sha1")] string Sha1,
        [property: JsonPropertyName("file_name")] string FileName,
        [property: JsonPropertyName("file_size")] string FileSize,
        [property: JsonPropertyName("be_report_uid")] string BeReportUid);

    // MARK: - 上传初始化响应 DTO

    private sealed record InitResp(
        [property: JsonPropertyName("state")] bool? State,
        [property: JsonPropertyName("object")] string? Object,
        [property: JsonPropertyName("accessid")] string? Accessid,
        [property: JsonPropertyName("host")] string? Host,
        [property: JsonPropertyName("policy")] string? Policy,
        [property: JsonPropertyName("signature")] string? Signature,
        [property: JsonPropertyName("callback")] string? Callback);

    /// <summary>
    /// Only the sha1 from the upload host's callback reply is used as the success signal.
    /// </summary>
    private sealed record CallbackData(
        [property: JsonPropertyName("sha1")] string? Sha1);

    /// <summary>
    /// The state field is decoded but not checked. UploadReportImageAsync relies only on data.sha1.
    /// </summary>
    private sealed record Callback(
        [property: JsonPropertyName("state")] bool? State,
        [property: JsonPropertyName("data")] CallbackData? Data);

    // MARK: - 纯映射（时间 / 头像 URL）

    private static DateTime? TsDate(long? ts) =>
        ts is > 0 ? DateTimeOffset.FromUnixTimeSeconds(ts.Value).LocalDateTime : null;

    /// <summary>头像 URL：空 → null；// 前缀补 https:；http:// 升级 https://；非绝对 → null。</summary>
    private static Uri? FaceUrl(string? raw)
    {
        // Trimming first means a whitespace-only value counts as empty and returns null.
        var s = raw?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        if (s.StartsWith("//", StringComparison.Ordinal)) s = "https:" + s;
        else if (s.StartsWith("http://", StringComparison.Ordinal)) s = "https://" + s.Substring(7);
        // Anything still not absolute, such as a bare relative path like "a.png", gives null
        // instead of throwing.
        return Uri.TryCreate(s, UriKind.Absolute, out var uri) ? uri : null;
    }

    // MARK: - 空间管理

    public const int ShareWarnHasSharedSubFolder = 4500010;  // 文件夹内含群组共享子文件夹
    public const int ShareWarnHasEncryptedFile = 4500026;  // 文件夹内含加密文件

    /// <summary>
    /// Pages with offset and limit as invariant-culture strings. type is sent verbatim, with "all"
    /// as the default.
    /// </summary>
    public async Task<FamilySharePage> ListAsync(
        string type = "all",
        int offset = 0,
        int limit = 100,
        CancellationToken ct = default)
    {
        var data = new Dictionary<string, string>
        {
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["type"] = type,
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<ListData>(Endpoint.Get($"{Base}/list", data), ct)
            .ConfigureAwait(false);
        // The state check runs before Data is read, so a failing reply throws instead of producing
        // an empty page.
        envelope.CheckState();

        var items = new List<FamilyShareItem>();
        // A null data block or list falls back to an empty array, giving a page with no items.
        foreach (var raw in envelope.Data?.List ?? Array.Empty<ListRawItem>())
        {
            // Any share_type other than "others", including a missing one, is treated as
            // Mine.
            var kind = raw.ShareType == "others" ? FamilyShareKind.Others : FamilyShareKind.Mine;
            // Missing ids, names and pick codes become empty strings and counts become 0. A
            // missing file_type defaults to "folder" rather than empty.
            items.Add(new FamilyShareItem(
                ShareId: raw.ShareId?.Value ?? "",
                ShareUid: raw.ShareUid?.Value ?? "",
                ShareFid: raw.ShareFid?.Value ?? "",
                ShareState: raw.ShareState?.Value ?? 0,
                ShareUserName: raw.ShareUserName ?? "",
                ShareUserAvatar: FaceUrl(raw.ShareUserAvatar),
                JoinTime: TsDate(raw.JoinTime?.Value),
                FileName: raw.FileName ?? "",
                PickCode: raw.PickCode ?? "",
                FileType: raw.FileType ?? "folder",
                ShareKind: kind,
                FileCount: raw.FileCount?.Value ?? 0,
                TotalSize: raw.TotalSize?.Value ?? 0));
        }
        // The total prefers the server count. For example, three decoded items with no count give
        // a total of 3.
        return new FamilySharePage(items, envelope.Data?.Count?.Value ?? items.Count);
    }

    /// <summary>获取共享空间详情（需要 share_id 或 file_id 之一）。</summary>
    public async Task<ShareInfo> ShareInfoAsync(
        string? shareId = null,
        string? fileId = null,
        CancellationToken ct = default)
    {
        // Either identifier is added only when it is non-empty. Passing both sends both, and
        // passing neither sends only format.
        var data = new Dictionary<string, string> { ["format"] = "json" };
        if (!string.IsNullOrEmpty(shareId)) data["share_id"] = shareId;
        if (!string.IsNullOrEmpty(fileId)) data["file_id"] = fileId;
        var envelope = await _client.EnvelopeAsync<ShareInfoData>(Endpoint.Get($"{Base}/shareinfo", data), ct)
            .ConfigureAwait(false);
        // Result() supplies the decoded data directly, so d is used without null checks, unlike
        // the methods that call CheckState and then read Data.
        var d = envelope.Result();
        return new ShareInfo(
            ShareId: d.ShareId?.Value ?? "",
            ShareUid: d.ShareUid?.Value ?? "",
            ShareFid: d.ShareFid?.Value ?? "",
            CreateTime: TsDate(d.ShareCtime?.Value),
            FileName: d.FileName ?? "",
            FileCount: d.FileCount?.Value ?? 0,
            CountLimit: d.ShareCountLimit?.Value ?? 0);
    }

    /// <summary>提取可忽略继续的设置异常的警告码；其它异常返回 null。</summary>
    public static int? ShareWarningCode(Exception ex) =>
        ex is ApiException api && api.Kind == ApiErrorKind.Server &&
             api.Code is { } c && (c == ShareWarnHasSharedSubFolder || c == ShareWarnHasEncryptedFile)
            ? api.Code : null;

    /// <summary>设置/取消文件夹共享状态。返回 share_id（取消共享时为空）。</summary>
    public async Task<string> SetShareAsync(
        string fileId,
        int opt,
        bool ignoreWarn = true,
        string? safePwd = null,
        CancellationToken ct = default)
    {
        // opt is sent unchanged as share_opt. ignore_warn defaults to "1", so the two warning
        // codes are skipped unless the caller passes false.
        var data = new Dictionary<string, string>
        {
            ["file_id"] = fileId,
            ["share_opt"] = opt.ToString(CultureInfo.InvariantCulture),
            ["ignore_warn"] = ignoreWarn ? "1" : "0",
            ["format"] = "json",
        };
        // safe_pwd is added only when non-null, which means an empty string is still sent as an
        // empty field.
        if (safePwd != null) data["safe_pwd"] = safePwd;
        var envelope = await _client.EnvelopeAsync<SetShareData>(Endpoint.Post($"{Base}/share", null, data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
        // An absent share_id comes back as an empty string rather than null.
        return envelope.Data?.ShareId?.Value ?? "";
    }

    /// <summary>在共享空间内新建文件夹，返回新文件夹 cid。</summary>
    public async Task<string> AddFolderAsync(
        string pid,
        string shareId,
        string cname,
        CancellationToken ct = default)
    {
        var data = new Dictionary<string, string>
        {
            ["pid"] = pid,
            ["share_id"] = shareId,
            ["cname"] = cname,
            ["format"] = "json",
        };
        // RawAsync returns the body bytes without envelope decoding, so the root-level state below
        // is checked by hand.
        var raw = await _client.RawAsync(Endpoint.Post($"{Base}/add_folder", null, data), ct).ConfigureAwait(false);
        AddFolderResponse response;
        try
        {
            // A JSON null root is turned into a JsonException so it takes the same path as
            // malformed JSON.
            response = JsonSerializer.Deserialize<AddFolderResponse>(raw)
                       ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException ex)
        {
            // Decoding failures are rethrown as ApiException, so callers handle a single exception
            // type.
            throw ApiException.Decoding(ex.Message);
        }
        // A false state throws with the server errno, or 0 when it is missing, and the error text
        // or an empty string.
        if (!response.State)
            throw ApiException.FromCode(response.Errno?.Value ?? 0, response.Error ?? "", null);
        // When the reply has no cid, the result is an empty string.
        return response.Cid?.Value ?? "";
    }

    /// <summary>共享空间成员列表（user_role：1=创建者，2=成员；face 空为 null）。</summary>
    public async Task<IReadOnlyList<ShareMember>> MembersAsync(
        string shareId,
        CancellationToken ct = default)
    {
        // The member list, member info, privilege, quit, remove, notice and join calls all target
        // the same /member path and are told apart only by the action field.
        var data = new Dictionary<string, string>
        {
            ["action"] = "member_list",
            ["share_id"] = shareId,
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<MembersData>(Endpoint.Get($"{Base}/member", data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();

        // The projection is materialised with ToList, so the mapping runs once before the method
        // returns.
        return (envelope.Data?.List ?? Array.Empty<MembersRawItem>()).Select(raw =>
        {
            // userId keeps an empty string when absent, while DisplayUid falls back through
            // user_id before becoming empty.
            var userId = raw.UserId?.Value ?? "";
            // display_uid 为空时回退到 user_id
            var displayUid = raw.DisplayUid?.Value ?? raw.UserId?.Value ?? "";
            return new ShareMember(
                UserId: userId,
                DisplayUid: displayUid,
                UserName: raw.UserName ?? "",
                Face: FaceUrl(raw.Face),
                Role: ResolveRole(raw.UserRole?.Value),
                Privileges: SharePrivilegeExtensions.ParseCsv(raw.UserPrivi));
        }).ToList();
    }

    /// <summary>当前用户在指定共享空间中的身份与权限。</summary>
    public async Task<ShareSelfInfo> MemberInfoAsync(string shareId, CancellationToken ct = default)
    {
        var data = new Dictionary<string, string>
        {
            ["action"] = "member_info",
            ["share_id"] = shareId,
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<MemberInfoData>(Endpoint.Get($"{Base}/member", data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
        var d = envelope.Data;
        // NoticeOn is true only for exactly 1. A value of 0, a missing value or any other number
        // reads as off.
        return new ShareSelfInfo(
            NoticeOn: (d?.NoticeSet?.Value ?? 0) == 1,
            Role: ResolveRole(d?.UserRole?.Value),
            Privileges: SharePrivilegeExtensions.ParseCsv(d?.UserPrivi),
            JoinTime: TsDate(d?.JoinTime?.Value));
    }

    /// <summary>
    /// Maps 1 to Creator and 3 to Admin. A value of 2, any other number, or null all become Member,
    /// so unknown roles never throw.
    /// </summary>
    private static ShareMemberRole ResolveRole(int? rawValue) => rawValue switch
    {
        1 => ShareMemberRole.Creator,
        3 => ShareMemberRole.Admin,
        2 => ShareMemberRole.Member,
        _ => ShareMemberRole.Member,
    };

    /// <summary>修改成员权限（privileges 为完整权限集）。</summary>
    public async Task SetPrivilegeAsync(
        string shareId,
        string uid,
        SharePrivilege privileges,
        CancellationToken ct = default)
    {
        // The key embeds the uid, so uid "42" produces "privi_set[42]". Each call changes one
        // member only.
        var data = new Dictionary<string, string>
        {
            ["action"] = "priviset",
            ["share_id"] = shareId,
            ["privi_set[" + uid + "]"] = SharePrivilegeExtensions.ToCsv(privileges),
            ["format"] = "json",
        };
        // The action field routes this POST. EmptyData is decoded because only the state check
        // matters.
        var envelope = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post($"{Base}/member", null, data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>退出共享空间（deleteFile：为真时同时删除源文件/文件夹）。</summary>
    public async Task QuitAsync(
        string shareId,
        bool deleteFile = false,
        CancellationToken ct = default)
    {
        // deleteFile is sent as "1" or "0". The default false keeps the source files.
        var data = new Dictionary<string, string>
        {
            ["action"] = "quit",
            ["share_id"] = shareId,
            ["delete_file"] = deleteFile ? "1" : "0",
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post($"{Base}/member", null, data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>踢出共享空间成员（deleteFile：为真时同时删除被踢用户的源文件/文件夹）。</summary>
    public async Task RemoveMemberAsync(
        string shareId,
        IReadOnlyList<string> uids,
        bool deleteFile = false,
        CancellationToken ct = default)
    {
        // uids are joined with commas, so ["7", "9"] becomes "7,9". An empty list sends an empty
        // member_uid.
        var data = new Dictionary<string, string>
        {
            ["action"] = "remove",
            ["share_id"] = shareId,
            ["member_uid"] = string.Join(",", uids),
            ["delete_file"] = deleteFile ? "1" : "0",
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post($"{Base}/member", null, data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>开关空间动态消息推送。</summary>
    public async Task SetNoticeAsync(
        string shareId,
        bool on,
        CancellationToken ct = default)
    {
        // on maps to "1" and off to "0". MemberInfoAsync reads the same flag back as NoticeOn.
        var data = new Dictionary<string, string>
        {
            ["action"] = "noticeset",
            ["share_id"] = shareId,
            ["notice_set"] = on ? "1" : "0",
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post($"{Base}/member", null, data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
    }

    // MARK: - 成员 / 邀请

    /// <summary>通过邀请码加入共享空间（action=join）。</summary>
    public async Task JoinAsync(string inviteCode, CancellationToken ct = default)
    {
        // Only the invite code identifies the space. The share id is not needed for joining.
        var data = new Dictionary<string, string>
        {
            ["action"] = "join",
            ["invite_code"] = inviteCode,
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<EmptyData>(Endpoint.Post($"{Base}/member", null, data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>创建者生成邀请码（POST）。</summary>
    public async Task<ShareInviteInfo> GenerateInviteAsync(
        string shareId,
        CancellationToken ct = default)
    {
        // Generating an invite uses POST on the same /invite path that InviteInfoAsync reads with
        // GET.
        var data = new Dictionary<string, string> { ["share_id"] = shareId, ["format"] = "json" };
        var envelope = await _client.EnvelopeAsync<GenerateInviteData>(
            Endpoint.Post($"{Base}/invite", null, data), ct).ConfigureAwait(false);
        // Result() supplies the data, and only the URL and code are taken from it.
        var d = envelope.Result();
        // ShareId echoes the argument, and the inviter and file fields are placeholders because
        // this reply does not carry them.
        return new ShareInviteInfo(
            InviteUrl: d.InviteUrl ?? "",
            InviteCode: d.InviteCode ?? "",
            ShareId: shareId,
            FileName: "",
            InviterName: "",
            InviterFace: null,
            Joined: false,
            WechatLink: "");
    }

    /// <summary>解析邀请码（GET；fetchWechat：追加 fetch_wechat_link=1）。</summary>
    public async Task<ShareInviteInfo> InviteInfoAsync(
        string code,
        bool fetchWechat = false,
        CancellationToken ct = default)
    {
        var data = new Dictionary<string, string>
        {
            ["invite_code"] = code,
            ["format"] = "json",
        };
        // Added only when requested. Otherwise the field is absent rather than "0".
        if (fetchWechat) data["fetch_wechat_link"] = "1";
        var envelope = await _client.EnvelopeAsync<InviteInfoData>(Endpoint.Get($"{Base}/invite", data), ct)
            .ConfigureAwait(false);
        var d = envelope.Result();
        // InviteUrl stays empty here. A missing invite_code falls back to the queried code, and
        // Joined is true only when user_is_joined equals 1.
        return new ShareInviteInfo(
            InviteUrl: "",
            InviteCode: d.InviteCode ?? code,
            ShareId: d.ShareId?.Value ?? "",
            FileName: d.FileName ?? "",
            InviterName: d.UserName ?? "",
            InviterFace: FaceUrl(d.Face),
            Joined: (d.UserIsJoined?.Value ?? 0) == 1,
            WechatLink: d.WechatLink ?? "");
    }

    /// <summary>向指定用户发送邀请（receiverUids 用户 ID 列表）。</summary>
    public async Task<SendInviteResult> SendInviteAsync(
        string code,
        IReadOnlyList<string> receiverUids,
        CancellationToken ct = default)
    {
        // Receivers are sent as one comma-joined string, such as "3,5" for two ids.
        var data = new Dictionary<string, string>
        {
            ["invite_code"] = code,
            ["receiver_uids"] = string.Join(",", receiverUids),
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<SendInviteData>(
            Endpoint.Post($"{Base}/invite/send", null, data), ct).ConfigureAwait(false);
        // After the state check, a missing sent_count gives 0 and missing failed_uids give an
        // empty list.
        envelope.CheckState();
        var d = envelope.Data;
        return new SendInviteResult(
            SentCount: d?.SentCount?.Value ?? 0,
            FailedUids: (d?.FailedUids ?? Array.Empty<FlexibleString>()).Select(id => id.Value).ToList());
    }

    /// <summary>上次使用的邀请记录（最近一条链接）。</summary>
    public async Task<ShareInviteInfo> LastJoinAsync(CancellationToken ct = default)
    {
        // The request carries only format. The session held by ApiClient decides whose last invite
        // comes back.
        var data = new Dictionary<string, string> { ["format"] = "json" };
        var envelope = await _client.EnvelopeAsync<GenerateInviteData>(
            Endpoint.Get($"{Base}/lastjoin", data), ct).ConfigureAwait(false);
        // Only the URL and code are filled. Every other field uses the same placeholders as
        // GenerateInviteAsync.
        var d = envelope.Result();
        return new ShareInviteInfo(
            InviteUrl: d.InviteUrl ?? "",
            InviteCode: d.InviteCode ?? "",
            ShareId: "",
            FileName: "",
            InviterName: "",
            InviterFace: null,
            Joined: false,
            WechatLink: "");
    }

    // MARK: - 动态 / 浏览

    /// <summary>空间动态事件列表（GET action）。</summary>
    public async Task<ShareActionPage> ActionsAsync(
        string shareId,
        int offset = 0,
        int limit = 20,
        CancellationToken ct = default)
    {
        // Pages with offset and limit like ListAsync, but the default page size here is 20.
        var data = new Dictionary<string, string>
        {
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["share_id"] = shareId,
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<ActionsData>(
            Endpoint.Get($"{Base}/action", data), ct).ConfigureAwait(false);
        envelope.CheckState();
        var items = (envelope.Data?.List ?? Array.Empty<ActionsRawItem>()).Select(raw =>
        {
            // A missing id becomes a random GUID, so every item has a non-empty id. That id
            // differs on each call and cannot be matched across pages.
            var id = raw.Id?.Value ?? Guid.NewGuid().ToString();
            var userId = raw.UserId?.Value ?? "";
            return new ShareActionItem(
                Id: id,
                UserId: userId,
                UserName: raw.UserName ?? "",
                Face: FaceUrl(raw.Face),
                Detail: raw.ActionDetail ?? "",
                CreateTime: TsDate(raw.CreateTime?.Value));
        }).ToList();
        // The total uses the server count when present, otherwise the number of items mapped.
        return new ShareActionPage(items, envelope.Data?.Count?.Value ?? items.Count);
    }

    /// <summary>共享文件列表（cid 目录）。</summary>
    public async Task<ShareFileListPage> FileListAsync(
        string cid,
        string shareId,
        int offset = 0,
        int limit = 100,
        string order = "user_ptime",
        bool asc = false,
        int type = 0,
        CancellationToken ct = default)
    {
        // show_dir and custom_order are always "1". The order string goes under "o", and asc maps
        // to "1" or "0".
        var data = new Dictionary<string, string>
        {
            ["cid"] = cid,
            ["share_id"] = shareId,
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["show_dir"] = "1",
            ["asc"] = asc ? "1" : "0",
            ["o"] = order,
            ["type"] = type.ToString(CultureInfo.InvariantCulture),
            ["custom_order"] = "1",
            ["format"] = "json",
        };
        // The raw body is used because the file list reply holds state, count, data and path at
        // its root.
        byte[] raw = await _client.RawAsync(Endpoint.Get($"{Base}/filelist", data), ct).ConfigureAwait(false);
        FileListResponse response;
        try
        {
            response = JsonSerializer.Deserialize<FileListResponse>(raw) ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException ex)
        {
            throw ApiException.Decoding(ex.Message);
        }
        if (!response.State)
            throw ApiException.FromCode(response.Errno?.Value ?? 0, response.Error ?? "", null);

        var items = new List<ShareDetailFile>();
        foreach (var f in response.Data ?? Array.Empty<FileListRawFile>())
        {
            // Only an fc value of 0 marks a folder. A missing fc defaults to 1 and so counts as a
            // file.
            bool isFolder = (f.Fc?.Value ?? 1) == 0;
            // When fid is absent the cid is used, so folder rows still get an identifier.
            string fid = f.Fid?.Value ?? f.Cid?.Value ?? "";
            // The u value goes through the same https normalisation as avatars, and a relative or
            // empty value gives no thumbnail.
            Uri? thumb = FaceUrl(f.U);
            // The iv flag reads as true only for the value 1. vdi is passed only when iv is 1,
            // otherwise null, so non-video rows never carry it.
            items.Add(new ShareDetailFile(
                fid,
                f.N ?? "",
                isFolder,
                f.Pc ?? "",
                f.S?.Value ?? 0,
                TsDate(f.Te?.Value),
                f.Funame ?? "",
                f.Fuuid?.Value ?? "",
                f.Ico ?? "",
                f.Iv?.Value == 1,
                f.PlayLong?.Value ?? 0,
                f.Sha ?? "",
                thumb,
                f.Fvs?.Value ?? 0,
                f.Iv?.Value == 1 ? f.Vdi?.Value : null));
        }
        // Breadcrumbs keep the server order, with missing cid or name replaced by empty strings.
        var crumbs = (response.Path ?? Array.Empty<FileListRawPath>()).Select(node =>
            new ShareCrumb(node.Cid?.Value ?? "", node.Name ?? "")).ToList();
        // The total prefers the server count over the number of rows on this page.
        return new ShareFileListPage(items, response.Count?.Value ?? items.Count, crumbs);
    }

    /// <summary>将共享空间文件复制到自己网盘（fileIds 逗号拼，copyType 0=复制到）。</summary>
    public async Task CopyFilesAsync(
        string toCid,
        string shareId,
        IReadOnlyList<string> fileIds,
        int copyType = 0,
        CancellationToken ct = default)
    {
        // fileIds are comma-joined. copy_type is sent as an invariant-culture number.
        var data = new Dictionary<string, string>
        {
            ["to_cid"] = toCid,
            ["share_id"] = shareId,
            ["file_ids"] = string.Join(",", fileIds),
            ["copy_type"] = copyType.ToString(CultureInfo.InvariantCulture),
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post($"{Base}/copy", null, data), ct).ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>删除共享文件/文件夹（ignore_warn：=1 忽略警告继续）。</summary>
    public async Task DeleteFilesAsync(
        string shareId,
        IReadOnlyList<string> fileIds,
        bool ignoreWarn = true,
        CancellationToken ct = default)
    {
        // Like SetShareAsync, ignore_warn defaults to "1".
        var data = new Dictionary<string, string>
        {
            ["share_id"] = shareId,
            ["file_ids"] = string.Join(",", fileIds),
            ["ignore_warn"] = ignoreWarn ? "1" : "0",
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post($"{Base}/delete", null, data), ct).ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>下载共享文件（POST download）。返回直链与 CDN 会话 Cookie。</summary>
    public async Task<(Uri Url, IReadOnlyDictionary<string, string> CdnCookies)> DownloadUrlAsync(
        string pickCode,
        string shareId,
        CancellationToken ct = default)
    {
        // This delegates to DownloadTargetAsync and drops the sha1 from the result.
        var target = await DownloadTargetAsync(pickCode, shareId, ct).ConfigureAwait(false);
        return (target.Url, target.CdnCookies);
    }

    public async Task<ShareDownloadTarget> DownloadTargetAsync(
        string pickCode,
        string shareId,
        CancellationToken ct = default)
    {
        var data = new Dictionary<string, string>
        {
            ["pick_code"] = pickCode,
            ["share_id"] = shareId,
            ["format"] = "json",
        };
        // RawResponseAsync returns both the body and the response, because the cookies are read
        // from the response headers after the body is parsed.
        var (body, response) = await _client.RawResponseAsync(
            Endpoint.Post($"{Base}/download", null, data), ct).ConfigureAwait(false);
        // The response is disposed only after the Set-Cookie headers have been read.
        using (response)
        {
            DownloadResponse envelope;
            try
            {
                envelope = JsonSerializer.Deserialize<DownloadResponse>(body)
                           ?? throw new JsonException("响应根为 null");
            }
            catch (JsonException ex)
            {
                throw ApiException.Decoding(ex.Message);
            }
            // Three cases throw: state false, a missing or empty url, or a url that is not
            // absolute. When the server gives no error text, a fixed fallback message is used.
            if (!envelope.State || envelope.Data?.Url is not { Length: > 0 } rawUrl ||
                !Uri.TryCreate(rawUrl, UriKind.Absolute, out var url))
                throw ApiException.FromCode(envelope.Errno?.Value ?? 0, envelope.Error ?? "获取下载地址失败", null);

            var cookies = new Dictionary<string, string>();
            // When a cookie name repeats, the later value overwrites the earlier one.
            foreach (var (name, value) in SetCookieParser.Parse(response))
                cookies[name] = value;
            // An empty or missing sha1 becomes null, so callers can test it directly.
            var sha1 = envelope.Data.Sha1 is { Length: > 0 } raw ? raw : null;
            return new ShareDownloadTarget(url, cookies, sha1);
        }
    }

    /// <summary>提报不当文件。</summary>
    public async Task ReportFilesAsync(
        IReadOnlyList<ShareDetailFile> files,
        string reportType,
        string reportReason,
        string reportPic = "",
        CancellationToken ct = default)
    {
        // Each file becomes one ReportItem with its size written as an invariant-culture string.
        // The whole array is serialised to one JSON string.
        string snapJson = JsonSerializer.Serialize(files.Select(f => new ReportItem(
            f.Fid, f.Sha1, f.Name,
            f.Size.ToString(CultureInfo.InvariantCulture), f.UploaderUid)).ToList());
        // be_report_uid comes from the first file only. An empty files list sends "[]" as content
        // and an empty uid.
        var data = new Dictionary<string, string>
        {
            ["report_content"] = snapJson, ["op_type"] = "7",
            ["be_report_uid"] = files.Count > 0 ? files[0].UploaderUid : "",
            ["report_reason"] = reportReason, ["report_type"] = reportType,
            ["report_pic"] = reportPic, ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post($"{Base.Replace("/usershare", "")}/files/report_push", null, data), ct)
            .ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>上传举报截图至 115 图床（初始化 + multipart callback）。返回 sha1。</summary>
    public async Task<string> UploadReportImageAsync(
        byte[] data,
        string filename,
        int width,
        int height,
        CancellationToken ct = default)
    {
        // With no session, the userid field is sent as "0".
        long uid = _client.SessionStore.Session?.UserId ?? 0;
        var fields = new Dictionary<string, string>
        {
            ["userid"] = uid.ToString(CultureInfo.InvariantCulture),
            ["filename"] = filename, ["filesize"] = data.Length.ToString(CultureInfo.InvariantCulture),
            ["width"] = width.ToString(CultureInfo.InvariantCulture),
            ["height"] = height.ToString(CultureInfo.InvariantCulture), ["target"] = "U_5_-2",
        };
        // The init call goes through ApiClient to its own upload host. The target value is sent as
        // written.
        var raw = await _client.RawAsync(
            Endpoint.Post("https://uplb.115.com/3.0/imginitupload.php", null, fields), ct).ConfigureAwait(false);
        InitResp? info;
        // Malformed JSON is mapped to null, so it lands in the same single failure branch below.
        try { info = JsonSerializer.Deserialize<InitResp>(raw); }
        catch (JsonException) { info = null; }
        // Every value the multipart body needs must be present and non-empty, and the host must
        // parse as an absolute URI. Otherwise one decoding error is thrown.
        if (info is null || info.State != true || info.Host is not { Length: > 0 } hostStr ||
            !Uri.TryCreate(hostStr, UriKind.Absolute, out var host) ||
            string.IsNullOrEmpty(info.Object) || string.IsNullOrEmpty(info.Accessid) ||
            string.IsNullOrEmpty(info.Policy) || string.IsNullOrEmpty(info.Signature) ||
            string.IsNullOrEmpty(info.Callback))
            throw ApiException.Decoding("图片上传初始化失败");

        // A fresh GUID makes the boundary unlikely to appear inside the image bytes.
        string boundary = "----115Report" + Guid.NewGuid();
        byte[] body = BuildMultipartBody(boundary: boundary,
            info: info, filename: filename, fileData: data);

        // The POST goes straight to the returned host through _uploadHttp, not through ApiClient.
        using var request = new HttpRequestMessage(HttpMethod.Post, host);
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
        request.Content = content;

        using var response = await _uploadHttp.SendAsync(request, ct).ConfigureAwait(false);
        // The body is read whatever the status code. Success is decided only from its content.
        byte[] respData = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        Callback? cb;
        try { cb = JsonSerializer.Deserialize<Callback>(respData); }
        catch (JsonException) { cb = null; }
        // Only a non-empty data.sha1 counts as success. Missing JSON or a missing sha1 both throw
        // the same decoding error.
        if (cb?.Data?.Sha1 is not { Length: > 0 } sha1) throw ApiException.Decoding("图片上传失败");
        return sha1;
    }

    /// <summary>构建 multipart 请求体（六字段 + file）。</summary>
    private static byte[] BuildMultipartBody(string boundary, InitResp info, string filename, byte[] fileData)
    {
        // The parts are written in a fixed order: the six form fields first, then the file part
        // last.
        using var stream = new MemoryStream();
        void AppendField(string name, string value)
        {
            // Each field is framed as a boundary line, a Content-Disposition header, a blank line,
            // then the value followed by CRLF.
            string part = $"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"\r\n\r\n{value}\r\n";
            byte[] bytes = Encoding.UTF8.GetBytes(part);
            stream.Write(bytes, 0, bytes.Length);
        }
        // The null-forgiving operators rely on the caller having already checked that these values
        // are non-empty.
        AppendField("key", info.Object!);
        AppendField("policy", info.Policy!);
        AppendField("OSSAccessKeyId", info.Accessid!);
        // This value is constant, unlike the other fields, which come from the init reply.
        AppendField("success_action_status", "200");
        AppendField("callback", info.Callback!);
        AppendField("signature", info.Signature!);
        // 文件部分
        byte[] fileHeader = Encoding.UTF8.GetBytes(
            $"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"{filename}\"\r\n" +
            $"Content-Type: application/octet-stream\r\n\r\n");
        // The file header declares a generic octet-stream type, and the raw bytes follow
        // unchanged.
        stream.Write(fileHeader, 0, fileHeader.Length);
        stream.Write(fileData, 0, fileData.Length);
        // The closing delimiter adds "--" after the boundary, which ends the multipart body.
        byte[] closing = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
        stream.Write(closing, 0, closing.Length);
        return stream.ToArray();
    }

    /// <summary>设置共享文件夹排序。</summary>
    public async Task SetOrderAsync(
        string shareId,
        string fileId,
        string order,
        bool asc,
        bool folderFirst = true,
        CancellationToken ct = default)
    {
        // fc_mix is the inverse of folderFirst: true sends "0" and false sends "1". asc becomes
        // user_asc.
        var data = new Dictionary<string, string>
        {
            ["share_id"] = shareId,
            ["file_id"] = fileId,
            ["user_order"] = order,
            ["user_asc"] = asc ? "1" : "0",
            ["fc_mix"] = folderFirst ? "0" : "1",
            ["format"] = "json",
        };
        var envelope = await _client.EnvelopeAsync<EmptyData>(
            Endpoint.Post($"{Base}/order", null, data), ct).ConfigureAwait(false);
        envelope.CheckState();
    }

    /// <summary>
    /// Only an HttpClient created by this service is disposed. The ApiClient and any injected
    /// handler are left to their owners.
    /// </summary>
    public void Dispose()
    {
        if (_ownsUploadHttp) _uploadHttp.Dispose();
    }
}
