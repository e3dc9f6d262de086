/*
 * Provides the fixed data for a 10-band equalizer: band labels and centre frequencies, preset
 * names, and a gain table for each preset. Gains returns a copy of a preset's ten dB values.
 */
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>10段EQ，每段±12dB</summary>
public static class AudioEqualizer
{
    /// <summary>
    /// Every preset table below stays inside this range; its values run from -6 to 8.
    /// </summary>
    public const float GainMin = -12f, GainMax = 12f; // 每段范围

    /// <summary>
    /// Index i here matches index i in BandFrequencies and the i-th gain of every preset.
    /// </summary>
    public static readonly IReadOnlyList<string> BandLabels = ["31", "63", "125", "250", "500", "1k", "2k", "4k", "8k", "16k"];

    public static readonly IReadOnlyList<float> BandFrequencies =
        [31f, 63f, 125f, 250f, 500f, 1000f, 2000f, 4000f, 8000f, 16000f];

    /// <summary>
    /// This list has 25 names but Presets has 24 tables. "自定义" has no table, so Gains returns null
    /// for it.
    /// </summary>
    public static readonly IReadOnlyList<string> PresetNames =
    [
        "无", "流行", "舞曲", "蓝调", "古典", "爵士",
        "慢歌", "电音", "摇滚", "乡村", "ACG", "低音",
        "超重低音", "低音&高音", "扬声器", "现场", "中音", "柔和",
        "柔和低音", "柔和高音", "重金属", "国风", "民谣", "说唱", "自定义"
    ];

    /// <summary>
    /// The ordinal comparer means a preset name must match a key exactly.
    /// </summary>
    private static readonly Dictionary<string, float[]> Presets = new(StringComparer.Ordinal)
    {
        ["无"] = new float[10],
        ["流行"] = [-1, 1, 3, 4, 4, 2, 0, -1, -1, -1],
        ["舞曲"] = [0, 4, 8, -3, -2, 1, 2, 1, 1, 0],
        ["蓝调"] = [3, 1, 0, 2, 3, 2, 1, 2, 3, 4],
        ["古典"] = [0, 0, 0, 0, 0, 0, -4, -4, -4, -6],
        ["爵士"] = [0, 0, 1, 3, 3, 0, 1, 2, 3, 3],
        ["慢歌"] = [3, 3, 1, 0, -1, -1, 0, 1, 2, 3],
        ["电音"] = [5, 4, 0, -3, -2, 0, 3, 4, 5, 5],
        ["摇滚"] = [5, 3, -1, -2, 1, 2, 3, 4, 4, 4],
        ["乡村"] = [2, 3, 1, 0, 1, 2, 2, 1, 1, 2],
        ["ACG"] = [2, 1, 0, 1, 2, 2, 3, 3, 2, 1],
        ["低音"] = [6, 5, 4, 2, 0, 0, 0, 0, 0, 0],
        ["超重低音"] = [8, 7, 6, 3, 1, 0, 0, 0, 0, 0],
        ["低音&高音"] = [5, 4, 1, 0, -1, 0, 1, 3, 5, 6],
        ["扬声器"] = [3, 2, 0, 0, 0, 0, 1, 2, 3, 2],
        ["现场"] = [-2, 0, 1, 2, 2, 2, 2, 1, 1, 0],
        ["中音"] = [-2, -1, 0, 2, 3, 3, 2, 0, -1, -2],
        ["柔和"] = [2, 1, 0, -1, 0, 1, 2, 3, 2, 1],
        ["柔和低音"] = [5, 4, 2, 0, 0, 1, 1, 2, 2, 1],
        ["柔和高音"] = [1, 1, 0, 0, 1, 2, 3, 4, 4, 3],
        ["重金属"] = [5, 4, 2, 0, -2, 1, 3, 4, 4, 3],
        ["国风"] = [1, 1, 2, 2, 1, 0, 1, 2, 2, 1],
        ["民谣"] = [1, 2, 2, 1, 0, 1, 2, 2, 1, 1],
        ["说唱"] = [5, 4, 2, 1, 2, 2, 1, 0, 1, 2],
    };

    /// <summary>
    /// Each read builds a new zeroed array, so no caller shares or alters another's flat gains.
    /// </summary>
    public static IReadOnlyList<float> Flat => new float[10];

    /// <summary>预设名保持中文常量，只在显示层翻译</summary>
    public static string PresetDisplayName(string preset) => L.T(preset);

    /// <summary>返回预设增益的副本；未知预设返回 null</summary>
    public static IReadOnlyList<float>? Gains(string preset)
    {
        // The clone means changing the returned values leaves the stored preset unchanged. A null
        // name throws from TryGetValue.
        return Presets.TryGetValue(preset, out var gains) ? (float[])gains.Clone() : null;
    }
}
