/*
 * Holds the current copy or cut of file items with their source directory id, plus the ids waiting
 * to be cut, and raises Changed after each update.
 */
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

public sealed class FilesClipboardState
{
    public event Action? Changed;
    public sealed record ContentValue(IReadOnlyList<FileItem> Items, string SourceDirectoryId, bool IsCut);
    public ContentValue? Content { get; private set; }
    public IReadOnlySet<string> CutPendingIds { get; private set; } = new HashSet<string>(StringComparer.Ordinal);

    public void Set(IReadOnlyList<FileItem> items, string sourceDirectoryId, bool isCut)
    {
        // ToList stores a new list, so later edits to the caller's list do not change the stored
        // content.
        Content = new ContentValue(items.ToList(), sourceDirectoryId, isCut);
        // A copy leaves no pending ids.
        CutPendingIds = isCut ? new HashSet<string>(items.Select(item => item.Id), StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal);
        Changed?.Invoke();
    }

    public void Clear()
    {
        // Already empty, so listeners get no redundant notification.
        if (Content == null && CutPendingIds.Count == 0)
        {
            return;
        }

        Content = null;
        CutPendingIds = new HashSet<string>(StringComparer.Ordinal);
        Changed?.Invoke();
    }
}
