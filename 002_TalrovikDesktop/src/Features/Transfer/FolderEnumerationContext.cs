namespace Talrovik.Desktop.Features.Transfer;

/// <summary>文件夹枚举的上下文：目录、提取码、分组与目标根。</summary>
internal readonly record struct FolderEnumerationContext(
    string DirectoryId,
    string PickCode,
    string GroupId,
    string GroupName,
    string DestRoot);
