using System;
using System.Collections.Generic;
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// The backend-agnostic contract seam for video playback. The player view
/// model drives one of these and only one of these, so the same
/// view model / timeline / progress / controls code runs on every backend
/// (libmpv or FFmpeg).
///
/// A few diagnostic members (PreferSoftwareDecode, HardwareDecodeAvailable,
/// CurrentCacheMapPath, RecentNetwork403, VideoIsHardwareDecoding,
/// BufferedAheadSeconds, ...) carry defaulted interface implementations
/// returning inert values; the backends that have real readings override them.
/// </summary>
public interface IVideoPlayerEngine
{
    // Observation hooks. The ViewModel wires these before Load; an engine
    // fires them on its own thread(s), the ViewModel marshals to the UI thread.
    Action<double>? OnTimeChanged { get; set; }
    Action<double>? OnDurationChanged { get; set; }
    Action<EngineState>? OnStateChanged { get; set; }

    /// <summary>Open <paramref name="url"/> with a start offset; the caller
    /// follows with an explicit Play().</summary>
    void Load(Uri url, IReadOnlyDictionary<string, string>? headers, double startAt);

    void Play();
    void Pause();
    void Seek(double seconds);

    /// <summary>Frame-step while paused: forward = advance 1 frame,
    /// !forward = step back 1 frame.</summary>
    void StepFrame(bool forward);

    /// <summary>Playback rate.</summary>
    float Rate { get; set; }

    /// <summary>Volume 0-1 (1 = full); up to 2 with the audio gain.</summary>
    float Volume { get; set; }

    /// <summary>Titles of the audio tracks, in track order.</summary>
    IReadOnlyList<string> AudioTrackTitles { get; }

    /// <summary>Select the audio track at <paramref name="index"/>.</summary>
    void SelectAudioTrack(int index);

    /// <summary>Apply a 10-band EQ with the given preamp and band gains.</summary>
    void SetEqualizer(bool enabled, float preamp, IReadOnlyList<float> gains);

    /// <summary>Provenance: FFmpeg backend vs libmpv.</summary>
    bool IsFFmpeg { get; }

    /// <summary>Mount the engine's render surface into the player view.
    /// Returns an Avalonia control/visual.</summary>
    object CreateVideoView();

    /// <summary>Tear the engine/visual down.</summary>
    void TearDown();

    /// <summary>Center-crop playback (contain&lt;-&gt;fill).</summary>
    void SetVideoGravity(PlayerVideoGravity gravity);

    /// <summary>Apply the colorfulness/contrast filters; null re-applies the defaults.</summary>
    void SetColorFilters(ColorEQ? filters);

    /// <summary>The video stream's pixel size.</summary>
    PixelSize VideoPixelSize { get; }

    /// <summary>Cumulative bytes received by the network demuxer this session.</summary>
    long NetworkBytesTotal { get; }

    bool DiscIso { get; set; }

    /// <summary>Audio delay in seconds.</summary>
    double AudioDelay { get; set; }

    /// <summary>Cache identity = the file's pickcode.</summary>
    string? CacheKey { get; set; }

    /// <summary>Chapter markers for the scrub/progress bar.</summary>
    IReadOnlyList<EngineChapter> Chapters { get; }

    /// <summary>Buffer-ahead fraction 0..1.</summary>
    double BufferFillRatio { get; }

    /// <summary>Embedded subtitle tracks.</summary>
    IReadOnlyList<EngineSubtitleTrack> EmbeddedSubtitleTracks { get; }

    /// <summary>Embedded TEXT-track cues as timed lines (only fired while a
    /// text track is selected) — rendered by the Avalonia overlay.</summary>
    Action<IReadOnlyList<SubtitleCue>>? OnEmbeddedTextCues { get; set; }

    /// <summary>Select an embedded subtitle track (-1 = off).</summary>
    void SelectEmbeddedSubtitle(int index);

    /// <summary>Re-resolve a FRESH direct link mid-play; called off the UI
    /// thread. Null/empty = keep the current URL.</summary>
    Func<string, string>? OnRequestFreshUrl { get; set; }

    /// <summary>Re-inject the now-current cookie into the stream's request
    /// headers after a fresh direct link has been resolved.</summary>
    void UpdateStreamCookie(string? cookie);

    /// <summary>Fires when decoding cannot keep up on the current backend.</summary>
    Action? OnDecodeOverloaded { get; set; }

    /// <summary>The decode preference; takes effect on the next Load.
    /// No-ops on a backend that has no alternate backend.</summary>
    bool PreferSoftwareDecode { get => false; set { } }

    /// <summary>
    /// These defaults are reachable only through an IVideoPlayerEngine reference. A backend
    /// replaces one only by declaring a public member with the same name and type; otherwise
    /// callers read the inert value here.
    /// </summary>
    bool HardwareDecodeAvailable => false;

    /// <summary>
    /// Both this and HardwareDecodeAvailable default to false, so on the default a caller cannot
    /// tell an unprobed backend from one with no hardware decode.
    /// </summary>
    bool HardwareDecodeAvailabilityKnown => false;

    /// <summary>
    /// Defaults to false, so a backend without an override always reports software decoding.
    /// </summary>
    bool VideoIsHardwareDecoding => false;

    bool GpuDirectPresentActive => false;

    /// <summary>
    /// Null on the default, so callers must cope with no cache map path.
    /// </summary>
    string? CurrentCacheMapPath => null;

    /// <summary>
    /// The default 0 reads the same as an empty buffer; BufferFillRatio has no default, so every
    /// backend must supply it.
    /// </summary>
    double BufferedAheadSeconds => 0;

    /// <summary>
    /// Defaults to false, so a backend without an override never reports a 403.
    /// </summary>
    bool RecentNetwork403 => false;
}
