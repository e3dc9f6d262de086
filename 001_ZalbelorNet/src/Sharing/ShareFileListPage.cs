namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享文件分页 (<c>webapi/share/filelist</c>)。
/// </summary>
/// <param name="Files">当前目录下的子项。</param>
/// <param name="TotalCount">当前目录的文件总数。</param>
/// <param name="Path">从根到当前目录的面包屑。</param>
public sealed record ShareFileListPage(IReadOnlyList<ShareDetailFile> Files, int TotalCount, IReadOnlyList<ShareCrumb> Path);
