/*
 * Wraps the remote offline-download task API as typed async calls on a shared ApiClient. Each call
 * builds a form or query dictionary and sends it through RawAsync. It decodes the JSON body with
 * Decode into a private response record, throws ApiException when the reply's state flag is false,
 * and maps the raw fields into public result types, with defaults for missing values. Most task
 * calls share one base address and differ only by the ac query value, while the save-path calls
 * use a second endpoint. The client is the only state held, and the calls need no set order.
 */
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;
using System.Text.Json.Serialization;

namespace Zalbelor.Net.CloudDownload;

// 离线任务的运行时服务。
public sealed class CloudDownloadService(ApiClient client)
{
    /// <summary>
    /// A null client fails here, at construction, rather than on the first request.
    /// </summary>
    private readonly ApiClient _client = client ?? throw new ArgumentNullException(nameof(client));
    /// <summary>
    /// Shared endpoint for the task calls; each request picks its operation through the ac query
    /// parameter rather than through the path.
    /// </summary>
    private const string Base = "https://clouddownload.115.com/web/";
    /// <summary>
    /// Separate endpoint used by both save-path calls: read with GET and written with POST.
    /// </summary>
    private const string SavePathBase = "https://webapi.115.com/offine/downpath";
    /// <summary>
    /// Upper bound on URLs sent in one add_task_urls request; AddTasksAsync splits longer lists
    /// into chunks of this size.
    /// </summary>
    public const int AddTasksBatchSize = 100;

