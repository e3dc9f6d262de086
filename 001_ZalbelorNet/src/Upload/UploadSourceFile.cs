/*
 * File sharing mode that allows concurrent reading, writing, and deleting or renaming of source
 * files.
 */
namespace Zalbelor.Net.Upload;

/// <summary>上传源文件打开共享：允许文件被读写、移动/重命名。</summary>
internal static class UploadSourceFile
{
    public const FileShare Share = FileShare.ReadWrite | FileShare.Delete;
}
