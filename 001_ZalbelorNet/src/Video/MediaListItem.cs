/*
 * Describes one media entry as an immutable item with value equality across all ten properties.
 * FromFileItems builds these entries from a folder listing.
 */
namespace Zalbelor.Net.Video;

/// <summary>
/// メディア一覧に現れる 1 件。
/// </summary>
public sealed class MediaListItem : IEquatable<MediaListItem>
{
    public required string FileId { get; init; }

    public required string Name { get; init; }

    public required string PickCode { get; init; }

    public required long Size { get; init; }

    public required int PlayDuration { get; init; }

    public int CurrentPlayTime { get; init; }

    public bool IsPlayedEnd { get; init; }

    public Uri? CoverUrl { get; init; }

    public int? Definition { get; init; }

    public long LastPlayTime { get; init; }

    public bool Equals(MediaListItem? other)
    {
        // Every property takes part, so two snapshots differing only in playback progress are
        // unequal. CoverUrl is compared with Uri's overloaded ==, not by reference.
        return other is not null
            && FileId == other.FileId
            && Name == other.Name
            && PickCode == other.PickCode
            && Size == other.Size
            && PlayDuration == other.PlayDuration
            && CurrentPlayTime == other.CurrentPlayTime
            && IsPlayedEnd == other.IsPlayedEnd
            && CoverUrl == other.CoverUrl
            && Definition == other.Definition
            && LastPlayTime == other.LastPlayTime;
    }

    public override bool Equals(object? obj) => Equals(obj as MediaListItem);

    /// <summary>
    /// HashCode.Combine accepts at most eight values, so the last three are folded into one hash
    /// first.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(
        FileId, Name, PickCode, Size, PlayDuration, CurrentPlayTime, IsPlayedEnd, HashCode.Combine(CoverUrl, Definition, LastPlayTime));

    /// <summary>Playlist entries from a folder listing (files without a pick code are skipped).</summary>
    public static IReadOnlyList<MediaListItem> FromFileItems(IEnumerable<Files.FileItem> items) =>
        items.Where(f => !string.IsNullOrEmpty(f.PickCode)).Select(f => new MediaListItem
        {
            FileId = f.Id,
            Name = f.Name,
            PickCode = f.PickCode!,
            Size = f.Size,
            PlayDuration = f.PlayDuration ?? 0,
            CurrentPlayTime = f.WatchedSeconds,
            IsPlayedEnd = f.IsPlayedEnd,
            CoverUrl = f.ThumbUrl,
        }).ToList();
}
