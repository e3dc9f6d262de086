/*
 * Defines the states a player engine reports, the public engine contract, and an internal audio
 * session contract. The engine contract pushes time and duration as doubles and state changes
 * through settable callbacks. Session calls that do work mostly return an int, while LastError
 * returns a string. Several members on both interfaces carry default bodies, so implementers may
 * leave them out.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Player;

public abstract record AudioEngineState
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so the state set is closed to
    /// these seven cases.
    /// </summary>
    private AudioEngineState() { }

    /// <summary>
    /// The field-less states expose a shared Instance; record equality already makes any two of the
    /// same type equal.
    /// </summary>
    public sealed record Idle : AudioEngineState
    {
        public static readonly Idle Instance = new();
    }
    public sealed record Loading : AudioEngineState
    {
        public static readonly Loading Instance = new();
    }
    public sealed record Playing : AudioEngineState
    {
        public static readonly Playing Instance = new();
    }
    public sealed record Paused : AudioEngineState
    {
        public static readonly Paused Instance = new();
    }
    public sealed record Buffering : AudioEngineState
    {
        public static readonly Buffering Instance = new();
    }
    public sealed record Ended : AudioEngineState
    {
        public static readonly Ended Instance = new();
    }
    /// <summary>
    /// Failed carries a message, so two Failed values are equal only when their messages match.
    /// </summary>
    public sealed record Failed(string Message) : AudioEngineState;
}

public interface IAudioPlayerEngine
{
    Action<double>? OnTimeChanged { get; set; }
    Action<double>? OnDurationChanged { get; set; }
    Action<AudioEngineState>? OnStateChanged { get; set; }

    float Rate { get; set; }
    float Volume { get; set; }

    void Load(Uri url, IReadOnlyDictionary<string, string> headers, double startAt);
    void Play();
    void Pause();
    void Seek(double seconds);
    void SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains);
    void TearDown();

    /// <summary>
    /// By default the getter returns false and the setter discards the value.
    /// </summary>
    bool DiscIso { get => false; set { } }

    bool RecentNetwork403 => false;
}

internal interface IFFCoreAudioSession : IDisposable
{
    int Open(string url, string userAgent, string cookie, string referer, double startAt);
    double DurationSec();
    bool HasAudio();
    int AudioOutStart();
    void AudioOutStop();
    void AudioOutPause(bool paused);
    void AudioOutSetVolume(float volume);
    bool AudioOutStarved();
    double AudioClockSec();
    int SetRate(float rate);

    int SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains);

    int Seek(double seconds);
    void CloseMedia();
    string LastError();

    bool DiscIso { get => false; set { } }

    void MuteForTeardown() { }

    /// <summary>
    /// The default runs the synchronous MuteForTeardown and returns an already completed task.
    /// </summary>
    Task MuteForTeardownAsync() { MuteForTeardown(); return Task.CompletedTask; }

    void DetachIo() { }

    double AudioBufferedSec() => 0;

    bool Net403Seen() => false;

    /// <summary>
    /// The default writes nothing into either array and reports zero entries.
    /// </summary>
    int TakeAudioRateSwitches(double[] clocks, float[] rates) => 0;

    void AudioClockReset(double basePts) { }
}
