using Zalbelor.Net.Files;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Transfer;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// Queues the viewed photo for download: the folder comes from <c>chooseDestination</c> (null when the
/// user cancels) or, without one, the download folder setting. Own files go by pick code; a shared
/// file resolves its address through the share when the engine starts it.
/// <c>onQueueFeedback</c> gets (isFolder, extension) once queued.
/// </summary>
public sealed class PhotoDownloader(
    FamilyShareService familyShare,
    IPhotoDownloadDispatcher queue,
    Func<string> downloadDirectory,
    Func<string, Task<string?>>? chooseDestination = null,
    Action<bool, string>? onQueueFeedback = null) : IPhotoDownloader
{
    public void Download(FileItem item, string? shareId) => _ = DownloadAsync(item, shareId);

    private async Task DownloadAsync(FileItem item, string? shareId)
    {
        var destination = chooseDestination is null ? downloadDirectory() : await chooseDestination(item.Name).ConfigureAwait(true);
        if (string.IsNullOrEmpty(destination)) return;
        if (shareId is null)
        {
            queue.Enqueue(item.PickCode ?? "", item.Name, item.Size, destination, item.Sha1);
        }
        else
        {
            var (pc, name, size) = (item.PickCode ?? "", item.Name, item.Size);
            queue.Enqueue(async ct =>
            {
                var target = await familyShare.DownloadTargetAsync(pc, shareId, ct).ConfigureAwait(false);
                return new DownloadInfo(name, size, target.Url, target.CdnCookies, false, target.Sha1 ?? item.Sha1);
            }, pc, name, size, destination);
        }
        onQueueFeedback?.Invoke(false, item.Ext);
    }
}
