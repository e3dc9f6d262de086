/*
 * Lists the audio equalizer presets that playback code can select by name.
 */
namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// Audio equalizer presets.
/// </summary>
public enum AudioEQPreset
{
    /// <summary>
    /// Off is pinned to 0 and the rest count up in declared order (Bass 1, Treble 2, Vocal 3), so
    /// inserting a member renumbers every later one.
    /// </summary>
    Off = 0,
    Bass,
    Treble,
    Vocal,
    Cinema,
    Acoustic,
    Classical,
    Dance,
    Deep,
    Electronic,
    HipHop,
    BassBooster,
    TrebleBooster,
    VocalBooster,
    Jazz,
    Latin,
    Loudness,
    Lounge,
    Piano,
    Pop,
    Rnb,
    BassReducer,
    TrebleReducer,
    Rock,
    SmallSpeakers,
    SpokenWord
}
