namespace Talrovik.Desktop;

/// <summary>
/// 记录播放进度完毕的信息
/// </summary>
public sealed record VideoProgressReportedMessage(string DirId);
