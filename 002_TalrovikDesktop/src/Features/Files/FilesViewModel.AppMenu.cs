/*
 * Adds menu-bar navigation: the parent folder id comes from the second-to-last breadcrumb node,
 * and opening an item either enters a folder through the normal directory load or previews a file.
 */
namespace Talrovik.Desktop.Features.Files;

/// <summary>菜单栏「文件」命令（<see cref="Main.AppMenuFilesActionRouter"/>）用到的导航成员。</summary>
public sealed partial class FilesViewModel
{
    /// <summary>上一级目录；在根目录时为 null。</summary>
    public string? ParentDirectoryId => Path.Count > 1 ? Path[^2].Id : null;

    /// <summary>打开一项：文件夹进入该目录，文件打开预览窗。</summary>
    public Task OpenAsync(Zalbelor.Net.Files.FileItem item, CancellationToken ct = default)
    {
        if (item.IsFolder) return OpenDirectoryAsync(item.Id, ct);
        AppServices.Instance?.Windows?.OpenPreview([item], 0);
        return Task.CompletedTask;
    }
}
