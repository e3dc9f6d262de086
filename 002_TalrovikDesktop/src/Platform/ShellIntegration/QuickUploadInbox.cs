/*
 * Collects paths forwarded from the shell within one process, removes duplicates, and hands the
 * whole batch to an optional sink once it can accept. Submit trims and filters the paths, raises
 * UploadRequested with only the newly added ones, then calls TryFlush. PendingChanged fires on a
 * flush, on Clear, or after a Submit that could not flush. The seen set and the pending list are
 * always cleared together, so a path can be submitted again once it leaves the inbox.
 */
using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Platform.ShellIntegration;

/// <summary>
/// 当前进程的右键快传收件箱。仅供同一主窗口进程内使用，不做跨进程或重启保留。
///
/// <para>外壳转发的路径先进入此收件箱，接收方可接收时整批移交。</para>
///
/// <para>去重键是 trim 后的字符串路径。</para>
/// </summary>
public sealed class QuickUploadInbox
{
    private readonly IQuickUploadSink? _sink;
    /// <summary>
    /// Holds exactly the paths now in _pending, which gives a constant-time duplicate check.
    /// </summary>
    private readonly HashSet<string> _seen;
    private readonly List<string> _pending = new();

    public QuickUploadInbox(IQuickUploadSink? sink = null, StringComparer? pathComparer = null)
    {
        _sink = sink;
        // Windows 路径大小写不敏感；Linux 按文件系统路径保留大小写。
        _seen = new HashSet<string>(pathComparer ?? (OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal));
    }

    /// <summary>收件箱条目数量变化。</summary>
    public event EventHandler? PendingChanged;

    /// <summary>提交出现新增路径时发布。</summary>
    public event EventHandler<QuickUploadRequestedEventArgs>? UploadRequested;

    /// <summary>收件箱中的有序待传路径。</summary>
    public IReadOnlyList<string> Pending => _pending;

    public bool HasPending => _pending.Count > 0;

    /// <summary>追加一批路径，保留到达顺序并跳过批内与收件箱中已有的重复。</summary>
    public int Submit(IEnumerable<string>? paths)
    {
        if (paths == null)
        {
            return 0;
        }
        var added = new List<string>();
        foreach (var raw in paths)
        {
            // Null, empty and whitespace-only entries are skipped and not counted.
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            // " /a.txt " and "/a.txt" become the same key.
            var path = raw.Trim();
            // HashSet 记住尚未取走的路径；取走或清空后同一路径可再次提交。
            if (_seen.Add(path))
            {
                _pending.Add(path);
                added.Add(path);
            }
        }
        // Nothing new was added, so no event fires. For example, resubmitting a path that is still
        // pending returns 0.
        if (added.Count == 0)
        {
            return 0;
        }

        // 先发 Requested 再尝试出队：Requested 与 PendingChanged 的监听方不同，
        // 需要分别广播，不能只靠 flush 返回值判断。
        UploadRequested?.Invoke(this, new QuickUploadRequestedEventArgs(added));
        // A successful TryFlush already raised PendingChanged, so the event fires exactly once
        // either way.
        if (!TryFlush())
        {
            PendingChanged?.Invoke(this, EventArgs.Empty);
        }
        return added.Count;
    }

    /// <summary>取出并清空全部条目，保持原有顺序。</summary>
    public IReadOnlyList<string> Consume()
    {
        if (_pending.Count == 0)
        {
            return Array.Empty<string>();
        }
        // The copy lets the caller keep the batch after the list is cleared.
        var paths = _pending.ToArray();
        _pending.Clear();
        // Clearing the seen set allows consumed paths to be submitted again.
        _seen.Clear();
        return paths;
    }

    /// <summary>
    /// 收件箱有内容且接收方当前可接收时整批移交并返回 true；
    /// 否则保持收件箱内容不变并返回 false。
    /// </summary>
    public bool TryFlush()
    {
        // CanAcceptNow is queried only when a sink exists and something is pending.
        if (_sink == null || _pending.Count == 0 || !_sink.CanAcceptNow)
        {
            return false;
        }
        // The inbox is emptied before the sink receives the batch.
        var paths = Consume();
        _sink.Enqueue(paths);
        PendingChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>清空收件箱，不影响已移交给接收方的条目。</summary>
    public void Clear()
    {
        // An empty inbox returns without raising PendingChanged.
        if (_pending.Count == 0)
        {
            return;
        }
        _pending.Clear();
        _seen.Clear();
        PendingChanged?.Invoke(this, EventArgs.Empty);
    }
}

/// <summary>右键快传收件箱新增提交通知。</summary>
public sealed class QuickUploadRequestedEventArgs : EventArgs
{
    public QuickUploadRequestedEventArgs(IReadOnlyList<string> paths)
    {
        Paths = paths;
    }

    /// <summary>本次实际新增的有序路径。</summary>
    public IReadOnlyList<string> Paths { get; }
}
