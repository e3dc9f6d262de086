using System;
using System.Collections.Generic;

namespace Zalbelor.Net.Watch;

/// <summary>
/// 影视详情影片数据
/// </summary>
public sealed record WatchDetail(int Id,
              int ParentId,
              string Title,
              string Cover,
              Uri? CoverUrl,
              string Description,
              string Country,
              string Language,
              string ReleaseDate,
              long? Duration,
              DateTime? CreatedTime,
              DateTime? UpdatedTime,
              DateTime? VisitedTime,
              string LastFileId,
              IReadOnlyList<WatchType> Types,
              IReadOnlyList<WatchRelatedPerson> RelatedPeople,
              IReadOnlyList<WatchRating> Ratings,
              WatchExtraInfo Extra,
              int ChildrenCount,
              int EnableCover = 0)
{
    /// <summary>
    /// 是否要展示海报
    /// </summary>
    public bool ShowCover => EnableCover != 2;

    /// <summary>
    /// 时长文本
    /// </summary>
    public string DurationText => WatchItem.FormatDuration(Duration);
}
/// <summary>
/// 影片类型
/// </summary>
/// <param name="Id">ID</param>
/// <param name="Name">名称</param>
/// <param name="ParentId">父级 ID</param>
public sealed record WatchType(int Id, string Name, int ParentId = 0);
/// <summary>
/// 影片关联人员信息
/// </summary>
/// <param name="Id">分级编号</param>
/// <param name="RelatedId">关联编号</param>
/// <param name="Value">值</param>
/// <param name="RoleName">角色</param>
public sealed record WatchRelatedPerson(int Id, int RelatedId, string Value, string RoleName);
/// <summary>
/// 影片评分
/// </summary>
/// <param name="PlatformId">平台来源 ID</param>
/// <param name="Rating">评分</param>
/// <param name="PlatformName">平台来源名称</param>
public sealed record WatchRating(int PlatformId, double Rating, string PlatformName)
{
    /// <summary>
    /// Id is read-only and always mirrors PlatformId, so two ratings from the same platform share
    /// one Id. It has no backing field, so record equality, printing and with copies see only
    /// PlatformId, and the Id can only be changed by setting PlatformId.
    /// </summary>
    public int Id => PlatformId;
}
