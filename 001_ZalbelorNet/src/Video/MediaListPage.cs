/*
 * Holds one page of a media listing, along with the paging values that decide whether another page
 * follows.
 */
namespace Zalbelor.Net.Video;

/// <summary>
/// メディア一覧の 1 ページ分。
/// </summary>
public sealed class MediaListPage
{
    public required IReadOnlyList<MediaListItem> Items { get; init; }

    public required int TotalCount { get; init; }

    public required int Offset { get; init; }

    public required string DirectoryId { get; init; }

    /// <summary>
    /// Offset 0 with 50 items out of 120 gives true. An empty page gives false whatever the total.
    /// </summary>
    public bool HasMore => Items.Count > 0 && TotalCount > Offset + Items.Count;
}
