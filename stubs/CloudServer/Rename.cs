// Stand-in for the service's batch rename (API host "webapi", batch_rename/*): a session holds the
// chosen files; rules (the form's func_list) give each a new name for preview; saving renames the
// files and keeps a rename history; saved rule combinations are kept per account. Music, image and add-time
// rules compose names from tokens (rename_str) over the listen library's entry or the file name, the stored
// EXIF shot time or the file's times; a CSV rule reads "old,new" rows from the uploaded file.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CloudServer;

public sealed record RenameHistory(long FileId, string NewName, string OldName, bool IsDir, DateTimeOffset Time);

public sealed record RenameRuleSet(long Id, string Name, string Rules)
{
    public string Name { get; set; } = Name;
}

public sealed partial class Account
{
    public Dictionary<string, List<(long Id, string Name, bool Ignored)>> RenameSessions { get; } = [];
    public List<RenameHistory> RenameHistory { get; } = [];
    public List<RenameRuleSet> RenameRules { get; } = [];
}

public static class BatchRename
{
    public static void Map(Action<string, string, Func<HttpContext, Account, Dictionary<string, string>, IResult>> route)
    {
        route("POST", "batch_rename/set_names", (_, a, args) =>
        {
            var rows = new List<(long, string, bool)>();
            for (var i = 0; args.TryGetValue($"files[{i}][file_id]", out var id); i++)
                rows.Add((long.Parse(id), args.Arg($"files[{i}][new_name]"), args.Arg($"files[{i}][ignore]") == "1"));
            var reqId = "rq" + State.RandomHex(6);
            a.RenameSessions[reqId] = rows;
            return Api.Ok(new { req_id = reqId });
        });
        route("POST", "batch_rename/reset_names", Preview);
        route("POST", "batch_rename/clean_names", (_, a, args) => { a.RenameSessions.Remove(args.Arg("req_id")); return Api.Ok(); });
        route("POST", "batch_rename/save", Save);
        route("POST", "batch_rename/history", (_, a, args) =>
        {
            var ids = args.Arg("file_ids").Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            var rows = a.RenameHistory.Where(h => ids.Count == 0 || ids.Contains(h.FileId.ToString())).OrderByDescending(h => h.Time).ToList();
            int offset = int.TryParse(args.Arg("offset"), out var o) ? o : 0, limit = int.TryParse(args.Arg("limit"), out var l) ? l : 100;
            return Api.Ok(new
            {
                total = rows.Count,
                list = rows.Skip(offset).Take(limit).Select(h => new
                {
                    file_id = h.FileId.ToString(), file_name = h.NewName, file_old_name = h.OldName, file_category = h.IsDir ? "0" : "1",
                    file_ico = h.IsDir ? "" : Path.GetExtension(h.NewName).TrimStart('.'), create_time = h.Time.ToUnixTimeSeconds().ToString(),
                }),
            });
        });
        route("GET", "batch_rename/rules", (_, a, args) =>
        {
            object Row(RenameRuleSet r) => new { id = r.Id, rule_name = r.Name, rules = r.Rules };
            if (args.GetValueOrDefault("id") is not { } id) return Api.Ok(a.RenameRules.Select(Row));
            return a.RenameRules.FirstOrDefault(r => r.Id.ToString() == id) is { } rule ? Api.Ok(Row(rule)) : Files.Missing();
        });
        route("POST", "batch_rename/rules", (_, a, args) =>
        {
            var rule = a.RenameRules.FirstOrDefault(r => r.Id.ToString() == args.Arg("id"));
            switch (args.Arg("op"))
            {
                case "add": a.RenameRules.Add(new RenameRuleSet(State.NextId(), args.Arg("rule_name"), args.Arg("rules"))); break;
                case "edit" when rule is not null: rule.Name = args.Arg("rule_name"); break;
                case "delete" when rule is not null: a.RenameRules.Remove(rule); break;
                default: return Files.Missing();
            }
            return Api.Ok();
        });
    }

