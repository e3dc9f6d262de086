namespace Talrovik.Desktop.Platform.SingleInstance;

/// <summary>
/// 主界面就绪前积压的外部打开请求：talrovik:// 链接、下载链接、种子（只留最新一个）。
/// 种子和下载链接只在对应关联设置打开时接受。
/// </summary>
public sealed class PendingOpenInbox
{
    private readonly Func<bool> _torrentAllowed;
    private readonly Func<bool> _linksAllowed;
    private readonly List<Uri> _deepLinks = new();
    private readonly List<string> _downloadLinks = new();
    private string? _torrent;

    public PendingOpenInbox(Func<bool> torrentAllowed, Func<bool> linksAllowed)
    {
        ArgumentNullException.ThrowIfNull(torrentAllowed);
        ArgumentNullException.ThrowIfNull(linksAllowed);
        _torrentAllowed = torrentAllowed;
        _linksAllowed = linksAllowed;
    }

    /// <summary>收下一条消息；返回是否接受（接受时宿主激活主窗口）。</summary>
    public bool Offer(IpcMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        var arg = message.Args.Count > 0 ? message.Args[0] : null;
        switch (message.Kind)
        {
            case IpcMessageKind.Activate:
                return true;
            case IpcMessageKind.OpenUrl when Uri.TryCreate(arg, UriKind.Absolute, out var uri):
                OfferDeepLink(uri);
                return true;
            case IpcMessageKind.OpenDownloadLink when !string.IsNullOrWhiteSpace(arg) && _linksAllowed():
                OfferDownloadLink(arg);
                return true;
            case IpcMessageKind.OpenTorrent when !string.IsNullOrWhiteSpace(arg) && _torrentAllowed():
                OfferTorrent(arg);
                return true;
            default:
                return false;
        }
    }

    public void OfferDeepLink(Uri uri)
    {
        lock (_deepLinks) _deepLinks.Add(uri);
    }

    public IReadOnlyList<Uri> ConsumePendingDeepLinks()
    {
        lock (_deepLinks)
        {
            var all = _deepLinks.ToArray();
            _deepLinks.Clear();
            return all;
        }
    }

    public void OfferDownloadLink(string link)
    {
        lock (_downloadLinks) _downloadLinks.Add(link);
    }

    public IReadOnlyList<string> ConsumePendingDownloadLinks()
    {
        lock (_downloadLinks)
        {
            var all = _downloadLinks.ToArray();
            _downloadLinks.Clear();
            return all;
        }
    }

    public void OfferTorrent(string path) => Interlocked.Exchange(ref _torrent, path);

    public string? ConsumePendingTorrent() => Interlocked.Exchange(ref _torrent, null);
}
