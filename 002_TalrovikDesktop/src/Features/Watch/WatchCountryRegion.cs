/*
 * Describes one country or region as an immutable record with a display name, two-letter code,
 * dial prefix and continent. It also derives a flag emoji and a grouping letter on every read,
 * with no caching. The static All list spreads Common first, so common entries lead it and are
 * listed only once. Static initializers run in text order, so Common must stay declared above All;
 * otherwise the spread would read a null Common during type initialization and throw. Dial is not
 * a unique key: "+1" is shared by six entries and "+7" by two.
 */
using System.Collections.Generic;
using System.Text;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>国家/地区条目：名称、ISO 两字母代码、电话区号、所属大洲；FlagIso2 非空时旗帜改用该代码。</summary>
internal sealed record WatchCountryRegion(string Name, string Iso2, string Dial, string Continent, string? FlagIso2 = null)
{
    /// <summary>区域指示符号与大写字母之间的码位偏移。</summary>
    private const int RegionalIndicatorOffset = 0x1F1E6 - 'A';

    /// <summary>由两字母代码拼出的旗帜 emoji。</summary>
    public string Flag
    {
        // The flag is rebuilt on each read. When FlagIso2 is null, Iso2 must be non-null, or the
        // ToUpperInvariant call throws.
        get
        {
            // An empty code yields an empty string here, not an exception.
            var sb = new StringBuilder();
            // Uppercasing first matters because the offset is measured from 'A'. For "CN", the
            // offset is 0x1F1E6 − 0x41 = 0x1F1A5. 'C' (0x43) gives 0x1F1E8 and 'N' (0x4E) gives
            // 0x1F1F3, the regional indicators for C and N. A lowercase 'c' would instead land 32
            // code points further on. Each result lies above 0xFFFF, so every letter adds a
            // two-char surrogate pair. A non-letter character still maps to some code point, which
            // is not a regional indicator.
            foreach (char c in (FlagIso2 ?? Iso2).ToUpperInvariant())
                sb.Append(char.ConvertFromUtf32(RegionalIndicatorOffset + c));
            // Two code letters produce four UTF-16 chars, which a renderer may draw as a single
            // flag glyph.
            return sb.ToString();
        }
    }

    /// <summary>按拼音首字母分组用的索引字母。</summary>
    public string Initial => PresetValueText.GroupInitial(Name, PinyinInitial);

    /// <summary>
    /// Within this record, the simple name PinyinInitial finds this method first, so the UI type
    /// has to be fully qualified to reach it. Initial passes this method, together with Name, to
    /// PresetValueText.GroupInitial as a delegate.
    /// </summary>
    public static string PinyinInitial(string s) => Talrovik.Desktop.UI.PinyinInitial.Of(s);

    /// <summary>常用国家/地区（列表顶部）。</summary>
    public static IReadOnlyList<WatchCountryRegion> Common { get; } =
    [
        new("中国大陆", "CN", "+86", "亚洲"),
        new("中国香港", "HK", "+852", "亚洲"),
        new("中国澳门", "MO", "+853", "亚洲"),
        new("中国台湾", "TW", "+886", "亚洲", "CN"),
        new("美国", "US", "+1", "美洲"),
        new("日本", "JP", "+81", "亚洲"),
        new("韩国", "KR", "+82", "亚洲"),
        new("新加坡", "SG", "+65", "亚洲"),
    ];

