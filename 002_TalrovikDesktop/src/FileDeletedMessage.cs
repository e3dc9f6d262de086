namespace Talrovik.Desktop;

/// <summary>
/// 文件被删除（移入回收站）时发送
/// </summary>
/// <param name="DirId">被删除文件的ID</param>
public sealed record FileDeletedMessage(string DirId);
