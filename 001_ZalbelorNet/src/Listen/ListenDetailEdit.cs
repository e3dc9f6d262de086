/*
 * Immutable record holding the editable detail fields: only Title is required, and every other
 * parameter defaults to null or zero. The three list parameters are shadowed by explicit
 * properties, so an omitted argument reads as an empty list instead of null.
 */
using System;
using System.Collections.Generic;

namespace Zalbelor.Net.Listen;

/// <summary>
/// 挂刮削的写入实体（详情面板的编辑字段，全部可写）。
/// 类型、关联人员、评分未给出时为空列表。
/// </summary>
public sealed record ListenDetailEdit(
    string Title,
    int? MultimediaId = null,
    int ParentId = 0,
    string? Description = null,
    string? Country = null,
    string? Language = null,
    string? ReleaseDate = null,
    string? Cover = null,
    IReadOnlyList<int>? TypeIds = null,
    IReadOnlyList<(int RelatedPeopleType, string RelatedPeopleId)>? RelatedPeople = null,
    IReadOnlyList<(int RatingType, double RatingValue)>? Ratings = null,
    long? Duration = null,
    int? EnableCover = null,
    ListenExtraInfo? Extra = null)
{
    /// <summary>
    /// Only the constructor applies this empty-array fallback, so a later init or with-expression
    /// assignment sets the value directly.
    /// </summary>
    public IReadOnlyList<int> TypeIds { get; init; } = TypeIds ?? Array.Empty<int>();

    public IReadOnlyList<(int RelatedPeopleType, string RelatedPeopleId)> RelatedPeople { get; init; } =
        RelatedPeople ?? Array.Empty<(int, string)>();

    public IReadOnlyList<(int RatingType, double RatingValue)> Ratings { get; init; } =
        Ratings ?? Array.Empty<(int, double)>();
}
