/*
 * Fallback for hosts without a shutdown implementation. The shared instance ignores every request
 * and always returns false.
 */
namespace Talrovik.Desktop.Platform.Power;

/// <summary>
/// 本平台无可用关机实现时的兜底:<b>永不关机</b>,请求始终返回 false。
/// </summary>
public sealed class NoOpSystemShutdown : ISystemShutdown
{
    public static readonly NoOpSystemShutdown Instance = new();

    private NoOpSystemShutdown()
    {
    }

    public bool RequestShutdown()
    {
        return false;
    }
}
