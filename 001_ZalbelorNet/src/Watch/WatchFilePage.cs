namespace Zalbelor.Net.Watch;

/// <summary>「最近播放的视频」游标分页结果。</summary>
public sealed record WatchFilePage(IReadOnlyList<WatchFile> Files, int TotalCount, string? LastFileId);
