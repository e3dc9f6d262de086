namespace Talrovik.Desktop.Features.Preview;

/// <summary>Plays the video part of a live photo.</summary>
public interface ILivePhotoPlayer
{
    /// <summary>
    /// Plays the clip and raises DidReachEnd when it finishes.
    /// </summary>
    void Play(LivePhotoAsset asset);
    void StopPlayback();
    event EventHandler? DidReachEnd;
}

/// <summary>Hands photo downloads to the transfer queue.</summary>
public interface IPhotoDownloadDispatcher
{
    /// <summary>Enqueues an entry through a resolver (shared files).</summary>
    void Enqueue(Zalbelor.Net.Transfer.DownloadEngine.DownloadResolver resolver, string id, string fileName, long fileSize, string destinationDirectory);
    /// <summary>Enqueues an entry by its pick code.</summary>
    void Enqueue(string pickCode, string fileName, long fileSize, string destinationDirectory, string? expectedSha1 = null);
}

/// <summary>Downloads a photo.</summary>
public interface IPhotoDownloader
{
    /// <summary>
    /// shareId is null for the user's own files.
    /// </summary>
    void Download(Zalbelor.Net.Files.FileItem item, string? shareId);
}

/// <summary>Loads image data for the photo viewer.</summary>
public interface IPhotoImageLoader
{
    /// <summary>
    /// Fetches from the network; every method accepts cancellation.
    /// </summary>
    Task<Zalbelor.Net.Files.ImagePreviewInfo> ImagePreviewAsync(string pickCode, CancellationToken ct = default);
    Task<byte[]> FetchDataAsync(Uri url, CancellationToken ct = default);
    /// <summary>
    /// For shared files, both the pick code and the share id are needed.
    /// </summary>
    Task<byte[]> FetchShareDataAsync(string pickCode, string shareId, CancellationToken ct = default);
    Task SetStarAsync(IReadOnlyList<string> ids, bool starred, CancellationToken ct = default);
    /// <summary>
    /// Needs both the file id and its sha1.
    /// </summary>
    Task<Zalbelor.Net.Files.PhotoExifInfo> PhotoExifAsync(string fileId, string sha1, CancellationToken ct = default);
    Task<LivePhotoAsset> PrepareLiveVideoAsync(string id, string pickCode, CancellationToken ct = default);
}

/// <summary>Records that a document was viewed.</summary>
public interface IDocumentBrowseRecorder
{
    /// <summary>
    /// Recorded with the file's pick code.
    /// </summary>
    Task RecordBrowseAsync(string pickCode, CancellationToken ct = default);
}

/// <summary>Decodes image bytes.</summary>
public interface IImageDecoder
{
    /// <summary>
    /// Decodes raw bytes.
    /// </summary>
    IDecodedImage Decode(byte[] data);
}

/// <summary>Resolves and fetches preview content.</summary>
public interface IPreviewContentLoader
{
    /// <summary>
    /// shareId is null for the user's own files.
    /// </summary>
    Task<PreviewSource> ResolveSourceAsync(string pickCode, string? shareId, CancellationToken ct = default);
    Task<byte[]> FetchBytesAsync(PreviewSource source, CancellationToken ct = default);
}

/// <summary>Decodes preview image bytes.</summary>
public interface IPreviewImageDecoder
{
    /// <summary>
    /// Returns null when decoding fails.
    /// </summary>
    object? Decode(byte[] data);
}

/// <summary>Loads a PDF document from bytes.</summary>
public interface IPreviewPdfLoader
{
    /// <summary>
    /// Returns null when loading fails.
    /// </summary>
    object? Load(byte[] data);
}
