/*
 * Four calls, each taking a path: an existence check plus reveal, open-file and open-directory
 * actions.
 */
namespace Talrovik.Desktop.Features.Transfer;

/// <summary>任务列表里打开文件/文件夹的平台动作。</summary>
public interface ITransferFileRevealer
{
    bool FileExists(string path);
    void RevealFile(string path);
    void OpenFile(string path);
    void OpenDirectory(string path);
}
