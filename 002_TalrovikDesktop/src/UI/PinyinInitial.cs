/*
 * Maps the first character of a string to an uppercase A-Z grouping key. ASCII letters are
 * upper-cased and returned directly. Other characters are encoded with code page 936, turned into
 * a four-digit code and placed among Boundaries to pick a letter. Anything that can't be mapped
 * returns "#".
 */
using System;
using System.Globalization;
using System.Text;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 取一个字符串首字符的 A-Z 拼音首字母（列表按名称分组的键）。
/// 实现：按 GB2312 区位码区间比对，只覆盖一级汉字；其余字符归入 "#"。
/// </summary>
public static class PinyinInitial
{
    /// <summary>
    /// Sorted ascending, with 23 entries that line up one-to-one with Initials: entry i is the
    /// lowest code that gets Initials[i].
    /// </summary>
    private static readonly int[] Boundaries =
    [
        1601, 1637, 1833, 2078, 2274, 2302, 2433, 2594, 2787, 3106, 3212, 3472, 3635, 3722, 3730, 3858,
        4027, 4086, 4390, 4558, 4684, 4925, 5249,
    ];

    private static readonly char[] Initials =
        ['A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'W', 'X', 'Y', 'Z'];

    /// <summary>
    /// Upper limit of the table; codes above it return null even when the lead byte passes the
    /// range check.
    /// </summary>
    private const int MaxCode = 5590;

    /// <summary>
    /// 代码页 936 编码器：先注册 <see cref="CodePagesEncodingProvider"/> 再取；
    /// 取不到时为 null。首次结果缓存复用。
    /// </summary>
    private static readonly Lazy<Encoding?> Gb2312 = new(() =>
    {
        try
        {
            // On .NET Core, code page 936 is only available after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(936);
        }
        catch (Exception)
        {
            return null;
        }
    });

    public static string Of(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "#";
        var ch = value[0];
        // Lowercase ASCII letters also group under their capital, for example "b" gives "B".
        var upper = char.ToUpperInvariant(ch);
        if (upper is >= 'A' and <= 'Z') return upper.ToString(CultureInfo.InvariantCulture);
        var letter = OfChar(ch);
        return letter is { } c ? c.ToString(CultureInfo.InvariantCulture) : "#";
    }

    private static char? OfChar(char ch)
    {
        var gb = Gb2312.Value;
        if (gb is null) return null;

        byte[] bytes;
        try
        {
            bytes = gb.GetBytes([ch]);
        }
        catch (Exception)
        {
            return null;
        }

        // Only two-byte encodings with a lead byte from 0xB0 to 0xF7 are considered; everything
        // else falls to "#".
        if (bytes.Length != 2 || bytes[0] is < 0xB0 or > 0xF7) return null;
        // Both bytes are offset by 0xA0. For example, bytes 0xB0 and 0xA1 give 16 * 100 + 1 =
        // 1601, which equals Boundaries[0] and maps to 'A'.
        var code = (bytes[0] - 0xA0) * 100 + (bytes[1] - 0xA0);
        if (code < Boundaries[0] || code > MaxCode) return null;
        int index = 0;
        // Keeps the last boundary not above the code. For example, 1700 is at least 1637 but below
        // 1833, so the index is 1 and the letter is 'B'.
        for (var i = 0; i < Boundaries.Length; i++)
        {
            if (Boundaries[i] > code) break;
            index = i;
        }
        return Initials[index];
    }
}
