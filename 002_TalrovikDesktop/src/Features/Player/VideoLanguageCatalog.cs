/*
 * Maps free-form track text to Chinese language names by checking it against a fixed table of
 * rules, each holding codes, whole words and substring phrases. Names lowercases the input and
 * splits it on whitespace and punctuation into a token set, then walks the rules in table order.
 * As a result, the output lists languages in table order, not input order. Two-letter codes need
 * extra context from IsLanguageCodeToken before they count, which keeps short common words from
 * being read as languages.
 */
namespace Talrovik.Desktop.Features.Player;

internal static class VideoLanguageCatalog
{
    internal static IReadOnlyList<string> Names(string? raw)
    {
        var text = (raw ?? "").Trim().ToLowerInvariant();
        if (text.Length == 0)
            return Array.Empty<string>();
        // The tokens form a set, so codes and words match only whole tokens: "english" matches,
        // but "englishsdh" does not.
        var tokens = text.Split(Separators, StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
        var names = new List<string>();
        foreach (var rule in Rules)
        {
            // Phrases are searched in the whole lowercased text, so "chs" or "brazil" match inside
            // longer tokens, and Chinese phrases match with no separators around them.
            var matched = rule.Codes.Any(code => tokens.Contains(code) && IsLanguageCodeToken(text, code)) ||
                          rule.Words.Any(tokens.Contains) ||
                          rule.Phrases.Any(text.Contains);
            if (matched && !names.Contains(rule.Name, StringComparer.Ordinal))
                names.Add(rule.Name);
        }
        return names;
    }

    /// <summary>
    /// Codes of three or more letters always pass. A two-letter code passes only if it is the whole
    /// text, starts the text before a hyphen, or follows an opening bracket or underscore
    /// somewhere. For example, "en" passes in "en-us" and "movie_en" but not in "subs en" or
    /// "video.en".
    /// </summary>
    private static bool IsLanguageCodeToken(string text, string code) =>
        code.Length > 2 ||
        text == code ||
        text.StartsWith(code + "-", StringComparison.Ordinal) ||
        text.Contains("(" + code, StringComparison.Ordinal) ||
        text.Contains("[" + code, StringComparison.Ordinal) ||
        text.Contains("{" + code, StringComparison.Ordinal) ||
        text.Contains("_" + code, StringComparison.Ordinal);

    /// <summary>
    /// Each rule's Name is what Names returns. Inputs are lowercased before comparison, so all
    /// codes and words here are lowercase. Table order sets output order: "chinese english" yields
    /// 中文 then 英语.
    /// </summary>
    private static readonly Rule[] Rules =
    [
        new("中文", ["chi", "zho", "zh", "cmn", "yue"], ["chinese", "mandarin"], ["中文", "简体", "繁体", "国语", "普通话", "chs", "cht", "simplified", "traditional"]),
        new("英语", ["eng", "en"], ["english"], ["英语", "英文"]),
        new("日文", ["jpn", "ja"], ["japanese"], ["日语", "日文"]),
        new("韩文", ["kor", "ko"], ["korean"], ["韩语", "韩文"]),
        new("法文", ["fra", "fre", "fr"], ["french"], ["法语", "法文"]),
        new("德文", ["deu", "ger", "de"], ["german"], ["德语", "德文"]),
        new("西班牙文", ["spa", "es"], ["spanish"], ["西班牙语", "西班牙文", "latin america"]),
        new("俄文", ["rus", "ru"], ["russian"], ["俄语", "俄文"]),
        new("意大利文", ["ita", "it"], ["italian"], ["意大利语", "意大利文"]),
        new("葡萄牙文", ["por", "pt"], ["portuguese"], ["葡萄牙语", "葡萄牙文", "brazil"]),
        new("泰文", ["tha", "th"], ["thai"], ["泰语", "泰文"]),
        new("越南文", ["vie", "vi"], ["vietnamese"], ["越南语", "越南文"]),
        new("阿拉伯语", ["ara", "ar"], ["arabic"], ["阿拉伯语", "阿拉伯文"]),
        new("捷克语", ["ces", "cze", "cs"], ["czech"], ["捷克语", "捷克文"]),
        new("丹麦语", ["dan", "da"], ["danish"], ["丹麦语", "丹麦文"]),
        new("芬兰语", ["fin", "fi"], ["finnish"], ["芬兰语", "芬兰文"]),
        new("匈牙利语", ["hun", "hu"], ["hungarian"], ["匈牙利语", "匈牙利文"]),
        new("挪威语", ["nor", "nob", "nno", "no", "nb", "nn"], ["norwegian"], ["挪威语", "挪威文"]),
        new("波兰语", ["pol", "pl"], ["polish"], ["波兰语", "波兰文"]),
        new("荷兰语", ["nld", "dut", "nl"], ["dutch"], ["荷兰语", "荷兰文"]),
        new("瑞典语", ["swe", "sv"], ["swedish"], ["瑞典语", "瑞典文"]),
        new("希腊语", ["ell", "gre", "el"], ["greek"], ["希腊语", "希腊文"]),
        new("土耳其语", ["tur", "tr"], ["turkish"], ["土耳其语", "土耳其文"]),
        new("希伯来语", ["heb", "he"], ["hebrew"], ["希伯来语", "希伯来文"]),
        new("印地语", ["hin", "hi"], ["hindi"], ["印地语", "印地文"]),
        new("印尼语", ["ind", "id"], ["indonesian"], ["印尼语", "印尼文", "印度尼西亚语"]),
        new("马来语", ["msa", "may", "ms"], ["malay"], ["马来语", "马来文", "malaysia"]),
        new("乌克兰语", ["ukr", "uk"], ["ukrainian"], ["乌克兰语", "乌克兰文"]),
        new("罗马尼亚语", ["ron", "rum", "ro"], ["romanian"], ["罗马尼亚语", "罗马尼亚文"]),
        new("保加利亚语", ["bul", "bg"], ["bulgarian"], ["保加利亚语", "保加利亚文"]),
        new("克罗地亚语", ["hrv", "hr"], ["croatian"], ["克罗地亚语", "克罗地亚文"]),
        new("斯洛伐克语", ["slk", "slo", "sk"], ["slovak"], ["斯洛伐克语", "斯洛伐克文"]),
        new("斯洛文尼亚语", ["slv", "sl"], ["slovenian"], ["斯洛文尼亚语", "斯洛文尼亚文"]),
        new("塞尔维亚语", ["srp", "scc", "sr"], ["serbian"], ["塞尔维亚语", "塞尔维亚文"]),
        new("加泰罗尼亚语", ["cat", "ca"], ["catalan"], ["加泰罗尼亚语", "加泰罗尼亚文"]),
        new("巴斯克语", ["eus", "baq", "eu"], ["basque"], ["巴斯克语", "巴斯克文"]),
        new("波斯语", ["fas", "per", "fa"], ["persian", "farsi"], ["波斯语", "波斯文"]),
        new("泰米尔语", ["tam", "ta"], ["tamil"], ["泰米尔语", "泰米尔文"]),
        new("泰卢固语", ["tel", "te"], ["telugu"], ["泰卢固语", "泰卢固文"]),
        new("孟加拉语", ["ben", "bn"], ["bengali"], ["孟加拉语", "孟加拉文"]),
        new("乌尔都语", ["urd", "ur"], ["urdu"], ["乌尔都语", "乌尔都文"]),
        new("菲律宾语", ["fil", "tgl", "tl"], ["filipino", "tagalog"], ["菲律宾语", "菲律宾文"]),
        new("加利西亚语", ["glg", "gl"], ["galician"], ["加利西亚语", "加利西亚文"]),
        new("爱沙尼亚语", ["est", "et"], ["estonian"], ["爱沙尼亚语", "爱沙尼亚文"]),
        new("冰岛语", ["isl", "ice", "is"], ["icelandic"], ["冰岛语", "冰岛文"]),
        new("立陶宛语", ["lit", "lt"], ["lithuanian"], ["立陶宛语", "立陶宛文"]),
        new("拉脱维亚语", ["lav", "lv"], ["latvian"], ["拉脱维亚语", "拉脱维亚文"]),
        new("马其顿语", ["mkd", "mac", "mk"], ["macedonian"], ["马其顿语", "马其顿文"]),
        new("蒙古语", ["mon", "mn"], ["mongolian"], ["蒙古语", "蒙古文"])
    ];

    /// <summary>
    /// Because hyphen and underscore split tokens, "zh-hans" yields the token "zh".
    /// IsLanguageCodeToken then accepts it because the text starts with "zh-".
    /// </summary>
    private static readonly char[] Separators = [' ', '\t', '\r', '\n', '-', '_', '.', '(', ')', '[', ']', '{', '}', '/', '\\', ':', ';', ',', '&', '|', '+', '=', '#', '!', '?'];
    /// <summary>
    /// Codes must also pass IsLanguageCodeToken, Words need only token equality, and Phrases need
    /// no tokenizing at all.
    /// </summary>
    private sealed record Rule(string Name, string[] Codes, string[] Words, string[] Phrases);
}
