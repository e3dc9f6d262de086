/*
 * Turns the raw bytes of an FB2 file, or of a ZIP holding one, into an EbookDocument with title,
 * author, cover, chapters and a table of contents. Parse unwraps any ZIP, decodes the XML with up
 * to three decoding attempts, and reads metadata and the cover from the description. It then
 * flattens the first content body's sections into chapters depth-first through Flatten, which
 * renders each section's blocks with RenderBlock and RenderInline. The chapter list that Flatten
 * fills is shared by every recursive call. Elements are matched by local name only, so namespace
 * prefixes never affect lookups.
 */
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Zalbelor.Net.Ebook.Reader;

namespace Zalbelor.Net.Ebook;

/// <summary>
/// FB2（FictionBook 2.0）解析器 —— 把 .fb2 / .fbz 解析为统一的 <see cref="EbookDocument"/>。
/// FB2 本质是 XML：每个 <c>&lt;section&gt;</c> 映射为一章。章节体 HTML 片段用于复用通用的
/// <see cref="Reader.BlockFlowParser"/> 进行排版。
///
/// 编码（FB2 边界编码，自行处理而非依赖解码层）：
/// - .fbz 是 ZIP 包（包含一个 .fb2）；先用 <see cref="ZipArchive"/> 找出 .fb2
///   条目再提取原始字节。
/// - .fb2 原始字节需要先做 XML 自解码：先交给 <see cref="XmlReader"/> 按 encoding 声明解码；
///   失败时优先 strict UTF-8，再失败按 windows-1251（fb2.zip 典型编码）解码。
///
/// 结构映射：FictionBook(description + binary + body+) ；body 的直接 &lt;section&gt; 为章；
/// section 内嵌套 section 平展为章（层级写入 TocNode.Level）。description/coverpage 提取封面
/// （id 引用的 &lt;binary&gt; base64 解码，去空白/容错），脚注卷（name="notes"）跳过。
/// 章标题：&lt;title&gt; 内 &lt;p&gt; 拼接后作为章节标题；章正文：&lt;p&gt; → &lt;p&gt;，
/// &lt;empty-line/&gt; → &lt;br/&gt;，&lt;subtitle&gt; → &lt;h3&gt;，&lt;cite&gt;/&lt;poem&gt;/&lt;stanza&gt;/&lt;v&gt; 转段落。
/// 内联：&lt;emphasis&gt;→em，&lt;strong&gt;→strong，&lt;strikethrough&gt;→s，&lt;sub&gt;/&lt;sup&gt;→sub/sup，
/// &lt;code&gt;→code。元数据：book-title + author（first-name/middle-name/last-name 拼接，回退 nickname）；
/// 其余走默认值。
/// 失败语义：格式非法 → <see cref="EbookParseException.Corrupted"/>；非 UTF-8/windows-1251 且也无法解码 →
/// 抛 <see cref="EbookParseException.Corrupted"/>；无 section 可提取 → <see cref="EbookParseException.Empty"/>；
/// .fbz 内无 .fb2 → <see cref="EbookParseException.Corrupted"/>。
/// </summary>
public static class Fb2Parser
{
    /// <summary>
    /// Last-resort decoding code page; Encoding.GetEncoding can only resolve it once the provider
    /// registration in the static constructor has run.
    /// </summary>
    private const int Windows1251CodePage = 1251;

