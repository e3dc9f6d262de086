/*
 * Lists the folders and files under a pick code by calling two paged GET endpoints through the
 * shared ApiClient. AllFoldersAsync loops over every page itself and gathers the root fid and all
 * folder entries into one FolderTree. FilesPageAsync fetches a single page, so the caller has to
 * step through the pages. Both methods go through FetchAsync, which builds the query, deserializes
 * the body and turns a false state into an ApiException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Transfer;

/// <summary>
/// 文件夹下载（files 域）：按 pickcode 遍历文件夹及其文件。端点在 <c>files</c> 域、GET，经 <see cref="ApiClient"/> 发送。
/// <para>遍历用 <c>downfolders</c> 逐页取 <c>data.root.fid</c> (Fid) + <c>data.list[]</c>（每项 fid/fn/pid）组 <see cref="DownFolder"/>，
/// 循环至 <c>has_next_page</c> 为假；root 缺 fid → <see cref="ApiException.Decoding"/>。
/// 文件列表 <c>downfiles</c> 按页取，组 <see cref="DownFile"/>。</para>
/// </summary>
public sealed class FolderDownloadService
{
    // downfolders/downfiles 都在 https://webapi.115.com/files/ 下。
    private Zalbelor.Net.Networking.ApiClient apiClient;

    public FolderDownloadService(Zalbelor.Net.Networking.ApiClient client)
    {
        // The client is stored as given and is only used when a request is sent.
        this.apiClient = client;
    }

    /// <summary>逐页取 pickcode 下的全部文件夹，返回根 fid 与所有文件夹项（fid, 名称, 父 id）。</summary>
    public async Task<FolderTree> AllFoldersAsync(string pickCode, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pickCode);
        // Pages start at 1. If no page carries a root object, root stays at its initial value.
        var page = 1;
        var root = string.Empty;
        var folders = new List<DownFolder>();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // The folder walk always asks for 5000 entries per page and has no way to change that.
            var resp = await FetchAsync("downfolders", pickCode, page, 5000, ct).ConfigureAwait(false);
            var rt = resp.Data?.Root;
            if (rt is not null)
            {
                // A root with a null or empty fid aborts the whole walk. When several pages carry
                // a root, the last one wins.
                if (!rt.Fid.HasValue || string.IsNullOrEmpty(rt.Fid.Value.Value))
                {
                    throw ApiException.Decoding("文件夹下载响应的 root 缺少 fid");
                }

                root = rt.Fid.Value.Value;
            }

            // A missing list is treated as an empty page, not as an error, so paging can still
            // continue.
            foreach (var e in resp.Data?.List ?? [])
            {
                // An entry missing fid, fn or pid is dropped silently, so the tree can hold fewer
                // folders than the server listed.
                if (!e.Fid.HasValue || e.Fn is null || !e.Pid.HasValue)
                {
                    continue; // 缺字段的项跳过
                }

                folders.Add(new DownFolder(((Zalbelor.Net.Networking.Json.FlexibleId)e.Fid).Value, e.Fn, ((Zalbelor.Net.Networking.Json.FlexibleId)e.Pid).Value));
            }

            // A null or false has_next_page stops the loop. For example, if pages 1 and 2 report
            // true and page 3 reports false, three requests are made.
            if (resp.Data?.HasNextPage != true)
            {
                break;
            }

            page++;
        }
        return new FolderTree(root, folders);
    }

    /// <summary>取一页文件项：<c>pid</c>、<c>pc</c>、<c>fs</c>（字节大小，缺省为 0）与 sha1（依次取 sha / sha1 / file_sha1）；
    /// 缺 pc 或 pid 的项跳过。返回该页文件与是否还有下一页。</summary>
    public async Task<(IReadOnlyList<DownFile> Files, bool HasNextPage)> FilesPageAsync(string pickCode, int page, int perPage = 5000, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(pickCode);
        var resp = await FetchAsync("downfiles", pickCode, page, perPage, ct).ConfigureAwait(false);
        var list = new List<DownFile>();
        foreach (var e in resp.Data?.List ?? [])
        {
            if (e.Pc is null || e.Pid is null)
            {
                continue;
            }
            // A missing fs becomes size 0. The hash is taken from sha, then sha1, then file_sha1,
            // and is null if all three are absent.
            list.Add(new DownFile(((Zalbelor.Net.Networking.Json.FlexibleId)e.Pid).Value, e.Pc, (e.Fs is not null ? ((Zalbelor.Net.Networking.Json.FlexibleLong)e.Fs).Value : 0), e.Sha ?? e.Sha1 ?? e.FileSha1));
        }
        // A missing has_next_page counts as the last page.
        return (list, resp.Data?.HasNextPage == true);
    }

    /// <summary>发一次请求并校验 state；解析失败抛解码错误，state 为假按 errno 抛 ApiException。</summary>
    private async Task<ResponseDto> FetchAsync(string endpoint, string pickCode, int page, int perPage, CancellationToken ct)
    {
        // Numbers are formatted with the invariant culture so the query never contains
        // locale-specific digits or separators.
        var query = new Dictionary<string, string>
        {
            ["pickcode"] = pickCode,
            ["page"] = page.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["per_page"] = perPage.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        var bytes = await this.apiClient.RawAsync(Endpoint.Get("https://webapi.115.com/files/" + endpoint, query), ct).ConfigureAwait(false);
        ResponseDto resp;
        try
        {
            // A body of JSON null is mapped to JsonException so that it gets the same Decoding
            // error as malformed JSON.
            resp = JsonSerializer.Deserialize<ResponseDto>(bytes) ?? throw new JsonException("响应根为 null");
        }
        catch (JsonException je)
        {
            throw ApiException.Decoding(je.Message);
        }
        if (!resp.State)
        {
            // A missing errno is passed as 0. The message prefers msg, then error, then an empty
            // string.
            throw ApiException.FromCode(resp.Errno ?? 0, resp.Msg ?? resp.Error ?? string.Empty);
        }
        return resp;
    }

    /// <summary>
    /// All fields except state are nullable, so absent keys deserialize as null instead of failing.
    /// </summary>
    private sealed record ResponseDto(
        [property: JsonPropertyName("state")] bool State,
        [property: JsonPropertyName("msg")] string? Msg,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("errno")] int? Errno,
        [property: JsonPropertyName("data")] DataBoxDto? Data);

    private sealed record DataBoxDto(
        [property: JsonPropertyName("root")] RootDto? Root,
        [property: JsonPropertyName("list")] IReadOnlyList<EntryDto>? List,
        [property: JsonPropertyName("has_next_page")] bool? HasNextPage);

    private sealed record RootDto(
        [property: JsonPropertyName("fid")] Zalbelor.Net.Networking.Json.FlexibleId? Fid,
        [property: JsonPropertyName("fn")] string? Fn);

    /// <summary>
    /// One record covers both endpoints: folder pages use fid/fn/pid, and file pages use pid/pc/fs
    /// and the hash keys.
    /// </summary>
    private sealed record EntryDto(
        [property: JsonPropertyName("fid")] Zalbelor.Net.Networking.Json.FlexibleId? Fid,
        [property: JsonPropertyName("fn")] string? Fn,
        [property: JsonPropertyName("pid")] Zalbelor.Net.Networking.Json.FlexibleId? Pid,
        [property: JsonPropertyName("pc")] string? Pc,
        [property: JsonPropertyName("fs")] Zalbelor.Net.Networking.Json.FlexibleLong? Fs,
        [property: JsonPropertyName("sha")] string? Sha = null,
        [property: JsonPropertyName("sha1")] string? Sha1 = null,
        [property: JsonPropertyName("file_sha1")] string? FileSha1 = null);
}
