/*
 * Funnels external open requests, whether from the first launch or forwarded by a second instance,
 * into the running app. Upload messages go to the quick-upload inbox and everything else goes to
 * the pending inbox. An accepted forwarded message brings the main window forward. Drain hands
 * queued items to the optional sinks only after the host sets IsReady, and it re-queues anything a
 * sink rejects. Requests that arrive before the UI exists therefore wait instead of being lost.
 */
using Talrovik.Desktop.Features.Cloud;
using Talrovik.Desktop.Platform.ShellIntegration;
using Talrovik.Desktop.Platform.SingleInstance;

namespace Talrovik.Desktop;

/// <summary>
/// 外部打开请求的枢纽：冷启动 / 二次实例转发 → 激活主窗口 → （主 UI 就绪后）下发到对应入口。
/// </summary>
/// <remarks>
/// 四个下发目标（deep link / 待下载链接 / 种子 / 快传）：就绪前的投递留在队列中，
/// 下发目标未接受时推回队列保留，而不是静默吞掉。此类不引用任何 Avalonia 类型。
/// </remarks>
public sealed class ExternalOpenCoordinator
{
    private readonly PendingOpenInbox _inbox;
    private readonly QuickUploadInbox _quickUpload;
    private readonly Action _activateMainWindow;
    /// <summary>
    /// When a sink is null, Drain leaves that queue untouched, so its items stay pending.
    /// </summary>
    private readonly Func<Uri, bool>? _deepLinkSink;
    private readonly Func<string, bool>? _torrentSink;
    private readonly Func<string, bool>? _downloadLinkSink;

    public ExternalOpenCoordinator(PendingOpenInbox inbox,
                                   QuickUploadInbox quickUpload,
                                   Action activateMainWindow,
                                   Func<Uri, bool>? deepLinkSink = null,
                                   Func<string, bool>? torrentSink = null,
                                   Func<string, bool>? downloadLinkSink = null)
    {
        ArgumentNullException.ThrowIfNull(inbox);
        ArgumentNullException.ThrowIfNull(quickUpload);
        ArgumentNullException.ThrowIfNull(activateMainWindow);
        _inbox = inbox;
        _quickUpload = quickUpload;
        _activateMainWindow = activateMainWindow;
        _deepLinkSink = deepLinkSink;
        _torrentSink = torrentSink;
        _downloadLinkSink = downloadLinkSink;
    }

    /// <summary>宿主置真：主窗口已就绪，可下发积压。</summary>
    public bool IsReady { get; set; }

    /// <summary>
    /// 二次实例投递：Upload 消息交快传器，其余进收件箱；被接受时激活主窗口，随后尝试下发积压。
    /// 返回投递是否被接受。
    /// </summary>
    public bool Handle(IpcMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // An upload counts as accepted only when Submit reports at least one accepted path. A
        // result of 0 leaves handled false, and the window is not activated.
        bool handled = message.Kind == IpcMessageKind.Upload
            ? _quickUpload.Submit(message.Args) > 0
            : _inbox.Offer(message);
        if (handled) _activateMainWindow();
        // Drain runs even when this message was rejected, so an older backlog still flushes once
        // the host is ready. Before IsReady it does nothing.
        Drain();
        return handled;
    }

    /// <summary>
    /// 冷启动处理：快传路径交快传器，非 Upload 的启动消息进收件箱。
    /// 返回 false 表示自启动（宿主应停留系统托盘）。
    /// </summary>
    public bool HandleColdStart(IpcMessage launch, CommandLineRequest commandLine)
    {
        ArgumentNullException.ThrowIfNull(launch);
        ArgumentNullException.ThrowIfNull(commandLine);
        // 快传路径立即交快传器
        if (commandLine.HasUploads) _quickUpload.Submit(commandLine.UploadPaths);
        // Upload 消息不进收件箱
        if (launch.Kind != IpcMessageKind.Upload) _inbox.Offer(launch);
        // Either signal is enough to return false: an Autostart launch kind or the command line's
        // autostart flag. This method neither activates the window nor drains the queues.
        return launch.Kind != IpcMessageKind.Autostart && !commandLine.IsAutostart;
    }

    /// <summary>
    /// 就绪后下发积压（按队列顺序）：deep link → 待下载链接 → 种子 → 快传。
    /// 下发目标返回假 → 推回队列留存。非就绪调用无操作。
    /// </summary>
    public void Drain()
    {
        if (!IsReady) return;
        if (_deepLinkSink is not null)
            foreach (var uri in _inbox.ConsumePendingDeepLinks())
                if (!_deepLinkSink(uri)) _inbox.OfferDeepLink(uri);
        if (_downloadLinkSink is not null)
            foreach (var link in _inbox.ConsumePendingDownloadLinks())
                if (!_downloadLinkSink(link)) _inbox.OfferDownloadLink(link);
        // At most one torrent is consumed per Drain, and it is offered back if the sink refuses
        // it.
        if (_torrentSink is not null && _inbox.ConsumePendingTorrent() is { } torrent
            && !_torrentSink(torrent))
            _inbox.OfferTorrent(torrent);
        // 快传：尝试下发积压
        _quickUpload.TryFlush();
    }
}
