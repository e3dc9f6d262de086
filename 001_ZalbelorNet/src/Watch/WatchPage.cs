namespace Zalbelor.Net.Watch;

/// <summary>
/// 观看主列表：观看历史列表的条目分页。
/// </summary>
public sealed record WatchPage(
    IReadOnlyList<WatchItem> Items,
    int TotalCount,
    int Offset);
