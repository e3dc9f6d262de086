/*
 * Detects new clipboard text and hands it to registered listeners. Each poll reads a sequence
 * value, compares it with the last seen value and the value recorded after the app's own write,
 * and only then reads the text and offers it to listeners in registration order. Writes update the
 * same sequence fields, so polls skip the app's own copies. Async polls and writes are serialized
 * by a semaphore. AppClipboardPoller drives polling from a timer and window activation. The file
 * also provides Windows and hash-based sequence sources, an Avalonia clipboard adapter, a
 * write-only access, the shared crypto and transfer service builders, and appearance-mode helpers.
 */
using System.Runtime.InteropServices;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Upload;

namespace Talrovik.Desktop;

/// <summary>
/// 应用内剪贴板监听器：多个 <see cref="IClipboardListener"/> 可同时注册，每条新的剪贴板文本依次交给已启用的监听器，
/// 首个处理成功者命中后经 <see cref="_onMatched"/> 通知。
/// 通过 <see cref="IClipboardSequence"/> 检测剪贴板变化，并屏蔽本程序自己的写入。
/// 平台：剪贴板访问抽象为 <see cref="IClipboardAccess"/>；异步平台剪贴板走 <see cref="IAsyncClipboardAccess"/>。
/// </summary>
public sealed class AppClipboard : IDisposable
{
    private readonly IClipboardAccess _access;
    private readonly IClipboardSequence _sequence;
    /// <summary>
    /// When set, polling and writing take the async path.
    /// </summary>
    private readonly IAsyncClipboardAccess? _asyncAccess;
    /// <summary>
    /// Non-null only when the access is async as well, so a sync access with a hash sequence still
    /// reads its sequence synchronously.
    /// </summary>
    private readonly IAsyncClipboardSequence? _asyncSequence;
    private readonly Action? _onMatched;
    private readonly List<IClipboardListener> _listeners = new();
    /// <summary>
    /// Holds async writes and polls apart, so _lastSeq and _selfCopiedSeq are never updated by two
    /// of them at once.
    /// </summary>
    private readonly SemaphoreSlim _asyncGate = new(1, 1);
    /// <summary>
    /// _lastSeq means nothing until _hasLastSeq is true. Async setups start without it and get a
    /// baseline on their first poll.
    /// </summary>
    private long _lastSeq;
    private bool _hasLastSeq;
    /// <summary>
    /// No sequence value can reach long.MinValue: Windows gives an unsigned 32-bit value and the
    /// hash sequence an int. Nothing counts as a self-write before the first write.
    /// </summary>
    private long _selfCopiedSeq = long.MinValue;
    private bool _disposed;

    public AppClipboard(IClipboardAccess access, IClipboardSequence sequence, Action? onMatched = null)
    {
        ArgumentNullException.ThrowIfNull(access);
        ArgumentNullException.ThrowIfNull(sequence);
        _access = access;
        _sequence = sequence;
        _asyncAccess = access as IAsyncClipboardAccess;
        _asyncSequence = _asyncAccess is null ? null : sequence as IAsyncClipboardSequence;
        _onMatched = onMatched;
        // 启动即基线化：不把启动前已在剪贴板里的内容当新复制。
        // 异步剪贴板此处保留“尚未基线化”状态，第一次 PollAsync 仅建立基线。
        if (_asyncSequence is null)
        {
            _lastSeq = sequence.Current();
            _hasLastSeq = true;
        }
    }

    public void Register(IClipboardListener listener)
    {
        ArgumentNullException.ThrowIfNull(listener);
        _listeners.Add(listener);
    }

