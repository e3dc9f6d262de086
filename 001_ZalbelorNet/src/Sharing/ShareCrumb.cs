namespace Zalbelor.Net.Sharing;

/// <summary>
/// 分享文件面包屑节点 (<c>webapi/share/filelist</c> 的 <c>path</c> 字段)。
/// </summary>
/// <param name="Cid">目录 ID；根节点 <c>cid=0</c>。</param>
/// <param name="Name">目录名。</param>
public sealed record ShareCrumb(string Cid, string Name);