    /// <summary>全部国家/地区：常用项在前，其余按大洲排列。</summary>
    public static IReadOnlyList<WatchCountryRegion> All { get; } =
    [
        .. Common,
        new("印度", "IN", "+91", "亚洲"),
        new("印度尼西亚", "ID", "+62", "亚洲"),
        new("泰国", "TH", "+66", "亚洲"),
        new("越南", "VN", "+84", "亚洲"),
        new("马来西亚", "MY", "+60", "亚洲"),
        new("菲律宾", "PH", "+63", "亚洲"),
        new("缅甸", "MM", "+95", "亚洲"),
        new("柬埔寨", "KH", "+855", "亚洲"),
        new("老挝", "LA", "+856", "亚洲"),
        new("文莱", "BN", "+673", "亚洲"),
        new("东帝汶", "TL", "+670", "亚洲"),
        new("蒙古", "MN", "+976", "亚洲"),
        new("朝鲜", "KP", "+850", "亚洲"),
        new("尼泊尔", "NP", "+977", "亚洲"),
        new("不丹", "BT", "+975", "亚洲"),
        new("孟加拉国", "BD", "+880", "亚洲"),
        new("斯里兰卡", "LK", "+94", "亚洲"),
        new("马尔代夫", "MV", "+960", "亚洲"),
        new("巴基斯坦", "PK", "+92", "亚洲"),
        new("阿富汗", "AF", "+93", "亚洲"),
        new("哈萨克斯坦", "KZ", "+7", "亚洲"),
        new("乌兹别克斯坦", "UZ", "+998", "亚洲"),
        new("土库曼斯坦", "TM", "+993", "亚洲"),
        new("塔吉克斯坦", "TJ", "+992", "亚洲"),
        new("吉尔吉斯斯坦", "KG", "+996", "亚洲"),
        new("伊朗", "IR", "+98", "亚洲"),
        new("伊拉克", "IQ", "+964", "亚洲"),
        new("叙利亚", "SY", "+963", "亚洲"),
        new("约旦", "JO", "+962", "亚洲"),
        new("黎巴嫩", "LB", "+961", "亚洲"),
        new("以色列", "IL", "+972", "亚洲"),
        new("巴勒斯坦", "PS", "+970", "亚洲"),
        new("沙特阿拉伯", "SA", "+966", "亚洲"),
        new("阿联酋", "AE", "+971", "亚洲"),
        new("卡塔尔", "QA", "+974", "亚洲"),
        new("科威特", "KW", "+965", "亚洲"),
        new("巴林", "BH", "+973", "亚洲"),
        new("阿曼", "OM", "+968", "亚洲"),
        new("也门", "YE", "+967", "亚洲"),
        new("格鲁吉亚", "GE", "+995", "亚洲"),
        new("亚美尼亚", "AM", "+374", "亚洲"),
        new("阿塞拜疆", "AZ", "+994", "亚洲"),
        new("英国", "GB", "+44", "欧洲"),
        new("法国", "FR", "+33", "欧洲"),
        new("德国", "DE", "+49", "欧洲"),
        new("意大利", "IT", "+39", "欧洲"),
        new("西班牙", "ES", "+34", "欧洲"),
        new("葡萄牙", "PT", "+351", "欧洲"),
        new("荷兰", "NL", "+31", "欧洲"),
        new("比利时", "BE", "+32", "欧洲"),
        new("瑞士", "CH", "+41", "欧洲"),
        new("奥地利", "AT", "+43", "欧洲"),
        new("瑞典", "SE", "+46", "欧洲"),
        new("挪威", "NO", "+47", "欧洲"),
        new("丹麦", "DK", "+45", "欧洲"),
        new("芬兰", "FI", "+358", "欧洲"),
        new("爱尔兰", "IE", "+353", "欧洲"),
        new("冰岛", "IS", "+354", "欧洲"),
        new("希腊", "GR", "+30", "欧洲"),
        new("波兰", "PL", "+48", "欧洲"),
        new("捷克", "CZ", "+420", "欧洲"),
        new("斯洛伐克", "SK", "+421", "欧洲"),
        new("匈牙利", "HU", "+36", "欧洲"),
        new("罗马尼亚", "RO", "+40", "欧洲"),
        new("保加利亚", "BG", "+359", "欧洲"),
        new("塞尔维亚", "RS", "+381", "欧洲"),
        new("克罗地亚", "HR", "+385", "欧洲"),
        new("斯洛文尼亚", "SI", "+386", "欧洲"),
        new("波斯尼亚和黑塞哥维那", "BA", "+387", "欧洲"),
        new("北马其顿", "MK", "+389", "欧洲"),
        new("阿尔巴尼亚", "AL", "+355", "欧洲"),
        new("黑山", "ME", "+382", "欧洲"),
        new("乌克兰", "UA", "+380", "欧洲"),
        new("白俄罗斯", "BY", "+375", "欧洲"),
        new("俄罗斯", "RU", "+7", "欧洲"),
        new("立陶宛", "LT", "+370", "欧洲"),
        new("拉脱维亚", "LV", "+371", "欧洲"),
        new("爱沙尼亚", "EE", "+372", "欧洲"),
        new("摩尔多瓦", "MD", "+373", "欧洲"),
        new("卢森堡", "LU", "+352", "欧洲"),
        new("马耳他", "MT", "+356", "欧洲"),
        new("塞浦路斯", "CY", "+357", "欧洲"),
        new("摩纳哥", "MC", "+377", "欧洲"),
        new("列支敦士登", "LI", "+423", "欧洲"),
        new("安道尔", "AD", "+376", "欧洲"),
        new("圣马力诺", "SM", "+378", "欧洲"),
        new("土耳其", "TR", "+90", "欧洲"),
        new("加拿大", "CA", "+1", "美洲"),
        new("墨西哥", "MX", "+52", "美洲"),
        new("巴西", "BR", "+55", "美洲"),
        new("阿根廷", "AR", "+54", "美洲"),
        new("智利", "CL", "+56", "美洲"),
        new("哥伦比亚", "CO", "+57", "美洲"),
        new("秘鲁", "PE", "+51", "美洲"),
        new("委内瑞拉", "VE", "+58", "美洲"),
        new("厄瓜多尔", "EC", "+593", "美洲"),
        new("玻利维亚", "BO", "+591", "美洲"),
        new("巴拉圭", "PY", "+595", "美洲"),
        new("乌拉圭", "UY", "+598", "美洲"),
        new("古巴", "CU", "+53", "美洲"),
        new("多米尼加", "DO", "+1", "美洲"),
        new("危地马拉", "GT", "+502", "美洲"),
        new("洪都拉斯", "HN", "+504", "美洲"),
        new("萨尔瓦多", "SV", "+503", "美洲"),
        new("尼加拉瓜", "NI", "+505", "美洲"),
        new("哥斯达黎加", "CR", "+506", "美洲"),
        new("巴拿马", "PA", "+507", "美洲"),
        new("牙买加", "JM", "+1", "美洲"),
        new("海地", "HT", "+509", "美洲"),
        new("特立尼达和多巴哥", "TT", "+1", "美洲"),
        new("波多黎各", "PR", "+1", "美洲"),
        new("埃及", "EG", "+20", "非洲"),
        new("南非", "ZA", "+27", "非洲"),
        new("尼日利亚", "NG", "+234", "非洲"),
        new("肯尼亚", "KE", "+254", "非洲"),
        new("摩洛哥", "MA", "+212", "非洲"),
        new("阿尔及利亚", "DZ", "+213", "非洲"),
        new("突尼斯", "TN", "+216", "非洲"),
        new("利比亚", "LY", "+218", "非洲"),
        new("苏丹", "SD", "+249", "非洲"),
        new("埃塞俄比亚", "ET", "+251", "非洲"),
        new("加纳", "GH", "+233", "非洲"),
        new("坦桑尼亚", "TZ", "+255", "非洲"),
        new("乌干达", "UG", "+256", "非洲"),
        new("安哥拉", "AO", "+244", "非洲"),
        new("莫桑比克", "MZ", "+258", "非洲"),
        new("津巴布韦", "ZW", "+263", "非洲"),
        new("赞比亚", "ZM", "+260", "非洲"),
        new("塞内加尔", "SN", "+221", "非洲"),
        new("科特迪瓦", "CI", "+225", "非洲"),
        new("喀麦隆", "CM", "+237", "非洲"),
        new("卢旺达", "RW", "+250", "非洲"),
        new("刚果（金）", "CD", "+243", "非洲"),
        new("刚果（布）", "CG", "+242", "非洲"),
        new("澳大利亚", "AU", "+61", "大洋洲"),
        new("新西兰", "NZ", "+64", "大洋洲"),
        new("斐济", "FJ", "+679", "大洋洲"),
        new("巴布亚新几内亚", "PG", "+675", "大洋洲"),
        new("萨摩亚", "WS", "+685", "大洋洲"),
        new("汤加", "TO", "+676", "大洋洲"),
        new("瓦努阿图", "VU", "+678", "大洋洲"),
    ];
}
