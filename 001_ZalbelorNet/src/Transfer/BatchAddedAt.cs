namespace Zalbelor.Net.Transfer;

/// <summary>批量添加任务的时间戳错峰：同一次请求里多个 URL 否则会写成相同时间。</summary>
public static class BatchAddedAt
{
    /// <summary>给基准时间叠加 1 µs / 项，确保批量添加顺序稳定。</summary>
    public static DateTime Staggered(DateTime baseTime, int index) =>
        baseTime.AddTicks(index * 10L);
}
