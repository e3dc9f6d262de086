/*
 * Expands PalmDoc-compressed bytes by reading one control byte at a time. Bytes 0x01-0x08 copy
 * that many following bytes verbatim, and 0x00 and 0x09-0x7F are literals. Bytes 0x80-0xBF start a
 * two-byte back reference into the output produced so far, and 0xC0-0xFF each become two bytes.
 */
namespace Zalbelor.Net.Ebook;

/// <summary>
/// PalmDoc LZ77 变体解压——PalmDOC 与 MOBI 正文的公共解码路径。
/// 回引：长度为 (第二字节 &amp; 7) + 3，距离为两字节组合右移 3 位后的低 11 位；
/// 0xC0-0xFF 展开为空格加 (字节 ^ 0x80)。
/// </summary>
internal static class PalmDocDecompressor
{
    public static byte[] Decompress(byte[] input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var output = new List<byte>(input.Length);
        int n = input.Length;
        int i = 0;
        while (i < n)
        {
            byte c = input[i];
            i++;
            if (c >= 0x01 && c <= 0x08)
            {
                int count = c;
                for (int j = 0; j < count && i < n; j++)
                {
                    output.Add(input[i]);
                    i++;
                }
            }
            else if (c <= 0x7F)
            {
                output.Add(c);
            }
            else if (c <= 0xBF)
            {
                if (i >= n)
                {
                    continue;
                }
                byte c2 = input[i];
                i++;
                int pair = (c << 8 | c2) & 0xFFFF;
                int distance = (pair >> 3) & 0x7FF;
                // Example: 0x80 0x0A gives pair 0x800A, distance 1 and length 5, so the last
                // output byte is repeated five times; copying one byte at a time from the growing
                // output is what lets a reference overlap its own result.
                int length = (c2 & 0x07) + 3;
                // A truncated pair, a distance of 0, or a distance reaching before the start of
                // the output is skipped and emits nothing.
                if (distance == 0)
                {
                    continue;
                }
                long start = (long)output.Count - distance;
                if (start < 0)
                {
                    continue;
                }
                long pos = start;
                for (int k = 0; k < length; k++)
                {
                    if (pos < 0 || pos >= output.Count)
                    {
                        break;
                    }
                    output.Add(output[(int)pos]);
                    pos++;
                }
            }
            else
            {
                output.Add(0x20);
                // Example: 0xE1 becomes a space followed by 0x61.
                output.Add((byte)(c ^ 0x80));
            }
        }
        return [.. output];
    }
}
