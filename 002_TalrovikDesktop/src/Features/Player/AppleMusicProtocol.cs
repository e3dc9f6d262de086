/*
 * Maps AudioPlayMode to a stored raw string and back, to a localized label and an icon symbol
 * name, and cycles through modes in a fixed order. It also defines LyricLine, a timestamped lyric
 * row.
 */
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>播放顺序</summary>

public static class AudioPlayModeExtensions
{
    /// <summary>
    /// This order is the cycle Next follows when the mode button is pressed repeatedly.
    /// </summary>
    private static readonly AudioPlayMode[] AllCases =
    [
        AudioPlayMode.ListLoop, AudioPlayMode.ShuffleLoop, AudioPlayMode.SingleLoop,
        AudioPlayMode.Sequential, AudioPlayMode.Shuffle, AudioPlayMode.Single
    ];

    /// <summary>
    /// Unmapped values fall back to "listLoop", so a round trip through FromRawValue turns them
    /// into ListLoop.
    /// </summary>
    public static string RawValue(this AudioPlayMode mode) => mode switch
    {
        AudioPlayMode.ListLoop => "listLoop",
        AudioPlayMode.ShuffleLoop => "shuffleLoop",
        AudioPlayMode.SingleLoop => "singleLoop",
        AudioPlayMode.Sequential => "sequential",
        AudioPlayMode.Shuffle => "shuffle",
        AudioPlayMode.Single => "single",
        _ => "listLoop"
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Any other string, including null, gives null, so
    /// callers must choose their own default.
    /// </summary>
    public static AudioPlayMode? FromRawValue(string raw) => raw switch
    {
        "listLoop" => AudioPlayMode.ListLoop,
        "shuffleLoop" => AudioPlayMode.ShuffleLoop,
        "singleLoop" => AudioPlayMode.SingleLoop,
        "sequential" => AudioPlayMode.Sequential,
        "shuffle" => AudioPlayMode.Shuffle,
        "single" => AudioPlayMode.Single,
        _ => null
    };

    public static string Label(this AudioPlayMode mode) => mode switch
    {
        AudioPlayMode.ListLoop => L.T("列表循环"),
        AudioPlayMode.ShuffleLoop => L.T("随机循环"),
        AudioPlayMode.SingleLoop => L.T("单曲循环"),
        AudioPlayMode.Sequential => L.T("顺序播放"),
        AudioPlayMode.Shuffle => L.T("随机播放"),
        AudioPlayMode.Single => L.T("单曲播放"),
        _ => L.T("列表循环")
    };

    /// <summary>
    /// ShuffleLoop and Shuffle share the "shuffle" symbol, so the icon alone does not tell them
    /// apart.
    /// </summary>
    public static string Symbol(this AudioPlayMode mode) => mode switch
    {
        AudioPlayMode.ListLoop => "repeat",
        AudioPlayMode.ShuffleLoop => "shuffle",
        AudioPlayMode.SingleLoop => "repeat.1",
        AudioPlayMode.Sequential => "arrow.right",
        AudioPlayMode.Shuffle => "shuffle",
        AudioPlayMode.Single => "1.circle",
        _ => "repeat"
    };

    public static bool IsShuffle(this AudioPlayMode mode)
        => mode is AudioPlayMode.ShuffleLoop or AudioPlayMode.Shuffle;

    public static AudioPlayMode Next(this AudioPlayMode mode)
    {
        // An unknown mode is treated as index 0, so its next mode is ShuffleLoop. Wrap-around
        // example: Single is at index 5, and (5 + 1) % 6 = 0 gives ListLoop.
        var index = Array.IndexOf(AllCases, mode);
        if (index < 0) index = 0;
        return AllCases[(index + 1) % AllCases.Length];
    }
}

/// <summary>歌词数据。时间轴上的一行</summary>
public sealed record LyricLine(double Time, string Text);