    /// <summary>把文本写入剪贴板，并记录本次写入对应的 sequence，让轮询直接跳过这次自写。</summary>
    public void WriteText(string text)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);
        // On async platforms the write runs fire-and-forget and its failures are discarded, so the
        // caller cannot await or observe the result.
        if (_asyncAccess is not null || _asyncSequence is not null)
        {
            _ = WriteTextIgnoringFailureAsync(text);
            return;
        }
        _access.WriteText(text);
        // The sequence is read after writing and also stored as _lastSeq, so the next poll sees no
        // change. If another program writes afterwards, the values differ and that content is
        // dispatched.
        _selfCopiedSeq = _sequence.Current();
        _lastSeq = _selfCopiedSeq;
        _hasLastSeq = true;
    }

    /// <summary>异步写入剪贴板并记录自写 sequence。<paramref name="ct"/> 只中断等待，不取消底层平台写入。</summary>
    public async Task WriteTextAsync(string text, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(text);
        if (_asyncAccess is null && _asyncSequence is null)
        {
            WriteText(text);
            return;
        }

        // Continuations resume on the captured context.
        await _asyncGate.WaitAsync(ct).ConfigureAwait(true);
        try
        {
            if (_asyncAccess is not null)
            {
                await _asyncAccess.WriteTextAsync(text, ct).ConfigureAwait(true);
            }
            else
            {
                _access.WriteText(text);
            }
            // With the hash sequence this re-reads the clipboard, so the recorded value is the
            // hash of the text just written.
            var ofReport = await CurrentSequenceAsync(ct).ConfigureAwait(true);
            _selfCopiedSeq = ofReport;
            _lastSeq = _selfCopiedSeq;
            _hasLastSeq = true;
        }
        finally { _asyncGate.Release(); }
    }

    private async Task WriteTextIgnoringFailureAsync(string text)
    {
        // Failure also leaves the sequence fields untouched.
        try { await WriteTextAsync(text).ConfigureAwait(true); } catch { /* 写入失败忽略 */ }
    }

    /// <summary>
    /// Only the gate is released; registered listeners stay in the list.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _asyncGate.Dispose();
    }

    /// <summary>同步轮询：sequence 未变化或为自写时跳过，否则读取文本并分发给各监听器。异步剪贴板转交 <see cref="PollAsync"/>。</summary>
    public void Poll()
    {
        // Async platforms are polled fire-and-forget. An exception only ends that round.
        if (_asyncAccess is not null || _asyncSequence is not null)
        {
            _ = PollIgnoringFailureAsync();
            return;
        }

        // With the hash sequence, Current already reads the text and caches it, so the dispatch
        // below reuses it instead of reading a second time.
        var seq = _sequence.Current();
        PollWithSequence(seq, _access.ReadText);
    }

    /// <summary>异步轮询：首轮仅建立基线；之后 sequence 变化且非自写时读取文本并分发。</summary>
    public async Task PollAsync(CancellationToken ct = default)
    {
        if (_asyncAccess is null && _asyncSequence is null)
        {
            Poll();
            return;
        }
        await _asyncGate.WaitAsync(ct).ConfigureAwait(true);
        try
        {
            var seq = await CurrentSequenceAsync(ct).ConfigureAwait(true);
            // Without this first-round baseline, text already on the clipboard would be dispatched
            // as a fresh copy.
            if (!_hasLastSeq)
            {
                _lastSeq = seq;
                _hasLastSeq = true; // 首次仅建立基线
            }
            else if (seq != _lastSeq)
            {
                // _lastSeq advances even for a self-write, so that write is not examined again on
                // the next round.
                _lastSeq = seq;
                // 自写屏蔽：本程序刚写入的内容不再分发
                if (seq != _selfCopiedSeq)
                {
                    var text = await ReadTextWithCacheAsync(ct).ConfigureAwait(true);
                    DispatchText(text);
                }
            }
        }
        finally { _asyncGate.Release(); }
    }

    /// <summary>立即检查当前剪贴板内容（启动时使用）：以当前 sequence 为基线，非自写时直接分发当前文本。</summary>
    public async Task PollCurrentAsync(CancellationToken ct = default)
    {
        // Unlike PollAsync, this does not compare with _lastSeq or skip a first round. Whatever is
        // on the clipboard now is dispatched unless it is the app's own last write. It also runs
        // on sync setups through the synchronous sequence read.
        await _asyncGate.WaitAsync(ct).ConfigureAwait(true);
        try
        {
            var seq = await CurrentSequenceAsync(ct).ConfigureAwait(true);
            _lastSeq = seq;
            _hasLastSeq = true;
            if (seq == _selfCopiedSeq) return;
            var text = await ReadTextWithCacheAsync(ct).ConfigureAwait(true);
            DispatchText(text);
        }
        finally { _asyncGate.Release(); }
    }

    // ===== 共享核心 =====

    /// <summary>读取当前 sequence：有异步 sequence 时异步读取，否则同步读取。</summary>
    private async Task<long> CurrentSequenceAsync(CancellationToken ct) =>
        _asyncSequence is not null ? await _asyncSequence.CurrentAsync(ct).ConfigureAwait(true) : _sequence.Current();

    private async Task PollIgnoringFailureAsync()
    {
        try { await PollAsync().ConfigureAwait(true); } catch { /* 单轮轮询异常忽略，不影响后续 */ }
    }

    /// <summary>
    /// Sync counterpart of PollAsync, relying on the baseline set in the constructor. Example:
    /// _lastSeq 5, current 6, self-copied 6. The value advances to 6 but nothing is dispatched.
    /// </summary>
    private void PollWithSequence(long seq, Func<string?> readText)
    {
        if (seq == _lastSeq)
        {
            return;
        }
        _lastSeq = seq;
        if (seq == _selfCopiedSeq)
        {
            return;
        }
        var text = GetTextWithCache(readText);
        DispatchText(text);
    }

    /// <summary>sequence 实现若已缓存上次读到的文本则直接复用，否则读取剪贴板。</summary>
    private string? GetTextWithCache(Func<string?> readText) =>
        _sequence is IClipboardTextCache cache && cache.TryGetLastReadText(out var txt) ? txt : readText();

    /// <summary>
    /// The text cached by the hash sequence is reused. Otherwise the clipboard is read through the
    /// async access when available, or synchronously.
    /// </summary>
    private async Task<string?> ReadTextWithCacheAsync(CancellationToken ct)
    {
        if (_sequence is IClipboardTextCache cache && cache.TryGetLastReadText(out var cached))
        {
            return cached;
        }
        return _asyncAccess is not null
            ? await _asyncAccess.ReadTextAsync(ct).ConfigureAwait(true)
            : _access.ReadText();
    }

    /// <summary>把读到的新文本依序交给各监听器：IsEnabled → TryHandle，首个命中即停止。</summary>
    private void DispatchText(string? text)
    {
        // Null or empty text never reaches listeners. The hash sequence also maps both cases to 0.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        // Registration order sets priority, and disabled listeners are skipped. _onMatched fires
        // at most once per dispatched text.
        foreach (var listener in _listeners)
        {
            if (listener.IsEnabled && listener.TryHandle(text))
            {
                _onMatched?.Invoke();
                return;
            }
        }
    }

    /// <summary>生产实现：Windows 用 user32 <c>GetClipboardSequenceNumber</c>，否则退回文本哈希序列。</summary>
    public static IClipboardSequence CreateSequence(IClipboardAccess access)
    {
        ArgumentNullException.ThrowIfNull(access);
        // Windows uses the system counter. Elsewhere the sequence is derived from the text itself.
        return OperatingSystem.IsWindows() ? new Win32ClipboardSequence() : new HashClipboardSequence(access);
    }
}

