namespace Zalbelor.Net.RecentOps;

/// <summary>
/// 最近操作中的类型标签。
/// </summary>
/// <param name="Type">类型值。</param>
/// <param name="Name">类型名称。</param>
public sealed record RecentOperationTab(int Type, string Name)
{
    /// <summary>
    /// 类型值。
    /// </summary>
    public int Id => Type;
}
