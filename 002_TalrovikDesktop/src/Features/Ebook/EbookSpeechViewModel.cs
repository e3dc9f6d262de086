/*
 * Reads an ebook chapter aloud one sentence at a time. LoadChapter splits the chapter layout's
 * text into a queue of sentences, each tagged with its page. SpeakAt then highlights a sentence,
 * turns to its page and hands it to the primary or fallback synthesizer. Finish callbacks from the
 * synthesizers run through the dispatch delegate and do one of three things: advance to the next
 * sentence, switch to the fallback engine for good, or stop with a failure toast. When a chapter
 * layout isn't ready, the wanted action is parked and LayoutReady replays it. Manual navigation,
 * relayout and rate or voice changes interrupt speech and re-speak through ScheduleRespeak.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia.Threading;
using Zalbelor.Net.Ebook;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// 朗读播放状态机，以带标点句子为块（SentenceSplitter.Split 输出；每句末尾标点随句子自身一起读出，
/// 保证语流自然），逐块驱动合成器。
/// 双页时页定位一律按左半页对齐。
/// </summary>
public sealed partial class EbookSpeechViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Page is the zero-based page of the chapter layout that contains the sentence's start, or 0
    /// when the layout can't place it.
    /// </summary>
    private readonly record struct Spoken(EbookSentence Sentence, int Page);

    /// <summary>
    /// Both IsActive and IsSpeaking derive from State, so a State change also raises notifications
    /// for them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsActive), nameof(IsSpeaking))]
    private EbookSpeechState _state = EbookSpeechState.Idle;
    [ObservableProperty] private EbookSpeechRate _rate;
    public bool IsDisposed => _disposed;

    public bool IsActive => State != EbookSpeechState.Idle;
    public bool IsSpeaking => State == EbookSpeechState.Speaking;

    /// <summary>
    /// Filled by an ordinal "zh" prefix match on the language, so every Chinese region tag such as
    /// zh-CN or zh-TW lands here. OnPrimaryVoicesChanged replaces the whole list.
    /// </summary>
    private IReadOnlyList<EbookSpeechVoice> _zhVoices = Array.Empty<EbookSpeechVoice>();
    public IReadOnlyList<EbookSpeechVoice> ZhVoices
    {
        get => _zhVoices;
        private set => SetProperty(ref _zhVoices, value);
    }

    private IReadOnlyList<EbookSpeechVoice> _enVoices = Array.Empty<EbookSpeechVoice>();
    public IReadOnlyList<EbookSpeechVoice> EnVoices
    {
        get => _enVoices;
        private set => SetProperty(ref _enVoices, value);
    }

    /// <summary>
    /// Holds the sentences of chapter _chapterIndex only. LoadChapter rebuilds it, and Stop or a
    /// missing layout empties it.
    /// </summary>
    private readonly List<Spoken> _queue = new();
    [ObservableProperty] private string? _zhVoiceId;
    [ObservableProperty] private string? _enVoiceId;

    /// <summary>
    /// This can lag behind the model's current chapter until FollowManualNavigation or LayoutReady
    /// reloads it.
    /// </summary>
    private int _chapterIndex;
    private int _currentIndex;
    /// <summary>
    /// Set around page and chapter changes this class makes itself, so OnModelPropertyChanged
    /// doesn't take them for manual navigation.
    /// </summary>
    private bool _ignoreNavObservation;
    /// <summary>
    /// True from a ScheduleRespeak stop until its posted work runs, and both finish handlers ignore
    /// events in between.
    /// </summary>
    private bool _isRestarting;
    private PendingLayoutSpeechAction? _pendingLayoutAction;
    private int _respeakGeneration;
    /// <summary>
    /// Only the primary path sets this. Primary callbacks are matched against it by reference, so
    /// events for older utterances are dropped.
    /// </summary>
    private EbookSpeechUtterance? _activeUtterance;
    private bool _activeUtteranceMadeProgress;
    /// <summary>
    /// Synthesizer callbacks go through _dispatch and deferred respeaks through _post. Both default
    /// to posting on the Avalonia UI thread.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private readonly Action<Action> _post;
    private IEbookChapterLayout? _highlightLayout;
    private EbookTextRange? _highlightedRange;
    private bool _disposed;
    private readonly EbookReaderViewModel _model;
    private readonly ISpeechSynthesizer _primary;
    private readonly ISpeechSynthesizer _fallback;
    private readonly SettingsStore _store;
    private readonly ISpeechVoiceCatalogNotifier? _voicesChangedSource;

    public EbookSpeechViewModel(
        EbookReaderViewModel model,
        ISpeechSynthesizer primary,
        ISpeechSynthesizer fallback,
        SettingsStore store,
        EbookSpeechEngine initialEngine = EbookSpeechEngine.Primary,
        Action<Action>? dispatch = null,
        Action<Action>? post = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(fallback);
        ArgumentNullException.ThrowIfNull(store);
        _model = model;
        _primary = primary;
        _fallback = fallback;
        _store = store;
        _engine = initialEngine;
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _post = post ?? (action => Dispatcher.UIThread.Post(action));

        var all = primary.AvailableVoices;
        _zhVoices = all.Where(v => v.Language.StartsWith("zh", StringComparison.Ordinal)).ToList();
        _enVoices = all.Where(v => v.Language.StartsWith("en", StringComparison.Ordinal)).ToList();

        // Rate, voices and their ids are read from the settings store. An empty stored string
        // means no saved value.
        _rate = EbookSpeechRateValues.Restored(store.GetString("ebook.speech.rate", ""));
        var zhInit = store.GetString("ebook.speech.voice.zh", "");
        // A stored id is kept even if it's not in the current list, because VoiceFor later falls
        // back to a lookup by language. Without a stored id the first voice of that language is
        // used, or null when there are none.
        _zhVoiceId = zhInit.Length > 0 ? zhInit : ZhVoices.Count > 0 ? ZhVoices[0].Identifier : null;
        var enInit = store.GetString("ebook.speech.voice.en", "");
        _enVoiceId = enInit.Length > 0 ? enInit : EnVoices.Count > 0 ? EnVoices[0].Identifier : null;

        // Only the primary's range events are watched, since they alone are used to detect a
        // silent primary engine.
        _primary.WillSpeakRange += OnPrimaryWillSpeakRange;
        _primary.DidFinish += OnPrimaryDidFinish;
        _fallback.DidFinish += OnFallbackDidFinish;
        // The notifier is kept so Dispose can unsubscribe from the same object.
        if (_primary is ISpeechVoiceCatalogNotifier notifier)
        {
            _voicesChangedSource = notifier;
            notifier.VoicesChanged += OnPrimaryVoicesChanged;
        }
        _model.PropertyChanged += OnModelPropertyChanged;
        _model.AttachSpeech(this);
    }

    /// <summary>
    /// Idle starts, Speaking pauses and Paused resumes.
    /// </summary>
    public void Toggle()
    {
        switch (State)
        {
            case EbookSpeechState.Idle: Start(); break;
            case EbookSpeechState.Speaking: Pause(); break;
            case EbookSpeechState.Paused: Resume(); break;
        }
    }

    public void Start()
    {
        // Start always begins fresh: any active session is stopped first, which also restores a
        // saved page mode.
        if (State != EbookSpeechState.Idle)
            Stop();
        if (_model.Document is null || _model.IsImageBook)
            return;
        _model.ActiveAutoTurn?.Stop();
        // A non-paginated mode is switched to Slide for the session. The old mode is kept in
        // _savedPageMode, and Stop puts it back.
        if (!EbookSettingsMetrics.IsPaginated(_model.Settings.PageMode))
        {
            _savedPageMode = _model.Settings.PageMode;
            _model.Settings.PageMode = EbookPageMode.Slide;
            _model.SettingsChanged();
        }
        var leftPage = _model.CurrentPageInChapter;
        var chapterIndex = _model.CurrentChapterIndex;
        // If the layout isn't ready, State stays Idle and LayoutReady later starts at leftPage,
        // which sets Speaking through SpeakAt.
        if (!LoadChapter(chapterIndex))
        {
            _pendingLayoutAction = new PendingLayoutSpeechAction(
                chapterIndex,
                PendingLayoutSpeechActionKind.StartAtPage,
                leftPage);
            return;
        }
        var idx = FirstIndexAtOrAfterPage(leftPage);
        SpeakAt(idx);
    }

    public void Pause()
    {
        // These use Engine, so after a fallback switch they pause or continue the fallback
        // synthesizer.
        if (State != EbookSpeechState.Speaking) return;
        Engine.Pause();
        State = EbookSpeechState.Paused;
    }

    public void Resume()
    {
        if (State != EbookSpeechState.Paused) return;
        Engine.ContinueSpeaking();
        State = EbookSpeechState.Speaking;
    }

    private EbookPageMode? _savedPageMode;

    public void Stop()
    {
        // State goes to Idle before speech is stopped, so any finish callback caused by stopping
        // finds State not Speaking and returns.
        _pendingLayoutAction = null;
        State = EbookSpeechState.Idle;
        StopCurrentSpeech();
        ClearHighlight();
        _queue.Clear();
        // The saved mode is cleared before being reapplied, so a second Stop doesn't restore it
        // again.
        if (_savedPageMode is { } saved)
        {
            _savedPageMode = null;
            _model.Settings.PageMode = saved;
            _model.SettingsChanged();
        }
    }

    /// <summary>朗读自动启动失败时用户应得的说明。</summary>
    internal static string NoVoicesFailureMessage(bool isLinux) => isLinux
        ? L.T("朗读失败：系统朗读服务未启用，请在 Ubuntu「设置」→「辅助功能」→「视觉」→「屏幕阅读器」中开启后重试")
        : L.T("朗读失败：系统未安装语音包，请在 Windows 设置 →「时间和语言」→「语音」中添加后重试");

    /// <summary>当前选择的发声引擎；强制回退后改走 <see cref="_fallback"/>。</summary>
    private EbookSpeechEngine _engine;

    /// <summary>当前应发句子的联动引擎：显式优先选择首选，强制回退后改走回退。</summary>
    private ISpeechSynthesizer Engine =>
        _engine == EbookSpeechEngine.Primary ? _primary : _fallback;

    /// <summary>停止朗读并呈现失败说明：合成器起不来时
    /// 用户至少知道朗读没发出来。无可用语音时点明安装指引。</summary>
    private void StopWithFailureNotice()
    {
        // Computed before Stop so the toast can tell "no voices installed at all" apart from
        // "spoke but nothing was heard".
        bool noVoices = _primary.AvailableVoices.Count == 0
            && _fallback.AvailableVoices.Count == 0;
        Stop();
        _model.Toast(
            noVoices
                ? NoVoicesFailureMessage(OperatingSystem.IsLinux())
                : L.T("朗读失败：没有听到声音，请检查音频输出设备与系统音量"),
            EbookToastKind.Failure);
    }

    /// <summary>
    /// _chapterIndex is set even when the layout is missing, because pending actions and
    /// RelayoutIfActive refer to it.
    /// </summary>
    private bool LoadChapter(int idx)
    {
        _chapterIndex = idx;
        var layout = _model.Layout(idx);
        if (layout is null)
        {
            _queue.Clear();
            _highlightLayout = null;
            return false;
        }
        _highlightLayout = layout;
        var parts = SentenceSplitter.Split(layout.FullText, 120);
        _queue.Clear();
        foreach (var p in parts)
            _queue.Add(new Spoken { Sentence = p, Page = layout.PageContaining(p.Location) ?? 0 });
        return true;
    }

    /// <summary>发声第 <paramref name="idx"/> 块（含跳过非可朗读）。越界 → 下一章。</summary>
    private void SpeakAt(int idx)
    {
        // Non-speakable sentences are skipped forward. For example, with 5 queued sentences and
        // idx 5, nothing is left and the next chapter is tried.
        ClearHighlight();
        while (idx < _queue.Count && !_queue[idx].Sentence.IsSpeakable) idx++;
        if (idx >= _queue.Count)
        {
            AdvanceChapterOrStop();
            return;
        }
        _currentIndex = idx;
        var s = _queue[idx];
        // With two pages side by side, page 5 maps to 4 and page 4 stays 4, so the spread is
        // addressed by its left page.
        var pageIndex = _model.TwoUp ? s.Page - s.Page % 2 : s.Page;   // 双页时对齐左半页
        if (_model.CurrentPageInChapter != pageIndex)
        {
            _ignoreNavObservation = true;
            _model.CurrentPageInChapter = pageIndex;
            _ignoreNavObservation = false;
        }
        var range = new EbookTextRange(s.Sentence.Location, s.Sentence.Length);
        if (_highlightLayout is { } hl)
        {
            hl.SetSpeechHighlight(range, _model.SpeechHighlight);
            _highlightedRange = range;
        }
        State = EbookSpeechState.Speaking;
        var voice = VoiceFor(s.Sentence.Text);
        // 无匹配语音时按文本内容以 zh-CN/en-US 兜底 culture。
        var culture = voice?.Language ?? (ContainsCjk(s.Sentence.Text) ? "zh-CN" : "en-US");
        var utterance = new EbookSpeechUtterance(
            s.Sentence.Text,
            EbookSpeechRateValues.Value(Rate),
            EbookSpeechRateValues.LegacyWordsPerMinute(Rate),
            voice,
            culture);
        switch (_engine)
        {
            // If the primary refuses the utterance at once, the engine switches to Fallback and
            // the same utterance goes there. No code here ever switches back to Primary.
            case EbookSpeechEngine.Primary:
                _activeUtterance = utterance;
                _activeUtteranceMadeProgress = false;
                if (!_primary.Speak(utterance))
                {
                    _engine = EbookSpeechEngine.Fallback;
                    if (!_fallback.Speak(utterance))
                        StopWithFailureNotice();
                }
                break;
            case EbookSpeechEngine.Fallback:
                if (!_fallback.Speak(utterance))
                    StopWithFailureNotice();
                break;
        }
    }

    /// <summary>章节最后一块；跨章时同步切章并续读。</summary>
    private void AdvanceChapterOrStop()
    {
        // Reading stops after the last chapter or when no document is open. Otherwise the reader
        // moves to page 0 of the next chapter under the navigation guard.
        var doc = _model.Document;
        if (doc is null || _chapterIndex >= doc.Chapters.Count - 1)
        {
            Stop();
            return;
        }
        var nextChapter = _chapterIndex + 1;
        _ignoreNavObservation = true;
        _model.CurrentChapterIndex = nextChapter;
        _model.CurrentPageInChapter = 0;
        _ignoreNavObservation = false;
        // If the next layout isn't ready, State stays Speaking with nothing queued until
        // LayoutReady speaks index 0.
        if (!LoadChapter(nextChapter))
        {
            _pendingLayoutAction = new PendingLayoutSpeechAction(
                nextChapter,
                PendingLayoutSpeechActionKind.SpeakAtIndex,
                0);
            return;
        }
        SpeakAt(0);
    }

    /// <summary>中止当前发声并异步执行重读；较新的调度使旧调度作废。</summary>
    private void ScheduleRespeak(Action work)
    {
        // Each call bumps the generation. After two quick calls (1, then 2), the posted work of
        // call 1 sees 2 and returns, so only the latest respeak runs.
        _respeakGeneration++;
        var gen = _respeakGeneration;
        _isRestarting = true;
        StopCurrentSpeech();   // 先置 _isRestarting 再停止，使停止引发的结束回调被忽略
        _post(() =>
        {
            if (gen != _respeakGeneration)
                return;
            _isRestarting = false;
            work();
        });
    }

    private void StopCurrentSpeech()
    {
        // Clearing the active utterance makes any late primary callback for it fail the reference
        // check.
        _activeUtterance = null;
        _activeUtteranceMadeProgress = false;
        Engine.StopSpeaking();
    }

    private void RestartFromCurrent()
    {
        // The index is captured now, not when the posted work runs.
        var idx = _currentIndex;
        ScheduleRespeak(() => SpeakAt(idx));
    }

    /// <summary>清除当前朗读高亮。</summary>
    private void ClearHighlight()
    {
        if (_highlightedRange is { } range && _highlightLayout is { } hl)
            hl.ClearSpeechHighlight(range);
        _highlightedRange = null;
    }

    /// <summary>
    /// A CJK sentence uses the zh choice and any other text the en choice. Ids are looked up on the
    /// primary catalog even while the fallback engine speaks.
    /// </summary>
    private EbookSpeechVoice? VoiceFor(string text)
    {
        var isZh = ContainsCjk(text);
        var preferred = isZh ? ZhVoiceId : EnVoiceId;
        if (preferred is not null &&
            _primary.VoiceByIdentifier(preferred) is { } v)
            return v;
        return _primary.VoiceByLanguage(isZh ? "zh-CN" : "en-US");
    }

    /// <summary>
    /// Only the CJK Unified Ideographs block and Extension A are checked, so kana or hangul text
    /// counts as non-CJK.
    /// </summary>
    private static bool ContainsCjk(string s)
    {
        foreach (var c in s)
            if (c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF') return true;
        return false;
    }

    private int FirstIndexAtOrAfterPage(int leftPage)
    {
        // When no sentence reaches the page, including an empty queue, 0 is returned and SpeakAt
        // starts at the chapter's first speakable sentence or moves on.
        int idx = _queue.FindIndex(x => x.Page >= leftPage);
        return idx >= 0 ? idx : 0;
    }

    /// <summary>朗读中手动翻页/换章 → 按停留页重定位，再异步恢复朗读。</summary>
    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is not (nameof(EbookReaderViewModel.CurrentChapterIndex)
            or nameof(EbookReaderViewModel.CurrentPageInChapter)))
            return;
        // Navigation while paused is not followed; only Speaking reacts.
        if (State != EbookSpeechState.Speaking || _ignoreNavObservation) return;
        FollowManualNavigation();
    }

    private void FollowManualNavigation()
    {
        // A chapter change and a page change arrive as two notifications, and the generation check
        // lets only the last respeak run.
        ScheduleRespeak(() =>
        {
            // Checked again inside the posted work because a Pause or Stop may have come in
            // between.
            if (State != EbookSpeechState.Speaking)
                return;
            var ch = _model.CurrentChapterIndex;
            // The queue is reloaded only when the user moved to another chapter.
            if (ch != _chapterIndex && !LoadChapter(ch))
            {
                _pendingLayoutAction = new PendingLayoutSpeechAction(
                    ch,
                    PendingLayoutSpeechActionKind.StartAtPage,
                    _model.CurrentPageInChapter);
                return;
            }
            var page = _model.CurrentPageInChapter;
            SpeakAt(FirstIndexAtOrAfterPage(page));
        });
    }

    /// <summary>设置内发生行距/字号变更并已完成全文重排时调用：
    /// 整章重切队列并重新定位高亮；正在朗读则中断当前句并从当前句重读，
    /// 暂停则仅重绘高亮。</summary>
    public void RelayoutIfActive()
    {
        if (State == EbookSpeechState.Idle) return;
        // If the new layout isn't ready, the current sentence index is parked and speech is cut.
        // State keeps its value until LayoutReady resumes.
        if (!LoadChapter(_chapterIndex))
        {
            _pendingLayoutAction = new PendingLayoutSpeechAction(
                _chapterIndex,
                PendingLayoutSpeechActionKind.RelayoutAtIndex,
                _currentIndex);
            if (State == EbookSpeechState.Speaking)
                StopCurrentSpeech();
            return;
        }
        // The old index is clamped to the new queue. For example, index 40 with 30 new sentences
        // becomes 29, and an empty queue gives 0.
        var idx = Math.Min(_currentIndex, Math.Max(0, _queue.Count - 1));
        if (State == EbookSpeechState.Paused)
        {
            RepositionHighlight(idx);
            return;
        }
        ScheduleRespeak(() => SpeakAt(idx));
    }

    internal void LayoutReady(int chapterIndex)
    {
        // A pending action is dropped if the instance is disposed, if it's for another chapter, or
        // if the reader has moved off that chapter.
        if (_disposed ||
            _pendingLayoutAction is not { } action ||
            action.ChapterIndex != chapterIndex ||
            _model.CurrentChapterIndex != chapterIndex)
        {
            return;
        }
        // The pending action is cleared before loading, so a second missing layout discards it.
        _pendingLayoutAction = null;
        if (!LoadChapter(chapterIndex))
            return;
        switch (action.Kind)
        {
            case PendingLayoutSpeechActionKind.StartAtPage:
                // Position is a page here; for the other two kinds it is a queue index, clamped
                // like in RelayoutIfActive.
                SpeakAt(FirstIndexAtOrAfterPage(action.Position));
                break;
            case PendingLayoutSpeechActionKind.SpeakAtIndex:
                SpeakAt(Math.Min(action.Position, Math.Max(0, _queue.Count - 1)));
                break;
            case PendingLayoutSpeechActionKind.RelayoutAtIndex:
                var restoredIndex = Math.Min(action.Position, Math.Max(0, _queue.Count - 1));
                if (State == EbookSpeechState.Paused)
                    RepositionHighlight(restoredIndex);
                else
                    SpeakAt(restoredIndex);
                break;
        }
    }

    /// <summary>
    /// Same page and highlight steps as SpeakAt, but with no speech and no skipping of
    /// non-speakable sentences. An index past the queue leaves nothing highlighted.
    /// </summary>
    private void RepositionHighlight(int idx)
    {
        ClearHighlight();
        if (idx >= _queue.Count)
            return;
        _currentIndex = idx;
        var s = _queue[idx];
        var pageIndex = _model.TwoUp ? s.Page - s.Page % 2 : s.Page;
        if (_model.CurrentPageInChapter != pageIndex)
        {
            _ignoreNavObservation = true;
            _model.CurrentPageInChapter = pageIndex;
            _ignoreNavObservation = false;
        }
        if (_highlightLayout is not { } hl)
            return;
        var range = new EbookTextRange(s.Sentence.Location, s.Sentence.Length);
        hl.SetSpeechHighlight(range, _model.SpeechHighlight);
        _highlightedRange = range;
    }

    /// <summary>首选合成器的语音目录变化时刷新语音列表，
    /// 并为尚未选择语音的语言补上默认语音。</summary>
    private void OnPrimaryVoicesChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;
        var all = _primary.AvailableVoices;
        ZhVoices = all.Where(v => v.Language.StartsWith("zh", StringComparison.Ordinal)).ToList();
        EnVoices = all.Where(v => v.Language.StartsWith("en", StringComparison.Ordinal)).ToList();
        // Missing defaults are written to the backing fields with a manual notification. That
        // bypasses the generated setters, so nothing is persisted and no restart happens.
        if (string.IsNullOrEmpty(_zhVoiceId) && ZhVoices.Count > 0)
        {
            _zhVoiceId = ZhVoices[0].Identifier;
            OnPropertyChanged(nameof(ZhVoiceId));
        }
        if (string.IsNullOrEmpty(_enVoiceId) && EnVoices.Count > 0)
        {
            _enVoiceId = EnVoices[0].Identifier;
            OnPropertyChanged(nameof(EnVoiceId));
        }
    }

    private void OnPrimaryWillSpeakRange(object? sender, EbookSpeechRangeEventArgs e) =>
        _dispatch(() =>
        {
            // Progress counts only for the utterance currently on the primary and only for a
            // non-empty range.
            if (!ReferenceEquals(e.Utterance, _activeUtterance) || e.CharacterRange.Length <= 0)
                return;
            _activeUtteranceMadeProgress = true;
        });

    private void OnPrimaryDidFinish(object? sender, EbookSpeechFinishedEventArgs e) =>
        _dispatch(() =>
        {
            if (State != EbookSpeechState.Speaking || _isRestarting ||
                !ReferenceEquals(e.Utterance, _activeUtterance))
            {
                return;
            }
            var madeProgress = _activeUtteranceMadeProgress;
            _activeUtterance = null;
            _activeUtteranceMadeProgress = false;
            // A primary utterance that finished without reporting any spoken range counts as
            // silent. The engine switches to Fallback and the same sentence is spoken again.
            if (!madeProgress)
            {
                _engine = EbookSpeechEngine.Fallback;
                SpeakAt(_currentIndex);
                return;
            }
            SpeakAt(_currentIndex + 1);
        });

    private void OnFallbackDidFinish(object? sender, EbookSpeechFinishedEventArgs e) =>
        _dispatch(() =>
        {
            // No utterance identity is kept for the fallback, so only the engine, state and
            // restart flags filter its callbacks.
            if (_engine != EbookSpeechEngine.Fallback ||
                State != EbookSpeechState.Speaking || _isRestarting)
            {
                return;
            }
            // An unfinished fallback utterance ends the session with a failure toast.
            if (!e.FinishedSpeaking)
            {
                StopWithFailureNotice();
                return;
            }
            SpeakAt(_currentIndex + 1);
        });


    /// <summary>
    /// Detaches every event hooked up in the constructor and can be called more than once. It
    /// doesn't stop speech or restore the page mode.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _primary.WillSpeakRange -= OnPrimaryWillSpeakRange;
        _primary.DidFinish -= OnPrimaryDidFinish;
        _fallback.DidFinish -= OnFallbackDidFinish;
        if (_voicesChangedSource is { } notifier)
            notifier.VoicesChanged -= OnPrimaryVoicesChanged;
        _model.PropertyChanged -= OnModelPropertyChanged;
    }

    /// <summary>
    /// Each setting change is saved at once. While speaking, the current sentence is re-spoken with
    /// the new value; while paused, it applies from the next SpeakAt.
    /// </summary>
    partial void OnRateChanged(EbookSpeechRate value)
    {
        _store.SetString("ebook.speech.rate", EbookSpeechRateValues.ToRawValue(value));
        if (State == EbookSpeechState.Speaking)
            RestartFromCurrent();
    }

    partial void OnZhVoiceIdChanged(string? value)
    {
        _store.SetString("ebook.speech.voice.zh", value ?? "");
        if (State == EbookSpeechState.Speaking)
            RestartFromCurrent();
    }

    partial void OnEnVoiceIdChanged(string? value)
    {
        _store.SetString("ebook.speech.voice.en", value ?? "");
        if (State == EbookSpeechState.Speaking)
            RestartFromCurrent();
    }

    /// <summary>
    /// ChapterIndex is the chapter whose layout must arrive. Kind picks whether Position is read as
    /// a page or as a queue index.
    /// </summary>
    private readonly record struct PendingLayoutSpeechAction(
        int ChapterIndex,
        PendingLayoutSpeechActionKind Kind,
        int Position);

    private enum PendingLayoutSpeechActionKind
    {
        StartAtPage,
        SpeakAtIndex,
        RelayoutAtIndex,
    }
}
