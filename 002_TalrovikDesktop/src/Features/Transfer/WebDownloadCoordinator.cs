/*
 * Receives web-download protocol URLs and keeps a single pending batch in the observable Context
 * property for a confirmation overlay. TryHandle parses the URL and checks login and the session
 * UID. It then either shows an account-mismatch batch or merges the request into the pending
 * batch. ConfirmAsync hands a valid batch to the download callback, and both it and Dismiss clear
 * Context. Because Context raises change notifications, UI bound to it shows or hides the overlay.
 */
using Zalbelor.Net.Files;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Transfer;

// 网页下载协议接收端：会话 UID 校验 → 确认面板状态 → 调用现有下载引擎入队；未登录不处理。
public sealed class WebDownloadCoordinator : ObservableObject
{
    private readonly Func<bool> _isLoggedIn;
    private readonly Func<long?> _sessionUid;
    private readonly Func<IReadOnlyList<WebDownloadScheme.FileEntry>, IReadOnlyList<WebDownloadScheme.FolderEntry>, Task<int>> _downloadFromWeb;
    private readonly Action? _activateMainWindow;
    private WebDownloadConfirmContext? _context;

    public WebDownloadCoordinator(Func<bool> isLoggedIn, Func<long?> sessionUid, Func<IReadOnlyList<WebDownloadScheme.FileEntry>, IReadOnlyList<WebDownloadScheme.FolderEntry>, Task<int>> downloadFromWeb, Action? activateMainWindow = null)
    {
        ArgumentNullException.ThrowIfNull(isLoggedIn);
        ArgumentNullException.ThrowIfNull(sessionUid);
        ArgumentNullException.ThrowIfNull(downloadFromWeb);
        _isLoggedIn = isLoggedIn;
        _sessionUid = sessionUid;
        _downloadFromWeb = downloadFromWeb;
        _activateMainWindow = activateMainWindow;
    }

    // null = 无待确认批次；非 null = 宿主弹层可见（不同 UID 也照常展示，由弹层说明「不可确认」）。
    public WebDownloadConfirmContext? Context
    {
        get => _context;
        // SetProperty raises a change notification only when the value actually differs.
        private set => SetProperty(ref _context, value);
    }

    // 接住一条 OS 协议激活 URL。非本协议 URL 只是被丢弃并返回 true；未登录时返回 false。
    public bool TryHandle(Uri url)
    {
        ArgumentNullException.ThrowIfNull(url);
        var request = WebDownloadScheme.Parse(url.OriginalString);
        if (request is null)
        {
            return true;
        }

        if (!_isLoggedIn() || _sessionUid() is not { } sessionUid)
        {
            return false;
        }

        Console.Error.WriteLine($"[web-download] 收到网页下载请求：文件={request.Files.Count} 文件夹={request.Folders.Count}");
        if (request.Uid != sessionUid)
        {
            // 弹层正展示可确认的批次时保留它、忽略这一批；否则用账号不匹配的空批替换并点亮。
            if (Context is { UidMismatch: false, ItemCount: > 0 })
            {
                Console.Error.WriteLine("[web-download] 忽略账号不匹配批次：1 批（弹层正展示待确认清单）");
                return true;
            }

            // The mismatch batch holds no items, so ConfirmAsync on it only clears Context.
            Context = new WebDownloadConfirmContext([], [], UidMismatch: true);
            _activateMainWindow?.Invoke();
            return true;
        }

        // UID 一致的批次与未确认的同账号批次合并，再按 PickCode / Cid 去重；账号不匹配批被替换。
        var files = request.Files;
        var folders = request.Folders;
        var pending = Context;
        if (pending is { UidMismatch: false })
        {
            // Pending items come first, so dedup keeps the earlier entry: pending files A,B plus
            // incoming B,C give A,B,C.
            files = [.. pending.Files, .. files];
            folders = [.. pending.Folders, .. folders];
        }

        Context = new WebDownloadConfirmContext(
            DedupBy(files, static f => f.PickCode),
            DedupBy(folders, static f => f.Cid),
            UidMismatch: false);
        _activateMainWindow?.Invoke();
        return true;
    }

    // 用户在确认面点「开始下载」。面板先关、下载在后台跑，结果只进状态行。
    public async Task ConfirmAsync()
    {
        var ctx = Context;
        if (ctx is null || ctx.UidMismatch || ctx.ItemCount <= 0)
        {
            Context = null;
            return;
        }

        // Context is cleared before awaiting, so the overlay closes at once and a repeated call
        // sees null and only clears it again.
        Context = null;
        try
        {
            // ConfigureAwait(true) resumes on the captured synchronization context for the log
            // line that follows.
            var queued = await _downloadFromWeb(ctx.Files, ctx.Folders).ConfigureAwait(true);
            Console.Error.WriteLine($"[web-download] 网页下载已入队：{queued}/{ctx.ItemCount} 项");
        }
        catch (Exception ex)
        {
            // Failures are only logged and not rethrown, so callers of ConfirmAsync never see the
            // exception.
            Console.Error.WriteLine($"[web-download] 入队失败：{ex.GetType().Name}: {ex.Message}");
        }
    }

    public void Dismiss() => Context = null;

    /// <summary>
    /// Keeps the first item for each key in input order; keys are compared ordinally, so case
    /// differences make distinct keys.
    /// </summary>
    private static List<T> DedupBy<T>(IReadOnlyList<T> items, Func<T, string> key)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<T>(items.Count);
        foreach (var item in items)
        {
            if (seen.Add(key(item)))
            {
                result.Add(item);
            }
        }

        return result;
    }
}
