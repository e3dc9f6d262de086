/*
 * Turns an EPUB ZIP into an EbookDocument in one pass. It finds the package file, indexes its
 * manifest by id, reads each spine item into a chapter, then builds a table of contents whose
 * nodes point at chapter indexes. chapterByPath, filled while the spine is read, maps each
 * resolved ZIP path to its chapter index and is shared by every TOC reader, so TOC links to files
 * outside the spine are dropped. Chapter titles start from each file's first heading and are then
 * replaced by the first nonempty TOC entry that names the chapter. Image items become resources,
 * and the title, author and cover come from the package metadata.
 */
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Zalbelor.Net.Ebook.Reader;

namespace Zalbelor.Net.Ebook;

/// <summary>
/// EPUB 2/3 解析器：META-INF/container.xml → OPF（元数据、manifest、spine）→ 每个 spine 项一章
/// （XHTML 的 &lt;body&gt; 内容，章节范围为 Spine(idref)，源偏移为 body 之前的 UTF-8 字节数）；目录取 EPUB3 nav，缺则 NCX，再缺则按章平铺。
/// 图片以小写 ZIP 路径与裸文件名两种键放入 Resources。
/// </summary>
public static partial class EpubParser
{
    public static EbookDocument Parse(byte[] data, string fileName)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(fileName);
        var zip = new ZipArchive(data);
        // The rootfile named in container.xml is tried first, then the first .opf entry in ZIP
        // order; if neither exists, parsing fails.
        var opfPath = RootFilePath(zip)
            ?? zip.EntryNames.FirstOrDefault(n => n.EndsWith(".opf", StringComparison.OrdinalIgnoreCase))
            ?? throw EbookParseException.Corrupted("EPUB 缺少 OPF 包文件");
        var opf = LoadXml(zip.GetEntryData(opfPath)) ?? throw EbookParseException.Corrupted("EPUB OPF 不是合法 XML");
        var opfDir = DirectoryOf(opfPath);

