/*
 * Runs automatic reading as a cancellable background loop that reads one screen, advances with
 * NextPage, and stops with a toast when no next page exists. Each screen's visible characters are
 * split into paragraphs, and each paragraph is highlighted for its share of the screen's dwell
 * time. Every RestartTimer cancels and disposes the previous CancellationTokenSource before
 * starting a new loop, and a cancelled loop exits at its next state check. Pausing keeps
 * _paragraphCursor so that a resume continues from the same paragraph, while Stop and external
 * position changes reset it to the first paragraph.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Ebook;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// 自动阅读：按「速度」定时逐段高亮当前屏，读完一屏就翻到下一页。
/// 取当前屏的字符范围用 <see cref="ParagraphSplitter"/> 切段，按 <see cref="AutoReadSchedule"/> 把一屏的驻留时间
/// 分摊到各段，逐段高亮；本屏读完后翻页，到全书末尾自动停止。启动时若正在朗读，先停掉朗读。
/// 等待函数是可注入的构造参数。
/// </summary>
public sealed partial class EbookAutoTurnController : ObservableObject
{
    /// <summary>速度档位：1 慢 … 9 快（默认 5）。</summary>
    public const int MinSpeed = 1;
    public const int MaxSpeed = 9;
    /// <summary>
    /// Seconds removed per speed step; for example, speed 9 gives 20 - 8 × 2 = 4 seconds per screen
    /// and speed 1 gives 20.
    /// </summary>
    public const double IntervalStep = 2d;

    /// <summary>最慢一档（速度 1）一屏的驻留秒数；每升一档减 <see cref="IntervalStep"/> 秒，速度 5 即 12 秒。</summary>
    public const double SlowestInterval = 20d;

    private readonly EbookReaderViewModel _model;
    /// <summary>
    /// Awaited for every dwell and receives the loop's token, so an injected fake can replace real
    /// waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Source for the loop that is currently running; it is null when no loop has been started or
    /// after CancelLoop.
    /// </summary>
    private CancellationTokenSource? _cancellationSource;
    private IEbookChapterLayout? _highlightLayout;   // 当前临时高亮所在的章节层
    private EbookTextRange? _highlightedRange;
    /// <summary>
    /// Set only around the loop's own NextPage call, so that PositionDidChange ignores the page
    /// turn the loop caused itself.
    /// </summary>
    private bool _isSelfAdvancing;
    private int _paragraphCursor;                    // 当前屏正在读的段落序号（暂停后从这里继续）

    /// <summary>已读完的屏数。</summary>
    internal int ScreensRead { get; private set; }

    /// <summary>当前临时高亮的范围。</summary>
    internal EbookTextRange? HighlightedRange => _highlightedRange;

    public EbookAutoTurnController(EbookReaderViewModel model, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;
        // Task.Delay binds to its (TimeSpan, CancellationToken) overload, so a cancelled token
        // ends the wait with OperationCanceledException.
        _delay = delay ?? Task.Delay;
    }

    /// <summary><see cref="Speed"/> 折算的一屏驻留（秒）：档位越大越短，自动阅读越快。</summary>
    public double Interval => SlowestInterval - (Speed - 1) * IntervalStep;

    public void Start()
    {
        if (IsRunning) return;

        // These flags must be set before RestartTimer, because RunLoopAsync returns at once when
        // not running or paused.
        IsRunning = true;
        IsPaused = false;

        // 正在朗读时先停掉朗读再自动阅读。
        EbookSpeechViewModel? speech = _model.Speech;
        if (speech is not null && speech.IsActive) speech.Stop();

        RestartTimer();
    }

    public void Stop()
    {
        CancelLoop();
        IsRunning = false;
        IsPaused = false;
        _paragraphCursor = 0;
        ClearHighlight();
    }

    public void ToggleRunning()
    {
        if (IsRunning) Stop();
        else Start();
    }

    public void TogglePause()
    {
        if (!IsRunning) return;

        IsPaused = !IsPaused;
        // Pausing only cancels the loop, so the current paragraph stays highlighted; RestartTimer
        // clears it when reading resumes.
        if (IsPaused) CancelLoop();
        else RestartTimer();
    }

    /// <summary>外部改了阅读位置（翻页 / 书签 / 目录 / 跨章）后：段落游标归零，从当前屏开头重新读。</summary>
    public void PositionDidChange()
    {
        // The cursor is not reset here because the loop has already reset it before paging.
        if (_isSelfAdvancing) return;   // 自家换页有循环接管，不重复起计时

        _paragraphCursor = 0;
        // While stopped or paused only the cursor is reset; a resume starts the loop again anyway.
        if (!IsRunning || IsPaused) return;
        RestartTimer();
    }

    private void CancelLoop()
    {
        // Cancelling wakes any pending delay, so the old loop reaches a state check and returns.
        _cancellationSource?.Cancel();
        _cancellationSource?.Dispose();
        _cancellationSource = null;
    }

    private void RestartTimer()
    {
        CancelLoop();
        ClearHighlight();
        CancellationTokenSource cts = new();
        _cancellationSource = cts;
        // The loop is not awaited; Forget observes any fault so it does not go unobserved.
        Forget(RunLoopAsync(cts));
    }

    private async Task RunLoopAsync(CancellationTokenSource cts)
    {
        CancellationToken token = cts.Token;

        while (!token.IsCancellationRequested)
        {
            if (!IsRunning || IsPaused) return;

            await ReadCurrentScreenAsync(token).ConfigureAwait(true);

            // Cancellation, Stop or pause may occur during the awaited dwell, so state is checked
            // again before paging.
            if (token.IsCancellationRequested || !IsRunning || IsPaused) return;

            ClearHighlight();
            // The cursor is reset before paging so that the next screen starts at its first
            // paragraph.
            _paragraphCursor = 0;

            // 本屏已读完
            ScreensRead += 1;

            if (!_model.CanNextPage)
            {
                Stop();
                _model.Toast(Localization.L.T("已到全书末尾，自动阅读已停止"), EbookToastKind.Success);
                return;
            }

            _isSelfAdvancing = true;
            try
            {
                // 刷一屏：直接翻到下一页
                _model.NextPage();
            }
            finally
            {
                _isSelfAdvancing = false;
            }
        }
    }

    /// <summary>
    /// 读当前屏：按可见字符范围切段，把一屏的驻留时间按段分摊，逐段高亮并等待。
    /// 取不到可见范围、版面或段落时，整屏按驻留时间等待一次。
    /// </summary>
    private async Task ReadCurrentScreenAsync(CancellationToken token)
    {
        double interval = Interval;
        // Without a visible range or a layout, the whole screen is treated as one wait of the full
        // interval.
        if (_model.VisibleCharacterRange() is not { } visible || _model.CurrentLayout is not { } layout)
        {
            await SleepAsync(interval, token).ConfigureAwait(true);
            return;
        }

        IReadOnlyList<EbookCharacterRange> paragraphs = ParagraphSplitter.Split(layout.FullText, new EbookCharacterRange(visible.Location, visible.Length));
        if (paragraphs.Count == 0)
        {
            await SleepAsync(interval, token).ConfigureAwait(true);
            return;
        }

        _highlightLayout = layout;
        // The loop indexes dwells in parallel with paragraphs, so the result needs one entry per
        // paragraph.
        IReadOnlyList<double> dwells = AutoReadSchedule.Allocate(paragraphs, interval, 0.35);
        // The cursor is clamped because it may come from a screen with more paragraphs; for
        // example, a cursor of 7 with 3 paragraphs resumes at index 2, and that paragraph gets its
        // full dwell again.
        for (int index = Math.Clamp(_paragraphCursor, 0, paragraphs.Count - 1); index < paragraphs.Count; index += 1)
        {
            if (token.IsCancellationRequested || !IsRunning || IsPaused) return;

            // The cursor is saved before waiting, so a pause during this dwell resumes on this
            // paragraph.
            _paragraphCursor = index;
            Paint(new EbookTextRange(paragraphs[index].Location, paragraphs[index].Length), layout);
            // Negative dwells are raised to zero before being converted to a TimeSpan.
            await SleepAsync(Math.Max(0d, dwells[index]), token).ConfigureAwait(true);
        }
    }

    private async Task SleepAsync(double seconds, CancellationToken token)
    {
        try
        {
            // Only cancellation is swallowed; other exceptions from the delay function fault the
            // loop task.
            await _delay(TimeSpan.FromSeconds(seconds), token).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // 取消即结束等待，由调用方检查状态
        }
    }

    private void Paint(EbookTextRange range, IEbookChapterLayout layout)
    {
        ClearHighlight();
        // The paragraph is drawn through the layout's speech-highlight channel using the model's
        // SpeechHighlight value.
        layout.SetSpeechHighlight(range, _model.SpeechHighlight);
        _highlightLayout = layout;
        _highlightedRange = range;
    }

    private void ClearHighlight()
    {
        // The range is cleared on the layout where it was painted, which may no longer be the
        // model's current layout.
        if (_highlightedRange is { } range) _highlightLayout?.ClearSpeechHighlight(range);
        _highlightedRange = null;
    }

    private static void Forget(Task task)
    {
        // Reading t.Exception marks a faulted loop as observed; the options restrict this
        // continuation to faulted tasks.
        task.ContinueWith(
            static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private bool _isPaused;

    /// <summary>
    /// 速度档位 1..9，默认 5。改动实时生效：运行中会按新速度重新开始计时。
    /// </summary>
    [ObservableProperty]
    private int _speed = 5;

    partial void OnSpeedChanged(int value)
    {
        int clamped = Math.Clamp(value, MinSpeed, MaxSpeed);
        if (clamped != value)
        {
            // Assigning the clamped value re-enters this handler with an in-range value, which
            // does the notification and restart; for example, 12 becomes 9, and the outer call
            // returns so the work is not done twice.
            Speed = clamped;
            return;
        }
        // Interval is computed from Speed, so bindings are told separately that it changed.
        OnPropertyChanged(nameof(Interval));

        // A running loop restarts from the saved paragraph with dwells computed at the new speed.
        if (IsRunning && !IsPaused) RestartTimer();
    }
}
