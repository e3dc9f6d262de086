// Stands in for the ebook reader's part of the web API: /multimedia/book_reader (the book's file info,
// reading progress, bookmarks/highlights/notes with paging, keyword filter and position queries, note
// text, search history) kept per account and pick code, and /files/doc_behavior (marks a document opened).
// Locators are stored as the client sent them; position queries match stored locators by scope and range.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudServer;

public static class Ebook
{
    private sealed class Book
    {
        public JsonObject? Progress;
        public readonly List<JsonObject> Annotations = [];
        public readonly Dictionary<string, string> NoteContent = [];
        public readonly List<JsonObject> History = [];
        public long LastOpen;
    }

    private static readonly Dictionary<(long, string), Book> Books = [];

    public static void Map(WebApplication app)
    {
        app.MapGet("/webapi/multimedia/book_reader", Task<IResult> (HttpContext ctx) => Handle(ctx, Read));
        app.MapPost("/webapi/multimedia/book_reader", Task<IResult> (HttpContext ctx) => Handle(ctx, Write));
        app.MapPost("/webapi/files/doc_behavior", Task<IResult> (HttpContext ctx) => Handle(ctx, (a, args) =>
        {
            if (File(a, args.Arg("pickcode")) is null) return Api.Fail(70005, "文件不存在");
            BookOf(a, args.Arg("pickcode")).LastOpen = Ms();
            return Api.Ok();
        }));
    }

    private static async Task<IResult> Handle(HttpContext ctx, Func<Account, Dictionary<string, string>, IResult> handler)
    {
        var args = await Api.Args(ctx);
        lock (State.Gate) return State.User(ctx, out var error) is { } a ? handler(a, args) : error;
    }

    private static Node? File(Account a, string pickCode) =>
        a.Nodes.FirstOrDefault(n => !n.IsDir && !n.Deleted && n.PickCode == pickCode && pickCode.Length > 0);

    private static Book BookOf(Account a, string pickCode)
    {
        if (!Books.TryGetValue((a.UserId, pickCode), out var book)) Books[(a.UserId, pickCode)] = book = new Book();
        return book;
    }

    private static long Ms() => State.Now.ToUnixTimeMilliseconds();

    private static IResult Read(Account a, Dictionary<string, string> q)
    {
        if (File(a, q.Arg("pick_code")) is not { } node) return Api.Fail(70005, "文件不存在");
        var book = BookOf(a, node.PickCode);
        switch (q.Arg("section"))
        {
            case "all":
                book.LastOpen = Ms();
                return Api.Ok(new JsonObject
                {
                    ["file"] = FileInfo(a, node, book),
                    ["progress"] = book.Progress?.DeepClone(),
                    ["bookmarks"] = Page(book, "bookmark", "", 0, 100),
                    ["highlights"] = Page(book, "highlight", "", 0, 100),
                    ["notes"] = Page(book, "note", "", 0, 100),
                    ["search_history"] = new JsonArray([.. book.History.Select(h => h.DeepClone())]),
                });
            case "annotation":
                return Api.Ok(Page(book, q.Arg("type"), q.Arg("keyword"), int.TryParse(q.Arg("cursor"), out var c) ? c : 0,
                    int.TryParse(q.Arg("limit"), out var l) ? Math.Clamp(l, 1, 100) : 100));
            case "position":
                JsonNode? positions;
                try { positions = JsonNode.Parse(q.Arg("positions")); } catch (JsonException) { positions = null; }
                if (positions is not JsonArray list) return Api.Fail(990002, "参数错误");
                return Api.Ok(new JsonObject { ["positions"] = new JsonArray([.. list.Select(p => Position(book, p as JsonObject))]) });
            case "note_detail":
                if (book.Annotations.FirstOrDefault(x => (string?)x["id"] == q.Arg("annotation_id")) is not { } note)
                    return Api.Fail(710108, "标注不存在");
                var detail = (JsonObject)note.DeepClone();
                detail["content"] = book.NoteContent.GetValueOrDefault(q.Arg("annotation_id"), "");
                return Api.Ok(detail);
        }
        return Api.Fail(990002, "参数错误");
    }