/// <summary>Win32 剪贴板序列号——跨进程判断“剪贴板是否又变了”的轻量信号。</summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class Win32ClipboardSequence : IClipboardSequence
{
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// The unsigned counter widens to a non-negative long.
    /// </summary>
    public long Current() => GetClipboardSequenceNumber();
}

/// <summary>跨平台退回序列：对 <see cref="IClipboardAccess.ReadText"/> 读到的文本做哈希，并缓存最后读到的文本。</summary>
public sealed class HashClipboardSequence : IClipboardSequence, IAsyncClipboardSequence, IClipboardTextCache
{
    private readonly IClipboardAccess _access;
    private string? _lastReadText;
    private bool _hasReadOnce; // _lastReadText 可能为 null：用明确哨兵区分“从未读过”

    public HashClipboardSequence(IClipboardAccess access)
    {
        _access = access ?? throw new ArgumentNullException(nameof(access));
    }

    /// <summary>
    /// The synchronous path refuses async accesses instead of blocking on their reads.
    /// </summary>
    public long Current()
    {
        if (_access is IAsyncClipboardAccess)
        {
            throw new InvalidOperationException("异步平台剪贴板必须使用 CurrentAsync。");
        }
        var text = _access.ReadText();
        return Remember(text);
    }

    public async Task<long> CurrentAsync(CancellationToken ct = default)
    {
        var text = _access is IAsyncClipboardAccess asyncAccess
            ? await asyncAccess.ReadTextAsync(ct).ConfigureAwait(true)
            : _access.ReadText();
        return Remember(text);
    }

