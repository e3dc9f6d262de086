using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>纯本地国家/地区与语种种子：国家按大洲分组，另有常用国家与常用语种。</summary>
public static class ListenReferenceData
{
    /// <summary>常用国家与地区。</summary>
    public static IReadOnlyList<ListenCountryRegion> CommonCountries { get; } = new[]
    {
        new ListenCountryRegion("中国大陆", "CN", "+86", "亚洲"),
        new ListenCountryRegion("中国香港", "HK", "+852", "亚洲"),
        new ListenCountryRegion("中国澳门", "MO", "+853", "亚洲"),
        new ListenCountryRegion("中国台湾", "TW", "+886", "亚洲", "CN"),
        new ListenCountryRegion("美国", "US", "+1", "美洲"),
        new ListenCountryRegion("日本", "JP", "+81", "亚洲"),
        new ListenCountryRegion("韩国", "KR", "+82", "亚洲"),
        new ListenCountryRegion("新加坡", "SG", "+65", "亚洲"),
    };

    /// <summary>全部国家与地区：常用 + 141 条，合计 149。</summary>
    public static IReadOnlyList<ListenCountryRegion> AllCountries { get; } = CommonCountries.Concat(new[]
    {
        // 亚洲
        new ListenCountryRegion("印度", "IN", "+91", "亚洲"),
        new ListenCountryRegion("印度尼西亚", "ID", "+62", "亚洲"),
        new ListenCountryRegion("泰国", "TH", "+66", "亚洲"),
        new ListenCountryRegion("越南", "VN", "+84", "亚洲"),
        new ListenCountryRegion("马来西亚", "MY", "+60", "亚洲"),
        new ListenCountryRegion("菲律宾", "PH", "+63", "亚洲"),
        new ListenCountryRegion("缅甸", "MM", "+95", "亚洲"),
        new ListenCountryRegion("柬埔寨", "KH", "+855", "亚洲"),
        new ListenCountryRegion("老挝", "LA", "+856", "亚洲"),
        new ListenCountryRegion("文莱", "BN", "+673", "亚洲"),
        new ListenCountryRegion("东帝汶", "TL", "+670", "亚洲"),
        new ListenCountryRegion("蒙古", "MN", "+976", "亚洲"),
        new ListenCountryRegion("朝鲜", "KP", "+850", "亚洲"),
        new ListenCountryRegion("尼泊尔", "NP", "+977", "亚洲"),
        new ListenCountryRegion("不丹", "BT", "+975", "亚洲"),
        new ListenCountryRegion("孟加拉国", "BD", "+880", "亚洲"),
        new ListenCountryRegion("斯里兰卡", "LK", "+94", "亚洲"),
        new ListenCountryRegion("马尔代夫", "MV", "+960", "亚洲"),
        new ListenCountryRegion("巴基斯坦", "PK", "+92", "亚洲"),
        new ListenCountryRegion("阿富汗", "AF", "+93", "亚洲"),
        new ListenCountryRegion("哈萨克斯坦", "KZ", "+7", "亚洲"),
        new ListenCountryRegion("乌兹别克斯坦", "UZ", "+998", "亚洲"),
        new ListenCountryRegion("土库曼斯坦", "TM", "+993", "亚洲"),
        new ListenCountryRegion("塔吉克斯坦", "TJ", "+992", "亚洲"),
        new ListenCountryRegion("吉尔吉斯斯坦", "KG", "+996", "亚洲"),
        new ListenCountryRegion("伊朗", "IR", "+98", "亚洲"),
        new ListenCountryRegion("伊拉克", "IQ", "+964", "亚洲"),
        new ListenCountryRegion("叙利亚", "SY", "+963", "亚洲"),
        new ListenCountryRegion("约旦", "JO", "+962", "亚洲"),
        new ListenCountryRegion("黎巴嫩", "LB", "+961", "亚洲"),
        new ListenCountryRegion("以色列", "IL", "+972", "亚洲"),
        new ListenCountryRegion("巴勒斯坦", "PS", "+970", "亚洲"),
        new ListenCountryRegion("沙特阿拉伯", "SA", "+966", "亚洲"),
        new ListenCountryRegion("阿联酋", "AE", "+971", "亚洲"),
        new ListenCountryRegion("卡塔尔", "QA", "+974", "亚洲"),
        new ListenCountryRegion("科威特", "KW", "+965", "亚洲"),
        new ListenCountryRegion("巴林", "BH", "+973", "亚洲"),
        new ListenCountryRegion("阿曼", "OM", "+968", "亚洲"),
        new ListenCountryRegion("也门", "YE", "+967", "亚洲"),
        new ListenCountryRegion("格鲁吉亚", "GE", "+995", "亚洲"),
        new ListenCountryRegion("亚美尼亚", "AM", "+374", "亚洲"),
        new ListenCountryRegion("阿塞拜疆", "AZ", "+994", "亚洲"),
        // 欧洲
        new ListenCountryRegion("英国", "GB", "+44", "欧洲"),
        new ListenCountryRegion("法国", "FR", "+33", "欧洲"),
        new ListenCountryRegion("德国", "DE", "+49", "欧洲"),
        new ListenCountryRegion("意大利", "IT", "+39", "欧洲"),
        new ListenCountryRegion("西班牙", "ES", "+34", "欧洲"),
        new ListenCountryRegion("葡萄牙", "PT", "+351", "欧洲"),
        new ListenCountryRegion("荷兰", "NL", "+31", "欧洲"),
        new ListenCountryRegion("比利时", "BE", "+32", "欧洲"),
        new ListenCountryRegion("瑞士", "CH", "+41", "欧洲"),
        new ListenCountryRegion("奥地利", "AT", "+43", "欧洲"),
        new ListenCountryRegion("瑞典", "SE", "+46", "欧洲"),
        new ListenCountryRegion("挪威", "NO", "+47", "欧洲"),
        new ListenCountryRegion("丹麦", "DK", "+45", "欧洲"),
        new ListenCountryRegion("芬兰", "FI", "+358", "欧洲"),
        new ListenCountryRegion("爱尔兰", "IE", "+353", "欧洲"),
        new ListenCountryRegion("冰岛", "IS", "+354", "欧洲"),
        new ListenCountryRegion("希腊", "GR", "+30", "欧洲"),
        new ListenCountryRegion("波兰", "PL", "+48", "欧洲"),
        new ListenCountryRegion("捷克", "CZ", "+420", "欧洲"),
        new ListenCountryRegion("斯洛伐克", "SK", "+421", "欧洲"),
        new ListenCountryRegion("匈牙利", "HU", "+36", "欧洲"),
        new ListenCountryRegion("罗马尼亚", "RO", "+40", "欧洲"),
        new ListenCountryRegion("保加利亚", "BG", "+359", "欧洲"),
        new ListenCountryRegion("塞尔维亚", "RS", "+381", "欧洲"),
        new ListenCountryRegion("克罗地亚", "HR", "+385", "欧洲"),
        new ListenCountryRegion("斯洛文尼亚", "SI", "+386", "欧洲"),
        new ListenCountryRegion("波斯尼亚和黑塞哥维那", "BA", "+387", "欧洲"),
        new ListenCountryRegion("北马其顿", "MK", "+389", "欧洲"),
        new ListenCountryRegion("阿尔巴尼亚", "AL", "+355", "欧洲"),
        new ListenCountryRegion("黑山", "ME", "+382", "欧洲"),
        new ListenCountryRegion("乌克兰", "UA", "+380", "欧洲"),
        new ListenCountryRegion("白俄罗斯", "BY", "+375", "欧洲"),
        new ListenCountryRegion("俄罗斯", "RU", "+7", "欧洲"),
        new ListenCountryRegion("立陶宛", "LT", "+370", "欧洲"),
        new ListenCountryRegion("拉脱维亚", "LV", "+371", "欧洲"),
        new ListenCountryRegion("爱沙尼亚", "EE", "+372", "欧洲"),
        new ListenCountryRegion("摩尔多瓦", "MD", "+373", "欧洲"),
        new ListenCountryRegion("卢森堡", "LU", "+352", "欧洲"),
        new ListenCountryRegion("马耳他", "MT", "+356", "欧洲"),
        new ListenCountryRegion("塞浦路斯", "CY", "+357", "欧洲"),
        new ListenCountryRegion("摩纳哥", "MC", "+377", "欧洲"),
        new ListenCountryRegion("列支敦士登", "LI", "+423", "欧洲"),
        new ListenCountryRegion("安道尔", "AD", "+376", "欧洲"),
        new ListenCountryRegion("圣马力诺", "SM", "+378", "欧洲"),
        new ListenCountryRegion("土耳其", "TR", "+90", "欧洲"),
        // 美洲
        new ListenCountryRegion("加拿大", "CA", "+1", "美洲"),
        new ListenCountryRegion("墨西哥", "MX", "+52", "美洲"),
        new ListenCountryRegion("巴西", "BR", "+55", "美洲"),
        new ListenCountryRegion("阿根廷", "AR", "+54", "美洲"),
        new ListenCountryRegion("智利", "CL", "+56", "美洲"),
        new ListenCountryRegion("哥伦比亚", "CO", "+57", "美洲"),
        new ListenCountryRegion("秘鲁", "PE", "+51", "美洲"),
        new ListenCountryRegion("委内瑞拉", "VE", "+58", "美洲"),
        new ListenCountryRegion("厄瓜多尔", "EC", "+593", "美洲"),
        new ListenCountryRegion("玻利维亚", "BO", "+591", "美洲"),
        new ListenCountryRegion("巴拉圭", "PY", "+595", "美洲"),
        new ListenCountryRegion("乌拉圭", "UY", "+598", "美洲"),
        new ListenCountryRegion("古巴", "CU", "+53", "美洲"),
        new ListenCountryRegion("多米尼加", "DO", "+1", "美洲"),
        new ListenCountryRegion("危地马拉", "GT", "+502", "美洲"),
        new ListenCountryRegion("洪都拉斯", "HN", "+504", "美洲"),
        new ListenCountryRegion("萨尔瓦多", "SV", "+503", "美洲"),
        new ListenCountryRegion("尼加拉瓜", "NI", "+505", "美洲"),
        new ListenCountryRegion("哥斯达黎加", "CR", "+506", "美洲"),
        new ListenCountryRegion("巴拿马", "PA", "+507", "美洲"),
        new ListenCountryRegion("牙买加", "JM", "+1", "美洲"),
        new ListenCountryRegion("海地", "HT", "+509", "美洲"),
        new ListenCountryRegion("特立尼达和多巴哥", "TT", "+1", "美洲"),
        new ListenCountryRegion("波多黎各", "PR", "+1", "美洲"),
        // 非洲
        new ListenCountryRegion("埃及", "EG", "+20", "非洲"),
        new ListenCountryRegion("南非", "ZA", "+27", "非洲"),
        new ListenCountryRegion("尼日利亚", "NG", "+234", "非洲"),
        new ListenCountryRegion("肯尼亚", "KE", "+254", "非洲"),
        new ListenCountryRegion("摩洛哥", "MA", "+212", "非洲"),
        new ListenCountryRegion("阿尔及利亚", "DZ", "+213", "非洲"),
        new ListenCountryRegion("突尼斯", "TN", "+216", "非洲"),
        new ListenCountryRegion("利比亚", "LY", "+218", "非洲"),
        new ListenCountryRegion("苏丹", "SD", "+249", "非洲"),
        new ListenCountryRegion("埃塞俄比亚", "ET", "+251", "非洲"),
        new ListenCountryRegion("加纳", "GH", "+233", "非洲"),
        new ListenCountryRegion("坦桑尼亚", "TZ", "+255", "非洲"),
        new ListenCountryRegion("乌干达", "UG", "+256", "非洲"),
        new ListenCountryRegion("安哥拉", "AO", "+244", "非洲"),
        new ListenCountryRegion("莫桑比克", "MZ", "+258", "非洲"),
        new ListenCountryRegion("津巴布韦", "ZW", "+263", "非洲"),
        new ListenCountryRegion("赞比亚", "ZM", "+260", "非洲"),
        new ListenCountryRegion("塞内加尔", "SN", "+221", "非洲"),
        new ListenCountryRegion("科特迪瓦", "CI", "+225", "非洲"),
        new ListenCountryRegion("喀麦隆", "CM", "+237", "非洲"),
        new ListenCountryRegion("卢旺达", "RW", "+250", "非洲"),
        new ListenCountryRegion("刚果（金）", "CD", "+243", "非洲"),
        new ListenCountryRegion("刚果（布）", "CG", "+242", "非洲"),
        // 大洋洲
        new ListenCountryRegion("澳大利亚", "AU", "+61", "大洋洲"),
        new ListenCountryRegion("新西兰", "NZ", "+64", "大洋洲"),
        new ListenCountryRegion("斐济", "FJ", "+679", "大洋洲"),
        new ListenCountryRegion("巴布亚新几内亚", "PG", "+675", "大洋洲"),
        new ListenCountryRegion("萨摩亚", "WS", "+685", "大洋洲"),
        new ListenCountryRegion("汤加", "TO", "+676", "大洋洲"),
        new ListenCountryRegion("瓦努阿图", "VU", "+678", "大洋洲"),
    }).ToArray();

