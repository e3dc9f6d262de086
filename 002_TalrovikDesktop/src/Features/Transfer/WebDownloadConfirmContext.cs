/*
 * Immutable pending batch of files and folders; ItemCount adds both, so 2 files and 1 folder give
 * 3.
 */
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Transfer;

// 待确认的网页下载批次；UidMismatch 表示请求来自与当前会话不同的账号，不可确认。
public sealed record WebDownloadConfirmContext(
    IReadOnlyList<WebDownloadScheme.FileEntry> Files,
    IReadOnlyList<WebDownloadScheme.FolderEntry> Folders,
    bool UidMismatch)
{
    public int ItemCount => Files.Count + Folders.Count;
}
