namespace Zalbelor.Net.Update;

/// <summary>有可用更新时的返回。Latest 为解析后的 <see cref="AppVersion"/>，比较、判级都看这个，不碰原始字符串。</summary>
/// <param name="Latest">解析后的最新版本。</param>
/// <param name="LatestString">服务端下发的最新版本原始字符串。</param>
/// <param name="Notes">更新说明（版本描述）。</param>
/// <param name="DownloadUrl">下载地址；服务端未给合法绝对 URL 时为 <c>null</c>。</param>
/// <param name="Urgency">服务端标注的紧急程度。</param>
/// <param name="MinOsVersion">最低支持的操作系统版本。</param>
public sealed record UpdateInfo(
    AppVersion Latest, string LatestString, string Notes,
    System.Uri? DownloadUrl, UpdateUrgency Urgency, string MinOsVersion);
