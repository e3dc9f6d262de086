namespace Zalbelor.Net.Watch;

/// <summary>一次 <c>GetVideoCover</c> 上报回执：已提交 / 服务端去重跳过 / 今日累计 / 日上限。</summary>
public sealed record WatchCoverResult(int Submitted, int Skipped, int TodayCount, int DailyLimit);
