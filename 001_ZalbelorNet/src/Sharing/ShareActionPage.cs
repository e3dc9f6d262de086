namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享动态分页结果 (<c>webapi/share/action</c>)。
/// </summary>
/// <param name="Items">当前页动态记录。</param>
/// <param name="TotalCount">服务端给出的累计总数，仅用于界面展示；实际"是否还有下一页"请判断 <see cref="Items"/> 是否为空页。</param>
public sealed record ShareActionPage(IReadOnlyList<ShareActionItem> Items, int TotalCount);
