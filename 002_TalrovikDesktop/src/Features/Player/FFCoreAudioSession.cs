/*
 * Wraps one native FFCore handle for an audio session and forwards most calls one-to-one. Its own
 * state is a teardown mute flag. Once MuteForTeardownAsync runs, AudioOutStart returns 0 without
 * starting and AudioOutPause(false) is ignored, so a late unpause or start cannot make the old
 * output audible again. The mute pause runs once on the thread pool, and every call returns that
 * same task. Open makes sure native logging is redirected before opening.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zalbelor.Net.Player.Native;
using Talrovik.Desktop.Platform;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// <see cref="FFCoreAudioPlayerEngine"/> 的 FFCore 生产会话：每段节目一份。典型序列：Open → AudioOutStart/Stop → Seek；
/// 可选 SetEqualizer/AudioOutSetVolume；收尾 MuteForTeardown → DetachIo → CloseMedia → Dispose。
/// </summary>
/// <seealso cref="FFCoreAudioPlayerEngine"/>
internal sealed class FFCoreAudioSession : IFFCoreAudioSession, IDisposable
{
    /// <summary>底层核 handle（<see cref="FFCoreHandle"/>）。</summary>
    private readonly FFCoreHandle _handle;
    /// <summary>
    /// Volatile because the flag is set in MuteForTeardownAsync and read by AudioOutStart and
    /// AudioOutPause, possibly on other threads.
    /// </summary>
    private volatile bool _teardownMuted;
    /// <summary>
    /// Created on the first mute request and returned to every caller.
    /// </summary>
    private Task? _teardownMuteTask;
    /// <summary>
    /// Guards the one-time creation of _teardownMuteTask.
    /// </summary>
    private readonly object _teardownMuteGate = new();

    private FFCoreAudioSession(FFCoreHandle handle)
    {
        _handle = handle;
    }

    /// <summary>建一条会话。</summary>
    public static FFCoreAudioSession Create() => new(FFCoreHandle.Create());

    /// <inheritdoc />
    public bool DiscIso { get; set; }

    /// <inheritdoc />
    /// <remarks>不要求 Cookie（needsCookie=false）；UA/Cookie/Referer 经 <c>Open</c> 传入。</remarks>
    public int Open(string url, string userAgent, string cookie, string referer, double startAt)
    {
        // Redirects native logging at most once per process, before the first open.
        FFCoreNativeLog.EnsureRedirected();
        return _handle.Open(url, userAgent, cookie, referer, startAt,
            false, DiscIso, null,
            0, 0, 0, 0, false, 0, false, false, DiscIso);
    }

    /// <inheritdoc />
    public double DurationSec() => _handle.DurationSec();

    /// <inheritdoc />
    public bool HasAudio() => _handle.HasAudio();

    /// <summary>
    /// 退场静音：暂停旧输出，此后 <c>AudioOutPause(false)</c> 与 <c>AudioOutStart</c> 不再恢复输出。
    /// </summary>
    public void MuteForTeardown() => _ = MuteForTeardownAsync();

    /// <summary>
    /// <see cref="MuteForTeardown"/> 的可观测形式；重复调用返回同一任务。
    /// </summary>
    public Task MuteForTeardownAsync()
    {
        // The flag is set before the lock, so start and unpause are blocked even while the pause
        // task is still pending.
        _teardownMuted = true;
        lock (_teardownMuteGate)
        {
            // ??= makes only the first call create the task.
            return _teardownMuteTask ??= Task.Run(() =>
            {
                try
                {
                    // Errors are swallowed so the returned task always completes successfully.
                    _handle.AudioOutPause(true);
                }
                catch
                {
                    // 旧输出可能已被关闭；Dispose 继续负责释放。
                }
            });
        }
    }

    /// <summary>
    /// 分离 IO 供应；旧版 native 不含此导出时忽略。
    /// </summary>
    public void DetachIo()
    {
        try
        {
            // EntryPointNotFoundException is ignored; closing and disposing still proceed.
            _handle.DetachIo();
        }
        catch (EntryPointNotFoundException)
        {
            // 旧 native 不含此符号：退化为直接关闭/Dispose。
        }
    }

    public int AudioOutStart()
    {
        // Reports success, so the caller carries on as if output had started.
        if (_teardownMuted)
            return 0; // 退场静音后不再发车。
        return _handle.AudioOutStart();
    }

    /// <inheritdoc />
    public void AudioOutStop() => _handle.AudioOutStop();

    /// <inheritdoc />
    public void AudioOutPause(bool paused)
    {
        // Pause(true) always passes through; only unpausing is blocked after teardown mute.
        if (!paused && _teardownMuted)
            return; // pause(false) 不能解除退场静音
        _handle.AudioOutPause(paused);
    }


    /// <inheritdoc />
    public void AudioOutSetVolume(float volume) => _handle.AudioOutSetVolume(volume);

    /// <inheritdoc />
    public bool AudioOutStarved() => _handle.AudioOutStarved();

    /// <inheritdoc />
    public double AudioClockSec() => _handle.AudioClockSec();

    /// <inheritdoc />
    public double AudioBufferedSec() => _handle.AudioBufferedSec();

    /// <inheritdoc />
    public bool Net403Seen() => _handle.Net403Seen();

    /// <summary>
    /// Fills the arrays with pending switch points and returns how many were written.
    /// </summary>
    public int TakeAudioRateSwitches(double[] clocks, float[] rates) =>
        _handle.AudioOutTakeRateSwitches(clocks, rates);

    /// <summary>
    /// Returns the native result code; the engine treats 0 as success.
    /// </summary>
    public int SetRate(float rate) => _handle.SetRate(rate);
    /// <inheritdoc />
    public int SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains)
    {
        // 原生接口要连续数组；调用方已传 float[] 时直接使用。
        float[] gainArray = gains as float[] ?? [.. gains];
        // A float[] is passed as is; any other list is copied into a new array.
        return _handle.SetEqualizer(enabled, preamp, gainArray);
    }

    /// <inheritdoc />
    public int Seek(double seconds) => _handle.SeekPrecise(seconds);

    /// <inheritdoc />
    public void AudioClockReset(double basePts) => _handle.AudioClockReset(basePts);

    /// <inheritdoc />
    public void CloseMedia() => _handle.CloseMedia();

    /// <inheritdoc />
    public string LastError() => _handle.LastError();

    /// <inheritdoc />
    public void Dispose() => _handle.Dispose();
}
