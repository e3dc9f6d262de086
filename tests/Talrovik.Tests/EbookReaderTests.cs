/*
 * Exercises the e-book reader against the stub server and a headless Avalonia session. Each reader
 * test logs in, creates a uniquely named folder, and uploads a small book: an EPUB built in
 * memory, a text file, or hand-written PDF source. It then opens EbookReaderViewModel on the
 * single listed item. Work that needs layout or controls runs inside Session.Dispatch, and values
 * are returned out of it for the assertions. Several tests build EbookReaderView in a window and
 * drive it with simulated keys, wheel notches and mouse drags. One test puts a fake speech tool
 * first on PATH to check how voice identifiers and languages are parsed.
 */
using System.IO.Compression;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Ebook;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Ebook.Reader;
using Zalbelor.Net.Files;
using Zalbelor.Net.Tests;

namespace Talrovik.Tests;

/// <summary>The reader's view model over the stub: an EPUB opens, the TOC moves it, progress and a bookmark come back on reopen.</summary>
public class EbookReaderTests
{
    // Text layout needs a platform: one headless session for the whole test assembly.
    internal static HeadlessUnitTestSession Session => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(EbookReaderTests).Assembly);

    /// <summary>
    /// The value is discarded. The read exists only for what StubServer does on first access, so it
    /// happens before any test runs.
    /// </summary>
    public EbookReaderTests() => _ = StubServer.Url;

    /// <summary>
    /// Builds a minimal two-chapter EPUB: mimetype, a container naming c.opf, and a package whose
    /// spine orders a.xhtml then b.xhtml. Chapter two has 80 paragraphs so it spans several pages
    /// at the small page sizes the tests use, while chapter one fits on one page.
    /// </summary>
    private static byte[] Epub()
    {
        var ms = new MemoryStream();
        // The final true leaves the MemoryStream open. Disposing the archive writes its central
        // directory, and only after that does ToArray return a complete zip.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // Each entry's writer is disposed at once, since an archive in Create mode allows only
            // one entry to be open for writing at a time.
            void Add(string name, string text) { using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
            Add("mimetype", "application/epub+zip");
            Add("META-INF/container.xml", """<container xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="c.opf"/></rootfiles></container>""");
            Add("c.opf", """<package xmlns="http://www.idpf.org/2007/opf" xmlns:dc="http://purl.org/dc/elements/1.1/"><metadata><dc:title>书</dc:title></metadata><manifest><item id="a" href="a.xhtml" media-type="application/xhtml+xml"/><item id="b" href="b.xhtml" media-type="application/xhtml+xml"/></manifest><spine><itemref idref="a"/><itemref idref="b"/></spine></package>""");
            Add("a.xhtml", "<html><body><h1>One</h1><p>Hello</p></body></html>");
            Add("b.xhtml", "<html><body><h1>Two</h1>" + string.Concat(Enumerable.Range(0, 80).Select(i => $"<p>Line {i} of the second chapter.</p>")) + "</body></html>");
        }
        return ms.ToArray();
    }

    [Fact]
    public void EspeakVoicesTakeTheirLanguageFromTheListedLanguagesSoChineseVoicesAreZh()
    {
        // A temp directory holds a fake espeak-ng. Putting it first on PATH makes ListSayVoices
        // read this script's fixed voice table instead of any installed tool.
        var dir = Directory.CreateTempSubdirectory("espeak-").FullName;
        var script = Path.Combine(dir, "espeak-ng");
        File.WriteAllText(script, """
            #!/bin/sh
            echo 'Pty Language       Age/Gender VoiceName          File                 Other Languages'
            echo ' 5  cmn             --/M      Chinese_(Mandarin,_latin_as_English) sit/cmn              (zh-cmn 5)(zh 5)'
            echo ' 5  yue             --/M      Chinese_(Cantonese) sit/yue              (zh-yue 5)(zh 8)'
            echo ' 5  yue             --/M      Chinese_(Cantonese,_latin_as_Jyutping) sit/yue-Latn-jyutping (zh-yue 5)(zh 8)'
            echo ' 5  en-us-nyc       --/M      English_(America,_New_York_City) gmw/en-US-nyc        '
            """);
        // Marks the script readable and executable by the owner. This API works only on Unix
        // hosts.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH is process-wide, so the finally block restores it and later tests do not pick up
        // the fake tool.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
        try
        {
            // Per the expected pairs, the identifier is the last segment of the File column
            // (sit/cmn gives cmn, gmw/en-US-nyc gives en-US-nyc). The language is the first entry
            // under Other Languages, so the Chinese voices get zh-cmn and zh-yue. When that column
            // is empty, as for en-us-nyc, the Language column is used.
            Assert.Equal(["cmn zh-cmn", "yue zh-yue", "yue-Latn-jyutping zh-yue", "en-US-nyc en-us-nyc"],
                SystemSpeechJobLaunchers.ListSayVoices().Select(v => $"{v.Identifier} {v.Language}"));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public Task EpubOpensTocMovesAndProgressAndBookmarkSurviveReopening() => Session.Dispatch(async () =>
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        using var http = new HttpClient();
        var dir = await new FileService(client).CreateFolderReturningIdAsync("0", "eb-" + Guid.NewGuid().ToString("N")[..8]);
        await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=book.epub", new ByteArrayContent(Epub()));
        var item = Assert.Single((await new FileService(client).ListAsync(dir)).Items);
        // Both opens share this settings file, so the second reader starts from what the first one
        // saved.
        var settingsPath = Path.Combine(Path.GetTempPath(), $"eb-{Guid.NewGuid():N}.json");

        async Task<EbookReaderViewModel> OpenAsync()
        {
            // A 300 by 200 page makes chapter two break into several pages, so there is a page 1
            // to move to.
            var vm = new EbookReaderViewModel(new EbookServiceLoader(new EbookService(client)), new AvaloniaEbookPaginator(),
                new AvaloniaEbookImageDecoder(), new SettingsStore(settingsPath), item) { PageSize = new EbookPageSize(300, 200) };
            // One column, so each NextPage advances a single page.
            vm.Settings.Columns = EbookColumns.One;
            // Reader assets are attached before LoadAsync and bootstrapped after it. This is the
            // order both opens use before progress or annotations are touched.
            vm.AttachReaderAssets(new BookReaderService(client));
            await vm.LoadAsync();
            await vm.BootstrapAssetsAsync();
            return vm;
        }

        var vm = await OpenAsync();
        Assert.Null(vm.ErrorMessage);
        Assert.Equal(["One", "Two"], vm.FlattenedToc().Select(n => n.Title));
        // Selecting the second TOC entry lands on chapter 1, page 0. NextPage then moves to page
        // 1, which is the (1, 1) asserted next.
        vm.SelectTocEntry(vm.FlattenedToc()[1]);
        vm.NextPage();
        Assert.Equal((1, 1), (vm.CurrentChapterIndex, vm.CurrentPageInChapter));
        await vm.Annotations.ToggleBookmarkAsync();
        // Progress is flushed before the second open, so the reopened reader can restore (1, 1).
        await vm.FlushProgressAsync();

        // A new view model on the same client and settings file must restore the position and load
        // the one bookmark just toggled.
        var again = await OpenAsync();
        Assert.Equal((1, 1), (again.CurrentChapterIndex, again.CurrentPageInChapter));
        Assert.Single(again.Annotations.Bookmarks);
        // Dispatch needs a result, so the test returns a throwaway 0.
        return 0;
    }, CancellationToken.None);

    [Fact]
    public async Task ReaderViewShowsTheBookItsViewModelOpened()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var dir = await new FileService(client).CreateFolderReturningIdAsync("0", "ev-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=view.epub", new ByteArrayContent(Epub()));
        var item = Assert.Single((await new FileService(client).ListAsync(dir)).Items);
        var settings = new SettingsStore(Path.Combine(Path.GetTempPath(), $"ev-{Guid.NewGuid():N}.json"));

        // The view model load and the view construction both run on the dispatcher. Only the title
        // and block texts come back out for the asserts.
        var (title, texts) = await Session.Dispatch(async () =>
        {
            var vm = new EbookReaderViewModel(new EbookServiceLoader(new EbookService(client)), new AvaloniaEbookPaginator(),
                new AvaloniaEbookImageDecoder(), settings, item) { PageSize = new EbookPageSize(300, 200) };
            await vm.LoadAsync();
            var view = new EbookReaderView { DataContext = vm };
            // TitleText should show the package's dc:title. The reader opens at chapter one, so
            // some selectable text block should contain its "Hello".
            return (view.FindControl<TextBlock>("TitleText")!.Text,
                view.GetLogicalDescendants().OfType<SelectableTextBlock>().Select(b => b.Text).ToList());
        }, CancellationToken.None);

        Assert.Equal("书", title);
        Assert.Contains(texts, t => t?.Contains("Hello") == true);
    }
    [Fact]
    public async Task KeysAndAWheelGestureTurnOnePageAndEscapeClosesAPanelBeforeTheReader()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var dir = await new FileService(client).CreateFolderReturningIdAsync("0", "ek-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=k.epub", new ByteArrayContent(Epub()));
        var item = Assert.Single((await new FileService(client).ListAsync(dir)).Items);
        var settings = new SettingsStore(Path.Combine(Path.GetTempPath(), $"ek-{Guid.NewGuid():N}.json"));

        var pages = await Session.Dispatch(async () =>
        {
            var vm = new EbookReaderViewModel(new EbookServiceLoader(new EbookService(client)), new AvaloniaEbookPaginator(),
                new AvaloniaEbookImageDecoder(), settings, item);
            (vm.Settings.Columns, vm.Settings.PageMode) = (EbookColumns.One, EbookPageMode.Slide);
            await vm.LoadAsync();
            var view = new EbookReaderView { DataContext = vm };
            var window = new Window { Width = 800, Height = 600, Content = view };
            var closed = 0;
            view.CloseRequested += (_, _) => closed++;
            window.Show();
            // Jumps to chapter two, page 0. The right arrow then turns to page 1, the first value
            // recorded.
            vm.SelectTocEntry(vm.FlattenedToc()[1]);
            window.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
            var pages = new List<int> { vm.CurrentPageInChapter };
            // One gesture: three notches inside the idle gap turn one page; after the gap the next gesture turns again.
            for (var i = 0; i < 3; i++) window.MouseWheel(new Point(400, 300), new Vector(0, -1));
            pages.Add(vm.CurrentPageInChapter);
            // Waiting three idle gaps ends the first gesture, so the next single notch, scrolling
            // the other way, counts as a new gesture and goes back from 2 to 1.
            await Task.Delay(EbookReaderView.WheelIdle * 3);
            window.MouseWheel(new Point(400, 300), new Vector(0, 1));
            pages.Add(vm.CurrentPageInChapter);
            // With the highlights panel open, the first Escape must only close the panel. closed
            // is still 0 then, and -1 would show the panel stayed open. The second Escape raises
            // CloseRequested, so closed becomes 1.
            vm.TogglePanel(EbookReaderPanel.Highlights);
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            pages.Add(vm.ActivePanel == null ? closed : -1);
            window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
            pages.Add(closed);
            window.Close();
            return pages;
        }, CancellationToken.None);

        // The trace is: right arrow to page 1, wheel gesture to 2, reverse notch back to 1, panel
        // closed with no close request (0), reader closed (1).
        Assert.Equal([1, 2, 1, 0, 1], pages);
    }

    [Fact]
    public async Task SearchClearButtonShowsWhileTypingAndClearsTheBox()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var dir = await new FileService(client).CreateFolderReturningIdAsync("0", "ec-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=c.epub", new ByteArrayContent(Epub()));
        var item = Assert.Single((await new FileService(client).ListAsync(dir)).Items);
        var settings = new SettingsStore(Path.Combine(Path.GetTempPath(), $"ec-{Guid.NewGuid():N}.json"));

        var states = await Session.Dispatch(async () =>
        {
            var vm = new EbookReaderViewModel(new EbookServiceLoader(new EbookService(client)), new AvaloniaEbookPaginator(),
                new AvaloniaEbookImageDecoder(), settings, item);
            await vm.LoadAsync();
            var view = new EbookReaderView { DataContext = vm };
            var window = new Window { Width = 800, Height = 600, Content = view };
            window.Show();
            vm.SelectPanel(EbookReaderPanel.Search);
            // The search box is the only TextBox under the side panel host. Its clear button is
            // the single Button in the same parent Grid.
            var box = view.FindControl<Panel>("SidePanelHost")!.GetLogicalDescendants().OfType<TextBox>().Single();
            var clear = ((Grid)box.Parent!).Children.OfType<Button>().Single();
            var states = new List<(string?, bool)> { (box.Text, clear.IsVisible) };
            // TextChanged is raised from the dispatcher queue, so each step runs it before reading.
            box.Text = "Line";
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            states.Add((box.Text, clear.IsVisible));
            // Clicking is simulated by raising Button.ClickEvent directly on the clear button.
            clear.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            states.Add((box.Text, clear.IsVisible));
            window.Close();
            return states;
        }, CancellationToken.None);

        // The button is hidden while the box is empty, shown once text is typed, and hidden again
        // after a click empties the box.
        Assert.Equal([("", false), ("Line", true), ("", false)], states);
    }

    [Fact]
    public async Task SettingsPanelScrollModeSpeechBarAndBookmarkListFillTheirHosts()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var dir = await new FileService(client).CreateFolderReturningIdAsync("0", "es-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=s.epub", new ByteArrayContent(Epub()));
        var item = Assert.Single((await new FileService(client).ListAsync(dir)).Items);
        var settings = new SettingsStore(Path.Combine(Path.GetTempPath(), $"es-{Guid.NewGuid():N}.json"));

        var (panel, rows, speechBar, scroll) = await Session.Dispatch(async () =>
        {
            var vm = new EbookReaderViewModel(new EbookServiceLoader(new EbookService(client)), new AvaloniaEbookPaginator(),
                new AvaloniaEbookImageDecoder(), settings, item) { PageSize = new EbookPageSize(300, 200) };
            vm.AttachReaderAssets(new BookReaderService(client));
            // Passing a=>a() as dispatch and post runs callbacks inline, so speech state changes
            // reach the view before the next line reads it.
            var synth = new ProcessSpeechSynthesizer(SystemSpeechJobLaunchers.Create(), dispatch: a => a());
            var speech = new EbookSpeechViewModel(vm, synth, synth, settings, dispatch: a => a(), post: a => a());
            await vm.LoadAsync();
            await vm.BootstrapAssetsAsync();
            var view = new EbookReaderView { DataContext = vm };
            // Toggling a bookmark on the current page adds one bookmark. Opening the bookmarks
            // panel then shows one annotation row for it.
            await vm.Annotations.ToggleBookmarkAsync();
            vm.TogglePanel(EbookReaderPanel.Bookmarks);
            var rows = view.GetLogicalDescendants().OfType<Border>().Count(b => b.Name == "EbookAnnotationRow");
            vm.ToggleSettingsPanel();
            var panel = view.FindControl<Panel>("SettingsPanelHost")!;
            // A paused speech state is expected to put a single child into the speech bar host.
            speech.State = EbookSpeechState.Paused;
            var speechBar = view.FindControl<Panel>("SpeechBarHost")!.Children.Count;
            vm.Settings.PageMode = EbookPageMode.Scroll;
            // After switching to scroll mode, SettingsChanged is expected to rebuild the content
            // host around one ScrollViewer.
            vm.SettingsChanged();
            return (panel.IsVisible && panel.Children.Count > 0, rows, speechBar,
                view.FindControl<Panel>("ContentHost")!.Children.OfType<ScrollViewer>().Count());
        }, CancellationToken.None);

        // The expected values are: settings panel visible and filled, one bookmark row, one speech
        // bar child, one scroll viewer.
        Assert.Equal((true, 1, 1, 1), (panel, rows, speechBar, scroll));
    }

    [Fact]
    public async Task SearchFindsASimplifiedQueryInATraditionalBookAndAPdfHitOpensItsPage()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        var dir = await files.CreateFolderReturningIdAsync("0", "sr-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
        {
            // The text file is written in one Chinese script. The reader is set to the other
            // variant, so the search has to match across scripts, and the snippet comes back
            // converted.
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=s.txt", new ByteArrayContent(Encoding.UTF8.GetBytes("这是独角兽的故事。")));
            // Two pages, the word on the second (PDFium rebuilds the cross-reference table it lacks).
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=s.pdf", new ByteArrayContent(Encoding.ASCII.GetBytes("""
                %PDF-1.4
                1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj
                2 0 obj << /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 300 200] /Resources << /Font << /F 5 0 R >> >> >> endobj
                3 0 obj << /Type /Page /Parent 2 0 R >> endobj
                4 0 obj << /Type /Page /Parent 2 0 R /Contents 6 0 R >> endobj
                5 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj
                6 0 obj << /Length 34 >> stream
                BT /F 12 Tf 9 9 Td (unicorn) Tj ET
                endstream endobj
                trailer << /Root 1 0 R >>
                %%EOF
                """)));
        }
        var items = (await files.ListAsync(dir)).Items;
        var settings = new SettingsStore(Path.Combine(Path.GetTempPath(), $"sr-{Guid.NewGuid():N}.json"));
        // Opens a reader on the uploaded item with the given extension. Both readers share one
        // settings store.
        EbookReaderViewModel Open(string ext) => new(new EbookServiceLoader(new EbookService(client)), new AvaloniaEbookPaginator(),
            new AvaloniaEbookImageDecoder(), settings, items.Single(i => i.Ext == ext)) { PageSize = new EbookPageSize(300, 200) };

        var (snippets, pdfHits, pdfPage) = await Session.Dispatch(async () =>
        {
            var book = Open("txt");
            // The variant is set before LoadAsync, so the text is loaded already converted.
            book.Settings.ChineseVariant = ChineseVariant.Traditional;
            await book.LoadAsync();
            book.SubmitToolbarSearch("独角兽");
            var pdf = Open("pdf");
            pdf.Settings.Columns = EbookColumns.One;
            await pdf.LoadAsync();
            pdf.SubmitToolbarSearch("unicorn");
            // The PDF yields one hit, and selecting it moves to its page. The word is on the
            // second page, whose zero-based index is 1.
            foreach (var hit in pdf.SearchResults) pdf.SelectSearchHit(hit);
            return (book.SearchResults.Select(h => h.Snippet).ToList(), pdf.SearchResults.Count, pdf.CurrentPageInChapter);
        }, CancellationToken.None);

        Assert.Contains("獨角獸", Assert.Single(snippets));
        // One PDF hit, and the reader ends on page index 1.
        Assert.Equal((1, 1), (pdfHits, pdfPage));
    }

    [Fact]
    public async Task DragOverPdfWordsSavesTheirBytesAsAHighlight()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        var dir = await files.CreateFolderReturningIdAsync("0", "ph-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=h.pdf", new ByteArrayContent(Encoding.ASCII.GetBytes("""
                %PDF-1.4
                1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj
                2 0 obj << /Type /Pages /Kids [6 0 R 3 0 R] /Count 2 /MediaBox [0 0 300 200] /Resources << /Font << /F 4 0 R >> >> >> endobj
                3 0 obj << /Type /Page /Parent 2 0 R /Contents 5 0 R >> endobj
                4 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj
                5 0 obj << /Length 36 >> stream
                BT /F 24 Tf 20 90 Td (unicorn) Tj ET
                endstream endobj
                6 0 obj << /Type /Page /Parent 2 0 R >> endobj
                trailer << /Root 1 0 R >>
                %%EOF
                """)));
        var item = Assert.Single((await files.ListAsync(dir)).Items);
        var settings = new SettingsStore(Path.Combine(Path.GetTempPath(), $"ph-{Guid.NewGuid():N}.json"));

        var saved = await Session.Dispatch(async () =>
        {
            var vm = new EbookReaderViewModel(new EbookServiceLoader(new EbookService(client)), new AvaloniaEbookPaginator(),
                new AvaloniaEbookImageDecoder(), settings, item);
            // Two columns show both PDF pages as one spread. In this file the empty object 6 is
            // listed first in Kids, so the text page is on the right.
            vm.Settings.Columns = EbookColumns.Two;
            vm.AttachReaderAssets(new BookReaderService(client));
            await vm.LoadAsync();
            await vm.BootstrapAssetsAsync();
            var window = new Window { Width = 800, Height = 600, Content = new EbookReaderView { DataContext = vm } };
            window.Show();
            // Gives the shown window a moment to lay out the page views and load their text boxes
            // before the drag is computed.
            await Task.Delay(100);
            // Drags over "corn" on the spread's right page: from the left edge of its first box to the right edge of its last.
            var page = window.GetVisualDescendants().OfType<EbookPdfPageView>().Last();
            var text = page.PageText!.Value;
            // The page is fitted to its bounds by the smaller scale and centred, so origin is the
            // letterbox offset. At maps a page coordinate to a window point through that scale and
            // offset.
            var scale = Math.Min(page.Bounds.Width / text.PageWidth, page.Bounds.Height / text.PageHeight);
            var origin = new Point((page.Bounds.Width - text.PageWidth * scale) / 2, (page.Bounds.Height - text.PageHeight * scale) / 2);
            Point At(double x, double y) => page.TranslatePoint(origin + new Point(x * scale, y * scale), window)!.Value;
            // In "unicorn" the boxes 3 to 6 are c, o, r and n. The drag starts just above the
            // first box's top-left and ends just below the last box's bottom-right.
            window.MouseDown(At(text.Boxes[3].Left, text.Boxes[3].Top - 4), MouseButton.Left);
            window.MouseMove(At(text.Boxes[6].Right, text.Boxes[6].Bottom + 4));
            window.MouseUp(At(text.Boxes[6].Right, text.Boxes[6].Bottom + 4), MouseButton.Left);
            await vm.Selection.ApplyHighlightAsync(HighlightStyle.Background, HighlightColor.Red);
            window.Close();
            return vm.Annotations.Highlights.Select(h => (h.Excerpt, h.Locator.Format, h.Locator.Start, h.Locator.End, h.Locator.Scope.PageIndex, h.PageNo)).ToList();
        }, CancellationToken.None);

        // The excerpt "corn" runs from character 3 to 7, end exclusive, on page index 1, which is
        // page number 2.
        Assert.Equal(("corn", LocatorFormat.Pdf, (int?)3, (int?)7, 1, 2), Assert.Single(saved));
    }
}
