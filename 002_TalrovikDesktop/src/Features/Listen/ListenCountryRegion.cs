/*
 * Holds a country or region record and derives from it a flag emoji and a grouping initial for its
 * name.
 */
namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// 听课用国家或地区，含拨号区号与所属大洲。
/// </summary>
public sealed record ListenCountryRegion(string Name, string Iso2, string Dial, string Continent, string? FlagIso2 = null)
{
    /// <summary>国旗表情（按 <see cref="FlagIso2"/>，缺省为 <see cref="Iso2"/>）。</summary>
    public string Flag
    {
        get
        {
            // Uppercasing keeps each letter's offset from 'A' between 0 and 25.
            var iso = (FlagIso2 ?? Iso2).ToUpperInvariant();
            var sb = new System.Text.StringBuilder();
            foreach (var ch in iso)
                sb.Append(char.ConvertFromUtf32(0x1F1E6 + ch - 'A'));
            return sb.ToString();
        }
    }

    /// <summary>按名称首字母分组标题（中文名用汉字首字母）。</summary>
    public string Initial(IPinyinInitialProvider pinyin)
    {
        ArgumentNullException.ThrowIfNull(pinyin);
        // Passes the provider's Initial method through as the lookup.
        return Talrovik.Desktop.Localization.PresetValueText.GroupInitial(Name, pinyin.Initial);
    }
}
