/*
 * Speaks ebook text through a separate SAPI host process that exchanges text lines with this
 * class. The constructor subscribes to incoming lines before asking for the voice list. VOICE
 * lines gather under a lock until VOICES-END publishes them on the UI thread. Each Speak call tags
 * its line with a fresh sequence number. Status lines are checked against that number on the UI
 * thread, so lines from older or stopped utterances do nothing. Dispose unsubscribes, sends EXIT
 * and disposes the channel.
 */
using System.Globalization;
using System.Text;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// Windows SAPI synthesizer over one resident host channel (<see cref="SapiSpeechHostChannel"/>): VOICES
/// fills the voice list, each utterance goes out as one numbered SPEAK line, PROGRESS raises
/// WillSpeakRange over the whole text and DONE raises DidFinish. Only Windows builds it; elsewhere the
/// reader uses <see cref="ProcessSpeechSynthesizer"/>.
/// </summary>
public sealed class SapiPersistentSynthesizer : ISpeechSynthesizer, ISpeechVoiceCatalogNotifier, IDisposable
{
    private readonly ISapiHostChannel _channel;
    private readonly Action<Action> _postToUi;
    /// <summary>
    /// Voices gathered from VOICE lines until VOICES-END arrives, guarded by a lock on the list
    /// itself.
    /// </summary>
    private readonly List<EbookSpeechVoice> _pendingVoices = [];
    private IReadOnlyList<EbookSpeechVoice> _voices = [];
    private EbookSpeechUtterance? _current;
    /// <summary>
    /// Incremented by each Speak call. Only status lines carrying the latest value are acted on.
    /// </summary>
    private int _sequence;

    public SapiPersistentSynthesizer(ISapiHostChannel channel, Action<Action> postToUi)
    {
        _channel = channel;
        _postToUi = postToUi;
        // Subscribed before the request is sent, so the reply lines reach OnLine.
        _channel.LineReceived += OnLine;
        _channel.Send("VOICES");
    }

    public IReadOnlyList<EbookSpeechVoice> AvailableVoices => _voices;
    public event EventHandler<EbookSpeechRangeEventArgs>? WillSpeakRange;
    public event EventHandler<EbookSpeechFinishedEventArgs>? DidFinish;
    public event EventHandler? VoicesChanged;

    public EbookSpeechVoice? VoiceByIdentifier(string identifier) => _voices.FirstOrDefault(v => v.Identifier == identifier);

    public EbookSpeechVoice? VoiceByLanguage(string language) =>
        SapiVoiceCatalog.Pick(_voices.Where(v => v.Language.StartsWith(language.Split('-')[0], StringComparison.OrdinalIgnoreCase)).ToList(), null, language)
            is { } id ? VoiceByIdentifier(id) : null;

    public bool Speak(EbookSpeechUtterance utterance)
    {
        // Same rate steps as the in-process job: 20 words per minute a step around 180, within ±10.
        var rate = Math.Clamp((int)Math.Round((utterance.LegacyWordsPerMinute - 180f) / 20d), -10, 10);
        var seq = ++_sequence;
        _current = utterance;
        // A tab-separated header uses "-" when no voice is set. The text follows as Base64 of its
        // UTF-8 bytes, so tabs or newlines in it cannot split the line.
        var line = FormattableString.Invariant($"SPEAK {seq}\t{rate}\t{utterance.Voice?.Identifier ?? "-"}\t")
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(utterance.Text));
        // If the send fails, the utterance is forgotten and false is returned.
        if (_channel.Send(line)) return true;
        _current = null;
        return false;
    }

    public void Pause() => _channel.Send("PAUSE");
    public void ContinueSpeaking() => _channel.Send("RESUME");

    public void StopSpeaking()
    {
        // Cleared before STOP is sent, so any later PROGRESS or DONE for that utterance is
        // ignored.
        _current = null;
        _channel.Send("STOP");
    }

    private void OnLine(object? sender, string line)
    {
        // Fields are split on tabs, and the first field is split on spaces into the command and
        // its argument.
        var cols = line.Split('\t');
        var head = cols[0].Split(' ');
        switch (head[0])
        {
            case "VOICE" when head.Length > 1 && cols.Length >= 3:
                lock (_pendingVoices) _pendingVoices.Add(new EbookSpeechVoice(head[1], cols[1], cols[2]));
                break;
            case "VOICES-END":
                lock (_pendingVoices)
                {
                    var voices = _pendingVoices.ToList();
                    _pendingVoices.Clear();
                    _postToUi(() => { _voices = voices; VoicesChanged?.Invoke(this, EventArgs.Empty); });
                }
                break;
            case "PROGRESS" or "DONE" when head.Length > 1 && int.TryParse(head[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seq):
                var done = head[0] == "DONE";
                // DONE reports success only when its second field is "1".
                var ok = done && cols.Length > 1 && cols[1] == "1";
                _postToUi(() =>
                {
                    // Lines of a replaced or stopped sentence are ignored.
                    if (seq != _sequence || _current is not { } u) return;
                    if (!done) WillSpeakRange?.Invoke(this, new EbookSpeechRangeEventArgs(u, new EbookTextRange(0, u.Text.Length)));
                    else
                    {
                        // Cleared before DidFinish is raised, so a handler that calls Speak is not
                        // undone afterwards.
                        _current = null;
                        DidFinish?.Invoke(this, new EbookSpeechFinishedEventArgs(u, ok));
                    }
                });
                break;
        }
    }

    public void Dispose()
    {
        _channel.LineReceived -= OnLine;
        _channel.Send("EXIT");
        _channel.Dispose();
    }
}
