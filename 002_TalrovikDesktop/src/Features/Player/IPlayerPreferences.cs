/*
 * Declares the get/set pairs through which the playback view models read and persist player
 * settings: audio gain, volume, equalizer preset and custom gains, color EQ, per-folder intro and
 * outro skip seconds, subtitle encoding and style, play mode and bottom progress. Nullable getters
 * such as GetAudioGain and GetColorEq can report that no value is stored.
 */
using Zalbelor.Net.Video;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Persistence surface the playback VMs need.
/// </summary>
public interface IPlayerPreferences
{
    double? GetAudioGain();
    void SetAudioGain(double gain);

    double? GetVolume();
    void SetVolume(double volume);

    string GetEqPresetRaw();
    void SetEqPresetRaw(string raw);

    IReadOnlyList<double> GetEqCustomGains();
    void SetEqCustomGains(IReadOnlyList<double> gains);
    void ClearEqCustomGains();

    ColorEQ? GetColorEq();
    void SetColorEq(ColorEQ eq);

    int GetSkipIntro(string folderId);
    void SetSkipIntro(string folderId, int seconds);

    int GetSkipOutro(string folderId);
    void SetSkipOutro(string folderId, int seconds);

    string? GetSubtitleEncoding();
    string GetSubtitleEncodingRaw();
    void SetSubtitleEncoding(string value);

    SubtitleStyleSettings GetSubtitleStyle();
    void SetSubtitleStyle(SubtitleStyleSettings settings);

    string GetPlayModeRaw();
    void SetPlayModeRaw(string raw);

    bool GetBottomProgress();
    void SetBottomProgress(bool enabled);

    /// <summary>
    /// Because of these default bodies, an implementation that does not override them reports
    /// software decoding as off and ignores any call that sets it.
    /// </summary>
    bool GetSoftwareDecode() => false;
    void SetSoftwareDecode(bool enabled) { }
}