    private static IResult Preview(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (!a.RenameSessions.TryGetValue(args.Arg("req_id"), out var rows)) return Results.Json(new { state = false, errno = 90002, error = "会话已失效", data = Array.Empty<object>() });
        var rules = new List<(string Name, Dictionary<string, string> Config)>();
        for (var i = 0; args.TryGetValue($"func_list[{i}][name]", out var name); i++)
        {
            var prefix = $"func_list[{i}][config][";
            rules.Add((name, args.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).ToDictionary(kv => kv.Key[prefix.Length..^1], kv => kv.Value)));
        }
        var data = new List<object>();
        for (var index = 0; index < rows.Count; index++)
        {
            var (id, fixedName, ignored) = rows[index];
            if (ignored || a.Nodes.FirstOrDefault(n => n.Id == id) is not { } node) continue;
            var name = node.Name;
            foreach (var (rule, config) in rules) name = Apply(a, node, name, rule, config, index);
            data.Add(new { file_id = id.ToString(), file_name = name });
        }
        return Results.Json(new { state = true, errno = 0, error = "", data });
    }

    /// <summary>Applies one rule to the name's stem (the extension stays).</summary>
    private static string Apply(Account a, Node node, string name, string rule, Dictionary<string, string> c, int index)
    {
        var ext = node.IsDir ? "" : Path.GetExtension(name);
        var stem = name[..^ext.Length];
        string Get(string key) => c.GetValueOrDefault(key) ?? "";
        int Int(string key, int def) => int.TryParse(Get(key), out var v) ? v : def;
        if (rule == "csv") return CsvNames(a, Get("file_pick_code")).GetValueOrDefault(node.Name) ?? name;
        var type = ext.TrimStart('.').ToUpperInvariant();
        var shot = DateTime.TryParseExact(Files.ExifTags(node.Data ?? []).GetValueOrDefault("Photo.DateTimeOriginal"), "yyyy:MM:dd HH:mm:ss",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : node.Created.LocalDateTime;
        stem = rule switch
        {
            "findAndReplace" when Get("findStr").Length > 0 => new Regex(Regex.Escape(Get("findStr")), Get("ignore") is "true" or "1" ? RegexOptions.IgnoreCase : RegexOptions.None)
                .Replace(stem, Get("replaceStr").Replace("$", "$$"), Get("findFirst") is "true" or "1" ? 1 : -1),
            "addStr" => Int("pos", 1) == 1 ? Get("str") + stem : stem + Get("str"),
            "delStr" when c.ContainsKey("startPosition") => DeleteRange(stem, Int("startPosition", 1), Int("endPosition", 1)),
            "delStr" when Get("delStr").Length > 0 => Get("delFirst") == "1" ? ReplaceFirst(stem, Get("delStr")) : stem.Replace(Get("delStr"), ""),
            "resetAllFileName" => Get("fileName") + (index + Int("startSerial", 1)).ToString(CultureInfo.InvariantCulture).PadLeft(Int("serialLen", 1), '0'),
            "capsLook" => Get("func") switch { "1" => stem.ToUpperInvariant(), "2" => stem.ToLowerInvariant(), _ => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(stem.ToLowerInvariant()) },
            "addParent" => a.Nodes.FirstOrDefault(n => n.Id == node.ParentId)?.Name is { } parent ? (Int("position", 1) == 1 ? parent + "_" + stem : stem + "_" + parent) : stem,
            "audio" when Files.TypeExts["3"].Contains(type.ToLowerInvariant()) => Compose(Get("rename_str"), Music(a, node, stem, type)),
            "image" when Files.TypeExts["2"].Contains(type.ToLowerInvariant()) => Compose(Get("rename_str"), new() { ["原文件名"] = stem, ["时间"] = Stamp(shot), ["类型"] = type }),
            "addTime" => Compose(Get("rename_str"), new()
            {
                ["原文件名"] = stem, ["时间"] = Stamp((Int("type", 1) switch { 1 => node.Created, 2 => node.Modified, _ => State.Now }).LocalDateTime),
            }),
            _ => stem,
        };
        return stem + ext;
    }

    private static string Stamp(DateTime t) => t.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);

    /// <summary>The tokens of rename_str (the client strips its commas) joined by "_"; a token without a value drops out.</summary>
    private static string Compose(string tokens, Dictionary<string, string?> values) =>
        string.Join("_", Regex.Matches(tokens, string.Join('|', values.Keys)).Select(m => values[m.Value]).Where(v => !string.IsNullOrEmpty(v))) is { Length: > 0 } s ? s : values["原文件名"]!;

    /// <summary>A song's tags from its listen-library entry (title, first person, the collection relating it, release date),
    /// else from an "artist - title" file name.</summary>
    private static Dictionary<string, string?> Music(Account a, Node node, string stem, string type)
    {
        var lib = a.Libraries[1].Entries;
        var entry = lib.FirstOrDefault(e => !e.IsCollection && e.Files.Contains(node.Id));
        var parts = (entry?.Title ?? stem).Split(" - ", 2);
        return new()
        {
            ["原文件名"] = stem, ["歌名"] = parts[^1], ["艺术家"] = entry?.People.FirstOrDefault().Value ?? (parts.Length > 1 ? parts[0] : null),
            ["专辑"] = entry is null ? null : lib.FirstOrDefault(e => e.Children.Contains(entry.Id))?.Title, ["时间"] = entry?.ReleaseDate, ["类型"] = type,
        };
    }

    /// <summary>The "old name,new name" rows of the uploaded CSV file (quoted cells as the client's template writes them).</summary>
    private static Dictionary<string, string> CsvNames(Account a, string pickCode)
    {
        var rows = new Dictionary<string, string>();
        var text = a.Nodes.FirstOrDefault(n => !n.Deleted && n.PickCode == pickCode)?.Data is { } d ? Encoding.UTF8.GetString(d).TrimStart('\uFEFF') : "";
        foreach (var line in text.Split('\n'))
        {
            var cells = Regex.Matches(line.TrimEnd('\r'), "(?<=^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)").Select(m => m.Value.StartsWith('"') ? m.Value[1..^1].Replace("\"\"", "\"") : m.Value).ToList();
            if (cells.Count > 1 && cells[1].Trim().Length > 0) rows.TryAdd(cells[0], cells[1].Trim());
        }
        return rows;
    }

    private static string ReplaceFirst(string s, string what) => s.IndexOf(what, StringComparison.Ordinal) is var i and >= 0 ? s.Remove(i, what.Length) : s;

    /// <summary>Deletes characters start..end (1-based, inclusive) when they lie in the name.</summary>
    private static string DeleteRange(string s, int start, int end)
    {
        int from = Math.Clamp(Math.Min(start, end) - 1, 0, s.Length), to = Math.Clamp(Math.Max(start, end), 0, s.Length);
        return s.Remove(from, to - from);
    }

    private static IResult Save(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        foreach (var (key, name) in args.Where(kv => kv.Key.StartsWith("files_new_name[", StringComparison.Ordinal)))
        {
            if (a.Nodes.FirstOrDefault(n => n.Id.ToString() == key[15..^1] && !n.Deleted) is not { } n) return Files.Missing();
            if (name.Trim().Length == 0 || n.Name == name) continue;
            a.RenameHistory.Add(new RenameHistory(n.Id, name, n.Name, n.IsDir, State.Now));
            RecentOps.Record(a, "rename", n, n.Name);
            n.Name = name;
            n.Modified = State.Now;
        }
        return Api.Ok();
    }
}
