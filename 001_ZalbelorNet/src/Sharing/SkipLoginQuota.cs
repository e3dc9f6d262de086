namespace Zalbelor.Net.Sharing
{
    /// <summary>
    /// 表示免登录下载的配额信息。
    /// </summary>
    /// <param name="Enabled">是否启用。</param>
    /// <param name="Total">总配额。</param>
    /// <param name="Surplus">剩余配额。</param>
    public sealed record SkipLoginQuota(
        bool Enabled,
        long Total,
        long Surplus);
}
