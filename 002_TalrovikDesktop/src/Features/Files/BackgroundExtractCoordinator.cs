/*
 * Runs one background archive extraction at a time for the desktop UI and reports it through
 * observable properties that are only written inside the _dispatch callback. RunFullExtract drives
 * the whole pipeline: push, poll the unzip status, page through the listing, submit to the cloud,
 * then poll the add progress. RunDetached skips straight to that progress poll for an extract id
 * that already exists. Both go through Restart, which cancels the previous run's token, so only
 * the newest run updates state. Failures clear Current and pass the exception to the injected
 * callback, while success sets CompletedToast and sends a message naming the target folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Talrovik.Desktop.Localization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using Zalbelor.Net.Extract;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// 桌面端「后台解压」：
/// ① PushExtractAsync + ExtractStatusAsync，处于 pending 时继续轮询，直到得出最终状态；
/// ② ExtractInfoAsync 分页（limit 100，marker 光标，≤500 页）聚合文件/文件夹全集 + paths；
/// ③ AddToCloudAsync 写入压缩包所在目录，返回后台 extract_id；
/// ④ 轮询 AddStatusAsync 到 percent>=100，发送 ExtractTaskCompletedMessage 刷新目标目录。
/// 全程可取消；取消时若已有远端任务，则尝试让服务端一并取消。
/// </summary>
public sealed partial class BackgroundExtractCoordinator : ObservableObject
{
    /// <summary>
    /// Wait between unzip-status checks while the push is pending; AddPollInterval is the wait
    /// between cloud-add progress checks.
    /// </summary>
    private static readonly TimeSpan PushPollInterval = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan AddPollInterval = TimeSpan.FromSeconds(2);
    private const int MaxInfoPages = 500; // 安全阀：单包目录超过 500 页极罕见

    private readonly ExtractService _service;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Marshals every property write; by default it posts to the Avalonia UI thread, so writes
    /// happen later rather than inline.
    /// </summary>
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// Replaceable wait, defaulting to Task.Delay, which throws when the token is cancelled and so
    /// ends the polling loops.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    // 任务失败时把异常交给此回调（例如呈现空间不足的购买指引）。
    // 不注入时降级为无操作。
    private readonly Action<Exception> _presentSpaceGuide;
    /// <summary>
    /// Token source of the newest run; Restart replaces it and Cancel nulls it.
    /// </summary>
    private CancellationTokenSource? _cts;
    // 远端解压任务标识（AddToCloudAsync 后）：取消时调 CancelAddAsync 让服务端一并取消。
    private string? _extractId;

    /// <summary>当前进度（最多解压一包，只一份）。</summary>
    [ObservableProperty]
    private BackgroundExtractState? _current;

    /// <summary>解压成功后由 VM toast 的「已解压完成」文案。</summary>
    [ObservableProperty]
    private string? _completedToast;

    /// <summary>解压未成功时需由 VM 重新刷新的原压缩包。</summary>
    [ObservableProperty]
    private FileItem? _pendingArchiveReopen;

    /// <summary>用于单元测试：当前 runner 任务。</summary>
    internal Task? RunTask { get; private set; }

    public BackgroundExtractCoordinator(
        ExtractService service,
        IMessenger messenger,
        Action<Action>? dispatch = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Action<Exception>? presentSpaceGuide = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(messenger);
        _service = service;
        _messenger = messenger;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
        _presentSpaceGuide = presentSpaceGuide ?? (_ => { });
    }

    /// <summary>
    /// 全量解压到压缩包所在目录（archive.ParentId）。
    /// </summary>
    /// <param name="secret">加密压缩包的密码；留空为不加密。</param>
    public void RunFullExtract(FileItem archive, string? secret)
    {
        ArgumentNullException.ThrowIfNull(archive);
        var pickCode = archive.PickCode;
        // An archive with no pick code is ignored without touching state, so any earlier run keeps
        // going.
        if (string.IsNullOrEmpty(pickCode)) return;

        var cts = Restart(archive.Name);
        // Restart does not clear the id, so this stops a later Cancel from targeting the previous
        // run's remote task.
        _extractId = null;
        RunTask = RunFullExtractAsync(archive, pickCode, secret, cts.Token);
    }

    /// <summary>
    /// Resume progress polling of an already running remote extraction identified by its ExtractId.
    /// </summary>
    public void RunDetached(string extractId, string fileName, string? toPid)
    {
        ArgumentException.ThrowIfNullOrEmpty(extractId);
        var cts = Restart(fileName);
        _extractId = extractId;
        RunTask = PollAddAsync(extractId, fileName, toPid, cts.Token);
    }

    /// <summary>
    /// 「后台解压」：进度面板关闭，当前任务照常运行，进度留在状态栏，完成后经 <see cref="CompletedToast"/> 通知。
    /// 面板由调用方关闭、任务本就在运行，所以这里无事可做。
    /// </summary>
    public void Detach() { }

    public void Cancel()
    {
        // Cancels the local run first; the superseded loops then return without writing state.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        // 远端任务可能仍在服务端运行：拿快照调 CancelAddAsync 下发取消，fire-and-forget，失败忽略。
        var staleId = _extractId;
        if (staleId is not null)
            _ = TryCancelServerTaskAsync(staleId);
        _extractId = null;

        // Clears progress even when nothing was running.
        _dispatch(() => Current = null);
    }

    private CancellationTokenSource Restart(string fileName)
    {
        // The old run's remote task, if any, is not cancelled on the server here, unlike in
        // Cancel.
        _cts?.Cancel();
        _cts?.Dispose();

        var cts = new CancellationTokenSource();
        _cts = cts;
        // Each run starts at 0 percent.
        _dispatch(() => Current = new BackgroundExtractState(fileName, 0));
        return cts;
    }

    // ------------------------------------------------------------------ 全量解压

    private async Task RunFullExtractAsync(FileItem archive, string pickCode, string? secret, CancellationToken ct)
    {
        try
        {
            // ① 推送解压
            UnzipStatus st = await _service.PushExtractAsync(pickCode, secret, ct).ConfigureAwait(false);
            // Repeats every 1.5 s until the status leaves pending or the token is cancelled.
            while (UnzipStatusCode.IsPending(st))
            {
                await _delay(PushPollInterval, ct).ConfigureAwait(false);
                (UnzipStatus s, _) = await _service.ExtractStatusAsync(pickCode, ct).ConfigureAwait(false);
                st = s;
            }
            if (st != UnzipStatus.Success)
            {
                // A cancelled run leaves state alone, because Cancel or Restart already reset
                // Current.
                if (!ct.IsCancellationRequested)
                    _dispatch(() =>
                    {
                        Current = null;
                        // Refresh the archive card after the extraction did not succeed.
                        PendingArchiveReopen = archive;
                    });
                return;
            }

            // ② 目录全集（分页）— 聚合完整 dir/file 集合，文件夹不从文件 path 反推
            var all = new List<ExtractEntry>();
            // An empty marker requests the first page, and a later empty marker ends the loop.
            string marker = "";
            IReadOnlyList<string> paths = [];
            int guardLoop = 0;
            do
            {
                ExtractInfoPage page = await _service
                    .ExtractInfoAsync(pickCode, 100, marker, null, null, ct).ConfigureAwait(false);
                all.AddRange(page.List);
                // Overwritten on each page, so only the last page's paths are used.
                paths = page.Paths;
                marker = page.HasMore ? page.NextMarker : "";
                guardLoop++;
            } while (marker.Length > 0 && guardLoop < MaxInfoPages);

            var files = all.Where(e => !e.IsFolder).Select(e => e.FileName).ToList();
            var folders = all.Where(e => e.IsFolder).Select(e => e.FileName).ToList();
            // Checked before submitting, so a cancel during listing never starts a remote task.
            ct.ThrowIfCancellationRequested();

            // ③ 后台推送入云
            string extractId = await _service.AddToCloudAsync(pickCode, files, folders,
                archive.ParentId, string.Join("/", paths), ct).ConfigureAwait(false);
            // _extractId is not set yet, so Cancel could not reach this remote task; it is
            // cancelled here instead.
            if (ct.IsCancellationRequested)
            {
                // 请求发起后用户立即点了取消：服务端已开始处理，尽快下发取消。
                await TryCancelServerTaskAsync(extractId).ConfigureAwait(false);
                return;
            }

            // From here on, Cancel also cancels the task on the server.
            _extractId = extractId; // 服务端进度还在走，取消时应下发到服务端
            await PollAddAsync(extractId, archive.Name, archive.ParentId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* 已被 Cancel()/重启取代 */ }
        catch (Exception ex)
        {
            // A run that was superseded or cancelled exits quietly.
            if (ct.IsCancellationRequested) return;
            _extractId = null;
            _dispatch(() => Current = null);
            // 进度条消失，异常交给回调决定是否呈现空间指引。
            _presentSpaceGuide(ex);
        }
    }

    // ------------------------------------------------------------------ 入云轮询（两条路径共用尾巴）

    private async Task PollAddAsync(string extractId, string fileName, string? toPid, CancellationToken ct)
    {
        try
        {
            int percent;
            do
            {
                percent = await _service.AddStatusAsync(extractId, ct).ConfigureAwait(false);
                // Checked after the await because the call may return normally after cancellation.
                if (ct.IsCancellationRequested) return;
                // A per-iteration copy, so the posted lambda sees this reading and not a later
                // one.
                int p = percent;
                _dispatch(() =>
                {
                    // Uses a record copy to update only Progress; if Current was cleared, it stays
                    // null.
                    if (Current is { } s) Current = s with { Progress = p };
                    else Current = null;
                });
                // A value of 100 or more ends the loop without a further wait.
                if (percent >= 100) break;
                await _delay(AddPollInterval, ct).ConfigureAwait(false);
            } while (true);

            _extractId = null; // 已完成：取消不再需要下发 cancel
            _dispatch(() =>
            {
                Current = null;
                CompletedToast = L.F("「{0}」已解压完成", fileName);
            });
            // Sent from the background thread, not through _dispatch.
            _messenger.Send(new ExtractTaskCompletedMessage(toPid, fileName)); // VM 监听：目标目录云端刷新
        }
        catch (OperationCanceledException) { /* 已被 Cancel()/重启取代 */ }
        catch (Exception ex)
        {
            if (ct.IsCancellationRequested) return;
            _extractId = null;
            _dispatch(() => Current = null);
            _presentSpaceGuide(ex);
        }
    }

    private async Task TryCancelServerTaskAsync(string extractId)
    {
        // fire-and-forget：取消失败时静默忽略。
        try
        {
            // No token is passed, so the server cancel still goes out after local cancellation.
            await _service.CancelAddAsync(extractId).ConfigureAwait(false);
        }
        catch (Exception) { }
    }
}
