using System.Globalization;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Sharing;

/// <summary>
/// 接收别人的分享链接：校验分享码与接收码、浏览分享快照、把选中的文件接收到自己的目录。
/// </summary>
public sealed class ShareReceiveService
{
    /// <summary>
    /// All share calls go to the webapi host of the first entry in OwnDomains.
    /// </summary>
    private static readonly string Base = $"https://webapi.{InsecureRedirectUpgrade.OwnDomains[0]}/share";
    private readonly ApiClient _client;

    public ShareReceiveService(ApiClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>校验分享码与接收码（接收码为空时只校验分享码）。</summary>
    public async Task<ShareJudgeResult> JudgeAsync(string shareCode, string? receiveCode, CancellationToken ct = default)
    {
        // A null receive code is sent as "", which still includes the key in the query.
        var query = new Dictionary<string, string> { ["share_code"] = shareCode, ["receive_code"] = receiveCode ?? "" };
        var d = (await _client.EnvelopeAsync<JudgeData>(Endpoint.Get(Base + "/judge", query), ct).ConfigureAwait(false)).Result();
        // Each flag is true only when the value is exactly 1. A missing field counts as false.
        return new ShareJudgeResult(d.RightShareCode?.Value == 1, d.HasReceiveCode?.Value == 1, d.RightReceiveCode?.Value == 1);
    }

    /// <summary>分享快照的一页：cid 为分享内的目录（"0" 为根）。</summary>
    public async Task<ShareSnapPage> SnapAsync(string shareCode, string receiveCode, string cid = "0", int offset = 0,
        int limit = 100, CancellationToken ct = default)
    {
        var query = new Dictionary<string, string>
        {
            ["share_code"] = shareCode,
            ["receive_code"] = receiveCode,
            ["cid"] = cid,
            ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
        };
        var d = (await _client.EnvelopeAsync<SnapData>(Endpoint.Get(Base + "/snap", query), ct).ConfigureAwait(false)).Result();
        var u = d.UserInfo;
        var s = d.ShareInfo;
        // Face never returns null. Missing user fields become "".
        var owner = new ShareOwner(u?.UserId?.Value ?? "", u?.UserName ?? "", Face(u?.Face));
        // A missing file_category counts as 1. The share counts as non-expiring when expire_time
        // is missing or not positive, and the date is then null. Dates are local time.
        var info = new ShareSnapInfo(s?.SnapId?.Value ?? "", s?.ShareTitle ?? "", s?.FileSize?.Value ?? 0, s?.ShareState?.Value ?? 0,
            s?.HasReceiveCode?.Value == 1, s?.FileCategory?.Value ?? 1, s?.ExpireTime?.Value is null or <= 0,
            s?.ExpireTime?.Value is > 0 and var t ? DateTimeOffset.FromUnixTimeSeconds(t).LocalDateTime : null);
        // The id comes from fid, falling back to cid. The third field is true only when fc is
        // present and 0, since a missing fc counts as 1.
        var files = (d.List ?? []).Select(f => new ShareDetailFile(
            f.Fid?.Value ?? f.Cid?.Value ?? "", f.N ?? "", (f.Fc?.Value ?? 1) == 0, f.Pc ?? "", f.S?.Value ?? 0,
            f.Te?.Value is > 0 and var te ? DateTimeOffset.FromUnixTimeSeconds(te).LocalDateTime : null,
            u?.UserName ?? "", u?.UserId?.Value ?? "", f.Ico ?? "", f.Iv?.Value == 1, f.PlayLong?.Value ?? 0, f.Sha ?? "",
            Face(f.U))).ToList();
        // Without count, the total falls back to the files on this page.
        return new ShareSnapPage(owner, info, files, d.Count?.Value ?? files.Count);
    }

    /// <summary>把分享里的 fileIds（空表示全部）接收到自己的 targetCid 目录。</summary>
    public async Task<ShareReceiveResult> ReceiveAsync(string shareCode, string receiveCode, IReadOnlyList<string> fileIds,
        string targetCid, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["share_code"] = shareCode,
            ["receive_code"] = receiveCode,
            ["file_id"] = string.Join(",", fileIds),
            ["cid"] = targetCid,
        };
        var d = (await _client.EnvelopeAsync<ReceiveData>(Endpoint.Post(Base + "/receive", null, form), ct).ConfigureAwait(false)).Result();
        // When the response has no pid, the requested target directory is returned.
        return new ShareReceiveResult(d.Pid?.Value ?? targetCid, d.FolderCount?.Value ?? 0, d.FileCount?.Value ?? 0, d.Title ?? "", d.Size?.Value ?? 0);
    }

    /// <summary>
    /// A protocol-relative "//host/a.png" is prefixed with https:. Null or unparsable input gives
    /// about:blank.
    /// </summary>
    private static Uri Face(string? raw) =>
        Uri.TryCreate(raw?.StartsWith("//", StringComparison.Ordinal) == true ? "https:" + raw : raw, UriKind.Absolute, out var uri)
            ? uri : new Uri("about:blank");

    private sealed record JudgeData(
        [property: JsonPropertyName("right_share_code")] FlexibleInt? RightShareCode,
        [property: JsonPropertyName("has_receive_code")] FlexibleInt? HasReceiveCode,
        [property: JsonPropertyName("right_receive_code")] FlexibleInt? RightReceiveCode);

    private sealed record SnapData(
        [property: JsonPropertyName("userinfo")] SnapUser? UserInfo,
        [property: JsonPropertyName("shareinfo")] SnapShare? ShareInfo,
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("list")] IReadOnlyList<SnapFile>? List);

    private sealed record SnapUser(
        [property: JsonPropertyName("user_id")] FlexibleId? UserId,
        [property: JsonPropertyName("user_name")] string? UserName,
        [property: JsonPropertyName("face")] string? Face);

    private sealed record SnapShare(
        [property: JsonPropertyName("snap_id")] FlexibleId? SnapId,
        [property: JsonPropertyName("share_title")] string? ShareTitle,
        [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
        [property: JsonPropertyName("share_state")] FlexibleInt? ShareState,
        [property: JsonPropertyName("has_receive_code")] FlexibleInt? HasReceiveCode,
        [property: JsonPropertyName("file_category")] FlexibleInt? FileCategory,
        [property: JsonPropertyName("expire_time")] FlexibleLong? ExpireTime);

    private sealed record SnapFile(
        [property: JsonPropertyName("fid")] FlexibleId? Fid,
        [property: JsonPropertyName("cid")] FlexibleId? Cid,
        [property: JsonPropertyName("n")] string? N,
        [property: JsonPropertyName("s")] FlexibleLong? S,
        [property: JsonPropertyName("fc")] FlexibleInt? Fc,
        [property: JsonPropertyName("pc")] string? Pc,
        [property: JsonPropertyName("te")] FlexibleLong? Te,
        [property: JsonPropertyName("ico")] string? Ico,
        [property: JsonPropertyName("sha")] string? Sha,
        [property: JsonPropertyName("iv")] FlexibleInt? Iv,
        [property: JsonPropertyName("play_long")] FlexibleInt? PlayLong,
        [property: JsonPropertyName("u")] string? U);

    private sealed record ReceiveData(
        [property: JsonPropertyName("pid")] FlexibleId? Pid,
        [property: JsonPropertyName("folder_count")] FlexibleInt? FolderCount,
        [property: JsonPropertyName("file_count")] FlexibleInt? FileCount,
        [property: JsonPropertyName("title")] string? Title,
        [property: JsonPropertyName("size")] FlexibleLong? Size);
}
