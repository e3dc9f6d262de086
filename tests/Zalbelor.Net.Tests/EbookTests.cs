/*
 * Builds small EPUB, TXT, FB2, MOBI and CBZ inputs in memory and checks what the format parsers
 * extract: metadata, chapters, tables of contents, covers, images and page order. Further cases
 * cover HTML text extraction offsets and Chinese script conversion. The zip and EPUB builders are
 * internal static so that BookReaderTests, in the same file, can upload a generated EPUB to the
 * stub server. That second class saves reading progress, notes, bookmarks and search history and
 * then reopens the book, and it downloads and parses the book through EbookService.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Ebook.Reader;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Tests;

public class EbookTests
{
    /// <summary>
    /// Encodes each text as UTF-8 and passes it to the byte-array overload.
    /// </summary>
    internal static byte[] Zip(params (string Name, string Text)[] entries) => Zip(entries.Select(e => (e.Name, Encoding.UTF8.GetBytes(e.Text))).ToArray());

    private static byte[] Zip((string Name, byte[] Data)[] entries)
    {
        var ms = new MemoryStream();
        // leaveOpen is true so the memory stream stays usable. The archive must be disposed before
        // ToArray, or the zip's central directory is never written.
        using (var zip = new System.IO.Compression.ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, data) in entries)
                using (var s = zip.CreateEntry(name).Open()) s.Write(data);
        return ms.ToArray();
    }

    private static EbookDocument Parse(byte[] data, string name)
        => EbookParserFactory.ParserFor(Path.GetExtension(name).TrimStart('.'))!.Parse(data, name);

    private const string Container = """<container xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="OEBPS/content.opf"/></rootfiles></container>""";

    /// <summary>
    /// The first manifest href is percent-encoded ("c%201") while the zip entry is "c 1.xhtml", so
    /// parsing only finds it after decoding. Callers add manifest items, and a spine attribute such
    /// as a toc reference.
    /// </summary>
    internal static string Opf(string extraManifest, string spineAttr) => $"""
        <package xmlns="http://www.idpf.org/2007/opf" xmlns:dc="http://purl.org/dc/elements/1.1/">
          <metadata><dc:title>小书</dc:title><dc:creator>某人</dc:creator><meta name="cover" content="img"/></metadata>
          <manifest>
            <item id="c1" href="Text/c%201.xhtml" media-type="application/xhtml+xml"/>
            <item id="c2" href="Text/c2.xhtml" media-type="application/xhtml+xml"/>
            <item id="img" href="Images/cover.png" media-type="image/png"/>
            {extraManifest}
          </manifest>
          <spine{spineAttr}><itemref idref="c1"/><itemref idref="c2"/></spine>
        </package>
        """;

    /// <summary>
    /// The default entries hold two spine chapters and a cover image whose bytes are the text
    /// "PNG". The first chapter has a head title "t", an h1 "One" and an img reached by a relative
    /// path.
    /// </summary>
    internal static (string, string)[] EpubEntries(params (string, string)[] extra) =>
    [
        ("mimetype", "application/epub+zip"),
        ("META-INF/container.xml", Container),
        ("OEBPS/Text/c 1.xhtml", "<html><head><title>t</title></head><body><h1>One</h1><p>Hello <img src=\"../Images/cover.png\"/></p></body></html>"),
        ("OEBPS/Text/c2.xhtml", "<html><body><p>World</p></body></html>"),
        ("OEBPS/Images/cover.png", "PNG"),
        .. extra,
    ];

    [Fact]
    public void EpubGivesMetadataChaptersNavTocCoverAndImages()
    {
        var nav = """
            <html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops"><body>
            <nav epub:type="toc"><ol><li><a href="Text/c%201.xhtml">第一章</a>
              <ol><li><a href="Text/c2.xhtml#x">第二节</a></li></ol></li></ol></nav></body></html>
            """;
        // The nav item carries properties="nav", which marks it as the EPUB 3 table of contents.
        var doc = Parse(Zip(EpubEntries(("OEBPS/content.opf", Opf("""<item id="nav" href="nav.xhtml" media-type="application/xhtml+xml" properties="nav"/>""", "")), ("OEBPS/nav.xhtml", nav))), "book.epub");

        Assert.Equal(("小书", "某人", EbookFormat.Epub), (doc.Metadata.Title, doc.Metadata.Author, doc.Metadata.Format));
        Assert.Equal("PNG", Encoding.UTF8.GetString(doc.Metadata.CoverImageData!));
        Assert.Equal(["第一章", "第二节"], doc.Chapters.Select(c => c.Title));
        // The second chapter's scope is its spine idref "c2".
        Assert.Equal(LocatorScope.Spine("c2"), doc.Chapters[1].Scope);
        Assert.Contains("Hello", HTMLTextExtractor.ExtractHtml(doc.Chapters[0].Body, 0).Text);
        // The chapter is the <body> content (no <head> text), its source offset counting the bytes before it.
        Assert.Equal(("<h1>", 41), (doc.Chapters[0].Body[..4], doc.Chapters[0].SourceBaseOffset));
        var top = Assert.Single(doc.Toc);
        // The top entry points at chapter 0, and its nested link to c2.xhtml#x maps to chapter 1
        // at level 1, with the fragment ignored.
        Assert.Equal((0, 1, 1), (top.ChapterIndex, top.Children.Single().ChapterIndex, top.Children.Single().Level));
        Assert.NotNull(doc.ImageData("../Images/cover.png"));
    }

    [Fact]
    public void EpubWithoutNavReadsNcxAndWithoutSpineIsEmpty()
    {
        var ncx = """<ncx xmlns="http://www.daisy.org/z3986/2005/ncx/"><navMap><navPoint><navLabel><text>Two</text></navLabel><content src="Text/c2.xhtml"/></navPoint></navMap></ncx>""";
        // With no nav item, the spine's toc="ncx" leads to the NCX, which lists only c2, so the
        // table of contents has a single entry pointing at chapter 1.
        var doc = Parse(Zip(EpubEntries(("OEBPS/content.opf", Opf("""<item id="ncx" href="toc.ncx" media-type="application/x-dtbncx+xml"/>""", " toc=\"ncx\"")), ("OEBPS/toc.ncx", ncx))), "b.epub");
        Assert.Equal(1, Assert.Single(doc.Toc).ChapterIndex);
        // The first chapter, absent from the NCX, is still expected to be titled "One", its h1
        // text.
        Assert.Equal(["One", "Two"], doc.Chapters.Select(c => c.Title));

        // Both the manifest and the spine are empty, so there are no chapters and parsing throws
        // with kind Empty.
        var empty = Zip(("META-INF/container.xml", Container), ("OEBPS/content.opf", "<package><manifest/><spine/></package>"));
        Assert.Equal(EbookParseErrorKind.Empty, Assert.Throws<EbookParseException>(() => Parse(empty, "e.epub")).Kind);
    }

    [Fact]
    public void TxtSplitsAtChapterHeadings()
    {
        // The preamble line "序" comes before the first heading, so it becomes a chapter titled
        // with the file name minus its extension, which makes three chapters.
        var doc = Parse(Encoding.UTF8.GetBytes("序\n第一章 开始\n正文一\n第二章 继续\n正文二\n"), "故事.txt");
        Assert.Equal("故事", doc.Metadata.Title);
        Assert.Equal(["故事", "第一章 开始", "第二章 继续"], doc.Toc.Select(t => t.Title));
        Assert.Equal(3, doc.Chapters.Count);
    }

    [Fact]
    public void TxtWithUtf8BomKeepsFirstHeading()
    {
        // The three bytes are the UTF-8 byte order mark. The expected list has no preamble entry,
        // so the mark must not count as text before the first heading.
        var doc = Parse([0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("第一章 开始\n正文一\n第二章 继续\n正文二\n")], "b.txt");
        Assert.Equal(["第一章 开始", "第二章 继续"], doc.Toc.Select(t => t.Title));
    }

    [Fact]
    public void Fb2GivesTitleAuthorAndSections()
    {
        var fb2 = """
            <FictionBook xmlns="http://www.gribuser.ru/xml/fictionbook/2.0"><description><title-info>
            <author><first-name>Ivan</first-name><last-name>Petrov</last-name></author><book-title>Tale</book-title>
            </title-info></description><body><section><title><p>Part A</p></title><p>a</p></section>
            <section><title><p>Part B</p></title><p>b</p></section></body></FictionBook>
            """;
        var doc = Parse(Encoding.UTF8.GetBytes(fb2), "t.fb2");
        // The author's first and last names are joined with a space.
        Assert.Equal(("Tale", "Ivan Petrov"), (doc.Metadata.Title, doc.Metadata.Author));
        Assert.Equal(["Part A", "Part B"], doc.Toc.Select(t => t.Title));
    }

    [Fact]
    public void MobiFromPalmDocRecordsSplitsAtPageBreaks()
    {
        // The é becomes two non-ASCII UTF-8 bytes, which the packer below escapes, so the test
        // also checks that escaped bytes decode.
        var html = "<html><body><h1>Alpha</h1><p>first é</p><mbp:pagebreak/><h1>Beta</h1><p>second</p></body></html>";
        var doc = Parse(Mobi("Kindle Tale", html), "k.mobi");
        Assert.Equal(("Kindle Tale", EbookFormat.Mobi), (doc.Metadata.Title, doc.Metadata.Format));
        Assert.Equal(["Alpha", "Beta"], doc.Toc.Select(t => t.Title));
        Assert.Contains("first é", HTMLTextExtractor.ExtractHtml(doc.Chapters[0].Body, 0).Text);
    }

    [Fact]
    public void MobiWithCommonHeaderLengthStripsTrailingEntries()
    {
        var data = Mobi("T", "<h1>Alpha</h1><p>one</p><mbp:pagebreak/><h1>Beta</h1><p>two</p>");
        // The header built by Mobi is 96 bytes, so this writes byte 0xF3 of record 0. With title
        // "T", record 0 is 249 bytes long, so the write stays inside it.
        data[96 + 0xF3] = 2;
        // Extra bytes appended after the text record must be stripped, or they would leak into the
        // last chapter's text.
        var doc = Parse([.. data, .. "junk"u8, 0x85], "k.mobi");
        Assert.Equal("Beta\ntwo", HTMLTextExtractor.ExtractHtml(doc.Chapters[1].Body, 0).Text.Trim());
    }

    [Fact]
    public void HtmlEndingInABreakInsideClosedSpansKeepsOffsetsWithinTheText()
    {
        // The trailing break is trimmed: spans closed after it end at the text's end, and ones that styled
        // only the break are gone, as are marks of blocks that start after it.
        var bold = HTMLTextExtractor.ExtractHtml("<p><b>bold<br/></b></p>", 0);
        Assert.Equal(("bold", 4), (bold.Text, bold.Map.RenderedLength));
        Assert.Equal(new StyleSpan(StyleKind.Bold, 0, 4), Assert.Single(bold.Styles));
        Assert.Equal([0], bold.Map.Blocks.Select(b => b.RenderedStart));

        var empty = HTMLTextExtractor.ExtractHtml("<p>one<i><br/></i></p><p></p>", 0);
        Assert.Equal("one", empty.Text);
        Assert.Empty(empty.Styles);
        Assert.Equal([0], empty.Map.Blocks.Select(b => b.RenderedStart));
    }

    /// <summary>A MOBI 6 file: PalmDB header, record 0 (PalmDOC + MOBI header, UTF-8), one PalmDOC-compressed
    /// text record (bytes 0x09..0x7F literal, others escaped with a 0x01 count byte).</summary>
    private static byte[] Mobi(string title, string html)
    {
        var text = Encoding.UTF8.GetBytes(html);
        var packed = new List<byte>();
        foreach (var b in text)
        {
            // Bytes from 0x09 to 0x7F are copied as they are. Each other byte is sent as a 0x01
            // prefix followed by the byte itself, so "é" (0xC3 0xA9) packs to four bytes.
            if (b is >= 0x09 and <= 0x7F) packed.Add(b);
            else { packed.Add(1); packed.Add(b); }
        }
        var name = Encoding.UTF8.GetBytes(title);
        // Sized for a 16-byte first header, a 232-byte MOBI header, and the title bytes after it.
        var rec0 = new byte[16 + 232 + name.Length];
        BinaryPrimitives.WriteUInt16BigEndian(rec0.AsSpan(0), 2);
        // Holds text.Length, the unpacked UTF-8 size, not packed.Count.
        BinaryPrimitives.WriteUInt32BigEndian(rec0.AsSpan(4), (uint)text.Length);
        BinaryPrimitives.WriteUInt16BigEndian(rec0.AsSpan(8), 1);
        BinaryPrimitives.WriteUInt16BigEndian(rec0.AsSpan(10), 4096);
        "MOBI"u8.CopyTo(rec0.AsSpan(16));
        BinaryPrimitives.WriteUInt32BigEndian(rec0.AsSpan(20), 232);
        BinaryPrimitives.WriteUInt32BigEndian(rec0.AsSpan(28), 65001);
        BinaryPrimitives.WriteUInt32BigEndian(rec0.AsSpan(36), 6);
        // 248 equals 16 + 232, the same offset where the title is copied below, and the next field
        // holds the title's byte length.
        BinaryPrimitives.WriteUInt32BigEndian(rec0.AsSpan(84), 248);
        BinaryPrimitives.WriteUInt32BigEndian(rec0.AsSpan(88), (uint)name.Length);
        BinaryPrimitives.WriteUInt32BigEndian(rec0.AsSpan(108), uint.MaxValue);
        name.CopyTo(rec0, 248);
        // 78 bytes before the record list, two 8-byte record entries and two trailing bytes make
        // 96.
        var head = new byte[78 + 2 * 8 + 2];
        // Sets the record count to 2: record 0 and one text record.
        BinaryPrimitives.WriteUInt16BigEndian(head.AsSpan(76), 2);
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(78), (uint)head.Length);
        // Each record's start is its byte offset in the file. Record 0 begins right after the
        // 96-byte header, and the text record after record 0: with title "T" that is 96 + 249 =
        // 345.
        BinaryPrimitives.WriteUInt32BigEndian(head.AsSpan(86), (uint)(head.Length + rec0.Length));
        return [.. head, .. rec0, .. packed];
    }

    [Fact]
    public void CbzPagesComeInNaturalOrderAndNonImagesAreSkipped()
    {
        // "10.png", "2.png" and "1.JPG" must come out as 1, 2, 10, in number order rather than
        // text order, with an upper-case extension accepted. The __MACOSX copy and info.txt are
        // dropped, and each page's one byte shows which entry it came from.
        var book = CbzParser.Parse(Zip([("10.png", [10]), ("2.png", [2]), ("__MACOSX/2.png", [0]), ("info.txt", [9]), ("1.JPG", [1])]), "漫画.cbz");
        Assert.Equal("漫画", book.Title);
        Assert.Equal([1, 2, 10], book.Pages.Select(p => (int)p[0]));
    }

    [Fact]
    public void ChineseVariantsConvertPhrasesBothWays()
    {
        Assert.Equal("頭髮的後面", ChineseVariantConverter.Convert("头发的后面", ChineseVariant.Traditional));
        Assert.Equal("头发的后面", ChineseVariantConverter.Convert("頭髮的後面", ChineseVariant.Simplified));
        // ChineseVariant.None returns the input unchanged.
        Assert.Equal("头发", ChineseVariantConverter.Convert("头发", ChineseVariant.None));
    }
}

/// <summary>The reader's server side through BookReaderService, and a book's download through EbookService, against the stub.</summary>
public class BookReaderTests
{
    /// <summary>
    /// Starts the shared stub server before any test in this class sends a request.
    /// </summary>
    public BookReaderTests() => _ = StubServer.Url;

    /// <summary>
    /// Signs in as "tester", then uploads a generated EPUB with a random file name for user 100001
    /// and returns the stub's pick code. The caller owns and disposes the client.
    /// </summary>
    private static async Task<(ApiClient Client, string PickCode)> BookAsync()
    {
        var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var epub = EbookTests.Zip(EbookTests.EpubEntries(("OEBPS/content.opf", EbookTests.Opf("", ""))));
        using var http = new HttpClient();
        var response = await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid=0&name=b{Guid.NewGuid():N}.epub", new ByteArrayContent(epub));
        using var doc = System.Text.Json.JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        return (client, doc.RootElement.GetProperty("pick_code").GetString()!);
    }

    [Fact]
    public async Task ProgressNotesBookmarksAndSearchHistorySurviveReopening()
    {
        var (client, pc) = await BookAsync();
        using var _ = client;
        var reader = new BookReaderService(client);
        // A freshly uploaded book has no saved progress.
        Assert.Null((await reader.InitReaderAsync(pc)).Progress);

        var scope = LocatorScope.Spine("c1");
        // Saves a position at offset 40 of chapter "c1" with progress 12.5, both checked after
        // reopening.
        await reader.SaveProgressAsync(pc, null, BookLocator.Point(LocatorFormat.Epub, scope, 40), 0, "One", 2, 12.5, 50, ReadingMode.Paged);
        var note = await reader.SaveAnnotationAsync(pc, null, null, AnnotationType.Note, BookLocator.Range(LocatorFormat.Epub, scope, 30, 45), 0, "One", excerpt: "Hello", content: "my note");
        await reader.SaveAnnotationAsync(pc, null, null, AnnotationType.Bookmark, BookLocator.Point(LocatorFormat.Epub, scope, 20), 0, "One");
        // The keyword has surrounding spaces, and the reopened history is expected to hold it
        // trimmed as "Hello".
        await reader.SaveSearchHistoryAsync(pc, null, " Hello ");

        var init = await reader.InitReaderAsync(pc);
        Assert.Equal((40, 12.5), (init.Progress!.Locator.Offset, init.Progress.Progress));
        Assert.Equal("my note", (await reader.NoteDetailAsync(pc, null, Assert.Single(init.Notes.List).Id)).Content);
        Assert.Equal(1, init.Bookmarks.Count);
        Assert.Equal("Hello", Assert.Single(init.SearchHistory).Keyword);
        Assert.Equal(1, (await reader.AnnotationsAsync(pc, type: AnnotationType.Note, keyword: "my")).Count);

        // The query covers offsets 0 to 35 of "c1", which includes the bookmark at 20 and overlaps
        // the note spanning 30 to 45, so one hit carries both.
        var hit = Assert.Single(await reader.PositionAnnotationsAsync(pc, null,
            [new BookReaderService.PositionQuery(BookLocator.Page(LocatorFormat.Epub, scope, 0), BookLocator.Range(LocatorFormat.Epub, scope, 0, 35))]));
        Assert.NotNull(hit.Bookmark);
        Assert.Equal(note.Id, Assert.Single(hit.Annotations.List).Id);

        await reader.DeleteAnnotationAsync(pc, null, note.Id);
        await reader.ClearSearchHistoryAsync(pc);
        init = await reader.InitReaderAsync(pc);
        Assert.Equal((0, 0), (init.Notes.Count, init.SearchHistory.Count));
        // Once deleted, the note's detail can no longer be fetched and the call throws
        // BookReaderException.
        await Assert.ThrowsAsync<BookReaderException>(() => reader.NoteDetailAsync(pc, null, note.Id));
    }

    [Fact]
    public async Task EbookServiceDownloadsAndParsesTheBook()
    {
        var (client, pc) = await BookAsync();
        using var _ = client;
        using var service = new EbookService(client);
        // With 1 << 20 (1,048,576) as the third argument, the book loads as text content, and its
        // first table-of-contents entry gets a progress value.
        var content = Assert.IsType<EbookContent.Text>(await service.LoadContentAsync(pc, "epub", 1 << 20, "b.epub"));
        Assert.Equal("小书", content.Document.Metadata.Title);
        Assert.NotNull(content.Document.Toc[0].Progress);
        // The same call with 10 as the third argument and no file name throws EbookParseException.
        await Assert.ThrowsAsync<EbookParseException>(() => service.LoadContentAsync(pc, "epub", 10));
    }
}
