using System.Collections.Generic;

namespace Zalbelor.Net.Sharing;

/// <summary>
/// 家庭共享分页查询结果。
/// </summary>
/// <param name="Items">当前页的家庭共享条目。</param>
/// <param name="TotalCount">总数，可用于继续下一页。</param>
public sealed record FamilySharePage(IReadOnlyList<FamilyShareItem> Items, int TotalCount);