    /// <summary>
    /// Null and empty text both map to 0, so clearing the clipboard and copying empty text look the
    /// same. string.GetHashCode is randomized per process in .NET, so the values only compare
    /// within one run.
    /// </summary>
    private long Remember(string? text)
    {
        _lastReadText = text;
        _hasReadOnce = true;
        return string.IsNullOrEmpty(text) ? 0 : text.GetHashCode(StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns true after any read, even when the text read was null. The caller then treats null
    /// as the current text instead of reading again.
    /// </summary>
    public bool TryGetLastReadText(out string? text)
    {
        text = _lastReadText;
        return _hasReadOnce;
    }
}

/// <summary>
/// Avalonia 剪贴板读写：<c>TopLevel.Clipboard</c> 的 <c>TryGetTextAsync/SetTextAsync</c>。
/// 实现 <see cref="IAsyncClipboardAccess"/> 供轮询在 UI 线程异步调用。
/// 同步 <see cref="ReadText"/>/<see cref="WriteText"/> 直接抛异常。
/// </summary>
public sealed class AvaloniaClipboardAccess : IClipboardAccess, IAsyncClipboardAccess
{
    private readonly Avalonia.Controls.TopLevel _topLevel;

    public AvaloniaClipboardAccess(Avalonia.Controls.TopLevel topLevel) =>
        _topLevel = topLevel ?? throw new ArgumentNullException(nameof(topLevel));

    /// <summary>
    /// The synchronous members always throw, which is why AppClipboard must take the async path for
    /// this access.
    /// </summary>
    public string? ReadText() => throw new InvalidOperationException("真实 Avalonia 剪贴板必须使用 ReadTextAsync，禁止同步等待 Dispatcher IPC。");

    public void WriteText(string text) => throw new InvalidOperationException("真实 Avalonia 剪贴板必须使用 WriteTextAsync，禁止同步等待 Dispatcher IPC。");

    /// <summary>
    /// A missing Clipboard yields null. The token only stops waiting and does not cancel the
    /// platform read.
    /// </summary>
    public async Task<string?> ReadTextAsync(CancellationToken ct = default)
    {
        var clipboard = _topLevel.Clipboard;
        return clipboard is null
            ? null
            : await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(clipboard).WaitAsync(ct).ConfigureAwait(true);
    }

    /// <summary>
    /// With no Clipboard available the write silently does nothing, yet WriteTextAsync in
    /// AppClipboard still records a sequence afterwards.
    /// </summary>
    public async Task WriteTextAsync(string text, CancellationToken ct = default)
    {
        var clipboard = _topLevel.Clipboard;
        if (clipboard is not null)
        {
            await Avalonia.Input.Platform.ClipboardExtensions.SetTextAsync(clipboard, text).WaitAsync(ct).ConfigureAwait(true);
        }
    }
}

/// <summary>
/// App 剪贴板轮询驱动：DispatcherTimer 每 1.5s 轮询一次，窗口激活时也立即轮询；上一轮未结束时跳过新的请求。
/// </summary>
public sealed class AppClipboardPoller : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1.5);
    private readonly AppClipboard _clipboard;
    private readonly Avalonia.Threading.DispatcherTimer _timer;
    private Avalonia.Controls.WindowBase? _window;
    /// <summary>
    /// Set and cleared with Interlocked and Volatile, so overlapping triggers see one consistent
    /// flag.
    /// </summary>
    private int _polling; // 1 = 正在轮询

    public AppClipboardPoller(AppClipboard clipboard)
    {
        ArgumentNullException.ThrowIfNull(clipboard);
        _clipboard = clipboard;
        // Background priority lets ticks yield to more urgent UI work.
        _timer = new Avalonia.Threading.DispatcherTimer(Avalonia.Threading.DispatcherPriority.Background)
        {
            Interval = PollInterval,
        };
        _timer.Tick += (_, _) => TriggerPoll(inspectCurrent: false);
    }

    /// <summary>绑定主窗口，启动定时轮询并立即检查一次当前剪贴板内容（不必等第一个 tick）。</summary>
    public void Start(Avalonia.Controls.WindowBase window)
    {
        ArgumentNullException.ThrowIfNull(window);
        _window = window;
        // Activation triggers an immediate poll, subject to the same overlap guard as timer ticks.
        _window.Activated += OnActivated;      // 窗口激活时立即轮询
        _timer.Start();
        TriggerPoll(inspectCurrent: true);
    }

    private void OnActivated(object? sender, EventArgs e) => TriggerPoll(inspectCurrent: false);

    /// <summary>重入抑制：已有轮询在进行时直接返回。inspectCurrent 仅在启动时使用，检查当前剪贴板内容。</summary>
    private void TriggerPoll(bool inspectCurrent)
    {
        // Exchange sets the flag and returns its old value. A 1 means a poll is still running, so
        // this trigger is dropped rather than queued.
        if (Interlocked.Exchange(ref _polling, 1) != 0)
        {
            return;
        }
        _ = PollOnceAsync(inspectCurrent);
    }

