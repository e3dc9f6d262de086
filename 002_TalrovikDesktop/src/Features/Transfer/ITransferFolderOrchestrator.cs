/*
 * Suspends and resumes folder uploads and folder enumerations by group id string, with all-group
 * variants; only enumerations have a per-group cancel.
 */
namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 上传文件夹与文件夹展开的调度入口。
/// </summary>
public interface ITransferFolderOrchestrator
{
    void SuspendUploadFolder(string groupId);
    void ResumeUploadFolder(string groupId);
    void ResumeAllUploadFolders();

    void SuspendFolderEnumeration(string groupId);
    void ResumeFolderEnumeration(string groupId);
    void CancelFolderEnumeration(string groupId);
    void SuspendAllFolderEnumerations();
    void ResumeAllFolderEnumerations();
}
