/*
 * Open takes a file path, such as the one DownloadAsync returns.
 */
namespace Talrovik.Desktop.Features.Update;

public interface IUpdatePackageLauncher
{
    void Open(string filePath);
}
