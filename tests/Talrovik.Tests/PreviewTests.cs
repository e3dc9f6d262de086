/*
 * Previews downloaded documents, photos and PDFs through their view models against the stub
 * server. Each test that needs the server signs in and creates a uniquely named folder. It then
 * uploads files through the admin endpoint and lists them back so the view model gets real items.
 * Dispatch is inline (`a => a()`), and tests that decode bitmaps or build controls run in the
 * headless session shared with the ebook tests. The local Until polls without asserting; the
 * assertions after each wait report a timeout.
 */
using System.Text;
using Avalonia.LogicalTree;
using Talrovik.Desktop;
using Talrovik.Desktop.Features.Ebook;
using Talrovik.Desktop.Features.Preview;
using Zalbelor.Net.Auth;
using Zalbelor.Net.Crypto;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Files;
using Zalbelor.Net.Tests;
using Zalbelor.Net.Transfer;

namespace Talrovik.Tests;

public class PreviewTests
{
    /// <summary>
    /// Each test instance reads the stub URL before its test runs, so every test does this first.
    /// </summary>
    public PreviewTests() => _ = StubServer.Url;

    /// <summary>A two-page PDF written here (PDFium rebuilds the cross-reference table it lacks).</summary>
    private static byte[] Pdf() => Encoding.ASCII.GetBytes("""
        %PDF-1.4
        1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj
        2 0 obj << /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >> endobj
        3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] >> endobj
        4 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] >> endobj
        trailer << /Root 1 0 R >>
        %%EOF
        """);

    [Fact]
    public void PdfPreviewOpensThroughPdfium()
    {
        // Loads the document written by Pdf(). A non-PDF input must give null, not throw.
        var doc = Assert.IsType<PdfiumDocument>(new PdfiumPreviewPdfLoader().Load(Pdf()));
        Assert.Equal(2, doc.PageCount);
        Assert.Null(new PdfiumPreviewPdfLoader().Load(Encoding.ASCII.GetBytes("not a pdf")));
    }

    [Fact]
    public async Task MarkdownAndPdfPreviewFromTheStub()
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        // The folder name ends with eight hex characters from a new GUID, so repeated runs never
        // reuse a folder.
        var dir = await files.CreateFolderReturningIdAsync("0", "pv-" + Guid.NewGuid().ToString("N")[..8]);
        using var http = new HttpClient();
        await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=a.md", new StringContent("# 标题\n正文"));
        await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=b.pdf", new ByteArrayContent(Pdf()));
        // Files are listed in name order; the test relies on a.md being item 0 and b.pdf the next.
        var items = (await files.ListAsync(dir, sort: new FileSort(FileSort.Field.Name, true))).Items;
        var crypto = CryptoServices.Create();
        var download = new DownloadService(client, crypto.M115, crypto.Ec115);
        using var vm = new PreviewViewModel(items, 0, new PreviewContentLoader(client, download, http), new AvaloniaPreviewImageDecoder(),
            new PdfiumPreviewPdfLoader(), new PreviewAudioPlayer(download, () => null!), new DocumentPreviewBrowseRecorder(new DocumentPreviewService(client)), dispatch: a => a());

