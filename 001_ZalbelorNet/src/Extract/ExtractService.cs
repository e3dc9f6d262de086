/*
 * Wraps the cloud archive-extraction endpoints under one base URL built from the first own domain.
 * Push asks the server to open an archive identified by its pick code, and status polls that
 * request. Info pages through the archive's listing, add starts extracting chosen entries into a
 * folder, add_status polls that task, and cancel stops it. Each call goes through the shared
 * ApiClient and decodes into a private record whose numeric fields are nullable flexible types, so
 * a missing number falls back to a default rather than failing. The id returned by AddToCloudAsync
 * is the key for AddStatusAsync and CancelAddAsync.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Networking.Json;

namespace Zalbelor.Net.Extract;

/// <summary>云端解压：推送解压、查询状态、浏览压缩包内容、解压到网盘与取消。</summary>
public sealed class ExtractService
{
    private static readonly string Api = $"https://webapi.{InsecureRedirectUpgrade.OwnDomains[0]}/files/extract";
    private readonly ApiClient _client;

    public ExtractService(ApiClient client) => _client = client ?? throw new ArgumentNullException(nameof(client));

    /// <summary>Asks the server to unpack the archive (with its password, if any); returns the status then.</summary>
    public async Task<UnzipStatus> PushExtractAsync(string pickCode, string? secret, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string> { ["pick_code"] = pickCode };
        if (!string.IsNullOrEmpty(secret)) form["secret"] = secret;
        // A missing unzip_status is passed to FromCode as -1.
        var data = await _client.SendAsync<StatusData>(Endpoint.Post(Api + "/push", form: form), ct).ConfigureAwait(false);
        return UnzipStatusCode.FromCode(data.Status?.Value ?? -1);
    }

    public async Task<(UnzipStatus Status, int Percent)> ExtractStatusAsync(string pickCode, CancellationToken ct = default)
    {
        var data = await _client.SendAsync<StatusData>(Endpoint.Get(Api + "/status", new Dictionary<string, string> { ["pick_code"] = pickCode }), ct).ConfigureAwait(false);
        return (UnzipStatusCode.FromCode(data.Status?.Value ?? -1), data.Percent?.Value ?? 0);
    }

    /// <summary>One page of the entries under <paramref name="path"/> inside the archive.</summary>
    public async Task<ExtractInfoPage> ExtractInfoAsync(string pickCode, int limit, string marker, string? path, string? secret, CancellationToken ct = default)
    {
        // A null marker and a null path are sent as empty strings; a password is added only when
        // one is given.
        var query = new Dictionary<string, string>
        {
            ["pick_code"] = pickCode,
            ["limit"] = limit.ToString(CultureInfo.InvariantCulture),
            ["next_marker"] = marker ?? "",
            ["paths"] = path ?? "",
        };
        if (!string.IsNullOrEmpty(secret)) query["secret"] = secret;
        var data = await _client.SendAsync<InfoData>(Endpoint.Get(Api + "/info", query), ct).ConfigureAwait(false);
        // A missing size reads as 0, and the last ExtractEntry argument is true only when
        // file_category is present and equals 0.
        var list = (data.List ?? []).Select(e => new ExtractEntry(e.FileName ?? "", e.Size?.Value ?? 0, e.Ico ?? "", e.FileCategory?.Value == 0)).ToList();
        string next = data.NextMarker ?? "";
        // HasMore is true exactly when next_marker is nonempty; that marker is what the caller
        // passes back as marker to get the next page. Path names that are empty are left out.
        return new ExtractInfoPage(list, next.Length > 0, next, (data.Paths ?? []).Select(p => p.FileName ?? "").Where(n => n.Length > 0).ToList());
    }

    /// <summary>Unpacks the chosen files and folders (under <paramref name="paths"/> in the archive) into folder
    /// <paramref name="toPid"/>; returns the task id.</summary>
    public async Task<string> AddToCloudAsync(string pickCode, IReadOnlyList<string> files, IReadOnlyList<string> folders,
        string toPid, string paths, CancellationToken ct = default)
    {
        var form = new Dictionary<string, string> { ["pick_code"] = pickCode, ["to_pid"] = toPid, ["paths"] = paths };
        // Selections go out as indexed form keys, extract_file[0], extract_file[1] and so on; an
        // empty list sends no key.
        for (int i = 0; i < files.Count; i++) form[$"extract_file[{i}]"] = files[i];
        for (int i = 0; i < folders.Count; i++) form[$"extract_dir[{i}]"] = folders[i];
        var data = await _client.SendAsync<AddData>(Endpoint.Post(Api + "/add", form: form), ct).ConfigureAwait(false);
        return data.ExtractId.Value;
    }

    /// <summary>Progress of an add task in percent (100 = done).</summary>
    public async Task<int> AddStatusAsync(string extractId, CancellationToken ct = default)
    {
        var data = await _client.SendAsync<StatusData>(Endpoint.Get(Api + "/add_status", new Dictionary<string, string> { ["extract_id"] = extractId }), ct).ConfigureAwait(false);
        // A missing percent reads as 0.
        return data.Percent?.Value ?? 0;
    }

    /// <summary>
    /// Only the reply envelope is read and its state checked, since cancel returns no data to
    /// decode.
    /// </summary>
    public async Task CancelAddAsync(string extractId, CancellationToken ct = default) =>
        (await _client.EnvelopeAsync<EmptyData>(Endpoint.Post(Api + "/cancel", form: new Dictionary<string, string> { ["extract_id"] = extractId }), ct).ConfigureAwait(false)).CheckState();

    /// <summary>
    /// Shared by the push, status and add_status replies; each method reads only the fields it
    /// needs.
    /// </summary>
    private sealed record StatusData(
        [property: JsonPropertyName("unzip_status")] FlexibleInt? Status,
        [property: JsonPropertyName("percent")] FlexibleInt? Percent);

    private sealed record RawEntry(
        [property: JsonPropertyName("file_name")] string? FileName,
        [property: JsonPropertyName("size")] FlexibleLong? Size,
        [property: JsonPropertyName("ico")] string? Ico,
        [property: JsonPropertyName("file_category")] FlexibleInt? FileCategory);

    /// <summary>
    /// The paths list reuses RawEntry, but only FileName is read from it.
    /// </summary>
    private sealed record InfoData(
        [property: JsonPropertyName("list")] IReadOnlyList<RawEntry>? List,
        [property: JsonPropertyName("next_marker")] string? NextMarker,
        [property: JsonPropertyName("paths")] IReadOnlyList<RawEntry>? Paths);

    private sealed record AddData([property: JsonPropertyName("extract_id")] FlexibleString ExtractId);
}
