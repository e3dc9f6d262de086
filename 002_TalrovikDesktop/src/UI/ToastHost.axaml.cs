/*
 * Shows the attached ToastCenter's current message in a bubble, re-rendering whenever the queue
 * raises Changed and choosing the background by whether the message is an error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.UI;

/// <summary>全局消息气泡。只负责展示当前消息：过期清理由外部调用
/// <see cref="ToastCenter.ExpireIfDue"/> 驱动，气泡自身不开计时器 ——
/// 成功 2s / 失败 3s 的过期点完全由队列数据决定。</summary>
public partial class ToastHost : UserControl
{
    private ToastCenter? _queue;
    /// <summary>
    /// Success messages use translucent black (alpha 200); errors use an opaque red.
    /// </summary>
    private static readonly IBrush SuccessBackground = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0));
    private static readonly IBrush ErrorBackground = new SolidColorBrush(Color.FromArgb(255, 255, 59, 48));

    public ToastHost()
    {
        InitializeComponent();
        // The LocText callback reads the queue each time it runs, so it yields an empty string
        // before Attach or while no message is shown.
        MessageText.LocText(() => { var m = _queue?.Current?.Text; return string.IsNullOrEmpty(m) ? string.Empty : L.T(m); });
    }

    /// <summary>绑定消息队列；队列变化时刷新气泡，绑定时立即渲染一次。</summary>
    public void Attach(ToastCenter queue)
    {
        if (_queue is not null)
        {
            // Unsubscribing first means that attaching to another queue leaves no handler on the
            // old one.
            _queue.Changed -= OnQueueChanged;
        }
        _queue = queue;
        _queue.Changed += OnQueueChanged;
        OnQueueChanged();
    }

    private void OnQueueChanged()
    {
        var message = _queue?.Current;
        Bubble.IsVisible = (message is not null);
        if (message is null)
        {
            return;
        }
        MessageText.Text = L.T(message.Text);
        Bubble.Background = message.IsError ? ErrorBackground : SuccessBackground;
    }
}
