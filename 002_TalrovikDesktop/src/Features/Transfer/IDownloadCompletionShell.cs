/*
 * Two platform calls, each taking a local path: one for a file, one for a directory.
 */
namespace Talrovik.Desktop.Features.Transfer;

/// <summary>下载完成后由用户触发的一次性打开动作——文件或所在文件夹。</summary>
public interface IDownloadCompletionShell
{
    void OpenFile(string path);
    void OpenDirectory(string path);
}