    private static IResult Write(Account a, Dictionary<string, string> f)
    {
        if (File(a, f.Arg("pick_code")) is not { } node) return Api.Fail(70005, "文件不存在");
        var book = BookOf(a, node.PickCode);
        JsonNode? locator = null;
        if (f.Arg("locator").Length > 0)
            try { locator = JsonNode.Parse(f.Arg("locator")); } catch (JsonException) { }
        switch (f.Arg("op"))
        {
            case "save_progress":
                if (locator is not JsonObject) return Api.Fail(990002, "locator 非法");
                var created = (long?)book.Progress?["created_time"] ?? Ms();
                book.Progress = Common(node, locator, f, book.Progress?["id"]?.GetValue<string>() ?? State.RandomHex(8), created);
                book.Progress["progress"] = Number(f.Arg("progress"));
                book.Progress["chapter_progress"] = Number(f.Arg("chapter_progress"));
                book.Progress["reading_mode"] = f.Arg("reading_mode");
                return Api.Ok(book.Progress.DeepClone());
            case "save_annotation":
                if (locator is not JsonObject || f.Arg("type") is not ("bookmark" or "highlight" or "note")) return Api.Fail(990002, "参数错误");
                var old = book.Annotations.FirstOrDefault(x => (string?)x["id"] == f.Arg("annotation_id") && f.Arg("annotation_id").Length > 0);
                if (old is null && f.Arg("annotation_id").Length > 0) return Api.Fail(710108, "标注不存在");
                var id = old?["id"]?.GetValue<string>() ?? State.NextId().ToString(CultureInfo.InvariantCulture);
                var item = Common(node, locator, f, id, (long?)old?["created_time"] ?? Ms());
                item["type"] = f.Arg("type");
                item["excerpt"] = f.Arg("excerpt");
                item["style"] = f.Arg("style");
                item["color"] = f.Arg("color");
                if (f.ContainsKey("content")) book.NoteContent[id] = f.Arg("content");
                var content = book.NoteContent.GetValueOrDefault(id, "");
                item["content_preview"] = content.Length > 100 ? content[..100] : content;
                item["content_truncated"] = content.Length > 100;
                if (old is null) book.Annotations.Add(item);
                else book.Annotations[book.Annotations.IndexOf(old)] = item;
                return Api.Ok(item.DeepClone());
            case "delete_annotation":
                if (book.Annotations.RemoveAll(x => (string?)x["id"] == f.Arg("annotation_id")) == 0) return Api.Fail(710108, "标注不存在");
                book.NoteContent.Remove(f.Arg("annotation_id"));
                return Api.Ok();
            case "save_search_history":
                var keyword = f.Arg("keyword").Trim();
                if (keyword.Length == 0) return Api.Fail(990002, "参数错误");
                book.History.RemoveAll(h => (string?)h["keyword"] == keyword);
                book.History.Insert(0, new JsonObject { ["id"] = State.NextId().ToString(CultureInfo.InvariantCulture), ["keyword"] = keyword, ["created_time"] = Ms() });
                if (book.History.Count > 20) book.History.RemoveRange(20, book.History.Count - 20);
                return Results.Json(new { state = true, code = 0, message = "", data = new JsonArray([.. book.History.Select(h => h.DeepClone())]) });
            case "delete_search_history":
                book.History.RemoveAll(h => (string?)h["id"] == f.Arg("history_id"));
                return Api.Ok();
            case "clear_search_history":
                book.History.Clear();
                return Api.Ok();
        }
        return Api.Fail(990002, "参数错误");
    }

    private static JsonObject Common(Node node, JsonNode locator, Dictionary<string, string> f, string id, long created) => new()
    {
        ["id"] = id,
        ["file_id"] = node.Id.ToString(CultureInfo.InvariantCulture),
        ["locator"] = locator.DeepClone(),
        ["chapter_index"] = long.TryParse(f.Arg("chapter_index"), out var ci) ? ci : 0,
        ["chapter_title"] = f.Arg("chapter_title"),
        ["page_no"] = int.TryParse(f.Arg("page_no"), out var pn) ? pn : 0,
        ["created_time"] = created,
        ["updated_time"] = Ms(),
    };

