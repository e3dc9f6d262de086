/*
 * Converts Chinese text between simplified and traditional forms using OpenCC dictionaries read
 * from gzip-compressed resources embedded in the assembly. Convert picks a chain of tables by
 * variant and feeds each table's output into the next. Each table is built once, on first use, and
 * scans text greedily, trying at each position the longest key that can start with that char. Only
 * entries whose value matches the key in length and surrogate layout are kept, so the output has
 * the same char count as the input.
 */
namespace Zalbelor.Net.Ebook.Reader;

using System.IO.Compression;
using System.Reflection;
using System.Text;

/// <summary>繁簡轉換。使用內嵌的 OpenCC 詞條表。</summary>
public static class ChineseVariantConverter
{
    /// <summary>
    /// Phrases and characters share one table, so a longer phrase match wins over single chars;
    /// TWVariants then runs as a second pass over that result.
    /// </summary>
    private static readonly Lazy<ConversionTable[]> ToTraditional = new(() =>
    [
        ConversionTable.Load("STPhrases", "STCharacters"),
        ConversionTable.Load("TWVariants"),
    ]);
    private static readonly Lazy<ConversionTable[]> ToSimplified = new(() => [ConversionTable.Load("TSPhrases", "TSCharacters")]);

    public static string Convert(string text, ChineseVariant variant)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Empty text or no variant returns the same instance without loading any table.
        if (variant == ChineseVariant.None || text.Length == 0) return text;
        var output = text;
        foreach (var table in variant == ChineseVariant.Traditional
            ? ToTraditional.Value : ToSimplified.Value) output = table.Convert(output);
        return output;
    }

    private sealed class ConversionTable
    {
        private readonly Dictionary<string, string>.AlternateLookup<ReadOnlySpan<char>> _lookup;
        /// <summary>
        /// Longest key length for each first char; it bounds the match loop and lets chars that
        /// start no key be copied at once.
        /// </summary>
        private readonly Dictionary<char, int> _maxLengthByFirstChar;

        private ConversionTable(Dictionary<string, string> entries,
            Dictionary<char, int> maxLengthByFirstChar)
        {
            _lookup = entries.GetAlternateLookup<ReadOnlySpan<char>>();
            _maxLengthByFirstChar = maxLengthByFirstChar;
        }

        public static ConversionTable Load(params string[] resourceNames)
        {
            var entries = new Dictionary<string, string>(StringComparer.Ordinal);
            var maxLengthByFirstChar = new Dictionary<char, int>();
            foreach (var name in resourceNames)
                foreach (var (key, value) in ReadDictionary(name))
                    if (IsLengthPreserving(key, value) && !entries.ContainsKey(key))
                    {
                        entries[key] = value;
                        var firstChar = key[0];
                        if (!maxLengthByFirstChar.TryGetValue(firstChar, out var max) || key.Length > max)
                            maxLengthByFirstChar[firstChar] = key.Length;
                    }
            return new ConversionTable(entries, maxLengthByFirstChar);
        }

        // AlternateLookup+ReadOnlySpan 最長匹配，無切片分配
        public string Convert(string text)
        {
            StringBuilder? output = null;
            var index = 0;
            while (index < text.Length)
            {
                // A char that starts no key is copied as it is (the index moves on even before the
                // builder exists: with "?." alone the increment would be skipped).
                if (!_maxLengthByFirstChar.TryGetValue(text[index], out var maxLength))
                {
                    output?.Append(text[index]);
                    index++;
                    continue;
                }
                var remaining = text.Length - index;
                var replaced = false;
                // Lengths are tried from longest to shortest: with maxLength 4 and 2 chars left,
                // lengths 2 then 1 are tried.
                for (var length = Math.Min(maxLength, remaining); length >= 1; length--)
                {
                    // Skips a length that would end between a high and a low surrogate, so a match
                    // never splits a pair.
                    if (length < remaining && char.IsHighSurrogate(text[index + length - 1])
                        && char.IsLowSurrogate(text[index + length])) continue;
                    if (!_lookup.TryGetValue(text.AsSpan(index, length), out var replacement)) continue;
                    // The builder is made only on the first replacement, copying the untouched
                    // prefix text[0..index]; until then nothing is allocated.
                    output ??= new StringBuilder(text.Length).Append(text, 0, index);
                    output.Append(replacement);
                    index += length;
                    replaced = true;
                    break;
                }
                if (!replaced) { output?.Append(text[index]); index++; }
            }
            // With no replacement the original string is returned unchanged.
            return output?.ToString() ?? text;
        }

        internal static bool IsLengthPreserving(string key, string value)
        {
            if (key.Length != value.Length) return false;
            for (var index = 0; index < key.Length; index++)
                if (char.IsSurrogate(key[index]) != char.IsSurrogate(value[index])) return false;
            return true;
        }

        private static IEnumerable<(string from, string to)> ReadDictionary(string name)
        {
            var assembly = typeof(ChineseVariantConverter).GetTypeInfo().Assembly;
            var resource = assembly.GetManifestResourceStream($"OpenCC.{name}.txt.gz")
                ?? throw new InvalidOperationException("缺少内嵌 OpenCC 词典资源：" + name);
            using var gzip = new GZipStream(resource, CompressionMode.Decompress);
            using var reader = new StreamReader(gzip, Encoding.UTF8);
            while (reader.ReadLine() is { } line)
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var tab = line.IndexOf('\t', StringComparison.Ordinal);
                // Drops lines with no tab, an empty key (tab first) or an empty value (tab last).
                if (tab <= 0 || tab == line.Length - 1) continue;
                var from = line[..tab];
                var rest = line.AsSpan(tab + 1);
                // 取由空白分隔的第一個候選。
                var split = rest.IndexOf(' ');
                string to;
                if (split < 0) to = rest.ToString();
                else to = rest[..split].ToString();
                // Empty when the value part starts with a space.
                if (to.Length == 0) continue;
                yield return (from, to);
            }
        }
    }
}