    static Fb2Parser()
    {
        // Code-page encodings are not built into .NET Core, so without this registration
        // Encoding.GetEncoding(1251) in MakeXDocument would throw; the static constructor runs
        // before any member of the class is first used.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// 解析 .fb2 / .fbz 原始字节。<paramref name="fileName"/> 用于判定是否需要先解 ZIP 取内层 .fb2。
    /// </summary>
    public static EbookDocument Parse(byte[] fileData, string fileName)
    {
        ArgumentNullException.ThrowIfNull(fileData);
        ArgumentNullException.ThrowIfNull(fileName);

        // The extension is kept without its dot, and ExtractFb2Bytes compares it
        // case-insensitively, so "Book.FBZ" yields "FBZ" and still counts as a ZIP.
        string ext = Path.GetExtension(fileName).TrimStart('.');
        byte[] xmlBytes = ExtractFb2Bytes(fileData, ext);

        XDocument doc = MakeXDocument(xmlBytes); // EbookParseException.Corrupted on bad XML.
        var root = doc.Root;
        // The root is checked by local name, so a FictionBook root in any namespace passes.
        if (root == null || LocalName(root) != "FictionBook")
        {
            throw EbookParseException.Corrupted("不是合法的 FictionBook 文档（缺 FictionBook 根）");
        }

        // Title, author and cover come from the description and are read before the body is
        // chosen, so they do not depend on which body holds the text.
        string title = BookTitle(doc);
        string? author = BookAuthor(doc);
        byte[]? cover = CoverImage(doc);

        // FirstContentBody prefers a body that is not the notes body, so footnotes do not become
        // the main text.
        var body = FirstContentBody(doc)
            ?? throw EbookParseException.Corrupted("FB2 缺少正文 <body>");

        var chapters = new List<EbookChapter>();
        // Only direct section children of the body are taken here; deeper sections are reached
        // through Flatten's recursion.
        var sections = ChildElements(body, "section").ToList();
        var toc = new List<TocNode>();
        foreach (var section in sections)
        {
            // Each top-level section becomes one TOC root, while Flatten appends that section and
            // all its descendants to chapters in document order.
            toc.Add(Flatten(section, level: 0, chapters, title));
        }
        // Fallback for a body with no sections: its remaining blocks become one chapter at index
        // 0, titled with the book title.
        if (chapters.Count == 0)
        {
            // A body holding only title, epigraph or image elements renders to an empty string and
            // is reported as an empty book.
            var html = BodyInnerHtml(body);
            if (string.IsNullOrWhiteSpace(html))
            {
                throw EbookParseException.Empty();
            }
            chapters.Add(new EbookChapter(
                Id: $"fb2-0",
                Title: title,
                Body: html,
                IsHtml: true));
            toc.Add(new TocNode { Title = title, ChapterIndex = 0, Level = 0 });
        }

        // Must run after every chapter has been added, because each offset is the running sum of
        // the bodies before it.
        AssignSourceOffsets(chapters);

        var metadata = new EbookMetadata
        {
            Title = title,
            Author = author,
            CoverImageData = cover,
            Format = EbookFormat.Fb2,
        };
        return new EbookDocument
        {
            Metadata = metadata,
            Chapters = chapters,
            Toc = toc,
        };
    }

    /// <summary>复用 Txt 口径：章节在源 UTF-8 文件里顺序相连 — 每章 SourceBaseOffset 等于此前所有章节 UTF-8 真实字节之和。</summary>
    private static void AssignSourceOffsets(List<EbookChapter> chapters)
    {
        // Running UTF-8 byte total; with bodies of 10, 25 and 7 bytes the offsets become 0, 10 and
        // 35.
        int offset = 0;
        for (int i = 0; i < chapters.Count; i++)
        {
            // The with-expression makes a new record, so it is written back into the same list
            // slot.
            chapters[i] = chapters[i] with { Scope = Reader.LocatorScope.Whole, SourceBaseOffset = offset };
            // Counts bytes, not chars, so a body "<p>中</p>" has 8 chars but adds 10 to the offset.
            offset += Encoding.UTF8.GetByteCount(chapters[i].Body);
        }
    }

    // MARK: - ZIP/FBZ 入口提取

    private static byte[] ExtractFb2Bytes(byte[] fileData, string ext)
    {
        // 若文件本身是 ZIP（ext=fbz 或以 "PK" 开头），提取内部 .fb2 原始字节。
        bool isZip = string.Equals(ext, "fbz", StringComparison.OrdinalIgnoreCase)
                     || (fileData.Length >= 4 && fileData[0] == 0x50 && fileData[1] == 0x4B);
        // Anything not recognised as a ZIP is treated as plain FB2 XML.
        if (!isZip)
        {
            return fileData;
        }

        ZipArchive zip;
        try
        {
            // A malformed archive makes the constructor throw EbookParseException; the catch below
            // then hands the bytes on as XML, so the failure surfaces later as an XML decoding
            // error.
            zip = new ZipArchive(fileData);
        }
        catch (EbookParseException)
        {
            // 损坏/残缺 ZIP → 原样传递（暴露 XML 解码错误路径）。
            return fileData;
        }

        // Takes the first entry, in EntryNames order, whose name ends in .fb2 in any case; any
        // other .fb2 entries are ignored.
        var name = zip.EntryNames.FirstOrDefault(n =>
            n.EndsWith(".fb2", StringComparison.OrdinalIgnoreCase));
        if (name == null)
        {
            // A readable archive with no .fb2 entry fails as corrupted rather than being read as
            // XML.
            throw EbookParseException.Corrupted("FBZ 包内未找到 .fb2 文件");
        }
        return zip.GetEntryData(name);
    }

    // MARK: - FB2 XML 自解码（先查 XML encoding 声明，再处理 UTF-8 / windows-1251）

    /// <summary>
    /// FB2 原始字节自解码。先交给 XmlReader 按声明解码；失败后依次尝试 strict UTF-8 与 windows-1251。
    /// </summary>
    private static XDocument MakeXDocument(byte[] data)
    {
        // 首选由 XmlReader 读取编码声明、校验字节序并解码字符。
        if (TryLoadXDocument(data) is {} fromBytes)
        {
            // Success on this path means the declared encoding or byte-order mark decided the
            // charset.
            return fromBytes;
        }

        // fb2.zip 常见文件既不声明编码也不写 BOM，但其值是 windows-1251；先试严格 UTF-8，失败再走 windows-1251。
        if (TryDecodeStrictUtf8(data) is {} utf8Text &&
            TryParseXDocument(utf8Text) is {} fromStrictUtf8)
        {
            return fromStrictUtf8;
        }

        // GetString with the code page's default replacement fallback does not throw on undefined
        // bytes, so this attempt fails only when the text is not well-formed XML.
        if (TryParseXDocument(
                Encoding.GetEncoding(Windows1251CodePage).GetString(data)) is {} fromBytes1251)
        {
            return fromBytes1251;
        }

        // Reached only after all three attempts (declared encoding, strict UTF-8, windows-1251)
        // produced no document.
        throw EbookParseException.Corrupted("FB2 XML 无法解码或不是合法 XML");
    }

    /// <summary>让 XmlReader 解析 XML 声明与编码、校验 UTF-8 字节序，再解码为字符。</summary>
    private static XDocument? TryLoadXDocument(byte[] data)
    {
        try
        {
            using var stream = new MemoryStream(data);
            // DtdProcessing.Parse lets files that carry a DOCTYPE load instead of throwing, and a
            // null XmlResolver keeps any external DTD or entity from being fetched.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Parse,
                XmlResolver = null,
            });
            // PreserveWhitespace keeps whitespace-only text nodes, so the spaces between inline
            // elements such as emphasis survive into the rendered HTML.
            return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }
        catch (Exception ex) when (ex is XmlException or NotSupportedException or ArgumentException
            or InvalidOperationException or FormatException)
        {
            // Only the listed exception types count as a failed decode and lead to the fallbacks;
            // any other exception propagates out of Parse.
            return null;
        }
    }

    /// <summary>把文本解析为 XDocument；不是合法 XML 时返回 null。</summary>
    private static XDocument? TryParseXDocument(string xml)
    {
        try
        {
            // The text is already decoded, so parsing from a string does not decode the characters
            // a second time by the declared encoding.
            return XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        }
        catch (XmlException)
        {
            return null;
        }
    }

    /// <summary>strict UTF-8 解码：任何非法 UTF-8 字节（含被误传或代码页串入）命中异常回退 null。</summary>
    private static string? TryDecodeStrictUtf8(byte[] data)
    {
        try
        {
            // 第二个参数 true = throwOnInvalid。UTF8Encoding(false) = 不发射 BOM。
            return new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                throwOnInvalidBytes: true).GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }



    // MARK: - 文档级解析

    private static string BookTitle(XDocument doc)
    {
        // Takes the first book-title under description/title-info found anywhere in the document.
        var title = FirstDescendantPath(doc, "description", "title-info", "book-title")?.Value;
        if (!string.IsNullOrEmpty(title))
        {
            // A whitespace-only title trims to empty and falls through to the placeholder.
            var t = title.Trim();
            if (t.Length > 0)
            {
                return t;
            }
        }
        // SectionTitle compares against this same placeholder so that it is never reused as a
        // chapter title.
        return "未命名";
    }

    private static string? BookAuthor(XDocument doc)
    {
        // Only the first author element is used; co-authors are ignored.
        var author = FirstDescendantPath(doc, "description", "title-info", "author");
        if (author == null)
        {
            return null;
        }
        var parts = new List<string>();
        // Parts are kept in this order and empty ones skipped, so first "X", empty middle and last
        // "Y" give "X Y".
        foreach (var tag in new[] { "first-name", "middle-name", "last-name" })
        {
            var el = ChildElements(author, tag).FirstOrDefault();
            var v = el?.Value.Trim();
            if (!string.IsNullOrEmpty(v))
            {
                parts.Add(v);
            }
        }
        var joined = string.Join(" ", parts).Trim();
        if (joined.Length > 0)
        {
            return joined;
        }
        // The nickname is used only when every name part was missing or blank.
        var nick = ChildElements(author, "nickname").FirstOrDefault()?.Value.Trim();
        if (!string.IsNullOrEmpty(nick))
        {
            return nick;
        }
        // An author element with no usable name yields no author at all.
        return null;
    }

    /// <summary>
    /// 封面提取：description/title-info/coverpage/image 的 l:href / xlink:href（去掉前导 #）
    /// 作为 binary id，在全文档扫描 &lt;binary id="..."&gt; 做 base64 解码。解码容错：
    /// 去空白/换行，丢弃非 base64 字符，解码失败返回 null 而不是抛出。
    /// </summary>
    private static byte[]? CoverImage(XDocument doc)
    {
        var image = FirstDescendantPath(doc, "description", "title-info", "coverpage", "image");
        if (image == null)
        {
            return null;
        }
        // 取任意命名空间的 href（l:href / xlink:href 都视为引用属性）。
        var href = ImageHref(image);
        if (string.IsNullOrEmpty(href))
        {
            return null;
        }
        string id = href!;
        // A local reference "#cover.jpg" becomes the id "cover.jpg".
        if (id.StartsWith('#'))
        {
            id = id.Substring(1);
        }
        if (id.Length == 0)
        {
            return null;
        }
        // Scans every binary element in the document and compares ids exactly, with case
        // significant; if a matching binary fails to decode, later binaries with the same id are
        // still tried.
        foreach (var binary in doc.Descendants().Where(e => LocalName(e) == "binary"))
        {
            var bid = binary.Attribute("id")?.Value;
            if (bid == id)
            {
                var bytes = DecodeBase64IgnoringUnknownCharacters(binary.Value.Trim());
                if (bytes != null)
                {
                    return bytes;
                }
            }
        }
        return null;
    }

    /// <summary>取 &lt;image&gt; 的引用 href（忽略命名空间前缀）。</summary>
    private static string? ImageHref(XElement el)
    {
        // Returns the first non-empty attribute whose local name is href, whatever its prefix, so
        // l:href and xlink:href both work.
        foreach (var attr in el.Attributes())
        {
            if (attr.Name.LocalName == "href" && !string.IsNullOrEmpty(attr.Value))
            {
                return attr.Value;
            }
        }
        // 回退：无明确 href 时尝试直接名 href。
        var href = el.Attribute("href");
        // Reached only when every href attribute is missing or empty, so the result here is null
        // or empty and CoverImage returns null.
        return href?.Value;
    }

    /// <summary>
    /// base64 解码容错：去掉所有非 base64 合法字符（含空白/换行），
    /// 清理后为空或长度非 4 的整数倍时返回 null。解码失败返回 null。
    /// </summary>
    private static byte[]? DecodeBase64IgnoringUnknownCharacters(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Keeps only base64 characters, so line breaks and stray spaces in the binary text are
            // dropped before decoding.
            if (char.IsAsciiLetterOrDigit(c) || c == '+' || c == '/' || c == '=')
            {
                sb.Append(c);
            }
        }
        var cleaned = sb.ToString();
        // Eight valid characters plus a newline clean to length 8 and are decoded; seven valid
        // characters give length 7 and return null.
        if (cleaned.Length == 0 || cleaned.Length % 4 != 0)
        {
            return null;
        }
        try
        {
            // A string of valid characters can still be malformed, for example with '=' in the
            // middle, which FromBase64String rejects with FormatException.
            return Convert.FromBase64String(cleaned);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>取第一个非 notes 的 body；全是 notes 时取第一个 body，无 body 返回 null。</summary>
    private static XElement? FirstContentBody(XDocument doc)
    {
        // Matches body elements that are direct children of a FictionBook element, in document
        // order.
        var bodies = DescendantPath(doc, "FictionBook", "body").ToList();
        foreach (var b in bodies)
        {
            // 跳过脚注/附录卷（name="notes"）。
            if (b.Attribute("name")?.Value == "notes")
            {
                continue;
            }
            return b;
        }
        // When every body is a notes body, the first one is used anyway instead of failing.
        return bodies.Count > 0 ? bodies[0] : null;
    }

    /// <summary>
    /// 把一个 &lt;section&gt; 平展为章：标题作章节标题，内容（&lt;p&gt;, &lt;empty-line&gt; 等块）
    /// 作为 HTML 正文。嵌套 section 递归平展为独立章，层级写入 TocNode.Level。
    /// </summary>
    private static TocNode Flatten(XElement section, int level, List<EbookChapter> chapters, string bookTitle)
    {
        // The index is taken before any child is added, so a parent always precedes its
        // descendants: section A with children B and C gives chapters A=0, B=1, C=2, with B and C
        // at level 1 under A's TOC node.
        int index = chapters.Count;
        // The fallback number counts chapters across the whole book, not within one level, so the
        // fourth chapter overall is numbered 4.
        string title = SectionTitle(section, fallbackIndex: index + 1, bookTitle: bookTitle, level: level);
        string body = SectionBodyHtml(section);

        chapters.Add(new EbookChapter(
            Id: $"fb2-{index}",
            Title: title,
            Body: body,
            IsHtml: true));

        var children = new List<TocNode>();
        // Recursion depth follows the nesting of section elements in the XML.
        foreach (var child in ChildElements(section, "section"))
        {
            children.Add(Flatten(child, level + 1, chapters, bookTitle));
        }
        return new TocNode
        {
            Title = title,
            ChapterIndex = index,
            Level = level,
            Children = children,
        };
    }

    /// <summary>
    /// 章标题：优先取其下第一个 &lt;title&gt; 内所有 &lt;p&gt; 拼接；否则取 &lt;title&gt; 文本；
    /// 再否则若为顶层第一节且有书名则用书名；最后用 `第 N 节`。
    /// </summary>
    private static string SectionTitle(XElement section, int fallbackIndex, string bookTitle, int level)
    {
        // Only the first title child is considered.
        var titleEl = ChildElements(section, "title").FirstOrDefault();
        if (titleEl != null)
        {
            // <title> 下若有 <p>，逐个 p 拼接（拉通多行标题），否则取 title 自身文本。
            var ps = ChildElements(titleEl, "p")
                .Select(p => p.Value.Trim())
                .Where(s => s.Length > 0)
                .ToList();
            string joined = string.Join(" ", ps).Trim();
            if (joined.Length > 0)
            {
                return joined;
            }
            // Covers text placed directly in title, or inside non-p children, when no paragraph
            // held text.
            string direct = titleEl.Value.Trim();
            if (direct.Length > 0)
            {
                return direct;
            }
        }
        // Only the very first chapter, index 0, can borrow the book title, and only when a real
        // title was found.
        if (level == 0
            && fallbackIndex == 1
            && !string.IsNullOrEmpty(bookTitle)
            && bookTitle != "未命名")
        {
            return bookTitle;
        }
        return $"第 {fallbackIndex} 节";
    }

    /// <summary>section 的章节正文 HTML：跳过 title 与嵌套 section，按顺序渲染其余块。</summary>
    private static string SectionBodyHtml(XElement section)
    {
        var sb = new StringBuilder();
        // Elements() skips bare text directly inside a section; only child elements are rendered,
        // in document order.
        foreach (var child in section.Elements())
        {
            var name = LocalName(child);
            if (name == "section" || name == "title")
            {
                continue; // title 已提取，嵌套 section 交由 Flatten 递归渲染
            }
            sb.Append(RenderBlock(child));
        }
        return sb.ToString();
    }

    /// <summary>无 section 兜底：用整体 body 内容作正文。</summary>
    private static string BodyInnerHtml(XElement body)
    {
        var sb = new StringBuilder();
        foreach (var child in body.Elements())
        {
            // Top-level title, epigraph and image elements of the body are left out of the
            // fallback chapter.
            switch (LocalName(child))
            {
                case "title":
                case "epigraph":
                case "image":
                    continue;
                default:
                    sb.Append(RenderBlock(child));
                    break;
            }
        }
        return sb.ToString();
    }

    // MARK: - 块级渲染

    /// <summary>将一个块级元素转为 HTML 片段。</summary>
    private static string RenderBlock(XElement el)
    {
        switch (LocalName(el))
        {
            case "p":
                // Paragraph text goes through RenderInline, so it is escaped and its inline
                // formatting is mapped.
                return "<p>" + RenderInline(el) + "</p>";

            case "empty-line":
                return "<br/>";

            case "subtitle":
                return "<h3>" + RenderInline(el) + "</h3>";

            case "cite":
            case "poem":
            case "stanza":
                // 这些容器里可混入 <p>、<v>、<text-author> 等；整体拼接其后代 HTML 作引用/诗句块。
                return RenderLinesContainer(el);

            case "v":
                // Each verse line becomes its own paragraph.
                return "<p>" + RenderInline(el) + "</p>";

            case "title":
                // A title met inside a container such as a poem renders as a heading, unlike
                // section titles, which are taken out as chapter names.
                return "<h3>" + RenderInline(el) + "</h3>";

            case "image":
                // 内嵌图片暂忽略（正文区不显示）。
                return "";

            case "section":
                // 嵌套 section 交由 Flatten 平展。
                return "";

            case "annotation":
            case "epigraph":
            case "text-author":
                return RenderLinesContainer(el);

            // Unknown containers are handled like cite: known block children are rendered, or
            // failing that the plain text.
            default:
                // 未知块元素容器：整体拼接后代（若含块级子则保持）。
                return RenderLinesContainer(el);
        }
    }

    /// <summary>对包含可块级再渲染的容器，遍历子节点拼接（它们各自可能是块）。</summary>
    private static string RenderLinesContainer(XElement el)
    {
        var sb = new StringBuilder();
        bool anyBlock = false;
        // Only children named in BlockChildTags are rendered; other element children, such as
        // image or unknown tags, are dropped whenever the container has a block child.
        foreach (var child in el.Elements())
        {
            var name = LocalName(child);
            if (BlockChildTags.Contains(name))
            {
                anyBlock = true;
                sb.Append(RenderBlock(child));
            }
        }
        // A container with no block children falls back to its inline text, so a cite holding a
        // paragraph "a" and a text-author "b" renders as a paragraph "a" followed by a paragraph
        // "b".
        if (!anyBlock)
        {
            // 纯文本容器（如 <cite>纯文本</cite>），退到内联渲染。
            var inline = RenderInline(el);
            // Whitespace-only containers produce nothing, rather than an empty paragraph.
            if (!string.IsNullOrWhiteSpace(inline))
            {
                sb.Append("<p>").Append(inline).Append("</p>");
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Tags that RenderLinesContainer treats as blocks; each one has its own case in RenderBlock.
    /// </summary>
    private static readonly string[] BlockChildTags =
    {
        "p", "v", "stanza", "poem", "cite", "subtitle", "empty-line", "title", "text-author",
        "epigraph", "annotation",
    };

    // MARK: - 内联渲染

    /// <summary>渲染元素的内联内容（文本、emphasis 等），返回转义后的 HTML 片段。</summary>
    private static string RenderInline(XElement el)
    {
        var sb = new StringBuilder();
        // Nodes() yields text and elements; comments and processing instructions match neither
        // case and are dropped.
        foreach (var node in el.Nodes())
        {
            switch (node)
            {
                case XText text:
                    // Text is escaped here and markup is added only by the cases below, so source
                    // text can never inject tags.
                    sb.Append(EscapeText(text.Value));
                    break;
                case XElement child:
                    switch (LocalName(child))
                    {
                        case "emphasis":
                            sb.Append("<em>").Append(RenderInline(child)).Append("</em>");
                            break;
                        case "strong":
                            sb.Append("<strong>").Append(RenderInline(child)).Append("</strong>");
                            break;
                        case "strikethrough":
                            sb.Append("<s>").Append(RenderInline(child)).Append("</s>");
                            break;
                        case "sub":
                            sb.Append("<sub>").Append(RenderInline(child)).Append("</sub>");
                            break;
                        case "sup":
                            sb.Append("<sup>").Append(RenderInline(child)).Append("</sup>");
                            break;
                        case "code":
                            sb.Append("<code>").Append(RenderInline(child)).Append("</code>");
                            break;
                        // Link text is kept but the href is dropped, so footnote links become
                        // plain text.
                        case "a":
                            sb.Append(RenderInline(child));
                            break;
                        case "image":
                            // 行内图片忽略（封面已单独处理）。
                            break;
                        default:
                            // 未知内联元素：仅保留文本，不保留未知标签（避免渲染器吞掉标签）。
                            sb.Append(RenderInline(child));
                            break;
                    }
                    break;
            }
        }
        return sb.ToString();
    }

    private static string EscapeText(string s)
    {
        // '&' is replaced first so that the '&' in the entities added by the later replacements is
        // not escaped again; quotes are left as they are because the output is only placed between
        // tags.
        return s.Replace("&", "&amp;", StringComparison.Ordinal)
                .Replace("<", "&lt;", StringComparison.Ordinal)
                .Replace(">", "&gt;", StringComparison.Ordinal);
    }

    // MARK: - XML 遍历辅助

    private static string LocalName(XElement el)
    {
        // Namespace-free name used by every lookup in this parser.
        return el.Name.LocalName;
    }

    private static IEnumerable<XElement> ChildElements(XElement el, string name)
    {
        return el.Elements().Where(e => LocalName(e) == name);
    }

    /// <summary>在文档中沿名称链逐层定位匹配路径下的所有元素。</summary>
    private static IEnumerable<XElement> DescendantPath(XDocument doc, params string[] names)
    {
        // The first name is matched at any depth and each later name only among the direct
        // children of the previous matches; the query is lazy and runs when enumerated.
        IEnumerable<XElement> current = doc.Descendants().Where(e => LocalName(e) == names[0]);
        for (int i = 1; i < names.Length; i++)
        {
            // A fresh variable per iteration matters: the lambda runs lazily after the loop, and
            // capturing i instead would read names[names.Length] and throw.
            string name = names[i];
            current = current.SelectMany(e => e.Elements().Where(c => LocalName(c) == name));
        }
        return current;
    }

    private static XElement? FirstDescendantPath(XDocument doc, params string[] names)
    {
        // Null when no element lies on the path.
        return DescendantPath(doc, names).FirstOrDefault();
    }
}
