namespace Zalbelor.Net.Listen;

/// <summary>关联（子集）条目的一页：条目与总数。</summary>
public sealed record ListenItemPage(IReadOnlyList<ListenItem> Items, int TotalCount);
