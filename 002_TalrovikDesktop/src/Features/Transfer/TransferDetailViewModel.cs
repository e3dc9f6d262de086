/*
 * Shows one transfer task from the shared transfer list as a detail panel. The item-derived
 * properties store no copy of the entry: each one asks the model again for the entry that matches
 * the target's id and kind. A change to Target or BlockLimit raises change notices for those
 * properties through generated attributes. A model change to Items, or a change to all of its
 * properties, posts one batch of the same notices through the dispatch delegate. For download
 * targets, a background resolution of folder member names can be cancelled; it starts again when
 * the target id changes and is cancelled on Dispose. Folder entries fetch their file rows in pages
 * of BlockLimitStep, and block lists longer than MaxBars are folded into MaxBars combined bars.
 */
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;
using Avalonia.Threading;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 任务详情面板的 ViewModel：观察任务列表中对应条目，并格式化为展示文案。
/// </summary>
public sealed partial class TransferDetailViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Source of every item-derived value; the constructor subscribes to its PropertyChanged event
    /// and Dispose unsubscribes.
    /// </summary>
    private readonly TransferViewModel _model;
    private readonly ITransferFileRevealer _revealer;
    /// <summary>
    /// Runs NotifyItemDerived; a caller may pass a delegate that runs the action at once, and the
    /// default posts it to the Avalonia UI thread.
    /// </summary>
    private readonly Action<Action> _dispatch;

    /// <summary>
    /// Every item-derived property reads Item through Target.Id and Target.Kind, so changing the
    /// target must raise all of them; keep this list in step with NotifyItemDerived.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Item))]
    [NotifyPropertyChangedFor(nameof(HasItem))]
    [NotifyPropertyChangedFor(nameof(Blocks))]
    [NotifyPropertyChangedFor(nameof(BarBuckets))]
    [NotifyPropertyChangedFor(nameof(ShowFailureReason))]
    [NotifyPropertyChangedFor(nameof(ShowBlocksSection))]
    [NotifyPropertyChangedFor(nameof(ShowBlockBars))]
    [NotifyPropertyChangedFor(nameof(BlocksTitle))]
    [NotifyPropertyChangedFor(nameof(HeaderTitle))]
    [NotifyPropertyChangedFor(nameof(RemainingText))]
    [NotifyPropertyChangedFor(nameof(SizeText))]
    [NotifyPropertyChangedFor(nameof(ProgressPercentText))]
    [NotifyPropertyChangedFor(nameof(ProgressCardLabel))]
    [NotifyPropertyChangedFor(nameof(SpeedText))]
    [NotifyPropertyChangedFor(nameof(FailureReasonText))]
    [NotifyPropertyChangedFor(nameof(DirectoryLabel))]
    [NotifyPropertyChangedFor(nameof(DirectoryText))]
    [NotifyPropertyChangedFor(nameof(CreatedAtText))]
    [NotifyPropertyChangedFor(nameof(BlockNameColumnTitle))]
    [NotifyPropertyChangedFor(nameof(BlockDoneColumnTitle))]
    [NotifyPropertyChangedFor(nameof(CanLoadMore))]
    private TransferDetailTarget _target;

    /// <summary>
    /// Only folder entries use this: it is the row count requested from DetailBlocks, and so it
    /// also drives the bars, the title and CanLoadMore.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Blocks))]
    [NotifyPropertyChangedFor(nameof(BarBuckets))]
    [NotifyPropertyChangedFor(nameof(BlocksTitle))]
    [NotifyPropertyChangedFor(nameof(CanLoadMore))]
    private int _blockLimit = BlockLimitStep;

    /// <summary>
    /// Up to this many blocks each get their own bar; longer lists are grouped into exactly this
    /// many bars.
    /// </summary>
    internal const int MaxBars = 24;
    /// <summary>
    /// Both the first page size and the increase per LoadMore, so the limit goes 300, 600, 900 and
    /// so on.
    /// </summary>
    internal const int BlockLimitStep = 300;

    /// <summary>
    /// 最近一次启动的 name 回填任务；为 Task 测试提供观察手段，
    /// 生产路径上由 <see cref="OnTargetChanged"/> 取消或换新，无外部引用。
    /// </summary>
    internal Task PendingNameBackfillForTests { get; private set; } = Task.CompletedTask;

    /// <summary>name 异步回填的取消源；换任务/关闭时取消。</summary>
    private CancellationTokenSource? _nameBackfillCts;

    /// <summary>
    /// Subscribes to the model and may start a background task, so each instance needs Dispose to
    /// detach and cancel.
    /// </summary>
    public TransferDetailViewModel(TransferViewModel model, TransferDetailTarget target, ITransferFileRevealer revealer, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(revealer);
        _model = model;
        _target = target;
        _revealer = revealer;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _model.PropertyChanged += OnModelPropertyChanged;
        // 绑定时立即启动名称回填。
        StartNameBackfill();
    }

    /// <summary>
    /// Runs before the new target is stored; switching to a different id starts the file list back
    /// at one page, while a new target with the same id keeps the rows already loaded.
    /// </summary>
    partial void OnTargetChanging(TransferDetailTarget? oldValue, TransferDetailTarget newValue)
    {
        if (oldValue is not null && oldValue.Id != newValue.Id)
            BlockLimit = BlockLimitStep;
    }

    /// <summary>
    /// Starts the name resolution again only when the id changes; a target with the same id leaves
    /// the running resolution as it is.
    /// </summary>
    partial void OnTargetChanged(TransferDetailTarget? oldValue, TransferDetailTarget newValue)
    {
        if (oldValue is not null && oldValue.Id != newValue.Id)
            StartNameBackfill();
    }

    /// <summary>详情绑定：若任务需要解析目录名称则启动。</summary>
    private void StartNameBackfill()
    {
        if (Target.Kind != TransferKind.Download) return;
        // Cancels the previous resolution before replacing it, so only the current target's one
        // can still run.
        _nameBackfillCts?.Cancel();
        _nameBackfillCts?.Dispose();
        var cts = new CancellationTokenSource();
        _nameBackfillCts = cts;
        // 后台 fire-and-forget；需要可观察的调用方通过 PendingNameBackfillForTests。
        // 生产路径上由 OnTargetChanged 取消或换新。
        PendingNameBackfillForTests = BackfillAsync(Target.Id, cts.Token);
    }

    /// <summary>
    /// Catches every exception, so the task stored for observation always completes without
    /// faulting; its completion therefore says nothing about whether resolution succeeded.
    /// </summary>
    private async Task BackfillAsync(string groupId, CancellationToken ct)
    {
        try
        {
            // The continuation need not return to the UI thread, because nothing after the await
            // touches view-model state.
            await _model.ResolveFolderMemberNamesAsync(groupId, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    private void OnModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null PropertyName means all properties changed, so it is handled like an Items change;
        // every other model property is ignored.
        if (e.PropertyName is not (nameof(TransferViewModel.Items) or null)) return;
        _dispatch(NotifyItemDerived);
    }

    private void NotifyItemDerived()
    {
        // Raises the same names that a Target change raises, because a refreshed Items list can
        // change any of them.
        OnPropertyChanged(nameof(Item));
        OnPropertyChanged(nameof(HasItem));
        OnPropertyChanged(nameof(Blocks));
        OnPropertyChanged(nameof(BarBuckets));
        OnPropertyChanged(nameof(ShowFailureReason));
        OnPropertyChanged(nameof(ShowBlocksSection));
        OnPropertyChanged(nameof(ShowBlockBars));
        OnPropertyChanged(nameof(BlocksTitle));
        OnPropertyChanged(nameof(HeaderTitle));
        OnPropertyChanged(nameof(RemainingText));
        OnPropertyChanged(nameof(SizeText));
        OnPropertyChanged(nameof(ProgressPercentText));
        OnPropertyChanged(nameof(ProgressCardLabel));
        OnPropertyChanged(nameof(SpeedText));
        OnPropertyChanged(nameof(FailureReasonText));
        OnPropertyChanged(nameof(DirectoryLabel));
        OnPropertyChanged(nameof(DirectoryText));
        OnPropertyChanged(nameof(CreatedAtText));
        OnPropertyChanged(nameof(BlockNameColumnTitle));
        OnPropertyChanged(nameof(BlockDoneColumnTitle));
        OnPropertyChanged(nameof(CanLoadMore));
    }

    /// <summary>当前绑定的任务条目（已不在列表中时为 null）。</summary>
    public TransferItem? Item => _model.DetailItem(Target.Id, Target.Kind);

    public bool HasItem => Item is not null;

    public static string MissingText => L.T("任务已结束");

    public static string PanelTitle => L.T("任务详情");

    /// <summary>标题：文件夹展示 "名称 (N个文件)"，其余展示文件名。</summary>
    public string HeaderTitle => Item is { } t ? (t.IsFolder ? L.F("{0} ({1}个文件)", t.FileName, t.FileCount) : t.FileName) : "";

    /// <summary>进度卡文案：进行中展示剩余时间，其余回落到状态文案。</summary>
    public string RemainingText
    {
        get
        {
            // Example: 3725 seconds gives 1 hour and 2 minutes (3725 / 3600 = 1, 125 / 60 = 2);
            // the leftover seconds are dropped.
            if (Item is not { } t) return "";
            // 仅进行中的传输有"剩余"概念；排队/等待中沿用状态文案。
            if (!t.IsRunning || t.RemainingSeconds is not { } remaining)
                return t.StatusLabel;
            if (remaining >= 3600)
                return L.F("剩余{0}小时{1}分钟", remaining / 3600, remaining % 3600 / 60);
            // Example: 125 seconds shows as 2 minutes; 59 or fewer shows in seconds.
            if (remaining >= 60)
                return L.F("剩余{0}分钟", remaining / 60);
            return L.F("剩余{0}秒", remaining);
        }
    }

    public string SizeText => Item is { } t ? $"{Formatters.FormatBytes(t.DoneBytes)} / {Formatters.FormatBytes(t.TotalBytes)}" : "";

    /// <summary>
    /// Progress is scaled by 100 and written with two decimals in invariant culture, so 0.5 gives
    /// "50.00%" in every locale; an entry that is still preparing shows "--".
    /// </summary>
    public string ProgressPercentText => Item is not { } t ? "" : t.IsPreparing ? "--" : (t.Progress * 100).ToString("F2", CultureInfo.InvariantCulture) + "%";

    public string ProgressCardLabel => Item is { } t ? L.T(t.Kind == TransferKind.Upload ? "上传进度" : "下载进度") : "";

    public string SpeedText => Item is { } t ? Formatters.FormatSpeed(t.Speed) : "";

    public static string SpeedCardLabel => L.T("平均速度");

    public bool ShowFailureReason => Item?.Group == TransferGroup.Failed;

    /// <summary>失败原因原文（含 OSS 的 XML 错误体时压平成可读一行）。</summary>
    public string FailureReasonText
    {
        get
        {
            if (Item is not { } t) return "";
            // A null, empty or whitespace-only message all lead to the generic "no details" text.
            var message = (t.ErrorMessage ?? "").Trim();
            if (message.Length == 0) return L.T("未获取到具体错误信息");
            // 错误体含 OSS 的 XML 时压平并加前缀
            if (message.Contains("<Message>", StringComparison.Ordinal))
                return L.T("OSS 上传失败：") + Zalbelor.Net.Upload.OssUploader.CompactOssErrorBody(message);
            return message;
        }
    }

    public static string FailureReasonTitle => L.T("失败原因");

    /// <summary>
    /// Folders show the section when they contain files; single files show it when they have
    /// blocks.
    /// </summary>
    public bool ShowBlocksSection => Item is { } t && (t.IsFolder ? t.FileCount > 0 : t.Blocks.Count > 0);

    public bool ShowBlockBars => Item is { } t && !t.IsFolder;

    public string BlocksTitle
    {
        get
        {
            if (Item is not { } t) return "";
            if (t.IsFolder)
            {
                // Example: a limit of 300 with 1000 files gives "300/1000"; with 250 files, shown
                // equals the count and only the total is printed.
                var shown = Math.Min(BlockLimit, t.FileCount);
                return shown >= t.FileCount ? L.F("文件列表（{0}）", t.FileCount) : L.F("文件列表（{0}/{1}）", shown, t.FileCount);
            }
            // For downloads, the active-request count is recounted from the block states on every
            // read.
            return t.Kind == TransferKind.Download
                ? L.F("分块下载情况（活跃请求：{0}）", t.Blocks.Count(block => block.State == TransferBlockState.Running))
                : L.T("各分块上传情况");
        }
    }

    public string BlockNameColumnTitle => L.T(Item is { IsFolder: true } ? "文件" : "序号");

    public static string BlockSpeedColumnTitle => L.T("速度");

    public string BlockDoneColumnTitle => L.T(Item is { Kind: TransferKind.Upload } ? "已上传" : "已下载");

    public IReadOnlyList<TransferBlock> Blocks
    {
        get
        {
            if (Item is not { } t) return [];
            // Folder rows come from the model, capped at BlockLimit; a single file uses the item's
            // own block list with no cap.
            return t.IsFolder ? _model.DetailBlocks(t.Id, t.Kind, BlockLimit) : t.Blocks;
        }
    }

    /// <summary>
    /// Compares the rows actually returned with FileCount, so the button stays while any files
    /// remain unfetched.
    /// </summary>
    public bool CanLoadMore => Item is { IsFolder: true } t && Blocks.Count < t.FileCount;

    /// <summary>
    /// Generates LoadMoreCommand; raising BlockLimit re-raises Blocks, BarBuckets, BlocksTitle and
    /// CanLoadMore, which fetches the bigger page.
    /// </summary>
    [RelayCommand]
    public void LoadMore() => BlockLimit += BlockLimitStep;

    public string DirectoryLabel => L.T(Item is { Kind: TransferKind.Upload } ? "来源目录：" : "存储目录：");

    public string DirectoryText => Item?.Directory ?? "";

    public string CreatedAtText => Item is { } t ? Formatters.FormatDateTime(t.AddedAt) : "";

    public static string CreatedAtLabel => L.T("创建时间：");

    [RelayCommand]
    public void RevealDirectory()
    {
        // Reads the directory once on the calling thread, so the background call uses the value
        // from the moment of the click.
        var directory = DirectoryText;
        // A revealer marked as blocking runs on the thread pool so the UI thread keeps responding;
        // any other runs in line.
        if (_revealer is IBlockingTransferFileRevealer)
            Task.Run(() => _revealer.OpenDirectory(directory));
        else
            _revealer.OpenDirectory(directory);
    }

    public static string BlockSpeedText(TransferBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        // Checks go in order: Failed always wins; download blocks with no speed show a completed
        // or waiting word; any other zero or negative speed shows a dash.
        if (block.State == TransferBlockState.Failed) return L.T("失败");
        if (block.IsDownloadBlock && block.State == TransferBlockState.Completed && block.Speed <= 0) return L.T("已完成");
        if (block.IsDownloadBlock && block.State == TransferBlockState.Waiting && block.Speed <= 0) return L.T("等待中");
        return block.Speed <= 0 ? "—" : Formatters.FormatSpeed(block.Speed);
    }

    public static string BlockReceivedText(TransferBlock block)
    {
        ArgumentNullException.ThrowIfNull(block);
        return Formatters.FormatBytes(block.Received);
    }

    public IReadOnlyList<TransferBarBucket> BarBuckets => BuildBarBuckets(Blocks);

    /// <summary>
    /// With up to MaxBars blocks, each bar uses the block id, clamps progress to 0–1 and forces
    /// completed blocks to a full bar.
    /// </summary>
    internal static List<TransferBarBucket> BuildBarBuckets(IReadOnlyList<TransferBlock> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);
        if (blocks.Count <= MaxBars)
        {
            return [.. blocks.Select(b => new TransferBarBucket(
                b.Id,
                b.State == TransferBlockState.Completed ? 1 : Math.Max(0, Math.Min(1, b.Progress)),
                b.State))];
        }

        var result = new List<TransferBarBucket>(MaxBars);
        for (var slot = 0; slot < MaxBars; slot++)
        {
            // Integer division spreads blocks evenly with no gaps or overlaps: with 50 blocks,
            // slot 0 covers 0–1, slot 1 covers 2–3, and slot 23 covers 47–49.
            var start = blocks.Count * slot / MaxBars;
            var end = blocks.Count * (slot + 1) / MaxBars;
            var total = 0L;
            var received = 0L;
            var hasFailed = false;
            var hasRunning = false;
            for (var i = start; i < end; i++)
            {
                total += blocks[i].Total;
                // Capping each block's received bytes at its total stops one block that overshoots
                // from pushing its bar past 1.
                received += Math.Min(blocks[i].Received, blocks[i].Total);
                hasFailed |= blocks[i].State == TransferBlockState.Failed;
                hasRunning |= blocks[i].State == TransferBlockState.Running;
            }
            // A slot whose blocks have no total bytes counts as 0 progress rather than dividing by
            // zero.
            var progress = total > 0 ? (double)received / total : 0;
            // Precedence for the bar's state: any failed block makes it Failed, full progress
            // makes it Completed, partial progress or any running block makes it Running,
            // otherwise Waiting; the slot index is used as the bar id.
            var state = hasFailed ? TransferBlockState.Failed : progress >= 1 ? TransferBlockState.Completed : progress > 0 || hasRunning ? TransferBlockState.Running : TransferBlockState.Waiting;
            result.Add(new TransferBarBucket(slot, progress, state));
        }
        return result;
    }

    /// <summary>取消 name 回填并断开 TransferViewModel 事件。</summary>
    public void Dispose()
    {
        // Detaching the handler ends the model's reference to this instance; the token source is
        // set to null afterwards, so a second Dispose does nothing further.
        _model.PropertyChanged -= OnModelPropertyChanged;
        _nameBackfillCts?.Cancel();
        _nameBackfillCts?.Dispose();
        _nameBackfillCts = null;
    }
}
