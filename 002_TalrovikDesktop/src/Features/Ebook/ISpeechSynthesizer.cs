/*
 * Declares the speech contract. It covers picking a voice by identifier or language, then
 * starting, pausing, resuming or stopping an utterance. Callers watch progress through range and
 * finish events, and a separate interface signals changes to the voice list.
 */
using System;
using System.Collections.Generic;

namespace Talrovik.Desktop.Features.Ebook;

public interface ISpeechSynthesizer
{
    IReadOnlyList<EbookSpeechVoice> AvailableVoices { get; }
    EbookSpeechVoice? VoiceByIdentifier(string identifier);
    EbookSpeechVoice? VoiceByLanguage(string language);

    bool Speak(EbookSpeechUtterance utterance);
    void Pause();
    void ContinueSpeaking();
    void StopSpeaking();

    event EventHandler<EbookSpeechRangeEventArgs>? WillSpeakRange;
    event EventHandler<EbookSpeechFinishedEventArgs>? DidFinish;
}

public interface ISpeechVoiceCatalogNotifier
{
    event EventHandler? VoicesChanged;
}
