/*
 * Holds at most one toast at a time. Show replaces any current message and sets its expiry from a
 * caller-supplied clock, while ExpireIfDue and Clear remove it; Changed fires on each actual
 * change.
 */
namespace Talrovik.Desktop.UI;

/// <summary>一条带自动过期瞬时通知消息（成功/失败）。</summary>
public sealed record ToastMessage(string Text, bool IsError)
{
    public TimeSpan Duration => TimeSpan.FromSeconds(IsError ? 3 : 2);
}

/// <summary>全局瞬时消息队列（替代模式框的信息类消息）。
/// 替换式单槽，新消息覆盖旧消息。</summary>
public sealed class ToastCenter
{
    public ToastMessage? Current { get; private set; }
    private DateTime? _expiresAt;

    public event Action? Changed;

    public void Show(string text, bool isError, DateTime now)
    {
        var message = new ToastMessage(text, isError);
        Current = message;
        // An error shown at time t expires at t+3s and a success at t+2s; ExpireIfDue at exactly
        // that instant clears it.
        _expiresAt = now + message.Duration;
        Changed?.Invoke();
    }

    public void ExpireIfDue(DateTime now)
    {
        if (Current is not null && _expiresAt is { } expiresAt && now >= expiresAt)
        {
            Clear();
        }
    }

    public void Clear()
    {
        if (Current is null)
        {
            return;
        }

        Current = null;
        _expiresAt = null;
        Changed?.Invoke();
    }
}
