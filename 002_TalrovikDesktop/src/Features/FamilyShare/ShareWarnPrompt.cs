namespace Talrovik.Desktop.Features.FamilyShare;

/// <summary>
/// 共享一个文件夹的请求与其警告：FileId/FolderName 为目标，Message 为服务端警告文案，Round 为已确认的轮数，
/// IsNewFolder 为刚新建的文件夹，Errno 为触发提示的错误码。
/// </summary>
public sealed record ShareWarnPrompt(string FileId, string FolderName, string Message, int Round, bool IsNewFolder, int Errno);
