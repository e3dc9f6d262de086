using System.Collections.Generic;

namespace Zalbelor.Net.Listen;

/// <summary>挂刮削页的一页：条目、总数与偏移。</summary>
public sealed record ListenPage(IReadOnlyList<ListenItem> Items, int TotalCount, int Offset);