        vm.Load();
        // The wait ends on either outcome, and the tuple assertion below tells which one happened.
        await Until(() => vm.Text != null || vm.ErrorMessage != null);
        Assert.Equal((PreviewKind.Text, "# 标题\n正文"), (vm.Kind, vm.Text));
        // Moving to the PDF loads through the same content loader, now rendered as a document
        // rather than as text.
        vm.GoNext();
        await Until(() => vm.PdfDocument != null || vm.ErrorMessage != null);
        var pdf = Assert.IsType<PdfiumDocument>(vm.PdfDocument);
        Assert.Equal(2, pdf.PageCount);
        // Closing releases the document (PDFium's handle and the pinned bytes); a released one has no pages.
        vm.Stop();
        Assert.Equal(0, pdf.PageCount);
    }

    [Fact]
    public Task PhotoFromTheStubOpensInTheViewer() => EbookReaderTests.Session.Dispatch(async () =>
    {
        // Decoding the bitmap needs the headless platform.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAUAAAADCAIAAADUVFKvAAAAEElEQVR4nGP4z8CAjBgI8AF1yA7yBqYM2wAAAABJRU5ErkJggg==");
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        var dir = await files.CreateFolderReturningIdAsync("0", "ph-" + Guid.NewGuid().ToString("N")[..8]);
        using var http = new HttpClient();
        await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=p.png", new ByteArrayContent(png));
        var items = (await files.ListAsync(dir)).Items;
        var crypto = CryptoServices.Create();
        var download = new DownloadService(client, crypto.M115, crypto.Ec115);
        var queued = new List<string>();
        // A QueueProbe records each enqueue, and a non-share download adds "pickCode name folder".
        // The downloader resolves the folder as "/tmp/dl".
        using var vm = new PhotoViewerViewModel(items, 0, null, new PhotoImageLoader(files, download, new Zalbelor.Net.Sharing.FamilyShareService(client)),
            new AvaloniaImageDecoder(), new LivePhotoPlayer(() => null, () => null!, a => a()),
            new PhotoDownloader(new Zalbelor.Net.Sharing.FamilyShareService(client), new QueueProbe(queued), () => "/tmp/dl"), dispatch: a => a());

        vm.Load();
        await Until(() => vm.Image != null || vm.ErrorMessage != null);
        Assert.IsType<AvaloniaDecodedImage>(vm.Image);
        vm.LoadExif();
        await Until(() => vm.ExifInfo != null);
        // The EXIF size must match the stored image's size, as given in the assertion: 5 wide and
        // 3 high.
        Assert.Equal((5, 3), (vm.ExifInfo!.Width, vm.ExifInfo.Height));
        vm.Download();
        // Download returns without being awaited, so the enqueue must happen synchronously.
        Assert.Equal([$"{items[0].PickCode} p.png /tmp/dl"], queued);
        return 0;
    }, CancellationToken.None);

    [Fact]
    public Task LiveButtonShowsOnlyOnALivePhoto() => EbookReaderTests.Session.Dispatch(async () =>
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        var dir = await files.CreateFolderReturningIdAsync("0", "lv-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
            foreach (var name in new[] { "a.jpg", "b.livp" })
                await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name={name}", new ByteArrayContent([0xFF, 0xD8, 0xFF, 0xD9]));
        // Ordering by name puts a.jpg first and b.livp second, whatever order the listing returns.
        var items = (await files.ListAsync(dir)).Items.OrderBy(i => i.Name).ToList();
        var family = new Zalbelor.Net.Sharing.FamilyShareService(client);
        using var vm = new PhotoViewerViewModel(items, 0, null, new PhotoImageLoader(files, new DownloadService(client), family),
            new AvaloniaImageDecoder(), new LivePhotoPlayer(() => null, () => null!, a => a()),
            new PhotoDownloader(family, new QueueProbe([]), () => "/tmp/dl"), dispatch: a => a());
        var view = new PhotoViewerView { DataContext = vm };
        // Single throws unless exactly one button has the Content "Live". Visibility is read from
        // the binding; no window is shown.
        var live = view.GetLogicalDescendants().OfType<Avalonia.Controls.Button>().Single(b => Equals(b.Content, "Live"));

        Assert.False(live.IsVisible);
        vm.GoNext();
        Assert.True(live.IsVisible);
        return 0;
    }, CancellationToken.None);

    [Fact]
    public async Task APhotoWhoseCancelledPreloadItJoinedStillShowsItsOriginal()
    {
        var loader = new GatedLoader();
        // Each photo's pick code is "pc" plus its id, so photo b's origin URL has the path /pcb,
        // which GatedLoader holds back.
        FileItem Photo(string id) => new() { Id = id, ParentId = "0", Name = id + ".jpg", IsFolder = false, Size = 1, Ext = "jpg", PickCode = "pc" + id };
        using var vm = new PhotoViewerViewModel([Photo("a"), Photo("b")], 0, null, loader, new OneFrameDecoder(),
            new LivePhotoPlayer(() => null, () => null!, a => a()), new PhotoDownloader(null!, new QueueProbe([]), () => "/tmp/dl"), dispatch: a => a());

        vm.Load();
        await vm.LoadTaskForTests;
        // The load of photo a has finished. Its neighbour b is now being preloaded, and that first
        // fetch of b is blocked at the gate.
        await Until(() => loader.BFetches == 1);
        // Moving on cancels the neighbour's preload while its download is still in flight; the load joins it.
        vm.GoNext();
        loader.Gate.SetResult();
        // WhenAny waits for the load to finish without rethrowing, so a cancelled or faulted load
        // reaches the assertion below.
        await Task.WhenAny(vm.LoadTaskForTests);

        // After the joined preload is cancelled, the load fetches b a second time; the expected
        // BFetches of 2 records this. An image is shown and loading has stopped.
        Assert.Equal((true, false, 2), (vm.Image != null, vm.IsLoading, loader.BFetches));
    }

    private sealed class GatedLoader : IPhotoImageLoader
    {
        /// <summary>
        /// Continuations run asynchronously, so SetResult does not resume the blocked fetch inline
        /// on the test thread.
        /// </summary>
        public readonly TaskCompletionSource Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int BFetches;
        public Task<ImagePreviewInfo> ImagePreviewAsync(string pickCode, CancellationToken ct = default) =>
            Task.FromResult(new ImagePreviewInfo { OriginUrl = new Uri($"http://photo.test/{pickCode}") });
        public async Task<byte[]> FetchDataAsync(Uri url, CancellationToken ct = default)
        {
            // Only the first fetch of /pcb waits for the gate, and once released it throws if its
            // token was cancelled meanwhile. Later fetches return at once.
            if (url.AbsolutePath == "/pcb" && Interlocked.Increment(ref BFetches) == 1)
            {
                await Gate.Task;
                ct.ThrowIfCancellationRequested();
            }
            // The content is irrelevant, because OneFrameDecoder turns any bytes into a one-frame
            // image.
            return [1];
        }
        public Task<byte[]> FetchShareDataAsync(string pickCode, string shareId, CancellationToken ct = default) => throw new NotSupportedException();
        public Task SetStarAsync(IReadOnlyList<string> ids, bool starred, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<PhotoExifInfo> PhotoExifAsync(string fileId, string sha1, CancellationToken ct = default) => throw new NotSupportedException();
        public Task<LivePhotoAsset> PrepareLiveVideoAsync(string id, string pickCode, CancellationToken ct = default) => throw new NotSupportedException();
    }

    private sealed class OneFrameDecoder : IImageDecoder
    {
        public IDecodedImage Decode(byte[] data) => new Frame();
        private sealed class Frame : IDecodedImage { public int FrameCount => 1; }
    }

    private sealed class QueueProbe(List<string> queued) : IPhotoDownloadDispatcher
    {
        /// <summary>
        /// Share downloads are recorded with a "share" prefix so that they differ from the plain
        /// pick-code entries of the other overload.
        /// </summary>
        public void Enqueue(DownloadEngine.DownloadResolver resolver, string id, string fileName, long fileSize, string destinationDirectory) =>
            queued.Add($"share {id} {fileName} {destinationDirectory}");
        public void Enqueue(string pickCode, string fileName, long fileSize, string destinationDirectory, string? expectedSha1 = null) =>
            queued.Add($"{pickCode} {fileName} {destinationDirectory}");
    }

    /// <summary>
    /// Polls up to 200 times, 50 ms apart, so the limit is about 10 seconds. It never fails on its
    /// own.
    /// </summary>
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
    }
    [Fact]
    public async Task JpegExifRowsComeFromTheStoredImage()
    {
        byte[] tiff = [.. "MM\0*"u8, 0, 0, 0, 8, 0, 1, 0x01, 0x0F, 0, 2, 0, 0, 0, 8, 0, 0, 0, 26, 0, 0, 0, 0, .. "TestCam\0"u8];
        byte[] app1 = [.. "Exif\0\0"u8, .. tiff];
        // The segment length counts its own two bytes, so it is app1.Length + 2. The high length
        // byte is 0, so the segment must stay below 256 bytes.
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE1, 0, (byte)(app1.Length + 2), .. app1, 0xFF, 0xD9];
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        var dir = await files.CreateFolderReturningIdAsync("0", "ex-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=e.jpg", new ByteArrayContent(jpeg));
        var item = Assert.Single((await files.ListAsync(dir)).Items);
        // The EXIF comes from the server's copy of the file, looked up by id and SHA-1.
        var info = await files.PhotoExifAsync(item.Id, item.Sha1);
        // The EXIF block yields exactly one row, the device row with its value.
        Assert.Equal([("设备：", "TestCam")], PhotoExifRows.Build(info!));
    }
    [Fact]
    public Task PdfOpensInTheReaderAsRenderedPages() => EbookReaderTests.Session.Dispatch(async () =>
    {
        using var client = StubServer.Client();
        await new AuthService(client).PasswordLoginAsync("tester", "test-pass-1");
        var files = new FileService(client);
        var dir = await files.CreateFolderReturningIdAsync("0", "rp-" + Guid.NewGuid().ToString("N")[..8]);
        using (var http = new HttpClient())
            await http.PostAsync($"{StubServer.Url}/_admin/files?user_id=100001&pid={dir}&name=r.pdf", new ByteArrayContent(Pdf()));
        var item = Assert.Single((await files.ListAsync(dir)).Items);
        using var vm = new EbookReaderViewModel(new EbookServiceLoader(new EbookService(client)), new AvaloniaEbookPaginator(),
            new AvaloniaEbookImageDecoder(), new SettingsStore(Path.Combine(Path.GetTempPath(), $"rp-{Guid.NewGuid():N}.json")), item);
        await vm.LoadAsync();
        // The PDF opens as an image book with one chapter of two pages, and there is no error.
        Assert.Equal((null, true, 2), (vm.ErrorMessage, vm.IsImageBook, vm.CurrentChapterPageCount));
        // Image(1) is the second page; a positive width shows that it was rendered.
        Assert.True(vm.Image(1)!.Width > 0);
        return 0;
    }, CancellationToken.None);
}