    /// <summary>常用语种；选择器搜索为空时的默认可见集。</summary>
    public static IReadOnlyList<string> CommonLanguages { get; } = new[] { "国语", "粤语", "英语", "日语", "韩语", "纯音乐" };

    /// <summary>全部语种。</summary>
    public static IReadOnlyList<string> AllLanguages { get; } = new[]
    {
        "国语", "普通话", "粤语", "闽南语", "客家话", "中文",
        "英语", "日语", "韩语", "法语", "德语", "西班牙语", "意大利语", "葡萄牙语",
        "俄语", "阿拉伯语", "泰语", "越南语", "印地语", "印尼语", "马来语", "土耳其语",
        "荷兰语", "瑞典语", "挪威语", "丹麦语", "芬兰语", "希腊语", "波兰语", "捷克语",
        "匈牙利语", "希伯来语", "乌克兰语", "蒙古语", "藏语", "维吾尔语", "拉丁语",
        "世界语", "纯音乐", "其他",
    };

    /// <summary>国家与地区列表的字母分组排序键：<c>#</c> 组键后插（排在 Z 之后）。</summary>
    public static string GroupSortKey(string letter) =>
        string.Equals(letter, "#", StringComparison.Ordinal) ? "Z~" : letter;

    /// <summary>按全局名称查单条国家（精确名）。可能返回 null。</summary>
    public static ListenCountryRegion? FindCountry(string name) =>
        AllCountries.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.Ordinal));
}
