/*
 * Speaks one utterance through a SAPI voice created on a dedicated background STA thread. TryStart
 * waits, up to a timeout, for that thread to report whether the voice was created, and then
 * returns the job while the thread picks a voice, sets the rate and speaks synchronously. Other
 * threads pause, resume or stop speech through the voice reference shared under _gate. The
 * _terminated flag lets only the first of Terminate or the end of Run act, so Finished is raised
 * at most once and never after Terminate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// In-process SAPI backend for one-shot page speaks. Each job runs on its own STA thread with its
/// own <c>SAPI.SpVoice</c>.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class InProcSapiSpeechJob : ISpeechJob
{
    private readonly object _gate = new();
    private object? _voice;
    private int _terminated;

    private InProcSapiSpeechJob()
    {
    }

    /// <summary>
    /// Returns null when not running on Windows, or when SAPI initialisation fails or does not
    /// respond in time.
    /// </summary>
    public static ISpeechJob? TryStart(
        EbookSpeechUtterance utterance,
        TimeSpan? initTimeout = null)
    {
        ArgumentNullException.ThrowIfNull(utterance);
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var job = new InProcSapiSpeechJob();
        var started = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() => job.Run(utterance, started))
        {
            IsBackground = true,
            Name = "talrovik-sapi-oneshot",
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        // A timeout and a false result from failed COM setup in Run both give null; the default
        // wait is five seconds.
        if (!started.Task.Wait(initTimeout ?? TimeSpan.FromSeconds(5)) || !started.Task.Result)
        {
            return null;
        }

        return job;
    }

    public event EventHandler<bool>? Finished;

    public void Suspend() => Invoke(voice => voice.Pause());

    public void ResumeSpeaking() => Invoke(voice => voice.Resume());

    public void Terminate()
    {
        // The first caller sets the flag, which also stops Run from raising Finished afterwards.
        if (Interlocked.Exchange(ref _terminated, 1) != 0)
        {
            return;
        }

        // Flags 3 make SAPI purge queued and current speech.
        Invoke(static voice => voice.Speak(string.Empty, 3)); // SPF_ASYNC | SPF_PURGEBEFORESPEAK
    }

    /// <summary>
    /// Reads the voice under the lock and does nothing before Run has published it; exceptions from
    /// the COM call are discarded.
    /// </summary>
    private void Invoke(Action<dynamic> action)
    {
        object? voice;
        lock (_gate)
        {
            voice = _voice;
        }

        if (voice is null)
        {
            return;
        }

        try
        {
            action(voice);
        }
        catch (Exception)
        {
        }
    }

    private void Run(
        EbookSpeechUtterance utterance,
        TaskCompletionSource<bool> started)
    {
        object voice;
        var sapiTokensById = new Dictionary<string, object>(StringComparer.Ordinal);
        IReadOnlyList<EbookSpeechVoice> installedVoices;
        try
        {
            var voiceType = Type.GetTypeFromProgID("SAPI.SpVoice", throwOnError: true)!;
            voice = Activator.CreateInstance(voiceType)!;
            installedVoices = InProcSapiHostChannel.LoadVoiceTokens(sapiTokensById);
        }
        catch (Exception)
        {
            started.TrySetResult(false);
            return;
        }

        // Published before started is signalled, so once TryStart returns the job, Suspend,
        // ResumeSpeaking and Terminate can reach the voice.
        lock (_gate)
        {
            _voice = voice;
        }

        started.TrySetResult(true);

        var success = false;
        try
        {
            var selectedVoiceIdentifier = SapiVoiceCatalog.Pick(
                installedVoices,
                utterance.Voice?.Identifier,
                utterance.Language);
            // If no voice is picked or its token is not in the loaded set, the SAPI default voice
            // stays.
            if (selectedVoiceIdentifier is not null
                && sapiTokensById.TryGetValue(selectedVoiceIdentifier, out var selectedToken))
            {
                ((dynamic)voice).Voice = selectedToken;
            }

            // SAPI rate steps run from -10 to 10, each worth 20 words per minute here: 1.5x is
            // 270, (270 - 180) / 20 = 4.5, which Math.Round takes to the even 4; 3x gives 18 and
            // is clamped to 10.
            var rateStep = (int)Math.Round(
                (utterance.LegacyWordsPerMinute - 180f) / 20d);
            ((dynamic)voice).Rate = Math.Clamp(rateStep, -10, 10);
            ((dynamic)voice).Speak(utterance.Text, 16); // SPF_IS_NOT_XML, synchronous
            success = true;
        }
        catch (Exception)
        {
            success = false;
        }

        // Skipped when Terminate already ran; otherwise the flag is set so a later Terminate just
        // returns, and Finished runs on this STA thread.
        if (Interlocked.Exchange(ref _terminated, 1) == 0)
        {
            Finished?.Invoke(this, success);
        }
    }
}