        // Maps a manifest id to (resolved ZIP path, media type, properties). Items without an id
        // or href are skipped, and a repeated id keeps its last item.
        var manifest = new Dictionary<string, (string Path, string MediaType, string Properties)>(StringComparer.Ordinal);
        foreach (var item in Descendants(opf.Root!, "item"))
        {
            var id = (string?)item.Attribute("id");
            var href = (string?)item.Attribute("href");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(href)) continue;
            manifest[id] = (Resolve(opfDir, href), (string?)item.Attribute("media-type") ?? "", (string?)item.Attribute("properties") ?? "");
        }

        var chapters = new List<EbookChapter>();
        // Case-insensitive, so a TOC href that differs only in letter case still finds its
        // chapter.
        var chapterByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var spine = Descendants(opf.Root!, "spine").FirstOrDefault();
        foreach (var itemref in spine == null ? [] : Descendants(spine, "itemref"))
        {
            var idref = (string?)itemref.Attribute("idref");
            // Unknown idrefs are skipped, and so is a second spine reference to a file already
            // read, so each file becomes at most one chapter.
            if (idref == null || !manifest.TryGetValue(idref, out var entry) || chapterByPath.ContainsKey(entry.Path)) continue;
            // A spine item whose file is not in the archive is skipped rather than failing the
            // whole book.
            if (!zip.EntryNames.Contains(entry.Path)) continue;
            var html = zip.GetEntryString(entry.Path);
            chapterByPath[entry.Path] = chapters.Count;
            // The chapter body starts just after the opening <body> tag, or at 0 when there is
            // none. SourceBaseOffset is the UTF-8 byte count of everything before that point, so a
            // file whose body tag ends after 120 ASCII characters gets offset 120.
            var body = BodyTagRegex().Match(html) is { Success: true } b ? b.Index + b.Length : 0;
            // chapters.Count is read before the Add, so the fallback title is 1-based: the third
            // chapter becomes "第 3 章".
            chapters.Add(new EbookChapter(idref, FirstTagText(html) ?? $"第 {chapters.Count + 1} 章", html[body..], true, LocatorScope.Spine(idref),
                System.Text.Encoding.UTF8.GetByteCount(html.AsSpan(0, body))));
        }
        if (chapters.Count == 0) throw EbookParseException.Empty();

        // The nav document is the first manifest item whose properties include "nav". When there
        // is none, the default tuple's Path is null and NavToc returns an empty list.
        var toc = NavToc(zip, manifest.Values.FirstOrDefault(m => HasWord(m.Properties, "nav")).Path, chapterByPath);
        if (toc.Count == 0)
        {
            // For NCX, the spine's toc attribute names the item; otherwise the first item with the
            // NCX media type is used.
            var ncxId = (string?)spine?.Attribute("toc");
            var ncx = ncxId != null && manifest.TryGetValue(ncxId, out var n) ? n.Path
                : manifest.Values.FirstOrDefault(m => m.MediaType == "application/x-dtbncx+xml").Path;
            toc = NcxToc(zip, ncx, chapterByPath);
        }
        // The last fallback is a flat list with one level-0 node per chapter, titled like the
        // chapter.
        if (toc.Count == 0)
            for (var i = 0; i < chapters.Count; i++) toc.Add(new TocNode { Title = chapters[i].Title, ChapterIndex = i, Level = 0 });
        // A chapter named in the TOC takes the name of its first entry there.
        var named = new HashSet<int>();
        // Flatten walks parents before children, so a parent entry's title wins over its
        // children's for the same chapter; entries with empty titles are skipped.
        foreach (var node in Flatten(toc))
            if (node.Title.Length > 0 && named.Add(node.ChapterIndex))
                chapters[node.ChapterIndex] = chapters[node.ChapterIndex] with { Title = node.Title };

        var resources = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var m in manifest.Values)
        {
            if (!m.MediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) || !zip.EntryNames.Contains(m.Path)) continue;
            var bytes = zip.GetEntryData(m.Path);
            // Each image is stored under two keys. The full lowercased path is always written, but
            // the bare file name keeps only the first image added with it, so same-named images in
            // different folders share the first one's bytes under that key.
            resources[m.Path.ToLowerInvariant()] = bytes;
            resources.TryAdd(Path.GetFileName(m.Path).ToLowerInvariant(), bytes);
        }

        var meta = Descendants(opf.Root!, "metadata").FirstOrDefault();
        // Takes the first nonempty title and creator found anywhere under metadata; with no title,
        // the file name without its extension is used.
        var title = meta == null ? null : Descendants(meta, "title").Select(e => e.Value.Trim()).FirstOrDefault(t => t.Length > 0);
        var author = meta == null ? null : Descendants(meta, "creator").Select(e => e.Value.Trim()).FirstOrDefault(t => t.Length > 0);
        return new EbookDocument
        {
            Metadata = new EbookMetadata
            {
                Title = title ?? Path.GetFileNameWithoutExtension(fileName),
                Author = author,
                CoverImageData = Cover(zip, meta, manifest),
                Format = EbookFormat.Epub,
            },
            Chapters = chapters,
            Toc = toc,
            Resources = resources,
        };
    }

    /// <summary>
    /// Returns null when container.xml is absent, is not XML, names no rootfile, or names a path
    /// not in the archive, so that Parse falls back to searching for an .opf.
    /// </summary>
    private static string? RootFilePath(ZipArchive zip)
    {
        if (!zip.EntryNames.Contains("META-INF/container.xml")) return null;
        var container = LoadXml(zip.GetEntryData("META-INF/container.xml"));
        var path = container == null ? null : Descendants(container.Root!, "rootfile")
            .Select(e => (string?)e.Attribute("full-path")).FirstOrDefault(p => !string.IsNullOrEmpty(p));
        return path != null && zip.EntryNames.Contains(path) ? path : null;
    }

    /// <summary>EPUB3 cover-image property first, then the EPUB2 &lt;meta name="cover"&gt;.</summary>
    private static byte[]? Cover(ZipArchive zip, XElement? meta,
        Dictionary<string, (string Path, string MediaType, string Properties)> manifest)
    {
        // With no cover-image item, the default tuple gives a null Path, which moves the search to
        // the EPUB2 meta.
        var path = manifest.Values.FirstOrDefault(m => HasWord(m.Properties, "cover-image")).Path;
        if (path == null && meta != null)
        {
            var id = Descendants(meta, "meta").FirstOrDefault(e => (string?)e.Attribute("name") == "cover")?.Attribute("content")?.Value;
            if (id != null && manifest.TryGetValue(id, out var m)) path = m.Path;
        }
        return path != null && zip.EntryNames.Contains(path) ? zip.GetEntryData(path) : null;
    }

    private static List<TocNode> NavToc(ZipArchive zip, string? navPath, Dictionary<string, int> chapterByPath)
    {
        if (navPath == null || !zip.EntryNames.Contains(navPath)) return [];
        var doc = LoadXml(zip.GetEntryData(navPath));
        if (doc == null) return [];
        var navs = Descendants(doc.Root!, "nav").ToList();
        // Prefers a nav whose type attribute, in any namespace (such as epub:type), contains
        // "toc"; otherwise it takes the first nav. Only an <ol> that is a direct child of the nav
        // is read.
        var nav = navs.FirstOrDefault(e => e.Attributes().Any(a => a.Name.LocalName == "type" && HasWord(a.Value, "toc"))) ?? navs.FirstOrDefault();
        var list = nav?.Elements().FirstOrDefault(e => e.Name.LocalName == "ol");
        return list == null ? [] : NavList(list, 0, DirectoryOf(navPath), chapterByPath);
    }

    private static List<TocNode> NavList(XElement ol, int level, string dir, Dictionary<string, int> chapterByPath)
    {
        var nodes = new List<TocNode>();
        foreach (var li in ol.Elements().Where(e => e.Name.LocalName == "li"))
        {
            var link = li.Elements().FirstOrDefault(e => e.Name.LocalName is "a" or "span");
            var sub = li.Elements().FirstOrDefault(e => e.Name.LocalName == "ol");
            var children = sub == null ? [] : NavList(sub, level + 1, dir, chapterByPath);
            var index = ChapterOf((string?)link?.Attribute("href"), dir, chapterByPath);
            // An entry whose link does not resolve to a chapter is dropped, but its children are
            // kept in this list at their own, deeper level.
            if (index < 0) { nodes.AddRange(children); continue; }
            // link is never null here, because ChapterOf returns -1 for a null href. The title is
            // the link's whole text, including any nested elements.
            nodes.Add(new TocNode { Title = link!.Value, ChapterIndex = index, Level = level, Children = children });
        }
        return nodes;
    }

    private static List<TocNode> NcxToc(ZipArchive zip, string? ncxPath, Dictionary<string, int> chapterByPath)
    {
        if (ncxPath == null || !zip.EntryNames.Contains(ncxPath)) return [];
        var doc = LoadXml(zip.GetEntryData(ncxPath));
        var navMap = doc == null ? null : Descendants(doc.Root!, "navMap").FirstOrDefault();
        return navMap == null ? [] : NcxPoints(navMap, 0, DirectoryOf(ncxPath), chapterByPath);
    }

    private static List<TocNode> NcxPoints(XElement parent, int level, string dir, Dictionary<string, int> chapterByPath)
    {
        var nodes = new List<TocNode>();
        foreach (var point in parent.Elements().Where(e => e.Name.LocalName == "navPoint"))
        {
            // Children are built first so that they can be attached to this point or promoted when
            // this point resolves to no chapter.
            var children = NcxPoints(point, level + 1, dir, chapterByPath);
            var label = Descendants(point, "text").FirstOrDefault()?.Value ?? "";
            var src = (string?)point.Elements().FirstOrDefault(e => e.Name.LocalName == "content")?.Attribute("src");
            var index = ChapterOf(src, dir, chapterByPath);
            if (index < 0) { nodes.AddRange(children); continue; }
            nodes.Add(new TocNode { Title = label, ChapterIndex = index, Level = level, Children = children });
        }
        return nodes;
    }

    private static int ChapterOf(string? href, string dir, Dictionary<string, int> chapterByPath)
    {
        if (string.IsNullOrEmpty(href)) return -1;
        // The fragment is dropped, so "ch1.xhtml#sec2" maps to ch1's chapter, while a bare "#x"
        // leaves an empty href and gives -1.
        var hash = href.IndexOf('#');
        if (hash >= 0) href = href[..hash];
        return href.Length > 0 && chapterByPath.TryGetValue(Resolve(dir, href), out var i) ? i : -1;
    }

    private static IEnumerable<TocNode> Flatten(IEnumerable<TocNode> nodes)
        => nodes.SelectMany(n => new[] { n }.Concat(Flatten(n.Children)));

    private static IEnumerable<XElement> Descendants(XElement root, string localName)
        => root.Descendants().Where(e => e.Name.LocalName == localName);

    private static bool HasWord(string? list, string word)
        => list != null && list.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(word);

    /// <summary>
    /// DTDs are ignored and no resolver is set, so no external entity is fetched. Malformed XML
    /// yields null, and each caller treats that as a missing part.
    /// </summary>
    private static XDocument? LoadXml(byte[] bytes)
    {
        try
        {
            using var reader = XmlReader.Create(new MemoryStream(bytes), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            return XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>
    /// "OEBPS/content.opf" gives "OEBPS/", and a path without a slash gives "".
    /// </summary>
    private static string DirectoryOf(string path)
    {
        var slash = path.LastIndexOf('/');
        return slash < 0 ? "" : path[..(slash + 1)];
    }

    /// <summary>Joins a URL-encoded href to a ZIP directory, folding "." and "..".</summary>
    private static string Resolve(string dir, string href)
    {
        // A leading slash resolves from the ZIP root; otherwise the href is joined to dir. A ".."
        // above the root is dropped. Example: dir "OEBPS/Text/" with "../Images/a%20b.jpg" gives
        // "OEBPS/Images/a b.jpg".
        var parts = new List<string>();
        foreach (var part in (href.StartsWith('/') ? Uri.UnescapeDataString(href[1..]) : dir + Uri.UnescapeDataString(href)).Split('/'))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part.Length > 0 && part != ".") parts.Add(part);
        }
        return string.Join('/', parts);
    }

    /// <summary>The first heading, else the &lt;title&gt;, as plain text; null when neither has text.</summary>
    private static string? FirstTagText(string html)
    {
        // The tags are tried in order, so an h1 anywhere beats the <title> in the head. Inner tags
        // are stripped before entities are decoded, and a heading that is left empty falls through
        // to the next tag.
        foreach (var tag in new[] { "h1", "h2", "h3", "title" })
        {
            var m = Regex.Match(html, $@"<{tag}\b[^>]*>(.*?)</{tag}\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!m.Success) continue;
            var text = System.Net.WebUtility.HtmlDecode(TagRegex().Replace(m.Groups[1].Value, "")).Trim();
            if (text.Length > 0) return text;
        }
        return null;
    }

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex TagRegex();

    /// <summary>
    /// Matches only the opening body tag, with any attributes it has.
    /// </summary>
    [GeneratedRegex(@"<body\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BodyTagRegex();
}
