/*
 * Runs a Windows SAPI voice inside the process on its own STA thread and exposes it as a
 * line-based command channel. TryCreate starts that thread and waits for Run to report whether
 * setup succeeded. Callers then queue tab-separated command lines with Send, and the worker takes
 * them from a blocking queue on a 50 ms tick. Handle dispatches each command, Speak starts an
 * asynchronous utterance, and Poll checks the active utterance on every tick to report PROGRESS
 * once speech starts and DONE when it finishes. The voice and token objects live only on the
 * worker thread, and other threads touch only the queue and the disposed flag.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// 进程内的 SAPI 播报通道：在专属 STA 线程上经 <see cref="System.Activator"/>
/// 创建 <c>SAPI.SpVoice</c>，按行消费命令（VOICES / SPEAK / PAUSE / RESUME / STOP / EXIT），
/// 并以文本行（VOICE、VOICES-END、PROGRESS、DONE）经 <c>LineReceived</c> 回报。
/// - `Speak` 以异步、非 XML 方式调用，立即返回流编号。
/// - 开口检测读 `Status.RunningState` 与 `Status.CurrentStreamNumber`；
///   完成检测只用 `WaitUntilDone(0)` 非阻塞确认。
/// - 工作线程异常退出时发 `ChannelClosed`。
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class InProcSapiHostChannel : ISapiHostChannel
{
    /// <summary>轮询节拍。</summary>
    private const int PollMilliseconds = 50;
    /// <summary>`SpeechRunState.SRSEIsSpeaking`，用于判定本句是否已开口；
    /// 不参与完成判定。</summary>
    private const int RunningStateSpeaking = 2;
    /// <summary>`SpeechVoiceSpeakFlags.SVSFlagsAsync | SpeechVoiceSpeakFlags.SVSFIsNotXML`。</summary>
    private const int SpeakFlagsAsyncNotXml = 1 | 16;
    /// <summary>`SpeechVoiceSpeakFlags.SVSFPurgeBeforeSpeak | SpeechVoiceSpeakFlags.SVSFlagsAsync`：
    /// `Speak("", Purge)` 清空本声音全部队列。</summary>
    private const int SpeakFlagsPurge = 2 | 1;

    /// <summary>专属 STA 线程，所有 COM 调用都在它上面进行。</summary>
    private readonly Thread _worker;
    /// <summary>初始化结果：声音创建并加载声音目录后为 true，失败为 false。</summary>
    private readonly TaskCompletionSource<bool> _initialized =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>待处理的命令行，由工作线程消费。</summary>
    private readonly BlockingCollection<string> _commands = [];
    /// <summary>跨线程的关闭标志。</summary>
    private volatile bool _disposed;

    /// <summary>
    /// Only builds the thread; TryCreate starts it after construction.
    /// </summary>
    private InProcSapiHostChannel()
    {
        _worker = new Thread(Run) { IsBackground = true, Name = "talrovik-sapi" };
        // The apartment state must be set before Start, or the COM objects would not be created in
        // an STA.
        _worker.SetApartmentState(ApartmentState.STA);
    }

    /// <summary>
    /// Both events are raised on the worker thread, and polling waits while a handler runs.
    /// </summary>
    public event EventHandler<string>? LineReceived;
    public event EventHandler? ChannelClosed;

    /// <summary>
    /// 尝试建立进程内通道；初始化（创建 SpVoice、加载声音目录、选定声音）超时或
    /// 失败返回 `null`。
    /// </summary>
    /// <param name="initTimeout">初始化预算；默认 5 秒。</param>
    public static InProcSapiHostChannel? TryCreate(TimeSpan? initTimeout = null)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        var channel = new InProcSapiHostChannel();
        channel._worker.Start();
        // Result is read only after Wait reports completion, so a timeout never blocks on it.
        if (channel._initialized.Task.Wait(initTimeout ?? TimeSpan.FromSeconds(5))
            && channel._initialized.Task.Result)
        {
            return channel;
        }
        // Sets the disposed flag and completes the queue, so a worker that finishes setup late
        // leaves its loop instead of running.
        channel.Dispose();
        return null;
    }

    public bool Send(string commandLine)
    {
        ArgumentNullException.ThrowIfNull(commandLine);
        // Also refuses when the worker has ended, whether after failed setup, EXIT or an
        // exception.
        if (_disposed || !_worker.IsAlive)
        {
            return false;
        }
        // CompleteAdding 之后 Add 抛 InvalidOperationException，此时返回 false。
        try
        {
            _commands.Add(commandLine);
            return true;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Setting the flag first makes repeated calls return early and makes Send refuse new
        // commands.
        _disposed = true;
        // 让工作线程退出循环，并在 finally 中停止播报；最多等 1 秒。
        try
        {
            _commands.CompleteAdding();
        }
        catch (ObjectDisposedException)
        {
        }
        _worker.Join(TimeSpan.FromSeconds(1));
        _commands.Dispose();
    }

    private void Emit(string line)
    {
        // Runs handlers synchronously on the worker thread.
        LineReceived?.Invoke(this, line);
    }

    /// <summary>
    /// 工作线程：创建声音、加载声音目录，然后排空命令队列并轮询当前句子的进度。
    /// </summary>
    private void Run()
    {
        // These locals never leave the worker thread, so every COM call stays in its apartment.
        dynamic voice;
        Dictionary<string, object> tokens = new(StringComparer.Ordinal);
        IReadOnlyList<EbookSpeechVoice> catalog;
        try
        {
            voice = CreateSpVoice();
            catalog = LoadVoiceTokens(tokens);
            ApplyVoice(voice, tokens,
                SapiVoiceCatalog.Pick(catalog, DefaultSegment(voice, tokens), language: null));
        }
        catch (Exception)
        {
            // Any setup failure returns before the loop, so TryCreate sees false and disposes the
            // channel.
            _initialized.TrySetResult(false);
            return;
        }
        _initialized.TrySetResult(true);

        Utterance? current = null;
        try
        {
            while (!_disposed && !_commands.IsCompleted)
            {
                // The 50 ms wait doubles as the poll tick, so an idle channel with a sentence
                // playing polls about 20 times per second.
                if (_commands.TryTake(out var line, PollMilliseconds))
                {
                    // EXIT leaves without a DONE for the current sentence; the finally block
                    // purges it.
                    if (string.Equals(line, "EXIT", StringComparison.Ordinal))
                    {
                        break;
                    }
                    current = Handle(voice, tokens, catalog, line, current);
                }
                // Runs on every tick, including the one that just started a sentence.
                if (current is { } utterance)
                {
                    current = Poll(voice, utterance);
                }
            }
        }
        catch (Exception)
        {
            // Raised only when an exception ends the loop, not on EXIT or Dispose.
            ChannelClosed?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            TryStop(voice);
        }
    }

    /// <summary>
    /// 处置一条命令，返回之后仍在播报的句子。
    /// </summary>
    private Utterance? Handle(dynamic voice, Dictionary<string, object> tokens,
        IReadOnlyList<EbookSpeechVoice> catalog, string line, Utterance? current)
    {
        // For example, "SPEAK 7\t0\t-\t<base64>" gives verb "SPEAK", argument "7" and four
        // columns.
        var columns = line.Split('\t');
        var command = columns[0];
        var separator = command.IndexOf(' ', StringComparison.Ordinal);
        var verb = separator < 0 ? command : command[..separator];
        switch (verb)
        {
            case "VOICES":
                foreach (var item in catalog)
                {
                    Emit(FormattableString.Invariant(
                        $"VOICE {item.Identifier}\t{item.Name}\t{item.Language}"));
                }
                Emit("VOICES-END");
                return current;
            case "SPEAK":
                // A SPEAK with no argument leaves the current sentence alone.
                return separator >= 0
                    ? Speak(voice, tokens, catalog, columns, command[(separator + 1)..])
                    : current;
            case "PAUSE":
                TryInvoke(() => voice.Pause());
                return current;
            case "RESUME":
                TryInvoke(() => voice.Resume());
                return current;
            case "STOP":
                // STOP drops the sentence without emitting DONE.
                TryStop(voice);
                return null;
            default:
                // Unknown verbs are ignored.
                return current;
        }
    }

    private Utterance? Speak(dynamic voice, Dictionary<string, object> tokens,
        IReadOnlyList<EbookSpeechVoice> catalog, string[] columns, string sequenceText)
    {
        // A malformed SPEAK returns null without emitting anything.
        if (columns.Length < 4
            || !int.TryParse(sequenceText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence))
        {
            return null;
        }
        // 换句即切：先清空队列再恢复，确保新句从头播报。
        TryStop(voice);
        // Without this, a voice left paused by PAUSE would hold the new sentence silent.
        TryInvoke(() => voice.Resume());
        // An unparsable rate keeps the previous rate.
        if (int.TryParse(columns[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var rate))
        {
            TryInvoke(() => voice.Rate = rate);
        }
        // columns[2] 为 "-" 或空表示本句没有指定声音。
        var requestedSegment = columns[2] is "-" or "" ? null : columns[2];
        ApplyVoice(voice, tokens, SapiVoiceCatalog.Pick(catalog, requestedSegment, null));
        string text;
        try
        {
            // The fourth column carries UTF-8 text in Base64, and bad Base64 is reported as "DONE
            // <seq>\t0".
            text = Encoding.UTF8.GetString(Convert.FromBase64String(columns[3]));
        }
        catch (FormatException)
        {
            Emit(FormatDone(sequence, false));
            return null;
        }
        try
        {
            int stream = voice.Speak(text, SpeakFlagsAsyncNotXml);
            // Length counts UTF-16 chars of the decoded text and is sent back in PROGRESS.
            return new Utterance(sequence, stream, text.Length);
        }
        catch (Exception)
        {
            Emit(FormatDone(sequence, false));
            return null;
        }
    }

    /// <summary>
    /// 轮询正在播报的句子：开口时推送 PROGRESS，完成**只**用 `WaitUntilDone(0)`
    /// 判定，完成后推送 DONE。
    /// </summary>
    private Utterance? Poll(dynamic voice, Utterance current)
    {
        // Started is checked only until it becomes true, so PROGRESS goes out once per sentence.
        if (!current.Started)
        {
            var runningState = 0;
            var currentStream = -1;
            try
            {
                var status = voice.Status;
                runningState = (int)status.RunningState;
                currentStream = (int)status.CurrentStreamNumber;
            }
            catch (Exception)
            {
                // 状态读不到时本拍不判定开口。
            }
            // Either signal is enough; the stream number check catches a sentence that is past the
            // speaking state before the first tick.
            if (runningState == RunningStateSpeaking || currentStream == current.Stream)
            {
                current = current with { Started = true };
                Emit(FormattableString.Invariant(
                    $"PROGRESS {current.Sequence}\t0\t{current.Length}"));
            }
        }
        var done = true;
        try
        {
            // A timeout of 0 returns at once and does not stall the loop.
            done = voice.WaitUntilDone(0);
        }
        catch (Exception)
        {
            // 读失败按播完处理，保证 DONE 报账。
        }
        if (!done)
        {
            return current;
        }
        // The second field is 1 only if PROGRESS was sent; a sentence that ends before any status
        // read gives "DONE 7\t0".
        Emit(FormatDone(current.Sequence, current.Started));
        return null;
    }

    /// <summary>
    /// Poll uses a with-copy to change Started, so the caller must keep the returned value.
    /// </summary>
    private readonly record struct Utterance(int Sequence, int Stream, int Length, bool Started = false);

    private static string FormatDone(int sequence, bool spoke)
    {
        return FormattableString.Invariant($"DONE {sequence}\t{(spoke ? 1 : 0)}");
    }

    /// <summary>进程内创建声音。</summary>
    private static object CreateSpVoice()
    {
        // throwOnError makes an unregistered ProgID throw here, and the ?? guards the null case as
        // well.
        Type voiceType = Type.GetTypeFromProgID("SAPI.SpVoice", throwOnError: true)
            ?? throw new InvalidOperationException("SAPI.SpVoice 未注册");
        return Activator.CreateInstance(voiceType)
            ?? throw new InvalidOperationException("SAPI.SpVoice 实例化失败");
    }

    /// <summary>
    /// 枚举已安装的 SAPI 声音，把令牌按分区名登记到 <paramref name="tokens"/>，
    /// 并收集名称与语言。
    /// </summary>
    /// <returns>电子书朗读声音目录。</returns>
    internal static IReadOnlyList<EbookSpeechVoice> LoadVoiceTokens(Dictionary<string, object> tokens)
    {
        List<SapiTokenInfo> infos = [];
        // Both categories share one dictionary, so for a duplicate segment the token from the
        // first category wins through TryAdd.
        foreach (var category in new[]
        {
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech\Voices",
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Speech_OneCore\Voices",
        })
        {
            try
            {
                dynamic tokenCategory = Activator.CreateInstance(
                    Type.GetTypeFromProgID("SAPI.SpObjectTokenCategory", throwOnError: true)!)!;
                tokenCategory.SetId(category, false);
                var matches = tokenCategory.EnumerateTokens();
                int count = matches.Count;
                for (var index = 0; index < count; index++)
                {
                    var token = matches.Item(index);
                    string segment = SapiVoiceCatalog.SegmentOf((string)token.Id);
                    // Tokens whose segment is empty or already registered are skipped.
                    if (segment.Length == 0 || !tokens.TryAdd(segment, token))
                    {
                        continue;
                    }
                    // Name and language become empty strings when unreadable.
                    infos.Add(new SapiTokenInfo(segment, Attribute(token, "Name"), Attribute(token, "Language")));
                }
            }
            catch (Exception)
            {
                // 读不到的声音分区跳过即可，已读到的声音照样可用。
            }
        }
        return SapiVoiceCatalog.Merge(infos);
    }

    private static string Attribute(dynamic token, string name)
    {
        // 读不到或为 null 的属性一律按空串处理。
        try
        {
            return (string)token.GetAttribute(name) ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>读取当前声音的分区名。</summary>
    /// <returns>已登记的分区名；读不到或不在目录内时返回 null。</returns>
    private static string? DefaultSegment(dynamic voice, Dictionary<string, object> tokens)
    {
        try
        {
            string segment = SapiVoiceCatalog.SegmentOf((string)voice.Voice.Id);
            // A segment missing from the dictionary becomes null, so Pick gets no default.
            return tokens.ContainsKey(segment) ? segment : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 将朗读声音切换为相应分区的声音；分区为空或对应声音未安装时不动，
    /// 本句沿用当前声音。
    /// </summary>
    private static void ApplyVoice(dynamic voice, Dictionary<string, object> tokens, string? segment)
    {
        // A missing segment or an unregistered token leaves the current voice in place.
        if (voice is null || segment is null || !tokens.TryGetValue(segment, out var token))
        {
            return;
        }
        try
        {
            voice.Voice = token;
        }
        catch (Exception)
        {
            // 切换失败时沿用现有声音。
        }
    }

    private static void TryStop(dynamic voice)
    {
        // An empty string with the purge flags drops queued and playing speech without adding any
        // new speech.
        TryInvoke(() => voice.Speak(string.Empty, SpeakFlagsPurge));
    }

    /// <summary>执行一次 COM 调用并吞掉其异常。</summary>
    private static void TryInvoke(Action action)
    {
        try
        {
            // Every failure is swallowed, so callers cannot tell whether the call took effect.
            action();
        }
        catch (Exception)
        {
        }
    }
}