    /// <summary>A percentage as the client sends it, clamped to 0…100.</summary>
    private static double Number(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? Math.Clamp(d, 0, 100) : 0;

    private static JsonObject FileInfo(Account a, Node node, Book book)
    {
        var path = new List<string>();
        for (var p = a.Nodes.FirstOrDefault(n => n.Id == node.ParentId && n.IsDir); p != null; p = a.Nodes.FirstOrDefault(n => n.Id == p.ParentId && n.IsDir && n.Id != p.Id))
            path.Insert(0, p.Name);
        return new JsonObject
        {
            ["file_id"] = node.Id, ["file_name"] = node.Name, ["file_sha1"] = node.Sha1, ["file_size"] = node.Data?.Length ?? 0,
            ["file_type"] = 1, ["create_time"] = node.Created.ToUnixTimeSeconds(), ["update_time"] = node.Modified.ToUnixTimeSeconds(),
            ["last_open_time"] = book.LastOpen / 1000, ["path"] = new JsonArray([.. path.Select(x => (JsonNode)x)]),
        };
    }

    /// <summary>Annotations of one type, newest first, whose excerpt or note text holds the keyword; the cursor is an offset.</summary>
    private static JsonObject Page(Book book, string type, string keyword, int offset, int limit)
    {
        var all = book.Annotations.Where(x => (string?)x["type"] == type && (keyword.Length == 0
                || ((string?)x["excerpt"] ?? "").Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || book.NoteContent.GetValueOrDefault((string)x["id"]!, "").Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(x => (long)x["created_time"]!).ToList();
        var page = all.Skip(Math.Max(0, offset)).Take(limit).ToList();
        var more = offset + page.Count < all.Count;
        return new JsonObject
        {
            ["list"] = new JsonArray([.. page.Select(x => x.DeepClone())]), ["count"] = all.Count, ["has_more"] = more,
            ["next_cursor"] = more ? (offset + page.Count).ToString(CultureInfo.InvariantCulture) : null,
        };
    }

    /// <summary>The bookmark on the queried page and the highlights/notes overlapping its range (same scope).</summary>
    private static JsonObject Position(Book book, JsonObject? query)
    {
        var range = query?["range_locator"] ?? query?["page_locator"];
        var (scope, start, end) = Span(range);
        var hits = book.Annotations.Where(x => Span(x["locator"]) is var s && s.Scope == scope
            && (query?["range_locator"] is null ? s.Start == start : s.Start < Math.Max(end, start + 1) && s.End >= start)).ToList();
        var others = hits.Where(x => (string?)x["type"] != "bookmark").ToList();
        return new JsonObject
        {
            ["cursor"] = (string?)query?["cursor"],
            ["bookmark"] = hits.FirstOrDefault(x => (string?)x["type"] == "bookmark")?.DeepClone(),
            ["annotations"] = new JsonObject { ["list"] = new JsonArray([.. others.Select(x => x.DeepClone())]), ["count"] = others.Count, ["has_more"] = false },
        };
    }

    /// <summary>A locator's scope (its value without positions) and its start/end anchor.</summary>
    private static (string Scope, long Start, long End) Span(JsonNode? locator)
    {
        if (locator?["value"] is not JsonObject value) return ("", -1, -1);
        var scope = string.Join("|", value.Where(p => p.Key is "idref" or "stream" or "page").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value?.ToJsonString()));
        long Get(string key) => value[key] is JsonValue v && v.TryGetValue(out long n) ? n : -1;
        var start = new[] { Get("offset"), Get("block"), Get("start") }.FirstOrDefault(n => n >= 0, 0);
        var end = Get("end") is var e and >= 0 ? e : start;
        return ((string?)locator["format"] + "|" + scope, start, end);
    }
}
