/*
 * Declares the pieces of a line-based speech host link. These are the kinds of host event, a
 * channel that sends command lines and reports received lines and closure, and a stoppable speech
 * job created by a launcher delegate.
 */
using System;

namespace Talrovik.Desktop.Features.Ebook;

public enum SapiHostEventKind { Voice, VoicesEnd, Progress, Done }

public interface ISapiHostChannel : IDisposable
{
    bool Send(string commandLine);
    event EventHandler<string>? LineReceived;
    event EventHandler? ChannelClosed;
}

public interface ISpeechJob
{
    void Suspend();
    void ResumeSpeaking();
    void Terminate();
    event EventHandler<bool>? Finished;
}

public delegate ISpeechJob SpeechJobLauncher(EbookSpeechUtterance utterance);
