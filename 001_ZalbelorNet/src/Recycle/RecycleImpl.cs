/*
 * Immutable records describing recycle-bin entries and pages of them.
 */
namespace Zalbelor.Net.Recycle;

/// <summary>
/// DeletedTime is nullable, so consumers must handle a missing value.
/// </summary>
public sealed record RecycleBinItem(
    string Id,
    string FileName,
    bool IsFolder,
    long Size,
    DateTime? DeletedTime,
    string ParentName,
    string ParentId);

/// <summary>
/// Items holds one page of entries, with Offset and TotalCount alongside.
/// </summary>
public sealed record RecycleBinPage(
    IReadOnlyList<RecycleBinItem> Items,
    int TotalCount,
    int Offset,
    bool HasPassword);
