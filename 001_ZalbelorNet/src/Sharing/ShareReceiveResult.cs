namespace Zalbelor.Net.Sharing;

/// <summary>
/// 接收分享的结果。
/// 字段语义说明：
/// - Pid       : 接收到的文件夹 ID
/// - FolderCount: 子文件夹数量
/// - FileCount  : 文件数量
/// - Title      : 接收到的标题
/// - Size       : 字节数
/// </summary>
public sealed record ShareReceiveResult(
    string Pid,
    int FolderCount,
    int FileCount,
    string Title,
    long Size);
