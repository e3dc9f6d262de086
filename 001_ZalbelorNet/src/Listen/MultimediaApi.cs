/*
 * Holds the request plumbing and JSON readers shared by the multimedia services. GetAsync and
 * PostAsync stamp the caller's argument dictionary with ac or op and the channel, then send it
 * under one base URL plus the library name or another path. Reads return data through SendAsync,
 * while writes parse the envelope and check its state themselves. The static readers accept JSON
 * numbers or numeric strings and turn absent or null fields into null, 0, false or empty results.
 */
using System.Globalization;
using System.Text.Json;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Listen;

/// <summary>
/// 听/看两个库共用的请求与解析：GET <c>/multimedia/{listen|watch}?ac=…</c> 读，POST 同路径 <c>op=…</c> 写，
/// 关联文件走 <c>/multimedia/relate_file</c>（<c>channel</c> 区分听 1 / 看 5）。时间为 unix 秒。
/// </summary>
internal sealed class MultimediaApi(ApiClient client, string library, int channel)
{
    /// <summary>
    /// Built once from the first own domain, under the webapi host prefix.
    /// </summary>
    private static readonly string Base = $"https://webapi.{InsecureRedirectUpgrade.OwnDomains[0]}/multimedia/";
    private readonly ApiClient _client = client ?? throw new ArgumentNullException(nameof(client));

    public ApiClient Client => _client;

    /// <summary>
    /// The caller's dictionary is changed in place, and ac and channel overwrite any keys of the
    /// same name. path replaces the library segment, as relate_file does.
    /// </summary>
    public Task<JsonElement> GetAsync(string ac, Dictionary<string, string>? args, CancellationToken ct, string? path = null)
    {
        var q = args ?? [];
        q["ac"] = ac;
        q["channel"] = I(channel);
        return _client.SendAsync<JsonElement>(Endpoint.Get(Base + (path ?? library), q), ct);
    }

    /// <summary>
    /// Unlike GetAsync, this parses the envelope itself and calls CheckState on it before returning
    /// Data.
    /// </summary>
    public async Task<JsonElement> PostAsync(string op, Dictionary<string, string>? args, CancellationToken ct, string? path = null)
    {
        var form = args ?? [];
        form["op"] = op;
        form["channel"] = I(channel);
        var env = await _client.EnvelopeAsync<JsonElement>(Endpoint.Post(Base + (path ?? library), null, form), ct).ConfigureAwait(false);
        env.CheckState();
        return env.Data;
    }

    public Task<JsonElement> RelateFilesAsync(string op, int multimediaId, IEnumerable<string> fileIds, CancellationToken ct, Dictionary<string, string>? extra = null)
    {
        var form = extra ?? [];
        form["multimedia_id"] = I(multimediaId);
        // File ids are joined with commas as given; an empty list sends an empty file_ids.
        form["file_ids"] = string.Join(",", fileIds);
        return PostAsync(op, form, ct, "relate_file");
    }

    public static string I(long v) => v.ToString(CultureInfo.InvariantCulture);
    public static string Ids(IEnumerable<int> ids) => string.Join(",", ids.Select(i => I(i)));

    /// <summary>
    /// Returns null when e is not an object, when the property is missing, or when its value is
    /// JSON null, so every reader below treats those three cases alike.
    /// </summary>
    public static JsonElement? Get(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind is not JsonValueKind.Null ? v : null;

    /// <summary>
    /// Non-string values come back as raw JSON text, e.g. 12 as "12".
    /// </summary>
    public static string? Str(JsonElement e, string name) => Get(e, name) is { } v
        ? (v.ValueKind == JsonValueKind.String ? v.GetString() : v.GetRawText()) : null;

    /// <summary>
    /// Numbers go through double and are truncated, so 3.9 gives 3. Strings must parse as an
    /// integer, so "42" gives 42 but "4.2" gives null.
    /// </summary>
    public static long? Long(JsonElement e, string name) => Get(e, name) is { } v
        ? v.ValueKind == JsonValueKind.Number ? (long)v.GetDouble()
        : long.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : null
        : null;

    public static int Int(JsonElement e, string name) => (int)(Long(e, name) ?? 0);

    public static double Double(JsonElement e, string name) => Get(e, name) is { } v
        ? v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0
        : 0;

    /// <summary>
    /// JSON true counts and false does not; any other value is true only when Long reads it above
    /// 0. So 1 or "1" yields true, while 0 or the string "true" yields false.
    /// </summary>
    public static bool Bool(JsonElement e, string name) => Get(e, name) is { } v
        && (v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && Long(e, name) is > 0));

