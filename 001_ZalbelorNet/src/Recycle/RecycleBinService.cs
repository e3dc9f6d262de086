/*
 * Reads and changes a remote recycle bin through the shared ApiClient: it lists items, reads the
 * retention limit, restores or permanently deletes items by id, and empties the bin. Listing and
 * the retention query fetch raw JSON and decode it into private record shapes, turning decode
 * failures and a false state into ApiException. Restore and per-id deletion both go through
 * RunBatchedAsync. It de-duplicates the ids, sends them in rid[] form chunks, halves a chunk on
 * unexplained server failures and retries busy replies after a delay. The delay function is
 * injectable, so busy retries can be driven without real waiting.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Recycle;

/// <summary>
/// 115 回收站读写。
/// </summary>
public sealed class RecycleBinService
{
    /// <summary>
    /// revert/clean 每批 id 的上限,超出部分由本类自行切批。
    /// </summary>
    public const int DefaultBatchSize = 50;

    /// <summary>服务端返回 busy 时,重试前的等待间隔。</summary>
    private static readonly TimeSpan BusyRetryDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// busy 重试次数硬上限。调用方传 <c>CancellationToken.None</c> 时,
    /// 没有上限的重试就永远退不出来。
    /// </summary>
    private const int MaxBusyRetries = 30;

    /// <summary>
    /// Shared client that sends every request made here; the constructor rejects null so later
    /// calls never check it.
    /// </summary>
    private readonly ApiClient _client;
    /// <summary>
    /// Wait used between busy retries; the ApiClient and CancellationToken are passed straight
    /// through, so cancellation surfaces as OperationCanceledException from it.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public RecycleBinService(ApiClient client, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _delay = delay ?? ((span, ct) => Task.Delay(span, ct));
    }

    /// <summary>列出回收站内容。</summary>
    public async Task<RecycleBinPage> ListAsync(int offset = 0, int limit = 100, CancellationToken ct = default)
    {
        // 显式要求 format=json。
        var response = await _client
            .RawAsync(Endpoint.Get("https://webapi.115.com/rb", new Dictionary<string, string>()
            {
                ["offset"] = offset.ToString(CultureInfo.InvariantCulture),
                ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
                ["format"] = "json",
            }), ct)
            .ConfigureAwait(false);

        ListResponse decoded;
        try
        {
            decoded = JsonSerializer.Deserialize<ListResponse>(response)
                ?? throw new JsonException("响应顶层为 null");
        }
        catch (JsonException ex)
        {
            // Malformed JSON and a null top-level body both end up here, so callers only ever see
            // ApiException for decoding problems.
            throw ApiException.Decoding(ex.Message);
        }

        // A false state becomes an error; a missing errNo falls back to code 0.
        if (!(decoded.State))
            throw ApiException.FromCode(decoded.ErrNo ?? 0, decoded.Error);

        // A null data array yields an empty page rather than an error. Only type 2 counts as a
        // folder, missing sizes become 0, and a missing cid becomes "0".
        var items = (decoded.Data ?? [])
            .Select(raw => new RecycleBinItem(
                Id: raw.Id.Value,
                FileName: raw.FileName,
                IsFolder: raw.Type?.Value == 2,
                Size: raw.FileSize?.Value ?? 0,
                DeletedTime: ParseDeletedTime(raw.Dtime),
                ParentName: raw.ParentName ?? "",
                ParentId: raw.Cid?.Value ?? "0"))
            .ToList();

        // If the reply omits offset, the requested offset is echoed back. HasPassword is true only
        // when rb_pass is exactly 1.
        return new RecycleBinPage(
            items,
            TotalCount: decoded.Count?.Value ?? 0,
            Offset: decoded.Offset ?? offset,
            HasPassword: (decoded.RbPass?.Value ?? 0) == 1);
    }

    /// <summary>
    /// 把 <c>dtime</c>(Unix 秒时间戳)转换为本地时间;无法解析时返回 null。
    /// </summary>
    private static DateTime? ParseDeletedTime(FlexibleId? dtime)
    {
        // The dtime text may carry a sign, a decimal point or an exponent; the parsed seconds are
        // truncated by the long cast, so "1700000000.9" is treated as 1700000000.
        if (dtime is null) return null;
        return double.TryParse(
                dtime.Value.Value,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out var seconds)
            ? DateTimeOffset.FromUnixTimeSeconds((long)seconds).LocalDateTime
            : null;
    }

    /// <summary>
    /// 查询 VIP 配额接口的 <c>limit_numbers</c>;缺失或非正值时返回 null。
    /// </summary>
    public async Task<int?> RetentionDaysAsync(CancellationToken ct = default)
    {
        // feature=2 and format=json are sent as fixed query values.
        var response = await _client
            .RawAsync(Endpoint.Get("https://webapi.115.com/user/vip_limit",
                                      new Dictionary<string, string> { ["feature"] = "2", ["format"] = "json" }), ct)
            .ConfigureAwait(false);

        VipLimitResponse decoded;
        try
        {
            decoded = JsonSerializer.Deserialize<VipLimitResponse>(response)
                ?? throw new JsonException("响应顶层为 null");
        }
        catch (JsonException ex)
        {
            throw ApiException.Decoding(ex.Message);
        }

        // Here errno is a flexible number, unlike errNo in the list reply, so each reply has its
        // own record shape.
        if (!decoded.State)
            throw ApiException.FromCode(decoded.Errno?.Value ?? 0, decoded.Error);

        // Any missing level of data.user_limit.limit_numbers reads as 0, so 0, negative and absent
        // all return null.
        var limit = decoded.Data?.UserLimit?.LimitNumbers?.Value ?? 0;
        return limit > 0 ? limit : null;
    }

    /// <summary>
    /// Shapes of the listing reply; count and rb_pass use flexible wrappers, while offset and errNo
    /// must be plain JSON integers.
    /// </summary>
    private sealed record ListResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errNo")] int? ErrNo,
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("rb_pass")] FlexibleInt? RbPass,
        [property: JsonPropertyName("offset")] int? Offset,
        [property: JsonPropertyName("data")] IReadOnlyList<RawItem>? Data);

    /// <summary>
    /// id is the only wrapper that is not nullable, since ListAsync reads Id.Value without a null
    /// check.
    /// </summary>
    private sealed record RawItem(
        [property: JsonPropertyName("id")] FlexibleId Id,
        [property: JsonPropertyName("file_name")] string FileName,
        [property: JsonPropertyName("type")] FlexibleInt? Type,
        [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
        [property: JsonPropertyName("dtime")] FlexibleId? Dtime,
        [property: JsonPropertyName("parent_name")] string? ParentName,
        [property: JsonPropertyName("cid")] FlexibleId? Cid);

    private sealed record VipLimitResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errno")] FlexibleInt? Errno,
        [property: JsonPropertyName("data")] VipLimitData? Data);

    private sealed record VipLimitData(
        [property: JsonPropertyName("user_limit")] VipLimitUserLimit? UserLimit);

    private sealed record VipLimitUserLimit(
        [property: JsonPropertyName("limit_numbers")] FlexibleInt? LimitNumbers);

    /// <summary>恢复回收站中的项目(原位置不更改)。</summary>
    /// <param name="didRevert">
    /// 每个成功发出的子批调用一次,参数为该批的 id。
    /// </param>
    public Task RevertAsync(IReadOnlyList<string> ids, Action<IReadOnlyList<string>>? didRevert = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // Passing a null password keeps the password field out of restore requests entirely.
        return RunBatchedAsync("https://webapi.115.com/rb/revert", ids, password: null, didRevert, ct);
    }

    /// <summary>
    /// 永久删除回收站中的项目,随请求附带账户安全密码。
    /// </summary>
    public Task DeletePermanentlyAsync(IReadOnlyList<string> ids, string password = "", Action<IReadOnlyList<string>>? didDelete = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // A password field is always added for deletion, even when the caller leaves it at its
        // default.
        return RunBatchedAsync("https://webapi.115.com/rb/clean", ids, password, didDelete, ct);
    }

    /// <summary>清空回收站。</summary>
    public Task CleanAllAsync(string password = "", CancellationToken ct = default)
        => PerformActionAsync(
            Endpoint.Post(
                "https://webapi.115.com/rb/clean",
                form: new Dictionary<string, string> { ["password"] = password }),
            ct);

    /// <summary>按批循环调用接收 id 列表的端点(revert/clean)。</summary>
    /// <remarks>
    /// 每批最多 <see cref="DefaultBatchSize"/> 条。某批遇到未指明原因的服务端失败时,
    /// 批大小减半后重发;单条仍失败则抛出。每批成功后调用一次 onBatchSucceeded。
    /// </remarks>
    private async Task RunBatchedAsync(string url, IReadOnlyList<string> ids, string? password, Action<IReadOnlyList<string>>? onBatchSucceeded, CancellationToken ct)
    {
        // Trimming and de-duplication run first, so an input of only blank or null ids sends
        // nothing and never calls the callback.
        var remaining = Normalized(ids);
        if (remaining.Count == 0) return;

        var batchSize = Math.Min(DefaultBatchSize, remaining.Count);
        var sent = 0;
        // Busy retries stay off until one chunk has gone through, so a busy reply on the very
        // first chunk is thrown at once.
        var anyBatchSucceeded = false;

        while (sent < remaining.Count)
        {
            // The chunk always starts at sent, so a failed chunk is resent from the same position.
            // For example, 120 ids go as 50, 50 and 20. If the first 50 fails without a stated
            // reason, the next tries are 25, 25, 25, 25 and 20, because batchSize never grows
            // back.
            var chunk = remaining.GetRange(sent, Math.Min(batchSize, remaining.Count - sent));
            try
            {
                await SendChunkAsync(url, chunk, password, allowBusyRetry: anyBatchSucceeded, ct).ConfigureAwait(false);
            }
            catch (ApiException ex) when (ex.IsUnspecifiedServerFailure && chunk.Count > 1)
            {
                // 拆一半后重发当前位置。
                batchSize = Math.Max(1, chunk.Count / 2);
                continue;
            }
            // Progress and the callback advance only after a successful send, so the callback
            // never sees ids from a failed chunk.
            sent += chunk.Count;
            anyBatchSucceeded = true;
            onBatchSucceeded?.Invoke(chunk);
        }
    }

    /// <summary>
    /// 发送一个子批。只有此前已有子批成功时才对 busy 重试(次数有上限);
    /// 等待期间被取消时抛出 <see cref="ApiException.Cancelled"/>。
    /// </summary>
    private async Task SendChunkAsync(string url, IReadOnlyList<string> chunk, string? password, bool allowBusyRetry, CancellationToken ct)
    {
        // Built once and reused on every busy retry, so each attempt sends the same rid[] entries.
        var form = BuildRidForm(chunk);
        if (password is not null) form["password"] = password;

        var busyRetries = 0;
        while (true)
        {
            try
            {
                await PerformActionAsync(
                    Endpoint.Post(
                        url,
                        form: form),
                    ct).ConfigureAwait(false);
                return;
            }
            catch (ApiException ex) when (allowBusyRetry && IsBusy(ex) && busyRetries < MaxBusyRetries)
            {
                // After 30 retries the filter no longer matches, so the 31st busy reply propagates
                // to the caller, after about 30 seconds of waiting with the default delay.
                busyRetries++;
                try
                {
                    await _delay(BusyRetryDelay, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled wait is reported as ApiException rather than
                    // OperationCanceledException, matching the other failures of this class.
                    throw ApiException.Cancelled();
                }
            }
        }
    }

    private async Task PerformActionAsync(Endpoint endpoint, CancellationToken ct)
    {
        // Errors reported in the reply envelope surface through CheckState, which is where
        // RunBatchedAsync and SendChunkAsync get the ApiException they filter.
        var value = await _client.EnvelopeAsync<EmptyData>(endpoint, ct).ConfigureAwait(false);
        value.CheckState();
    }

    /// <summary>
    /// Only server-kind errors with these two codes are retried as busy; every other error goes on
    /// to the batch-halving filter or to the caller.
    /// </summary>
    private static bool IsBusy(ApiException ex) => ex.Kind == ApiErrorKind.Server && ex.Code is 990005 or 990009;

    /// <summary>去重 id,保留原顺序;仅比对 id 本身,不做合法性猜测(115 会自己报错)。</summary>
    private static List<string> Normalized(IReadOnlyList<string> ids)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<string>(ids.Count);
        foreach (var id in ids)
        {
            // Ordinal comparison after trimming means " a " and "a" collapse into one id, while
            // "A" stays separate; null and empty entries are dropped.
            var trimmed = id?.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;
            if (seen.Add(trimmed)) list.Add(trimmed);
        }
        return list;
    }

    private static Dictionary<string, string> BuildRidForm(IReadOnlyList<string> ids)
    {
        var form = new Dictionary<string, string>();
        // Keys are indexed from zero in chunk order, so ["x", "y"] becomes rid[0]=x and rid[1]=y.
        for (var i = 0; i < ids.Count; i++)
            form[$"rid[{i}]"] = ids[i];
        return form;
    }

    /// <summary>
    /// 按删除时间和保留天数计算剩余保留时长;删除时间未知时返回 null。
    /// </summary>
    public static TimeSpan? RemainingRetention(DateTime? deletedTime, int retentionDays, DateTime now)
        => deletedTime is { } t ? t.AddDays(retentionDays) - now : null;
}
