namespace Zalbelor.Net.Sharing
{
    /// <summary>
    /// 表示分享鉴权（鉴定）操作的结果。
    /// </summary>
    /// <param name="RightShareCode">分享码是否正确。</param>
    /// <param name="HasReceiveCode">分享是否设置了接收密码。</param>
    /// <param name="RightReceiveCode">提供的接收密码是否正确。</param>
    public sealed record ShareJudgeResult(
        bool RightShareCode,
        bool HasReceiveCode,
        bool RightReceiveCode);
}
