/*
 * Turns raw TXT bytes into an EbookDocument. Decode picks a text encoding, and SplitByHeadings
 * cuts the text at short lines that look like chapter headings. When no heading is found,
 * SplitByChunks cuts roughly every 3000 text elements instead. Every chapter carries the UTF-8
 * byte offset of its start within the decoded text, and Parse builds a flat table of contents with
 * one level-0 entry per chapter, naming the book after the file name.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Zalbelor.Net.Ebook.Reader;

namespace Zalbelor.Net.Ebook;

/// <summary>
/// TXT 电子书解析：编码探测（utf-8 → gb18030 → utf-16 → utf-8）、按常见章节标题
/// 切分，无明显标题时按字符数均匀分块。
/// </summary>
public static partial class TxtParser
{
    /// <summary>
    /// The GB18030 code page, which can only be resolved after the static constructor registers the
    /// code-pages provider.
    /// </summary>
    private const int Gb18030CodePage = 54936;

    private const int ChunkSize = 3000;

    static TxtParser()
    {
        // CodePagesEncodingProvider 提供 GB18030 等 code page；不注册则 GetEncoding 抛出。
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    [GeneratedRegex(@"^\s*(第\s*[0-9一二三四五六七八九十百千零两]+\s*[章节回卷篇集部]|序章|楔子|前言|后记|尾声)", RegexOptions.Multiline)]
    private static partial Regex ChapterHeadingRegex();

    public static EbookDocument Parse(byte[] data, string fileName)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(fileName);

        string text = Decode(data);
        string bookTitle = Path.GetFileNameWithoutExtension(fileName);

        if (String.IsNullOrWhiteSpace(text)) throw EbookParseException.Empty();

        // An empty result means no line qualified as a heading, which switches to fixed-size
        // chunks.
        var chapters = SplitByHeadings(text, bookTitle);
        if (chapters.Count == 0) chapters = SplitByChunks(text);
        if (chapters.Count == 0) throw EbookParseException.Empty();

        var toc = new List<TocNode>(chapters.Count);
        for (int i = 0; i < chapters.Count; i++)
        {
            toc.Add(new TocNode { Title = chapters[i].Title, ChapterIndex = i, Level = 0 });
        }

        var metadata = new EbookMetadata
        {
            Title = bookTitle,
            Author = null,
            CoverImageData = null,
            Format = EbookFormat.Txt
        };
        return new EbookDocument { Metadata = metadata, Chapters = chapters, Toc = toc };
    }

    // MARK: 编码探测

    /// <summary>
    /// 依次尝试 strict UTF-8、strict GB18030（CP54936）、strict UTF-16（按 BOM 判定字节序，
    /// 无 BOM 视为大端），全部失败时以 UTF-8 替换字符保底。
    /// </summary>
    internal static string Decode(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        string? utf8 = TryDecodeStrict(data, Encoding.UTF8.CodePage);
        // UTF-8 is tried first and is the only path that strips a leading byte-order mark; GB18030
        // and UTF-16 results are returned exactly as decoded.
        if (utf8 != null) return utf8.StartsWith('\uFEFF') ? utf8[1..] : utf8;

        string? gb = TryDecodeStrict(data, Gb18030CodePage);
        if (gb != null) return gb;

        string? utf16 = TryDecodeUtf16Strict(data);
        if (utf16 != null) return utf16;
        // This last resort does not throw on bad input; invalid sequences become replacement
        // characters.
        return Encoding.UTF8.GetString(data);
    }

    private static string? TryDecodeStrict(byte[] bytes, int codePage)
    {
        try
        {
            var encoding = Encoding.GetEncoding(
                codePage,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
            return encoding.GetString(bytes);
        }
        catch (Exception exception) when (
            exception is DecoderFallbackException || exception is ArgumentException || exception is NotSupportedException)
        {
            return null;
        }
    }

    private static string? TryDecodeUtf16Strict(byte[] data)
    {
        bool bigEndian;
        byte[] body;
        if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
        {
            bigEndian = true;
            body = data[2..];
        }
        else if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
        {
            bigEndian = false;
            body = data[2..];
        }
        else
        {
            // Without a BOM the bytes are read as big-endian and nothing is stripped.
            bigEndian = true;
            body = data;
        }

        try
        {
            var encoding = new UnicodeEncoding(bigEndian, false, throwOnInvalidBytes: true);
            return encoding.GetString(body);
        }
        catch (Exception exception) when (
            exception is ArgumentException)
        {
            return null;
        }
    }

    // MARK: 章节拆分

    internal static List<EbookChapter> SplitByHeadings(string text, string bookTitle)
    {
        var regex = ChapterHeadingRegex();
        // Splitting on '\n' alone leaves any '\r' at the end of each line, and the later Join with
        // '\n' restores the original text between headings.
        string[] lines = text.Split('\n');

        var headingLineIndices = new List<int>();
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // Length is measured in text elements after trimming tabs and space separators, so a
            // long line that merely starts like a heading is not taken for one.
            if (new StringInfo(TrimWhitespaceNoNewline(line)).LengthInTextElements > 30) continue;   // 章节标题通常很短
            // The regex accepts forms such as "第12章", "第 三 回", "序章" or "后记" at the start of the
            // line, after optional whitespace.
            if (regex.IsMatch(line)) headingLineIndices.Add(i);
        }
        if (headingLineIndices.Count == 0) return new List<EbookChapter>(); // 无章节标题时回退到均匀分块

        // 逐行累加得到每行起始的 UTF-8 字节偏移。
        var lineStartBytes = new int[lines.Length + 1];
        // Example: lines "ab" and "第一章" give start offsets 0 and 3, the second being the UTF-8
        // byte count of "ab" plus its newline.
        for (int i = 0; i < lines.Length; i++)
        {
            // +1 for the '\n' delimiter that was consumed by the split.
            lineStartBytes[i + 1] = lineStartBytes[i] + Encoding.UTF8.GetByteCount(lines[i]) + 1;
        }

        var chapters = new List<EbookChapter>();
        int firstHeadingLine = headingLineIndices[0];

        // Text before the first heading becomes a chapter named after the book (or "正文" when the
        // title is empty) at offset 0, and is skipped if it is only whitespace.
        if (firstHeadingLine > 0)
        {
            string prefaceText = String.Join('\n', lines[..firstHeadingLine]);   // no trailing '\n'
            if (!String.IsNullOrWhiteSpace(prefaceText))
            {
                chapters.Add(new EbookChapter(
                    Guid.NewGuid().ToString(),
                    String.IsNullOrEmpty(bookTitle) ? "正文" : bookTitle,
                    prefaceText,
                    false,
                    LocatorScope.Whole,
                    0));
            }
        }

        for (int h = 0; h < headingLineIndices.Count; h++)
        {
            int start = headingLineIndices[h];
            // Each chapter runs from its heading line up to the line before the next heading, or
            // to the end for the last one, and its body includes the heading line itself.
            int end = h + 1 < headingLineIndices.Count ? headingLineIndices[h + 1] : lines.Length;
            string heading = TrimWhitespaceNoNewline(lines[start]);
            string body = String.Join('\n', lines[start..end]);   // no trailing '\n'

            chapters.Add(new EbookChapter(
                Guid.NewGuid().ToString(),
                heading.Length == 0 ? $"第 {h + 1} 章" : heading,
                body,
                false,
                LocatorScope.Whole,
                lineStartBytes[start]));
        }

        return chapters;
    }

    internal static List<EbookChapter> SplitByChunks(string text)
    {
        var textElements = ToTextElements(text);
        if (textElements.Count == 0) return new List<EbookChapter>();

        var chapters = new List<EbookChapter>();
        int index = 0, chunkIndex = 1, n = textElements.Count;
        int byteOffset = 0;

        while (index < n)
        {
            int end = Math.Min(index + ChunkSize, n);
            // Only non-final chunks look for a break. The scan walks back from the cut point and
            // ends the chunk just after the nearest "\n" element, but never makes the chunk
            // shorter than 1501 elements; with no such newline the cut stays at 3000.
            if (end < n)
            {
                int lowerBound = index + 1500;
                int?[] boundary = new int?[1];
                for (int k = end; k > lowerBound; k--)
                {
                    if (textElements[k - 1] == "\n")
                    {
                        boundary[0] = k;
                        break;
                    }
                }
                // Example: 5000 elements with a "\n" at element 2400 give chunks 0..2401 and
                // 2401..5000, the last one taken whole.
                if (boundary[0] is int b) end = b;
            }

            string chunk = String.Concat(textElements.GetRange(index, end - index));
            if (!String.IsNullOrWhiteSpace(chunk))
            {
                chapters.Add(new EbookChapter(
                    Guid.NewGuid().ToString(),
                    $"第 {chunkIndex} 部分",
                    chunk,
                    false,
                    LocatorScope.Whole,
                    byteOffset));
                chunkIndex++;
            }
            // The offset advances for every chunk, including whitespace-only ones that are not
            // emitted, so kept chunks stay aligned with the full text; chunkIndex numbers only the
            // kept chunks.
            byteOffset += Encoding.UTF8.GetByteCount(chunk);
            index = end;
        }
        return chapters;
    }

    /// <summary>
    /// 把文本拆成文本元素（字素簇）数组——保证均匀分块不会把代理对或组合字符从中间切开。
    /// </summary>
    private static List<string> ToTextElements(string text)
    {
        var elements = new List<string>();
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            elements.Add((string)enumerator.Current);
        }
        return elements;
    }

    /// <summary>
    /// Strips tabs and Unicode space separators, including the ideographic space, but leaves '\r'
    /// and '\n' in place.
    /// </summary>
    private static string TrimWhitespaceNoNewline(string s)
    {
        int start = 0;
        int end = s.Length;
        while (start < end && IsWhitespaceNoNewline(s[start])) start++;
        while (end > start && IsWhitespaceNoNewline(s[end - 1])) end--;
        return s[start..end];
    }

    private static bool IsWhitespaceNoNewline(char c) =>
        c == '\t' || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
}
