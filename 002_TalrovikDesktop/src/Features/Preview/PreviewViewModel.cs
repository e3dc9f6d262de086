/*
 * Drives an in-app previewer over a fixed list of files, with the shown item selected by Index.
 * Load clears every displayed result, rejects items that have no pick code or exceed a per-kind
 * size limit, then starts LoadFlowAsync under a fresh cancellation token. That flow resolves a
 * source, then starts audio, downloads and decodes image, PDF or text bytes, or reports that the
 * kind opens elsewhere. Results reach the bound properties through the dispatch callback, and each
 * Load, Stop or Dispose cancels the flow in progress. The constructor only clamps the index, so
 * callers must call Load to show the first item.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Preview;

public sealed partial class PreviewViewModel : ObservableObject, IDisposable
{
    private readonly IReadOnlyList<FileItem> _items;

    private readonly string? _shareId;

    private readonly IPreviewContentLoader _loader;

    private readonly IPreviewImageDecoder _imageDecoder;

    private readonly IPreviewPdfLoader _pdfLoader;

    private readonly IPreviewAudioPlayer _audioPlayer;

    private readonly IDocumentBrowseRecorder _browseRecorder;

    /// <summary>
    /// Receives every state update a load flow makes; by default it posts to the Avalonia UI
    /// thread, so results computed after awaits are applied there.
    /// </summary>
    private readonly Action<Action> _dispatch;

    /// <summary>
    /// When true, image and PDF decoding move to the thread pool, but only for decoders that also
    /// implement the matching background marker interface.
    /// </summary>
    private readonly bool _deferExpensiveOperations;

    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// Token source of the current load; Load replaces it, and Load, Stop and Dispose cancel it, so
    /// a flow that finishes late sees a cancelled token and drops its result.
    /// </summary>
    private CancellationTokenSource? _loadCts;

    /// <summary>
    /// Current, Title, Subtitle, Kind and the navigation flags are all computed from Index, so each
    /// change also raises notifications for them; without these the view would keep the previous
    /// item's header and button states.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor("Current")]
    [NotifyPropertyChangedFor("Kind")]
    [NotifyPropertyChangedFor("Title")]
    [NotifyPropertyChangedFor("Subtitle")]
    [NotifyPropertyChangedFor("CanEbookPreview")]
    [NotifyPropertyChangedFor("CanGoPrev")]
    [NotifyPropertyChangedFor("CanGoNext")]
    private int _index;

    [ObservableProperty]
    private object? _image;

    [ObservableProperty]
    private object? _player;

    [ObservableProperty]
    private object? _pdfDocument;

    [ObservableProperty]
    private string? _text;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private MembershipGuideConfig? _vipGuide;

    /// <summary>
    /// Three waits of 2, 4 and 6 seconds, in that order.
    /// </summary>
    internal static readonly TimeSpan[] Refetch403Backoffs = new TimeSpan[3]
    {
        TimeSpan.FromSeconds(2L),
        TimeSpan.FromSeconds(4L),
        TimeSpan.FromSeconds(6L)
    };

    /// <summary>
    /// Throws on invalid bytes instead of substituting U+FFFD, which lets DecodeText treat a
    /// failure as "not UTF-8" and move to the next encoding.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    /// <summary>
    /// Registering the code-pages provider makes Encoding.GetEncoding("GB18030") available on .NET,
    /// where only a few encodings are built in; DecodeText depends on it.
    /// </summary>
    static PreviewViewModel()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public FileItem? Current
    {
        get
        {
            // With an empty list Index is still 0, so this guard returns null, and Kind, Title and
            // CanEbookPreview all handle that.
            if (Index < 0 || Index >= _items.Count)
            {
                return null;
            }
            return _items[Index];
        }
    }

    public PreviewKind Kind
    {
        get
        {
            FileItem? current = Current;
            if (current == null)
            {
                return PreviewKind.Unsupported;
            }
            return PreviewKindClassifier.Of(current);
        }
    }

    public string Title => Current?.Name ?? "";

    public string Subtitle
    {
        get
        {
            if (_items.Count == 0)
            {
                return "";
            }
            // One-based position, e.g. Index 1 of 5 items shows "2 / 5".
            return $"{Index + 1} / {_items.Count}";
        }
    }

    public bool CanEbookPreview
    {
        get
        {
            string? text = Current?.Ext.ToLowerInvariant();
            return text == "pdf" || text == "txt";
        }
    }

    public bool CanGoPrev => Index > 0;

    /// <summary>
    /// For an empty list this compares 0 &lt; -1, so it stays false.
    /// </summary>
    public bool CanGoNext => Index < _items.Count - 1;

    /// <summary>
    /// Holds the task of the most recent LoadFlowAsync so it can be awaited; it is not replaced
    /// when Load returns early.
    /// </summary>
    internal Task LoadTaskForTests { get; private set; } = Task.CompletedTask;

    public PreviewViewModel(IReadOnlyList<FileItem> items, int startIndex, IPreviewContentLoader loader, IPreviewImageDecoder imageDecoder, IPreviewPdfLoader pdfLoader, IPreviewAudioPlayer audioPlayer, IDocumentBrowseRecorder browseRecorder, string? shareId = null, Action<Action>? dispatch = null, bool deferExpensiveOperations = false, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _items = items ?? throw new ArgumentNullException("items");
        _loader = loader ?? throw new ArgumentNullException("loader");
        _imageDecoder = imageDecoder ?? throw new ArgumentNullException("imageDecoder");
        _pdfLoader = pdfLoader ?? throw new ArgumentNullException("pdfLoader");
        _audioPlayer = audioPlayer ?? throw new ArgumentNullException("audioPlayer");
        _browseRecorder = browseRecorder ?? throw new ArgumentNullException("browseRecorder");
        _shareId = shareId;
        _dispatch = dispatch ?? delegate(Action action)
        {
            Dispatcher.UIThread.Post(action);
        };
        _deferExpensiveOperations = deferExpensiveOperations;
        _delay = delay ?? ((TimeSpan span, CancellationToken ct) => Task.Delay(span, ct));
        // Clamps startIndex into the list: with 3 items, 7 becomes 2 and -1 becomes 0; with no
        // items the upper bound is Math.Max(0, -1) = 0.
        Index = Math.Min(Math.Max(0, startIndex), Math.Max(0, _items.Count - 1));
    }

    public void GoNext()
    {
        if (Index + 1 >= _items.Count)
        {
            return;
        }
        // The Index setter raises its notifications before Load clears the old content and starts
        // the new item.
        Index++;
        Load();
    }

    public void GoPrev()
    {
        if (Index <= 0)
        {
            return;
        }
        Index--;
        Load();
    }

    public void Stop()
    {
        // Cancels the running flow and tears down audio and the PDF, but keeps any image or text
        // and the token source, which the next Load disposes.
        _loadCts?.Cancel();
        PausePlayer();
        ReleasePdfDocument();
    }

    private void ReleasePdfDocument()
    {
        // The property is cleared before the old document is disposed, so bindings to PdfDocument
        // never see a disposed object; a non-disposable document is simply dropped.
        object? pdfDocument = PdfDocument;
        PdfDocument = null;
        (pdfDocument as IDisposable)?.Dispose();
    }

    public void Dispose()
    {
        // Cancelling before disposing signals any flow still awaiting; nulling the field keeps a
        // later Stop or Load from touching the disposed source.
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        ReleasePdfDocument();
    }

    public void ResumePlayer()
    {
        object? player = this.Player;
        if (player != null)
        {
            _audioPlayer.ResumePlayback(player);
        }
    }

    /// <summary>
    /// Unlike PausePlayer, this keeps Player and its progress observer, so ResumePlayer can
    /// continue the same playback.
    /// </summary>
    public void PausePlayerForTransport()
    {
        object? player = this.Player;
        if (player != null)
        {
            _audioPlayer.Pause(player);
        }
    }

    public void SeekPlayer(double seconds)
    {
        object? player = this.Player;
        if (player != null)
        {
            _audioPlayer.Seek(player, seconds);
        }
    }

    public void ObservePlayerProgress(Action<double, double> onProgress)
    {
        object? player = this.Player;
        if (player != null)
        {
            _audioPlayer.ObserveProgress(player, onProgress);
        }
    }

    private void PausePlayer()
    {
        object? player = this.Player;
        if (player != null)
        {
            // Detaching the progress callback first stops the old player from reporting into the
            // view once it has been replaced.
            _audioPlayer.ObserveProgress(player, null);
            _audioPlayer.Pause(player);
        }
        this.Player = null;
    }

    /// <summary>
    /// All earlier results are cleared before any check, so an early return still leaves a clean
    /// view with only ErrorMessage set.
    /// </summary>
    public void Load()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = null;
        PausePlayer();
        Image = null;
        ReleasePdfDocument();
        Text = null;
        ErrorMessage = null;
        FileItem? current = Current;
        string? pickCode;
        // A missing item, or a null or empty pick code, ends here with a localized error and
        // without setting IsLoading.
        if (current == null || (pickCode = current.PickCode) == null || pickCode.Length == 0)
        {
            ErrorMessage = L.T("无法预览：缺少提取码");
            return;
        }
        PreviewKind kind = PreviewKindClassifier.Of(current);
        long? limit = InlineLimit(kind);
        // A 100 MiB image exceeds the 80 MiB image limit and gets a download hint with the
        // formatted size; kinds with no limit skip this check.
        if (limit.HasValue && current.Size > limit.Value)
        {
            ErrorMessage = L.F("文件较大（{0}），请下载后查看", Formatters.FormatBytes(current.Size));
            return;
        }
        IsLoading = true;
        // The new source is stored in the field and its token passed on, so the next Load cancels
        // exactly this flow.
        CancellationTokenSource cancellationTokenSource = (_loadCts = new CancellationTokenSource());
        LoadTaskForTests = LoadFlowAsync(pickCode, kind, cancellationTokenSource.Token);
    }

    internal async Task LoadFlowAsync(string pickCode, PreviewKind kind, CancellationToken ct)
    {
        try
        {
            PreviewSource source = await _loader.ResolveSourceAsync(pickCode, _shareId, ct).ConfigureAwait(continueOnCapturedContext: true);
            // A cancelled token here means another Load, Stop or Dispose has taken over, so
            // nothing is published.
            if (ct.IsCancellationRequested)
            {
                return;
            }
            switch (kind)
            {
                case PreviewKind.Audio:
                    // The player is created inside the dispatch callback and assigned to the bound
                    // Player property there.
                    _dispatch(delegate
                    {
                        Player = _audioPlayer.Play(source.Url, source.CdnCookies);
                    });
                    break;
                case PreviewKind.Video:
                    _dispatch(delegate
                    {
                        ErrorMessage = L.T("请使用视频播放器打开视频文件");
                    });
                    break;
                case PreviewKind.Image:
                case PreviewKind.Pdf:
                case PreviewKind.Text:
                    {
                        byte[] data = await FetchBytesWithRefetchOn403Async(source, pickCode, ct).ConfigureAwait(continueOnCapturedContext: true);
                        // The downloaded bytes are handed on only while the token is still live.
                        if (!ct.IsCancellationRequested)
                        {
                            await HandleDownloadedContentAsync(kind, data, pickCode, ct).ConfigureAwait(continueOnCapturedContext: true);
                        }
                        break;
                    }
                case PreviewKind.Book:
                    _dispatch(delegate
                    {
                        ErrorMessage = L.T("请使用阅读器打开电子书");
                    });
                    break;
                default:
                    _dispatch(delegate
                    {
                        ErrorMessage = L.T("暂不支持预览此类型");
                    });
                    break;
            }
        }
        catch (Exception ex)
        {
            // Cancellation, whether an OperationCanceledException, a cancelled ApiException or a
            // cancelled token, ends silently; any other failure, including decode errors from
            // HandleDownloadedContentAsync, becomes ErrorMessage.
            if (IsCancellation(ex) || ct.IsCancellationRequested)
            {
                return;
            }
            string message = LocalizedMessage(ex);
            _dispatch(delegate
            {
                ErrorMessage = message;
            });
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so IsLoading is reset after every
            // flow Load started.
            _dispatch(delegate
            {
                IsLoading = false;
            });
        }
    }

    private async Task HandleDownloadedContentAsync(PreviewKind kind, byte[] data, string pickCode, CancellationToken ct)
    {
        switch (kind)
        {
            case PreviewKind.Image:
                {
                    // Decoding moves to the thread pool only when deferral is on and the decoder
                    // implements IBackgroundPreviewImageDecoder; otherwise it runs inline. A null
                    // result is thrown as a decoding ApiException, which LoadFlowAsync turns into
                    // ErrorMessage.
                    object image = ((!(_deferExpensiveOperations && _imageDecoder is IBackgroundPreviewImageDecoder)) ? _imageDecoder.Decode(data) : (await Task.Run(() => _imageDecoder.Decode(data), ct).ConfigureAwait(continueOnCapturedContext: true))) ?? throw ApiException.Decoding(L.T("图片数据无法解析"));
                    // Rechecks the token after decoding so an image for an item the user already
                    // left is not shown; LoadFlowAsync swallows the resulting exception.
                    ct.ThrowIfCancellationRequested();
                    _dispatch(delegate
                    {
                        Image = image;
                    });
                    break;
                }
            case PreviewKind.Pdf:
                {
                    object doc = ((!(_deferExpensiveOperations && _pdfLoader is IBackgroundPreviewPdfLoader)) ? _pdfLoader.Load(data) : (await Task.Run(() => _pdfLoader.Load(data), ct).ConfigureAwait(continueOnCapturedContext: true))) ?? throw ApiException.Decoding(L.T("PDF 数据无法解析"));
                    ct.ThrowIfCancellationRequested();
                    _dispatch(delegate
                    {
                        PdfDocument = doc;
                        // Browses are recorded only for PDF and text, right after the content is
                        // published.
                        RecordDocumentBrowse(pickCode);
                    });
                    break;
                }
            default:
                {
                    // Text decoding always runs on the thread pool, whatever the deferral flag,
                    // since DecodeText may attempt several encodings over the whole buffer.
                    string @string = await Task.Run(() => DecodeText(data), ct).ConfigureAwait(continueOnCapturedContext: true);
                    ct.ThrowIfCancellationRequested();
                    _dispatch(delegate
                    {
                        Text = @string;
                        RecordDocumentBrowse(pickCode);
                    });
                    break;
                }
        }
    }

    internal bool DeferExpensiveOperations => _deferExpensiveOperations;

    /// <summary>
    /// Previews opened through a share id are never recorded; otherwise the record call is
    /// fire-and-forget.
    /// </summary>
    private void RecordDocumentBrowse(string pickCode)
    {
        if (_shareId != null)
        {
            return;
        }
        _ = SafeRecordBrowseAsync(pickCode);
    }

    /// <summary>
    /// Swallows every exception so the discarded task never carries an unobserved fault and a
    /// failed record cannot affect the preview.
    /// </summary>
    private async Task SafeRecordBrowseAsync(string pickCode)
    {
        try
        {
            await _browseRecorder.RecordBrowseAsync(pickCode).ConfigureAwait(continueOnCapturedContext: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// True for OperationCanceledException and its subclasses, and for ApiException only when its
    /// IsCancelled flag is set.
    /// </summary>
    private static bool IsCancellation(Exception ex)
    {
        if (!(ex is OperationCanceledException))
        {
            if (ex is ApiException ex2)
            {
                return ex2.IsCancelled;
            }
            return false;
        }
        return true;
    }

    private static string LocalizedMessage(Exception ex)
    {
        if (ex is ApiException ex2)
        {
            // Prefers the text from PreviewFetchFailure.Explain and falls back to the exception's
            // own localized message when Explain returns null; other exceptions use the raw
            // Message.
            return PreviewFetchFailure.Explain(ex2) ?? ex2.LocalizedMessage;
        }
        return ex.Message;
    }

    private static long? InlineLimit(PreviewKind kind)
    {
        // 83886080 bytes is 80 MiB for images and 209715200 bytes is 200 MiB for PDF and text;
        // every other kind has no limit.
        return kind switch
        {
            PreviewKind.Image => 83886080L, 
            PreviewKind.Pdf => 209715200L, 
            PreviewKind.Text => 209715200L, 
            _ => null, 
        };
    }

    public static string DecodeText(byte[] data)
    {
        if (data.Length == 0)
        {
            return "";
        }
        // A UTF-16 byte order mark (FF FE little-endian, FE FF big-endian) selects that encoding
        // for the bytes after it; if those fail strict decoding, the later attempts still run on
        // the full buffer.
        if (data.Length >= 2 && ((data[0] == byte.MaxValue && data[1] == 254) || (data[0] == 254 && data[1] == 255)))
        {
            Encoding encoding = ((data[0] == byte.MaxValue) ? Encoding.Unicode : Encoding.BigEndianUnicode);
            string? markedText = TryDecode(data.AsSpan(2), encoding);
            if (markedText != null)
            {
                return markedText;
            }
        }
        string? utf8Text = TryDecode(data, StrictUtf8);
        if (utf8Text != null)
        {
            // Strict UTF-8 keeps a leading EF BB BF as U+FEFF in the string, so it is stripped
            // here; bytes EF BB BF 68 69 give "hi".
            return utf8Text.StartsWith('\uFEFF') ? utf8Text[1..] : utf8Text;
        }
        // Reached only when the bytes are not valid UTF-8.
        string? gbText = TryDecode(data, Encoding.GetEncoding("GB18030"));
        if (gbText != null)
        {
            return gbText;
        }
        string? utf16Text = TryDecode(data, Encoding.Unicode);
        if (utf16Text != null)
        {
            return utf16Text;
        }
        // Last resort: the default UTF-8 decoder replaces invalid sequences with U+FFFD, so this
        // call does not throw on bad bytes.
        return Encoding.UTF8.GetString(data);
    }

    private static string? TryDecode(ReadOnlySpan<byte> data, Encoding encoding)
    {
        try
        {
            // Built-in instances such as Encoding.Unicode are read-only, so setting
            // DecoderFallback on them would throw; the writable clone makes any invalid sequence
            // raise DecoderFallbackException, reported as null.
            Encoding obj = (Encoding)encoding.Clone();
            obj.DecoderFallback = DecoderFallback.ExceptionFallback;
            return obj.GetString(data);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }
}
