/*
 * Builds a track's display title from its channel layout, language code and name, joining the
 * non-empty pieces with a full-width colon, and can localize a title composed that way. Compose
 * calls ChannelLayoutDisplay and LanguageDisplay and drops placeholder names.
 * LocalizedDisplayTitle splits a stored title on the same separator and maps each recognised
 * Chinese piece through L.T or L.F, leaving unknown pieces unchanged.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>计算 HLS 音轨的展示标题。</summary>
internal static class AudioTrackLabel {
    /// <summary>用声道布局 + 语言 + 音轨名 组合出音轨标题。</summary>
    internal static string Compose(string channelLayout, int channelCount, string language, string name) {
        var layout = ChannelLayoutDisplay(channelLayout, channelCount);
        var lang = LanguageDisplay(language);
        var title = (name ?? "").Trim();
        // HLS audioName 常为占位(track/audio/...),不当真名而丢弃。
        if (IsPlaceholderName(title)) {
            title = "";
        }
        // Pieces keep the order layout, language, name, and empty ones are skipped so no separator
        // is doubled. For example, ("stereo", 2, "eng", "Audio 1") keeps the layout and language
        // pieces, while the name becomes "audio1" and is dropped as a placeholder.
        var parts = new List<string>(3);
        foreach (var p in new[] { layout, lang, title }) {
            if (p.Length > 0) {
                parts.Add(p);
            }
        }
        return parts.Count > 0 ? string.Join("：", parts) : "";
    }

    /// <summary>名称是否为流里的占位(真名为空或 track/audio/音轨)。</summary>
    private static bool IsPlaceholderName(string value) {
        // Spaces are removed and the text lower-cased, so "Track 2" is checked as "track2".
        var key = value.Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
        if (key.Length == 0 || key is "audio" or "track" or "音轨") {
            return true;
        }
        foreach (var prefix in new[] { "audio", "track", "音轨", "音频" }) {
            // The rest after the prefix must be digits only: "track2" matches, "trackA" does not.
            // The rest is empty for a bare prefix, and that also matches.
            if (key.StartsWith(prefix, StringComparison.Ordinal) && key[prefix.Length..].All(char.IsDigit)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>解析 ffmpeg 声道布局的中文展示: mono → 单声道 / stereo → 立体声 / "5.1(side)"→"5.1环绕声" / 含空格的布局 → 声道数.</summary>
    internal static string ChannelLayoutDisplay(string raw, int channelCount) {
        var key = (raw ?? "").Trim().ToLowerInvariant();
        if (key.Length == 0) {
            // 缺声道布局(最小音轨信息): 用声道数兜底
            return channelCount > 0 ? L.F("{0}声道", channelCount.ToString(CultureInfo.InvariantCulture)) : "";
        }
        // A bracketed qualifier is cut off, so "5.1(side)" becomes "5.1" and reaches the last arm
        // as "5.1" plus 环绕声.
        var bracket = key.IndexOf('(', StringComparison.Ordinal);
        var layout = bracket >= 0 ? key[..bracket] : key;
        return layout switch {
            "mono" => L.T("单声道"),
            "stereo" => L.T("立体声"),
            _ when layout.Contains(' ', StringComparison.Ordinal) =>
                channelCount > 0 ? L.F("{0}声道", channelCount.ToString(CultureInfo.InvariantCulture)) : "",
            _ => L.F("{0}环绕声", layout),
        };
    }

    /// <summary>语言码的中文展示: chi/zho/zh.. → 中文 / eng/en → 英文 / 未知 → 其他.</summary>
    internal static string LanguageDisplay(string raw) {
        var names = VideoLanguageCatalog.Names(raw);
        // Only the first catalog name is used. An empty list or a null first entry falls back to
        // 其他.
        return L.T((names.Count > 0 ? names[0] : null) ?? "其他");
    }

    /// <summary>把已组合好的标题(仅中文)整体本地化: 按组件翻译语言/声道部分.</summary>
    internal static string LocalizedDisplayTitle(string raw) {
        // The split makes at most three pieces, so any further separators stay inside the last
        // piece.
        var parts = raw.Split('：', 3);
        return parts.Length <= 1 ? LocalizedComponent(raw) : string.Join(L.T("："), parts.Select(LocalizedComponent));
    }

    /// <summary>
    /// Input must match exactly. Both 其它 and 其他 map to 其他, and both 英文 and 英语 map to 英语. A 环绕声
    /// suffix keeps its prefix as text, so "5.1环绕声" passes "5.1". A 声道 suffix counts only when its
    /// prefix parses as an integer, so "6声道" is rebuilt while "多声道" is returned as is.
    /// </summary>
    private static string LocalizedComponent(string raw) => raw switch {
        "单声道" => L.T("单声道"), "立体声" => L.T("立体声"), "其它" or "其他" => L.T("其他"), "中文" => L.T("中文"),
        "英文" or "英语" => L.T("英语"), "日文" => L.T("日文"),
        "韩文" => L.T("韩文"), "法文" => L.T("法文"),
        "德文" => L.T("德文"), "西班牙文" => L.T("西班牙文"), "俄文" => L.T("俄文"),
        "意大利文" => L.T("意大利文"), "葡萄牙文" => L.T("葡萄牙文"), "泰文" => L.T("泰文"),
        "越南文" => L.T("越南文"),
        "捷克语" or "丹麦语" or "芬兰语" or "波兰语" or "挪威语" or "阿拉伯语" or "匈牙利语" => L.T(raw),
        "荷兰语" or "瑞典语" or "希腊语" or "印地语" or "印尼语" or "马来语" or "土耳其语" or "希伯来语" => L.T(raw),
        "乌克兰语" or "罗马尼亚语" or "保加利亚语" or "克罗地亚语" or "斯洛伐克语" or "斯洛文尼亚语" => L.T(raw),
        "波斯语" or "巴斯克语" or "泰米尔语" or "泰卢固语" or "塞尔维亚语" or "加泰罗尼亚语" => L.T(raw),
        "孟加拉语" or "乌尔都语" or "菲律宾语" or "加利西亚语" or "爱沙尼亚语" => L.T(raw),
        "冰岛语" or "蒙古语" or "立陶宛语" or "马其顿语" or "拉脱维亚语" => L.T(raw),
        _ when raw.EndsWith("环绕声", StringComparison.Ordinal) => L.F("{0}环绕声", raw[..^3]),
        _ when raw.EndsWith("声道", StringComparison.Ordinal) && int.TryParse(raw[..^2], out var channels)
            => L.F("{0}声道", channels.ToString(CultureInfo.InvariantCulture)),
        _ => raw,
    };
}