    /// <summary>
    /// Fetches one page of tasks. Numbers are formatted with the invariant culture, and every
    /// missing response field falls back to a default, so a sparse reply still yields a page.
    /// </summary>
    public async Task<CloudTaskPage> TaskListAsync(
        int page = 1,
        int pageSize = 30,
        CloudTaskStat stat = CloudTaskStat.All,
        CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["page"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["page_size"] = pageSize.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        // The stat field is sent only for a specific filter; with All the field is left out
        // entirely.
        if (stat != CloudTaskStat.All)
        {
            form["stat"] = ((int)stat).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        var decoded = Decode<TaskListResponse>(await _client.RawAsync(
            Endpoint.Post(Base, new Dictionary<string, string> { ["ac"] = "task_lists" }, form), ct).ConfigureAwait(false));
        // State is nullable here and compared with false, so a reply with no state field counts as
        // success. Only an explicit false throws, with code 0 when errcode is absent.
        if (decoded.State == false)
        {
            throw ApiException.FromCode(decoded.Errcode ?? 0, decoded.ErrorMsg ?? "");
        }
        // A missing tasks array produces an empty task list, not an error.
        var tasks = (decoded.Tasks ?? Array.Empty<RawTask>())
            .Select(raw =>
            {
                DateTime? addTime = default;
                // add_time is in Unix seconds. Zero, negative or absent values give a null time,
                // and positive values are converted to the machine's local time.
                long addTimeSec = raw.AddTime?.Value ?? 0;
                if (addTimeSec > 0)
                {
                    addTime = DateTimeOffset.FromUnixTimeSeconds(addTimeSec).LocalDateTime;
                }
                // Empty identifier strings become null, so callers need only a null check for the
                // item id, pick code, URL and save path id.
                string? itemID = string.IsNullOrEmpty(raw.FileId?.Value)
                    ? null
                    : raw.FileId?.Value;
                string? pickCode = string.IsNullOrEmpty(raw.PickCode) ? null : raw.PickCode;
                string? url = string.IsNullOrEmpty(raw.Url) ? null : raw.Url;
                string? savePathId = string.IsNullOrEmpty(raw.WpPathId?.Value)
                    ? null
                    : raw.WpPathId?.Value;
                // Arguments are positional and must follow the CloudTask constructor order. The
                // category flag is true when file_category is 1 or missing, and false for any
                // other value.
                return new CloudTask(
                    raw.InfoHash ?? "",
                    raw.Name ?? "",
                    raw.Size?.Value ?? 0,
                    raw.PercentDone?.Value ?? 0,
                    raw.DisplayPercent?.Value,
                    raw.RateDownload?.Value ?? 0,
                    addTime,
                    raw.Status?.Value ?? 0,
                    raw.DisplayStatus ?? "",
                    raw.StatusText ?? "",
                    raw.AvailableActions ?? Array.Empty<string>(),
                    itemID,
                    pickCode,
                    url,
                    raw.FileIcon ?? "",
                    (raw.FileCategory?.Value ?? 1) == 1,
                    savePathId);
            })
            .ToList();
        int count = decoded.Count?.Value ?? 0;
        // The server's page number wins, and the requested page is used only when the reply omits
        // it; the page count defaults to 1.
        int actualPage = decoded.Page?.Value ?? page;
        int pageCount = decoded.PageCount?.Value ?? 1;
        int quota = decoded.Quota?.Value ?? 0;
        int total = decoded.Total?.Value ?? 0;
        return new CloudTaskPage(tasks, count, actualPage, pageCount, quota, total);
    }

    /// <summary>
    /// Reads the four task totals from one task_count request; each missing count becomes 0.
    /// </summary>
    public async Task<CloudTaskCounts> TaskCountsAsync(CancellationToken ct = default)
    {
        var decoded = Decode<TaskCountsResponse>(await _client.RawAsync(
            Endpoint.Post(Base, new Dictionary<string, string> { ["ac"] = "task_count" }, new Dictionary<string, string>()), ct).ConfigureAwait(false));
        if (!decoded.State)
        {
            throw ApiException.FromCode(decoded.Errcode ?? 0, decoded.ErrorMsg ?? "");
        }
        int total = decoded.TotalCount?.Value ?? 0;
        int failed = decoded.FailedCount?.Value ?? 0;
        int finished = decoded.FinishedCount?.Value ?? 0;
        int downloading = decoded.DownloadingCount?.Value ?? 0;
        return new CloudTaskCounts(total, failed, finished, downloading);
    }

    /// <summary>
    /// Adds one URL task into the given save folder and returns the hash and name the server
    /// assigned, or empty strings if it omits them.
    /// </summary>
    public async Task<CloudTaskAdded> AddTaskAsync(
        string url,
        string savePathId,
        CancellationToken ct = default)
    {
        var add = new Dictionary<string, string>
        {
            ["url"] = url,
            ["wp_path_id"] = savePathId
        };
        var decoded = Decode<AddTaskResponse>(await _client.RawAsync(
            Endpoint.Post(Base, new Dictionary<string, string> { ["ac"] = "add_task_url" }, add), ct).ConfigureAwait(false));
        if (!decoded.State)
        {
            // The error code prefers errcode and falls back to errno when errcode is missing or 0.
            // If both are absent, the code is 0 and a default message is used.
            int errCode = decoded.Errcode ?? 0;
            throw ApiException.FromCode(errCode != 0 ? errCode : decoded.Errno ?? 0, decoded.ErrorMsg ?? "添加任务失败");
        }
        var result = new CloudTaskAdded(decoded.InfoHash ?? "", decoded.Name ?? "");
        return result;
    }

    /// <summary>
    /// Adds many URLs and reports progress as (done, total). Up to 100 URLs go out in a single
    /// request, and its ApiException reaches the caller. Longer lists are batched, and a failed
    /// batch is recorded per URL instead of thrown. Cancellation and exceptions other than
    /// ApiException are not caught on either path.
    /// </summary>
    public async Task<IReadOnlyList<CloudTaskAddResult>> AddTasksAsync(
        IReadOnlyList<string> urls,
        string savePathId,
        Action<int, int>? onProgress = null,
        CancellationToken ct = default)
    {
        // On this path the returned list holds one entry per server result, so its length follows
        // the reply. Progress is reported once, as complete.
        if (urls.Count <= AddTasksBatchSize)
        {
            var single = await AddTasksSingleRequestAsync(urls, savePathId, ct).ConfigureAwait(false);
            onProgress?.Invoke(urls.Count, urls.Count);
            return single;
        }
        var allResults = new List<CloudTaskAddResult>(urls.Count);
        // Counts batch failures in a row; any successful batch resets it to zero.
        int consecutiveFailures = 0;
        int index = 0;
        while (index < urls.Count)
        {
            int end = Math.Min(index + AddTasksBatchSize, urls.Count);
            // Example with 250 URLs: the batches cover indices 0–99, 100–199 and 200–249, and
            // progress reports 100, 200 and then 250.
            var batch = urls.Skip(index).Take(end - index).ToList();
            try
            {
                var batchResults = await AddTasksSingleRequestAsync(batch, savePathId, ct).ConfigureAwait(false);
                allResults.AddRange(batchResults);
                consecutiveFailures = 0;
            }
            catch (ApiException e)
            {
                // A failed batch gets one result per URL, with the exception's localized message
                // and error code 0, so the results stay aligned with the input order.
                consecutiveFailures++;
                string reason = e.LocalizedMessage;
                allResults.AddRange(batch.Select(url => new CloudTaskAddResult(url, false, null, null, 0, reason)));
                // After two batch failures in a row, every URL not yet sent is marked failed with
                // the latest reason, and the method stops. With 350 URLs, if the second and third
                // batches fail, indices 300–349 are marked failed without a request, and progress
                // jumps to 350/350.
                if (consecutiveFailures >= 2)
                {
                    allResults.AddRange(
                        urls.Skip(end).Select(url => new CloudTaskAddResult(
                            url, false, null, null, 0, reason)));
                    onProgress?.Invoke(urls.Count, urls.Count);
                    return allResults;
                }
            }
            // On the last chunk, advancing by the batch size can pass the URL count. The loop
            // condition ends the loop, and Math.Min clamps the reported progress.
            index += AddTasksBatchSize;
            onProgress?.Invoke(Math.Min(index, urls.Count), urls.Count);
        }
        return allResults;
    }

    /// <summary>
    /// Sends one add_task_urls request for the given URLs and returns the server's per-URL
    /// outcomes; a top-level false state throws instead.
    /// </summary>
    private async Task<IReadOnlyList<CloudTaskAddResult>> AddTasksSingleRequestAsync(
        IReadOnlyList<string> urls,
        string savePathId,
        CancellationToken ct)
    {
        var form = new Dictionary<string, string>
        {
            ["wp_path_id"] = savePathId
        };
        // URLs go out as indexed form keys, url[0], url[1] and so on, and the results below are
        // matched back by the same position.
        for (int i = 0; i < urls.Count; i++)
        {
            form[$"url[{i}]"] = urls[i];
        }
        var decoded = Decode<AddTasksSingleResponse>(await _client.RawAsync(
            Endpoint.Post(Base, new Dictionary<string, string> { ["ac"] = "add_task_urls" }, form), ct).ConfigureAwait(false));
        if (!decoded.State)
        {
            throw ApiException.FromCode(decoded.Errcode ?? 0, decoded.ErrorMsg ?? "添加任务失败");
        }
        // An absent result array yields an empty list even though the state was true.
        var rawResults = decoded.Result ?? Array.Empty<AddTasksRawResult>();
        var results = new List<CloudTaskAddResult>(rawResults.Count);
        for (int i = 0; i < rawResults.Count; i++)
        {
            var raw = rawResults[i];
            // When the server omits an entry's URL, the input URL at the same position fills it.
            // If the server returns more entries than were sent, the URL becomes an empty string.
            string filledURL = raw.Url ?? (i < urls.Count ? urls[i] : "");
            results.Add(new CloudTaskAddResult(
                filledURL, raw.State, raw.InfoHash, raw.Name,
                raw.Errcode ?? 0, raw.ErrorMsg));
        }
        return results;
    }

    /// <summary>
    /// Asks the server to parse a torrent identified by its SHA-1 and returns its file list. The
    /// pick code is added to the form only when one is given.
    /// </summary>
    public async Task<TorrentInfo> ParseTorrentAsync(
        string sha1,
        string? pickcode = null,
        CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["sha1"] = sha1
        };
        if (!string.IsNullOrEmpty(pickcode))
        {
            form["pickcode"] = pickcode;
        }
        var decoded = Decode<ParseTorrentResponse>(await _client.RawAsync(
            Endpoint.Post(Base, new Dictionary<string, string> { ["ac"] = "torrent" }, form), ct).ConfigureAwait(false));
        if (!decoded.State)
        {
            throw ApiException.FromCode(decoded.Errcode ?? 0, decoded.ErrorMsg ?? "种子解析失败");
        }
        // A file whose wanted flag is missing counts as wanted, with the value 1.
        var files = (decoded.TorrentFilelistWeb ?? Array.Empty<RawTorrentFile>())
            .Select(raw => new TorrentFileEntry(
                raw.Path ?? "",
                raw.Size?.Value ?? 0,
                raw.Wanted?.Value ?? 1))
            .ToList();
        // When file_count is absent, the number of listed files is used instead; the total size
        // defaults to 0.
        return new TorrentInfo(
            decoded.InfoHash ?? "",
            decoded.TorrentName ?? "",
            decoded.FileCount?.Value ?? files.Count,
            decoded.FileSize?.Value ?? 0,
            files);
    }

    /// <summary>
    /// Starts a torrent task for the chosen files. wanted holds the file indices to download and is
    /// sent as one comma-separated value.
    /// </summary>
    public async Task<CloudTaskAdded> AddTorrentTaskAsync(
        string infoHash,
        IReadOnlyList<int> wanted,
        string savePathId,
        string? sha1 = null,
        string? savePath = null,
        CancellationToken ct = default)
    {
        // Example: wanted [0, 2, 5] becomes "0,2,5", and an empty list sends an empty string.
        var form = new Dictionary<string, string>
        {
            ["info_hash"] = infoHash,
            ["wanted"] = string.Join(",", wanted),
            ["wp_path_id"] = savePathId
        };
        if (!string.IsNullOrEmpty(sha1))
        {
            form["sha1"] = sha1;
        }
        // The optional save path is trimmed; a null or whitespace-only value leaves the savepath
        // field out.
        var trimmed = savePath?.Trim();
        if (!string.IsNullOrEmpty(trimmed))
        {
            form["savepath"] = trimmed;
        }
        var decoded = Decode<AddTorrentTaskResponse>(await _client.RawAsync(
            Endpoint.Post(Base, new Dictionary<string, string> { ["ac"] = "add_task_bt" }, form), ct).ConfigureAwait(false));
        if (!decoded.State)
        {
            throw ApiException.FromCode(decoded.Errcode ?? 0, decoded.ErrorMsg ?? "添加BT任务失败");
        }
        return new CloudTaskAdded(decoded.InfoHash ?? "", decoded.Name ?? "");
    }

    /// <summary>
    /// Reads the quota summary and its packages. Every missing number becomes 0, and a missing
    /// package map gives an empty list.
    /// </summary>
    public async Task<CloudQuotaInfo> QuotaInfoAsync(CancellationToken ct = default)
    {
        var decoded = Decode<QuotaInfoResponse>(await _client.RawAsync(
            Endpoint.Post(Base, new Dictionary<string, string> { ["ac"] = "get_quota_package_info" }, new Dictionary<string, string>()), ct).ConfigureAwait(false));
        // Packages arrive as a map with string keys and are ordered by each key parsed as an
        // integer, with unparsable keys sorting as 0. Example: keys "10", "2" and "x" come out as
        // "x", "2", "10".
        var packages = (decoded.Package ?? new Dictionary<string, RawQuotaPackage>())
            .OrderBy(pair => int.TryParse(pair.Key, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int key) ? key : 0)
            .Select(pair => new CloudQuotaPackage(
                pair.Value.Name ?? "",
                pair.Value.Surplus?.Value ?? 0,
                pair.Value.Used?.Value ?? 0,
                pair.Value.Count?.Value ?? 0))
            .ToList();
        int count = decoded.Count?.Value ?? 0;
        int surplus = decoded.Surplus?.Value ?? 0;
        int used = decoded.Used?.Value ?? 0;
        int maxSize = decoded.MaxSize?.Value ?? 0;
        return new CloudQuotaInfo(count, surplus, used, maxSize, packages);
    }

    /// <summary>
    /// Shared path for calls that return only a success flag. It sends the action as the ac value
    /// with the given form, throws on a false state, and otherwise completes with no result.
    /// </summary>
    private async Task PerformActionAsync(
        string action,
        IReadOnlyDictionary<string, string> form,
        CancellationToken ct)
    {
        var decoded = Decode<ActionResponse>(await _client.RawAsync(
            Endpoint.Post(Base, new Dictionary<string, string> { ["ac"] = action }, form), ct).ConfigureAwait(false));
        if (!decoded.State)
        {
            throw ApiException.FromCode(decoded.Errcode ?? 0, decoded.ErrorMsg ?? "");
        }
    }

    /// <summary>
    /// Pause, resume and retry each act on one task identified by its info hash; they differ only
    /// in the action name sent.
    /// </summary>
    public Task PauseAsync(string infoHash, CancellationToken ct = default) => PerformActionAsync(
        "pause_task",
        new Dictionary<string, string> { ["info_hash"] = infoHash },
        ct);
    public Task ResumeAsync(string infoHash, CancellationToken ct = default) => PerformActionAsync(
        "resume_task",
        new Dictionary<string, string> { ["info_hash"] = infoHash },
        ct);
    public Task RetryAsync(string infoHash, CancellationToken ct = default) => PerformActionAsync(
        "restart",
        new Dictionary<string, string> { ["info_hash"] = infoHash },
        ct);
    /// <summary>
    /// Deletes several tasks in one request. The flag field is "1" when the source files should
    /// also be removed, and "0" otherwise.
    /// </summary>
    public Task DeleteAsync(
        IReadOnlyList<string> infoHashes,
        bool deleteSourceFiles = false,
        CancellationToken ct = default)
    {
        var form = new Dictionary<string, string>
        {
            ["flag"] = deleteSourceFiles ? "1" : "0"
        };
        // Hashes go out as hash[0], hash[1] and so on; an empty list sends only the flag.
        for (int i = 0; i < infoHashes.Count; i++)
        {
            form[$"hash[{i}]"] = infoHashes[i];
        }
        return PerformActionAsync("task_del", form, ct);
    }

    /// <summary>
    /// The enum's integer value is sent as it is, so its values must match the numbers the server
    /// accepts.
    /// </summary>
    public Task ClearAsync(CloudClearFlag flag, CancellationToken ct = default) => PerformActionAsync(
        "task_clear",
        new Dictionary<string, string>
        {
            ["flag"] = ((int)flag).ToString(System.Globalization.CultureInfo.InvariantCulture)
        },
        ct);

    /// <summary>
    /// Reads remembered save folders from the save-path endpoint with a GET; limit is passed
    /// straight through as a query value.
    /// </summary>
    public async Task<IReadOnlyList<CloudSavePath>> SavePathMemoriesAsync(
        int limit = 5,
        CancellationToken ct = default)
    {
        var decoded = Decode<SavePathMemoriesResponse>(await _client.RawAsync(
            Endpoint.Get(SavePathBase, new Dictionary<string, string>
            {
                ["limit"] = limit.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }), ct).ConfigureAwait(false));
        if (!decoded.State)
        {
            // This endpoint reports failures through errno and error rather than errcode and
            // error_msg.
            throw ApiException.FromCode(decoded.Errno ?? 0, decoded.Error ?? "");
        }
        var results = new List<CloudSavePath>();
        foreach (var raw in decoded.Data ?? Array.Empty<RawSavePath>())
        {
            string? fileIDText = raw.FileId?.Value;
            // Entries without a file id are dropped, and an entry counts as selected only when
            // is_selected is exactly 1.
            if (!string.IsNullOrEmpty(fileIDText))
            {
                results.Add(new CloudSavePath(fileIDText!, raw.FileName ?? "", (raw.IsSelected?.Value ?? 0) == 1));
            }
        }
        return results;
    }
    /// <summary>
    /// Records a folder id as a remembered save path by POSTing it with no query parameters; it
    /// throws on a false state and returns nothing.
    /// </summary>
    public async Task RememberSavePathAsync(string fileId, CancellationToken ct = default)
    {
        var decoded = Decode<RememberSavePathResponse>(await _client.RawAsync(
            Endpoint.Post(SavePathBase, null, new Dictionary<string, string> { ["file_id"] = fileId }), ct).ConfigureAwait(false));
        if (!decoded.State)
        {
            throw ApiException.FromCode(decoded.Errno ?? 0, decoded.Error ?? "");
        }
    }

    /// <summary>
    /// Deserialises a response body into T. Malformed JSON and a body that is literally null both
    /// become an ApiException decoding error, so callers handle bad replies through ApiException
    /// alone.
    /// </summary>
    private static T Decode<T>(byte[] body)
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<T>(body)
                ?? throw new System.Text.Json.JsonException("响应顶层为 null");
        }
        catch (System.Text.Json.JsonException e)
        {
            throw ApiException.Decoding(e.Message);
        }
    }
    /// <summary>
    /// Wire shape of one task entry. The Flexible wrapper fields are read through their Value
    /// property, and any field may be absent; TaskListAsync supplies defaults for those.
    /// </summary>
    private sealed record RawTask(
        [property: JsonPropertyName("info_hash")] string InfoHash,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("size")] FlexibleLong? Size,
        [property: JsonPropertyName("percentDone")] FlexibleDouble? PercentDone,
        [property: JsonPropertyName("display_percent")] FlexibleDouble? DisplayPercent,
        [property: JsonPropertyName("rateDownload")] FlexibleLong? RateDownload,
        [property: JsonPropertyName("add_time")] FlexibleLong? AddTime,
        [property: JsonPropertyName("status")] FlexibleInt? Status,
        [property: JsonPropertyName("display_status")] string? DisplayStatus,
        [property: JsonPropertyName("status_text")] string? StatusText,
        [property: JsonPropertyName("available_actions")] IReadOnlyList<string>? AvailableActions,
        [property: JsonPropertyName("file_id")] FlexibleId? FileId,
        [property: JsonPropertyName("pick_code")] string? PickCode,
        [property: JsonPropertyName("url")] string? Url,
        [property: JsonPropertyName("file_icon")] string? FileIcon,
        [property: JsonPropertyName("file_category")] FlexibleInt? FileCategory,
        [property: JsonPropertyName("wp_path_id")] FlexibleId? WpPathId);

    /// <summary>
    /// Only this response declares state as nullable, which is why TaskListAsync compares it with
    /// false instead of negating it.
    /// </summary>
    private sealed record TaskListResponse(
        [property: JsonPropertyName("state")] bool? State,
        [property: JsonPropertyName("error_msg")] string? ErrorMsg,
        [property: JsonPropertyName("errcode")] int? Errcode,
        [property: JsonPropertyName("page")] FlexibleInt? Page,
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("page_count")] FlexibleInt? PageCount,
        [property: JsonPropertyName("quota")] FlexibleInt? Quota,
        [property: JsonPropertyName("total")] FlexibleInt? Total,
        [property: JsonPropertyName("tasks")] IReadOnlyList<RawTask>? Tasks);

    private sealed record TaskCountsResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error_msg")] string? ErrorMsg,
        [property: JsonPropertyName("errcode")] int? Errcode,
        [property: JsonPropertyName("total_count")] FlexibleInt? TotalCount,
        [property: JsonPropertyName("failed_count")] FlexibleInt? FailedCount,
        [property: JsonPropertyName("finished_count")] FlexibleInt? FinishedCount,
        [property: JsonPropertyName("downloading_count")] FlexibleInt? DownloadingCount);

    private sealed record AddTaskResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error_msg")] string? ErrorMsg,
        [property: JsonPropertyName("errcode")] int? Errcode,
        [property: JsonPropertyName("errno")] int? Errno,
        [property: JsonPropertyName("info_hash")] string? InfoHash,
        [property: JsonPropertyName("name")] string? Name);

    /// <summary>
    /// The top-level state covers the whole request, while each entry in result carries its own
    /// state, code and message.
    /// </summary>
    private sealed record AddTasksSingleResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error_msg")] string? ErrorMsg,
        [property: JsonPropertyName("errcode")] int? Errcode,
        [property: JsonPropertyName("result")] IReadOnlyList<AddTasksRawResult>? Result);

    private sealed record AddTasksRawResult(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error_msg")] string? ErrorMsg,
        [property: JsonPropertyName("errcode")] int? Errcode,
        [property: JsonPropertyName("info_hash")] string? InfoHash,
        [property: JsonPropertyName("name")] string? Name,
        [property: JsonPropertyName("url")] string? Url);

    private sealed record RawTorrentFile(
        [property: JsonPropertyName("size")] FlexibleLong? Size,
        [property: JsonPropertyName("path")] string? Path,
        [property: JsonPropertyName("wanted")] FlexibleInt? Wanted);

    private sealed record ParseTorrentResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error_msg")] string? ErrorMsg,
        [property: JsonPropertyName("errcode")] int? Errcode,
        [property: JsonPropertyName("info_hash")] string? InfoHash,
        [property: JsonPropertyName("torrent_name")] string? TorrentName,
        [property: JsonPropertyName("file_count")] FlexibleInt? FileCount,
        [property: JsonPropertyName("file_size")] FlexibleLong? FileSize,
        [property: JsonPropertyName("torrent_filelist_web")] IReadOnlyList<RawTorrentFile>? TorrentFilelistWeb);

    private sealed record AddTorrentTaskResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error_msg")] string? ErrorMsg,
        [property: JsonPropertyName("errcode")] int? Errcode,
        [property: JsonPropertyName("info_hash")] string? InfoHash,
        [property: JsonPropertyName("name")] string? Name);

    private sealed record RawQuotaPackage(
        [property: JsonPropertyName("surplus")] FlexibleInt? Surplus,
        [property: JsonPropertyName("used")] FlexibleInt? Used,
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("name")] string? Name);

    /// <summary>
    /// package maps string keys to package records; QuotaInfoAsync sorts them by the numeric value
    /// of those keys.
    /// </summary>
    private sealed record QuotaInfoResponse(
        [property: JsonPropertyName("package")] IReadOnlyDictionary<string, RawQuotaPackage>? Package,
        [property: JsonPropertyName("count")] FlexibleInt? Count,
        [property: JsonPropertyName("surplus")] FlexibleInt? Surplus,
        [property: JsonPropertyName("max_size")] FlexibleInt? MaxSize,
        [property: JsonPropertyName("used")] FlexibleInt? Used);

    private sealed record ActionResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error_msg")] string? ErrorMsg,
        [property: JsonPropertyName("errcode")] int? Errcode);

    private sealed record RawSavePath(
        [property: JsonPropertyName("file_id")] FlexibleId? FileId,
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("is_selected")] FlexibleInt? IsSelected);

    private sealed record SavePathMemoriesResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errno")] int? Errno,
        [property: JsonPropertyName("data")] IReadOnlyList<RawSavePath>? Data);

    private sealed record RememberSavePathResponse(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errno")] int? Errno);

}
