namespace Zalbelor.Net.Files;
/// <summary>
/// 路径节点。
/// </summary>
/// <param name="Id">标识符。</param>
/// <param name="Name">名称。</param>
public sealed record PathNode(string Id, string Name);