    /// <summary>
    /// Converts unix seconds to UTC; 0, negative or missing values yield null.
    /// </summary>
    public static DateTime? Time(JsonElement e, string name) =>
        Long(e, name) is long s and > 0 ? DateTimeOffset.FromUnixTimeSeconds(s).UtcDateTime : null;

    public static Uri? Url(JsonElement e, string name) =>
        Uri.TryCreate(Str(e, name), UriKind.Absolute, out var u) ? u : null;

    /// <summary>
    /// Prefers the named array property and falls back to e itself when e is an array, so both
    /// {"list":[…]} and a bare […] work; anything else yields nothing.
    /// </summary>
    public static IEnumerable<JsonElement> List(JsonElement e, string name = "list") =>
        Get(e, name) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : e.ValueKind == JsonValueKind.Array ? e.EnumerateArray() : [];

    /// <summary>一页条目：<c>list</c> 的每行交给 <paramref name="row"/>，总数取 <c>count</c>。</summary>
    public static (List<T> Items, int Count) Page<T>(JsonElement e, Func<JsonElement, T> row)
    {
        var items = List(e).Select(row).ToList();
        // With no count field the total is the row count, e.g. 3 rows and no count give 3.
        return (items, Get(e, "count") is null ? items.Count : Int(e, "count"));
    }

    /// <summary>写入实体的公共字段（<c>multimedia/…</c> 的 <c>op=save</c>）。</summary>
    public static Dictionary<string, string> EditForm(int? id, int parentId, string title, string? description, string? country,
        string? language, string? releaseDate, string? cover, IEnumerable<int> typeIds, IEnumerable<(int, string)> people,
        IEnumerable<(int, double)> ratings, long? duration, int? enableCover, (string, string, string, string)? extra)
    {
        // These five fields are always sent; people and ratings become JSON arrays such as
        // [{"related_id":2,"value":"X"}].
        var form = new Dictionary<string, string>
        {
            ["parent_id"] = I(parentId),
            ["title"] = title,
            ["type_ids"] = Ids(typeIds),
            ["related_people"] = JsonSerializer.Serialize(people.Select(p => new Dictionary<string, object> { ["related_id"] = p.Item1, ["value"] = p.Item2 })),
            ["ratings"] = JsonSerializer.Serialize(ratings.Select(r => new Dictionary<string, object> { ["rating_type"] = r.Item1, ["rating_value"] = r.Item2 })),
        };
        // Without a positive id no multimedia_id is sent, which saves a new entry.
        if (id is > 0) form["multimedia_id"] = I(id.Value);
        // Opt skips only null, so an empty string is still sent.
        void Opt(string key, string? value) { if (value != null) form[key] = value; }
        Opt("description", description);
        Opt("country", country);
        Opt("language", language);
        Opt("release_date", releaseDate);
        Opt("cover", cover);
        Opt("duration", duration?.ToString(CultureInfo.InvariantCulture));
        Opt("enable_cover", enableCover?.ToString(CultureInfo.InvariantCulture));
        if (extra is var (v, t, tr, s))
            form["extra"] = JsonSerializer.Serialize(new { version = v, timbre = t, track = tr, scene = s });
        return form;
    }

    public static Dictionary<string, string> Paging(int limit, int offset) => new() { ["limit"] = I(limit), ["offset"] = I(offset) };
}
