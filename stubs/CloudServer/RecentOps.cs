// Stand-in for the service's "recent operations" log (life host): the file endpoints record what the
// user did (new folder, upload, rename, move, copy, delete); this lists it grouped by day and kind,
// lists a group's files, deletes groups or single records, clears the log and keeps the record-or-not option.
using System.Text.Json;

namespace CloudServer;

public sealed record Operation(long Id, DateTimeOffset Time, string Behavior, long NodeId, string? OldName);

public sealed partial class Account
{
    public List<Operation> Operations { get; } = [];
    public bool RecordOperations { get; set; } = true;
}

public static class RecentOps
{
    /// <summary>Tabs: type number and name; 0 is every kind.</summary>
    private static readonly (int Type, string Name, string[] Behaviors)[] Tabs =
    [
        (0, "全部", []), (1, "上传", ["upload"]), (2, "新建", ["new_folder"]), (3, "移动/复制", ["move", "copy"]),
        (4, "重命名", ["rename"]), (5, "删除", ["delete"]),
    ];

    public static void Record(Account a, string behavior, Node node, string? oldName = null)
    {
        if (a.RecordOperations) a.Operations.Add(new Operation(State.NextId(), State.Now, behavior, node.Id, oldName));
    }

    private static readonly Dictionary<string, Func<Account, Dictionary<string, string>, IResult>> Routes = new()
    {
        ["life/recent_operations"] = List,
        ["life/recent_operation_items"] = Items,
        ["life/recent_operations_del"] = Delete,
        ["life/recent_operations_clear"] = (a, args) =>
        {
            var tab = Tabs.FirstOrDefault(t => t.Type.ToString() == args.Arg("tab_type"));
            a.Operations.RemoveAll(o => tab.Behaviors is not { Length: > 0 } kinds || kinds.Contains(o.Behavior));
            return Api.Ok();
        },
        ["calendar/recent_operations_getoption"] = (a, _) => Api.Ok(new { open_life = a.RecordOperations ? 1 : 0 }),
        ["calendar/recent_operations_setoption"] = (a, args) => { a.RecordOperations = args.Arg("open_life") == "1"; return Api.Ok(); },
    };

    public static void Map(WebApplication app) =>
        app.Map("/life/{**path}", async (HttpContext ctx, string? path) =>
        {
            var tail = (path ?? "").TrimEnd('/');
            var route = Routes.Keys.FirstOrDefault(k => tail.EndsWith(k, StringComparison.Ordinal));
            if (route is null) return Results.NotFound();
            var args = await Api.Args(ctx);
            lock (State.Gate) return State.User(ctx, out var error) is { } a ? Routes[route](a, args) : error;
        });

    private static string Day(Operation o) => o.Time.ToLocalTime().ToString("yyyy-MM-dd");

    private static IEnumerable<IGrouping<(string Day, string Behavior), Operation>> Groups(Account a, int type)
    {
        var kinds = Tabs.FirstOrDefault(t => t.Type == type).Behaviors ?? [];
        return a.Operations.Where(o => kinds.Length == 0 || kinds.Contains(o.Behavior))
            .OrderByDescending(o => o.Time).GroupBy(o => (Day(o), o.Behavior));
    }

    private static object Item(Account a, Operation o)
    {
        var n = a.Nodes.FirstOrDefault(x => x.Id == o.NodeId);
        return new
        {
            id = o.Id.ToString(), file_id = o.NodeId.ToString(), parent_id = n?.ParentId.ToString() ?? "0", file_name = n?.Name ?? "",
            file_category = n is { IsDir: true } ? 0 : 1, file_size = n?.Data?.Length ?? 0, sha1 = n?.Sha1 ?? "", pick_code = n?.PickCode ?? "",
            update_time = o.Time.ToUnixTimeSeconds(), create_time = n?.Created.ToUnixTimeSeconds() ?? 0, old_file_name = o.OldName ?? "",
            parent_name = n is null || n.ParentId == 0 ? "" : a.Nodes.FirstOrDefault(x => x.Id == n.ParentId)?.Name ?? "",
            ico = n is null || n.IsDir ? "" : Path.GetExtension(n.Name).TrimStart('.'),
        };
    }

    private static IResult List(Account a, Dictionary<string, string> args)
    {
        var groups = Groups(a, int.TryParse(args.Arg("operation_type"), out var t) ? t : 0).ToList();
        int start = int.TryParse(args.Arg("start"), out var s) ? s : 0, limit = int.TryParse(args.Arg("limit"), out var l) ? l : 20;
        var page = groups.Skip(start).Take(limit).ToList();
        return Api.Ok(new
        {
            count = groups.Count,
            last_data = start + page.Count < groups.Count ? (start + page.Count).ToString() : "",
            list = page.Select(g => new
            {
                total = g.Count(), update_time = g.First().Time.ToUnixTimeSeconds(), source = "", date = g.Key.Day, behavior_type = g.Key.Behavior,
                tab_title = Tabs.FirstOrDefault(x => x.Behaviors.Contains(g.Key.Behavior)).Name ?? g.Key.Behavior, relation_id = $"{g.Key.Day}|{g.Key.Behavior}",
                items = g.Take(5).Select(o => Item(a, o)),
            }),
            operation_type = Tabs.Select(x => new { type = x.Type, name = x.Name }),
        });
    }

    private static IResult Items(Account a, Dictionary<string, string> args)
    {
        var ops = a.Operations.Where(o => Day(o) == args.Arg("date") && o.Behavior == args.Arg("behavior_type")).OrderByDescending(o => o.Time).ToList();
        int start = int.TryParse(args.Arg("start"), out var s) ? s : 0, limit = int.TryParse(args.Arg("limit"), out var l) ? l : 100;
        return Api.Ok(new { count = ops.Count, list = ops.Skip(start).Take(limit).Select(o => Item(a, o)) });
    }

    private static IResult Delete(Account a, Dictionary<string, string> args)
    {
        using var doc = JsonDocument.Parse(args.GetValueOrDefault("delete_data") ?? "[]");
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            var relation = e.GetProperty("relation_id").GetString();
            a.Operations.RemoveAll(o => $"{Day(o)}|{o.Behavior}" == relation || o.Id.ToString() == relation);
        }
        return Api.Ok();
    }
}
