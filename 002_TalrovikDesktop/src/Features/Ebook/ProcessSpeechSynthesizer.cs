/*
 * Drives text-to-speech through jobs produced by a launcher delegate, keeps at most one job
 * current and turns its completion into DidFinish. Speak stops any current job, launches the new
 * one and records job, utterance and completion handler together under _jobGate. A completion
 * counts only if its job is still current, so stopped or replaced jobs finish silently. The voice
 * catalog sits behind its own lock and can be swapped at any time. Events go through the dispatch
 * delegate, which runs them inline unless the caller supplies another dispatcher.
 */
namespace Talrovik.Desktop.Features.Ebook;

/// <summary>通过可替换的启动器运行朗读任务的 TTS 引擎。</summary>
public sealed class ProcessSpeechSynthesizer : ISpeechSynthesizer, ISpeechVoiceCatalogNotifier
{
    private readonly SpeechJobLauncher _launcher;
    private readonly Action<Action> _dispatch;
    /// <summary>
    /// _voiceGate guards _voices; _jobGate guards the job fields below, which Speak and the
    /// clean-up paths set and clear together.
    /// </summary>
    private readonly Lock _voiceGate = new();
    private readonly Lock _jobGate = new();

    private IReadOnlyList<EbookSpeechVoice> _voices;
    private ISpeechJob? _current;
    private EbookSpeechUtterance? _currentUtterance;
    private EventHandler<bool>? _currentHandler;
    private bool _paused;

    /// <param name="launcher">启动朗读任务，失败时返回 null。</param>
    /// <param name="voices">初始语音目录。</param>
    /// <param name="dispatch">把事件送回 UI 线程的调度；null 表示直接回调。</param>
    public ProcessSpeechSynthesizer(
        SpeechJobLauncher launcher,
        IReadOnlyList<EbookSpeechVoice>? voices = null,
        Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(launcher);
        _launcher = launcher;
        _voices = voices ?? Array.Empty<EbookSpeechVoice>();
        _dispatch = dispatch ?? (a => a());
    }

    /// <inheritdoc />
    public bool IsSpeaking => _current is not null;

    /// <inheritdoc />
    public bool IsPaused => _paused;

    /// <inheritdoc />
    public IReadOnlyList<EbookSpeechVoice> AvailableVoices
    {
        get
        {
            using (_voiceGate.EnterScope())
            {
                return _voices;
            }
        }
    }

    /// <inheritdoc />
    public event EventHandler? VoicesChanged;

    /// <summary>替换语音目录并通知 VoicesChanged。</summary>
    public void UpdateAvailableVoices(IReadOnlyList<EbookSpeechVoice> voices)
    {
        ArgumentNullException.ThrowIfNull(voices);
        using (_voiceGate.EnterScope())
        {
            // A copy, so later edits to the caller's list leave the catalog unchanged.
            _voices = voices.ToArray();
        }

        // Raised outside the lock, through the dispatcher.
        _dispatch(() => VoicesChanged?.Invoke(this, EventArgs.Empty));
    }

    /// <inheritdoc />
    public EbookSpeechVoice? VoiceByIdentifier(string identifier)
    {
        ArgumentNullException.ThrowIfNull(identifier);
        // First match by ordinal string equality; null when none matches.
        return AvailableVoices.FirstOrDefault(v => v.Identifier == identifier);
    }

    /// <inheritdoc />
    public EbookSpeechVoice? VoiceByLanguage(string language)
    {
        ArgumentNullException.ThrowIfNull(language);
        return AvailableVoices.FirstOrDefault(v => v.Language == language);
    }

    /// <inheritdoc />
    public bool Speak(EbookSpeechUtterance utterance)
    {
        ArgumentNullException.ThrowIfNull(utterance);

        // The previous job is detached before it is terminated, so it raises no DidFinish.
        DetachAndTerminate();

        // Launched outside the lock; a null job leaves the synthesizer idle.
        ISpeechJob? job = _launcher(utterance);

        if (job is null)
        {
            return false;
        }

        using (_jobGate.EnterScope())
        {
            _current = job;
            _currentUtterance = utterance;
            _paused = false;

            // The handler is stored so DetachAndTerminate can remove this exact delegate; it
            // captures job and utterance so OnJobFinished can recognise a stale completion.
            _currentHandler = (_, ok) => OnJobFinished(job, utterance, ok);
            job.Finished += _currentHandler;
        }

        // Reports the whole text, from 0 to Text.Length, as one range.
        _dispatch(() => WillSpeakRange?.Invoke(this,
            new EbookSpeechRangeEventArgs(utterance, new EbookTextRange(0, utterance.Text.Length))));

        return true;
    }

    /// <inheritdoc />
    public void Pause()
    {
        // Read once: the job's completion thread may clear _current between a check and a call.
        if (_current is not { } job)
        {
            return;
        }

        job.Suspend();
        _paused = true;
    }

    /// <inheritdoc />
    public void ContinueSpeaking()
    {
        if (_current is not { } job)
        {
            return;
        }

        job.ResumeSpeaking();
        _paused = false;
    }

    /// <inheritdoc />
    public void StopSpeaking()
    {
        DetachAndTerminate();
    }

    public event EventHandler<EbookSpeechRangeEventArgs>? WillSpeakRange;
    public event EventHandler<EbookSpeechFinishedEventArgs>? DidFinish;

    private void OnJobFinished(ISpeechJob job, EbookSpeechUtterance utterance, bool succeeded)
    {
        using (_jobGate.EnterScope())
        {
            // Completions from a job that was replaced or stopped are ignored.
            if (!ReferenceEquals(job, _current))
            {
                return;
            }

            _current = null;
            _currentUtterance = null;
            _currentHandler = null;
            _paused = false;
        }

        _dispatch(() => DidFinish?.Invoke(this, new EbookSpeechFinishedEventArgs(utterance, succeeded)));
    }

    private void DetachAndTerminate()
    {
        ISpeechJob? job;
        EventHandler<bool>? handler;
        using (_jobGate.EnterScope())
        {
            job = _current;
            handler = _currentHandler;
            _current = null;
            _currentUtterance = null;
            _currentHandler = null;
            _paused = false;
        }

        // If Finished still fires after this, _current is already null, so OnJobFinished ignores
        // it.
        if (job is null)
        {
            return;
        }

        if (handler is not null)
        {
            job.Finished -= handler;
        }

        job.Terminate();
    }
}
