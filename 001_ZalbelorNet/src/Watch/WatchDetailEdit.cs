/*
 * An immutable snapshot of an entry's editable fields. Title must be set at creation, the three
 * lists start empty, and every other property may stay null or zero. Edited copies come from with
 * expressions, which go through the private copy constructor.
 */
namespace Zalbelor.Net.Watch;

/// <summary>
/// <c>POST /intf/multimedia/save</c> 的请求体快照。用于保留表单上的第三方 ID、简介、
/// 关联人物和评分，避免只改元信息时把Extra字段重置成空。
/// </summary>
public sealed record WatchDetailEdit
{
    /// <summary>
    /// Callers must set Title in the object initializer, since it is a required member.
    /// </summary>
    public WatchDetailEdit() { }

    /// <summary>创建当前编辑快照的副本，用于保留原对象同时替换指定字段。</summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    private WatchDetailEdit(WatchDetailEdit original)
    {
        // Plain assignments copy references, so the copy shares its lists with the original. A
        // with expression runs this constructor first, then applies its own property changes.
        MultimediaId = original.MultimediaId;
        ParentId = original.ParentId;
        Title = original.Title;
        Description = original.Description;
        Country = original.Country;
        Language = original.Language;
        ReleaseDate = original.ReleaseDate;
        Cover = original.Cover;
        TypeIds = original.TypeIds;
        RelatedPeople = original.RelatedPeople;
        Ratings = original.Ratings;
        Duration = original.Duration;
        EnableCover = original.EnableCover;
        Extra = original.Extra;
    }

    /// <summary>条目 ID。</summary>
    public int? MultimediaId { get; init; }

    /// <summary>
    /// Not nullable, so it is 0 when left unset.
    /// </summary>
    public int ParentId { get; init; }

    /// <summary>条目标题。</summary>
    public required string Title { get; init; }

    public string? Description { get; init; }

    /// <summary>国家。</summary>
    public string? Country { get; init; }

    /// <summary>语言，如 <c>zh-cn</c>。</summary>
    public string? Language { get; init; }

    /// <summary>发行日期，如 <c>2025</c> 或具体月日。</summary>
    public string? ReleaseDate { get; init; }

    /// <summary>封面图。</summary>
    public string? Cover { get; init; }

    /// <summary>标签 ID 列表。</summary>
    public IReadOnlyList<int> TypeIds { get; init; } = [];

    /// <summary>演职人员 ID 与职务。</summary>
    public IReadOnlyList<(int Id, string Position)> RelatedPeople { get; init; } = [];

    /// <summary>评分条目。</summary>
    public IReadOnlyList<(int PlatformId, double Rating)> Ratings { get; init; } = [];

    /// <summary>时长。</summary>
    public long? Duration { get; init; }

    /// <summary>封面开关。</summary>
    public int? EnableCover { get; init; }

    /// <summary>第三方 ID 等扩展信息。</summary>
    public WatchExtraInfo? Extra { get; init; }
}
