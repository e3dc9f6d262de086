/*
 * Immutable records hold a listen item's details, along with its types, related people and
 * platform ratings; the detail record also derives cover visibility and a formatted duration.
 */
namespace Zalbelor.Net.Listen;

using System.Text.Json.Serialization;

public sealed record ListenDetail(
    int Id,
    int ParentId,
    string? Title,
    string? Cover,
    Uri? CoverUrl,
    string? Description,
    string? Country,
    string? Language,
    string? ReleaseDate,
    long? Duration,
    DateTime? CreatedTime,
    DateTime? UpdatedTime,
    DateTime? VisitedTime,
    string? LastFileId,
    IReadOnlyList<ListenType> Types,
    IReadOnlyList<ListenRelatedPerson> RelatedPeople,
    IReadOnlyList<ListenRating> Ratings,
    ListenExtraInfo? Extra,
    int ChildrenCount,
    int EnableCover = 0)
{
    /// <summary>
    /// Any EnableCover value except 2 counts as shown, including the default 0.
    /// </summary>
    public bool ShowCover => EnableCover is not 2; // 0/1 展示，2 隐藏
    /// <summary>
    /// The nullable Duration is passed straight to ListenDurationFormat.Format on each read.
    /// </summary>
    public string? DurationText => ListenDurationFormat.Format(Duration);
}

public sealed record ListenType(
    int Id,
    string? Name,
    int ParentId = 0);

public sealed record ListenRelatedPerson(
    int Id,
    int RelatedId,
    string? Value,
    string? RoleName);

public sealed record ListenRating(
    int PlatformId,
    double Rating,
    string? PlatformName)
{
    /// <summary>
    /// Id is an alias for PlatformId, so a rating is identified by its platform.
    /// </summary>
    public int Id => PlatformId;
}
