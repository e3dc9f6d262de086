/*
 * Cuts text into trimmed sentence segments that keep their position in the source string. A single
 * pass marks a cut after each hard terminator, after a period followed by whitespace or end of
 * text, or when a segment reaches maxLength characters. The local Flush then closes the segment at
 * each cut.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalbelor.Net.Ebook
{
    public readonly record struct EbookSentence(string Text, int Location, int Length)
    {
        /// <summary>
        /// False for segments made only of punctuation or symbols, such as a lone "…".
        /// </summary>
        public bool IsSpeakable => Text.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// 把段落文本切成 TTS 可播单元：<br /> 硬终止符 \n ! ; ? … 。！；？ <br /> 软终止符 ASCII "." — 仅当其后紧跟空白或位于文本末尾时切分 <br /> 后面不是空白的 "." 视为非终止，可防 1.75、3.14、Lv.10 等被误切 <br /> 超过 maxLength 仍未结尾的长链强切
    /// </summary>
    public static class SentenceSplitter
    {
        public static IReadOnlyList<EbookSentence> Split(string text, int maxLength = 120)
        {
            ArgumentNullException.ThrowIfNull(text);
            int n = text.Length;
            if (n == 0)
            {
                return Array.Empty<EbookSentence>();
            }

            var result = new List<EbookSentence>();
            int segStart = 0;

            // Trims surrounding whitespace so Location points at the first kept character; an
            // all-whitespace segment is dropped, but segStart still advances past it.
            void Flush(int endExclusive)
            {
                int start = segStart;
                int end = endExclusive;
                while (start < end && IsWhitespace(text[start])) start++;
                while (end > start && IsWhitespace(text[end - 1])) end--;
                if (end > start)
                    result.Add(new EbookSentence(text[start..end], start, end - start));
                segStart = endExclusive;
            }

            for (int i = 0; i < n; i++)
            {
                char c = text[i];
                bool cut;
                if (IsHardTerminator(c))
                {
                    cut = true;                         // \n 同时是换行分界
                }
                else if (c == '.')
                {                                // 软终止符：必须是句点
                    int next = i + 1;
                    // Example: in "Lv.10 ok. Next" the period at index 2 is followed by '1' and
                    // does not cut, while the one at index 8 is followed by a space, yielding
                    // "Lv.10 ok." at Location 0, Length 9, and finally "Next" at Location 10,
                    // Length 4.
                    cut = next >= n || IsWhitespace(text[next]); // 仅当 "." 后跟空白或位于末尾时切分
                }
                else
                {
                    cut = false;
                }

                if (cut)
                {
                    Flush(i + 1);
                }
                else if (i + 1 - segStart >= maxLength)
                {
                    Flush(i + 1);                         // 长链强切
                }
            }

            // Flushes trailing text that ended without a terminator.
            if (segStart < n)
            {
                Flush(n);
            }
            return result;
        }

        private static bool IsHardTerminator(char c) => c switch
        {
            '\n' => true,
            '!' or ';' or '?' or '…' => true,
            '。' or '！' or '；' or '？' => true,
            _ => false,
        };

        private static bool IsWhitespace(char c) => c switch
        {
            ' ' or '　' or '\t' or '\n' or '\r' => true,
            _ => false,
        };
    }
}