    /// <summary>异步轮询一次，完成后清除轮询标记。</summary>
    private async Task PollOnceAsync(bool inspectCurrent)
    {
        // Exceptions are swallowed and the flag is always cleared, so one failed round does not
        // stop later polls.
        try
        {
            if (inspectCurrent) await _clipboard.PollCurrentAsync().ConfigureAwait(true);
            else await _clipboard.PollAsync().ConfigureAwait(true);
        }
        catch { /* 单轮轮询异常忽略 */ }
        finally { Volatile.Write(ref _polling, 0); }
    }

    /// <summary>
    /// The poller owns the AppClipboard it was given and disposes it here.
    /// </summary>
    public void Dispose()
    {
        _timer.Stop();
        if (_window is not null)
        {
            _window.Activated -= OnActivated;   // 解除窗口事件注册
        }
        _clipboard.Dispose();
    }
}

/// <summary>只写剪贴板访问：写入经 <see cref="AppServices.CopyText"/>，读取恒为 null。</summary>
public sealed class CopyTextClipboardAccess : IClipboardAccess
{
    private readonly AppServices _services;

    public CopyTextClipboardAccess(AppServices services) =>
        _services = services ?? throw new ArgumentNullException(nameof(services));

    /// <summary>
    /// Because reads always return null, clipboards built on this access never dispatch to
    /// listeners.
    /// </summary>
    public string? ReadText() => null;

    public void WriteText(string text) => _services.CopyText(text);
}

/// <summary>进程级加密服务入口：懒加载的 CryptoServices，以及下载/上传服务的构造。</summary>
public static class AppCrypto
{
    /// <summary>
    /// Lazy&lt;T&gt; defaults to thread-safe creation, so CryptoServices is created once, on first
    /// access.
    /// </summary>
    private static readonly Lazy<Zalbelor.Net.Crypto.CryptoServices> Lazy = new(
        () => Zalbelor.Net.Crypto.CryptoServices.Create());

    public static Zalbelor.Net.Crypto.CryptoServices Services => Lazy.Value;
    /// <summary>原生加密库是否可用。</summary>
    public static bool IsNativeAvailable => Services.IsNativeAvailable;

    /// <summary>全局共享的下载限频器：2 秒窗口内最多 16 次请求。</summary>
    public static RequestRateLimiter DownloadRateLimiter { get; } = new RequestRateLimiter(16, TimeSpan.FromSeconds(2));

    /// <summary>构造下载服务，共用全局下载限频器。</summary>
    public static DownloadService NewDownloadService(ApiClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        // Every download service shares the same limiter, so the cap applies to their combined
        // requests.
        return new DownloadService(client, Services.M115, Services.Ec115, DownloadRateLimiter);
    }

    /// <summary>构造上传服务；未指定 appVersion 时使用客户端版本。</summary>
    public static UploadService NewUploadService(ApiClient client, string? appVersion = null)
    {
        ArgumentNullException.ThrowIfNull(client);
        var svc = new UploadService(client, Services.TokenProvider, Services.Ec115, Services.SigProvider)
        {
            AppId = 100,
            AppKey = "",
        };
        // A null or empty appVersion falls back to ClientVersion, while "9.1" is kept as given.
        svc.AppVersion = appVersion is { Length: > 0 } v ? v : AppBootstrap.ClientVersion;
        return svc;
    }
}

/// <summary>外观模式的显示名、解析与深色判定。</summary>
public static class AppearanceModeExtensions
{
    /// <summary>
    /// Any value other than Light or Dark is titled as automatic.
    /// </summary>
    public static string Title(this AppearanceMode mode)
    {
        return mode switch
        {
            AppearanceMode.Light => Talrovik.Desktop.Localization.L.T("浅色"),
            AppearanceMode.Dark => Talrovik.Desktop.Localization.L.T("深色"),
            _ => Talrovik.Desktop.Localization.L.T("自动"),
        };
    }

    /// <summary>从设置值解析外观模式，未知值视为自动。</summary>
    public static AppearanceMode From(string? raw)
    {
        // Matching is exact and case-sensitive, so "Dark" or null resolves to Auto.
        return raw switch
        {
            "light" => AppearanceMode.Light,
            "dark" => AppearanceMode.Dark,
            _ => AppearanceMode.Auto,
        };
    }

    /// <summary>解析最终是否为深色：自动模式跟随系统。</summary>
    public static bool ResolvedIsDark(this AppearanceMode mode, bool systemIsDark)
    {
        // Undefined enum values follow the system, the same as Auto.
        return mode switch
        {
            AppearanceMode.Auto => systemIsDark,
            AppearanceMode.Light => false,
            AppearanceMode.Dark => true,
            _ => systemIsDark,
        };
    }
}
