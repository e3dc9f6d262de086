// Stand-in for the service's cloud extraction of archives (API host "webapi", files/extract/*): reads a
// zip the account holds, lists its entries page by page and unpacks chosen files and folders into the
// account's tree; a membership that has run out is refused with the service's wording. Other archive kinds
// report "unsupported".
using System.IO.Compression;

namespace CloudServer;

public static class Extract
{
    private const int Success = 4, Unsupported = 7;
    private static readonly Dictionary<string, int> Pushed = [];

    public static void Map(Action<string, string, Func<HttpContext, Account, Dictionary<string, string>, IResult>> route)
    {
        route("POST", "files/extract/push", (_, a, args) =>
        {
            if (Archive(a, args.Arg("pick_code")) is not { } node) return Files.Missing();
            Pushed[node.PickCode] = Open(node) is null ? Unsupported : Success;
            return Api.Ok(new { unzip_status = Pushed[node.PickCode], percent = 100 });
        });
        route("GET", "files/extract/status", (_, a, args) =>
            Archive(a, args.Arg("pick_code")) is { } node
                ? Api.Ok(new { unzip_status = Pushed.GetValueOrDefault(node.PickCode), percent = Pushed.ContainsKey(node.PickCode) ? 100 : 0 })
                : Files.Missing());
        route("GET", "files/extract/info", Info);
        route("POST", "files/extract/add", Add);
        route("GET", "files/extract/add_status", (_, _, _) => Api.Ok(new { percent = 100 }));
        route("POST", "files/extract/cancel", (_, _, _) => Api.Ok());
    }

    private static Node? Archive(Account a, string pickCode) => Files.Alive(a).FirstOrDefault(n => !n.IsDir && n.PickCode == pickCode);

    private static ZipArchive? Open(Node node)
    {
        try { return new ZipArchive(new MemoryStream(node.Data ?? []), ZipArchiveMode.Read); }
        catch (InvalidDataException) { return null; }
    }

    /// <summary>The direct children (name, is folder, size) of a folder inside the archive.</summary>
    private static List<(string Name, bool IsDir, long Size)> Children(ZipArchive zip, string dir)
    {
        var prefix = dir.Trim('/') is { Length: > 0 } d ? d + "/" : "";
        return zip.Entries.Where(e => e.FullName.StartsWith(prefix, StringComparison.Ordinal) && e.FullName.Length > prefix.Length)
            .Select(e => (Tail: e.FullName[prefix.Length..], e.Length))
            .GroupBy(x => x.Tail.Split('/')[0])
            .Select(g => (g.Key, g.Any(x => x.Tail.Contains('/')), g.Where(x => !x.Tail.Contains('/')).Sum(x => x.Length)))
            .OrderBy(x => !x.Item2).ThenBy(x => x.Key, StringComparer.Ordinal).ToList();
    }

    private static IResult Info(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (Archive(a, args.Arg("pick_code")) is not { } node) return Files.Missing();
        if (Pushed.GetValueOrDefault(node.PickCode) != Success || Open(node) is not { } zip) return Api.Fail(90001, "请先解压");
        using (zip)
        {
            var all = Children(zip, args.Arg("paths"));
            int start = int.TryParse(args.Arg("next_marker"), out var m) ? m : 0, limit = int.TryParse(args.Arg("limit"), out var l) ? l : 100;
            var page = all.Skip(start).Take(limit).ToList();
            return Api.Ok(new
            {
                list = page.Select(e => new { file_name = e.Name, size = e.Size, ico = e.IsDir ? "" : Path.GetExtension(e.Name).TrimStart('.'), file_category = e.IsDir ? 0 : 1 }),
                next_marker = start + page.Count < all.Count ? (start + page.Count).ToString() : "",
                paths = args.Arg("paths").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(p => new { file_name = p }),
            });
        }
    }

    private static IResult Add(HttpContext ctx, Account a, Dictionary<string, string> args)
    {
        if (a.VipMark != 0 && !a.IsVip) return Api.Fail(990040, "会员已过期，续费会员后即可使用云解压");
        if (Archive(a, args.Arg("pick_code")) is not { } node || Open(node) is not { } zip) return Files.Missing();
        var pid = long.TryParse(args.Arg("to_pid"), out var p) ? p : 0;
        var prefix = args.Arg("paths").Trim('/') is { Length: > 0 } d ? d + "/" : "";
        using (zip)
        {
            foreach (var (key, name) in args.Where(kv => kv.Key.StartsWith("extract_file[", StringComparison.Ordinal) || kv.Key.StartsWith("extract_dir[", StringComparison.Ordinal)))
                Unpack(a, zip, prefix + name, pid);
        }
        return Api.Ok(new { extract_id = "ex" + State.RandomHex(6) });
    }

    private static void Unpack(Account a, ZipArchive zip, string fullName, long pid)
    {
        var name = fullName.TrimEnd('/').Split('/')[^1];
        if (zip.GetEntry(fullName) is { } entry && !fullName.EndsWith('/'))
        {
            using var data = new MemoryStream();
            using (var s = entry.Open()) s.CopyTo(data);
            Files.NewNode(a, pid, Files.FreeName(a, pid, name), false).Data = data.ToArray();
            return;
        }
        var dir = Files.NewNode(a, pid, Files.FreeName(a, pid, name), true);
        foreach (var child in Children(zip, fullName)) Unpack(a, zip, fullName.TrimEnd('/') + "/" + child.Name + (child.IsDir ? "/" : ""), dir.Id);
    }
}
