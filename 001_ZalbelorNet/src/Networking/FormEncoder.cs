/*
 * Builds application/x-www-form-urlencoded bodies as UTF-8 bytes, sorting pairs by ordinal key and
 * percent-encoding each key and value. Endpoint.MakeUrl also uses PercentEncode for query strings.
 */
using System.Text;

namespace Zalbelor.Net.Networking;

/// <summary>WebAPI 表单正文使用 application/x-www-form-urlencoded。</summary>
public static class FormEncoder
{
    private const string HexDigits = "0123456789ABCDEF";

    /// <summary>按键名排序，保证请求确定、日志与重放可比。</summary>
    public static byte[] Encode(IReadOnlyDictionary<string, string> form)
    {
        var body = string.Join("&", form
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => PercentEncode(pair.Key) + "=" + PercentEncode(pair.Value)));
        return Encoding.UTF8.GetBytes(body);
    }

    /// <summary>百分号编码：仅不保留字符直接输出，其余按 UTF-8 字节编码为 %XX。</summary>
    internal static string PercentEncode(string value)
    {
        // Works on UTF-8 bytes rather than chars, so é becomes %C3%A9, and a space becomes %20,
        // never +.
        var bytes = Encoding.UTF8.GetBytes(value);
        var builder = new StringBuilder(bytes.Length);
        foreach (var b in bytes)
        {
            if (IsAllowedByte(b))
            {
                builder.Append((char)b);
            }
            else
            {
                builder.Append('%');
                // Writes the high nibble, then the low nibble, in uppercase: byte 0x2B gives %2B.
                builder.Append(HexDigits[b >> 4]);
                builder.Append(HexDigits[b & 0x0F]);
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Only ASCII letters, digits and - _ . ~ pass through unchanged.
    /// </summary>
    private static bool IsAllowedByte(byte b)
        => b is (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z')
            or (>= (byte)'0' and <= (byte)'9') or (byte)'-' or (byte)'_' or (byte)'.' or (byte)'~';
}
