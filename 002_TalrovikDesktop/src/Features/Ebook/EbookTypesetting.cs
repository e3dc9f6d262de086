/*
 * Turns an ebook chapter body, either HTML or plain text, into reader text with first-line
 * indents, an optional title line, inline image anchors and a map from rendered positions back to
 * UTF-8 byte offsets in the source. Compose runs Strip, then Normalize, then the title check, then
 * Emit, then the Chinese-variant conversion. The Cell list carries each character's UTF-16 source
 * index through every stage, so later stages never re-parse the body. Emit merges cells that are
 * contiguous and verbatim into source runs, using a cursor that counts UTF-8 bytes forward only.
 * The remaining types are a VIP gate, a wheel-event logger switched on by an environment variable,
 * and an adapter that forwards loader calls to EbookService.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Ebook.Reader;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>排版结果：正文、标题行长度（0 表示无标题行）、原稿投影与行内图像。</summary>
public readonly record struct EbookTypesetText(
    string Text,
    int TitleLength,
    SourceOffsetMap? Map = null,
    IReadOnlyList<EbookInlineImage>? Images = null)
{
    /// <summary>
    /// When no map was supplied this returns the shared empty map, so callers never need a null
    /// check.
    /// </summary>
    public SourceOffsetMap SourceMap => Map ?? SourceOffsetMap.Empty;

    /// <summary>
    /// When no image list was supplied this returns an empty array, so callers can always enumerate
    /// it.
    /// </summary>
    public IReadOnlyList<EbookInlineImage> InlineImages => Images ?? Array.Empty<EbookInlineImage>();
}

/// <summary>排版阅读的正文整形（无副作用、确定性、可测）。</summary>
public static partial class EbookTypesetting
{
    /// <summary>段首缩进（两个全角空格）。纯段落间距无法制造中文阅读所需的首行缩进；
    /// 每段首个字符前插入一次。</summary>
    public const string ParagraphIndent = "\u3000\u3000";

    /// <summary>图像占位符：HTML 里 <c>&lt;img&gt;</c> 的替换字符，它在排版正文中占据
    /// 一格并记录自己的原稿投影。</summary>
    public const char ObjectReplacement = '\uFFFC';

    /// <summary>从章节构建排版正文：HTML 剥标签/解实体、逐行去首尾空白、丢弃空行后按
    /// 自然段加缩进；TXT 不剥标签。正文首行与章名相同时不重复章名。
    /// 最后按所选中文变体转换排版后的正文。</summary>
    public static EbookTypesetText Compose(EbookChapter chapter) =>
        Compose(chapter, Zalbelor.Net.Ebook.Reader.ChineseVariant.None);

    /// <summary>同 <see cref="Compose(EbookChapter)"/>；排版完成后按 <paramref name="variant"/>
    /// 对正文做简繁转换（不改原稿）。</summary>
    public static EbookTypesetText Compose(EbookChapter chapter, Zalbelor.Net.Ebook.Reader.ChineseVariant variant)
    {
        ArgumentNullException.ThrowIfNull(chapter);
        // Strip records source positions and Normalize keeps them, so every body character
        // reaching Emit still knows where it came from in chapter.Body.
        List<Cell> cells = Normalize(Strip(chapter.Body, chapter.IsHtml));

        string title = chapter.Title;
        if (!string.IsNullOrEmpty(title) && BodyStartsWithTitle(title, FirstLineOf(cells)))
        {
            title = string.Empty;
        }

        // The length counts UTF-16 chars of the title only and excludes the newline appended after
        // it.
        int titleLength = string.IsNullOrEmpty(title) ? 0 : title.Length;
        StringBuilder builder = new();
        if (titleLength > 0)
        {
            // The title goes into the builder before Emit runs, so every rendered offset Emit
            // records already includes the title and its newline. Title characters get no source
            // run.
            builder.Append(title).Append('\n');
        }

        List<EbookInlineImage> images = new();
        // Emit appends into the same builder that already holds the title. The map it returns
        // describes the text before the variant conversion below.
        SourceOffsetMap map = Emit(cells, chapter.Body, chapter.SourceBaseOffset, builder, images);
        return new EbookTypesetText(
            Zalbelor.Net.Ebook.Reader.ChineseVariantConverter.Convert(builder.ToString(), variant), titleLength, map, images);
    }

    internal static bool BodyStartsWithTitle(string title, string text)
    {
        int newlineIndex = text.IndexOf('\n');
        // Only the text before the first newline is compared. When there is no newline, the whole
        // text is used.
        string firstLine = newlineIndex < 0 ? text : text[..newlineIndex];
        return NormalizeForTitleCompare(firstLine) == NormalizeForTitleCompare(title);
    }

    /// <summary>标题去重比较用：全部空白（含正文区的 U+3000 段首缩进）折叠为单个 ASCII
    /// 空格、字母转小写再比，否则"标题+缩进"的真实布局（`书名　　\n`）永远过不了相等比较。</summary>
    private static string NormalizeForTitleCompare(string value)
    {
        // The value is split on any whitespace and each word is lowercased with the invariant
        // culture, then the words are joined by single spaces. Leading and trailing whitespace
        // disappear, and an all-whitespace value becomes an empty string.
        List<string> words = [];
        StringBuilder word = new();
        foreach (char c in value)
        {
            if (char.IsWhiteSpace(c))
            {
                if (word.Length > 0)
                {
                    words.Add(word.ToString());
                    word.Clear();
                }
                continue;
            }

            word.Append(char.ToLowerInvariant(c));
        }

        if (word.Length > 0)
        {
            words.Add(word.ToString());
        }

        return string.Join(' ', words);
    }

    private static string FirstLineOf(List<Cell> cells)
    {
        StringBuilder line = new();
        // Reading stops at the first newline cell. An empty cell list gives an empty line, which
        // matches only a title that is itself all whitespace.
        foreach (Cell cell in cells)
        {
            if (cell.Ch == '\n')
            {
                break;
            }
            line.Append(cell.Ch);
        }
        return line.ToString();
    }

    /// <summary>
    /// 非 HTML 正文逐字符原样成格。HTML 正文里每个 &lt;…&gt; 标签都化为一个换行；
    /// <c>&lt;img…&gt;</c> 另记为锚点（<see cref="ObjectReplacement"/> 占位并带上资源地址）。
    /// 实体只解码 <c>&amp;nbsp;</c>、<c>&amp;lt;</c>、<c>&amp;gt;</c>、<c>&amp;amp;</c>、<c>&amp;quot;</c>，
    /// 其余原样保留。每个字符记录其在原稿 <see cref="EbookChapter.Body"/> 里的起始下标。
    /// </summary>
    private static List<Cell> Strip(string body, bool isHtml)
    {
        List<Cell> cells = new(body.Length);
        if (!isHtml)
        {
            for (int i = 0; i < body.Length; i++)
            {
                // Plain text keeps every char, including '\r', as its own verbatim one-char cell.
                // Normalize handles the line endings afterwards.
                cells.Add(new Cell(body[i], i, 1, true));
            }
            return cells;
        }

        int cursor = 0;
        while (cursor < body.Length)
        {
            char c = body[cursor];
            if (c == '<')
            {
                int gt = body.IndexOf('>', cursor + 1);
                // A tag needs at least one char between '<' and a later '>'. Both "<>" and a '<'
                // with no closing '>' fall through and are kept as literal text.
                if (gt > cursor + 1)
                {
                    // Every tag, image tags included, becomes an inserted newline with no source,
                    // so tags split lines. Normalize later drops the empty lines this produces.
                    cells.Add(new Cell('\n', -1, 0, false));
                    string? src = ImageSourceOf(body, cursor, gt);
                    if (src != null)
                    {
                        // 图像锚点：版式里它只是一格（占位符），原稿投影把整个标签原文
                        // 归给这一格，资源地址随格带出。
                        cells.Add(new Cell(ObjectReplacement, cursor, gt + 1 - cursor, false, src));
                    }
                    // Skipping past '>' discards the tag text itself. Only the image cell, if one
                    // was added, still points back at it.
                    cursor = gt + 1;
                    continue;
                }
            }

            // A '&' that starts none of the listed entities stays a literal verbatim char.
            // Decoding is a single pass, so "&amp;lt;" yields "&lt;" as text.
            if (c == '&' && TryDecodeEntity(body, cursor, out char decoded, out int entityLength))
            {
                // The decoded char covers the whole entity in the source and is marked
                // non-verbatim. Emit therefore gives it its own run, in which one rendered char
                // maps to several source chars.
                cells.Add(new Cell(decoded, cursor, entityLength, false));
                cursor += entityLength;
                continue;
            }

            cells.Add(new Cell(c, cursor, 1, true));
            cursor++;
        }

        return cells;
    }

    /// <summary>在 <paramref name="index"/> 处按有限实体表（大小写敏感）匹配并解码。</summary>
    private static bool TryDecodeEntity(string body, int index, out char decoded, out int length)
    {
        foreach ((string entity, char value) in Entities)
        {
            // The bounds check comes before the ordinal compare, so an entity cut off at the end
            // of the body fails to match instead of reading past the end.
            if (index + entity.Length <= body.Length &&
                string.CompareOrdinal(body, index, entity, 0, entity.Length) == 0)
            {
                decoded = value;
                length = entity.Length;
                return true;
            }
        }

        decoded = '\0';
        length = 0;
        return false;
    }

    /// <summary>从标签文本里取图像的资源定位：`src` 优先（EPUB/AZW3），其次 SVG 图像的
    /// `xlink:href`，再其次 MOBI 的 <c>recindex</c> 序号。</summary>
    private static string? ImageSourceOf(string body, int tagStart, int close)
    {
        // This needs at least four chars from '<' to the closing '>'. For "<img>" at index 0,
        // close is 4, which passes, and the char at index 4 is '>', which is an accepted boundary.
        if (close - tagStart < 4 || string.Compare(body, tagStart, "<img", 0, 4, StringComparison.OrdinalIgnoreCase) != 0)
        {
            return null;
        }

        // Reading index tagStart + 4 is in range because the check above guarantees close -
        // tagStart >= 4. This rejects longer names such as "<image".
        char boundary = body[tagStart + 4];
        if (boundary is not ('\t' or '\n' or '\r' or ' ' or '/' or '>'))
        {
            return null;
        }

        string tag = body[tagStart..(close + 1)];
        // An empty or missing value falls through to the next attribute in this order: src, then
        // xlink:href, then recindex.
        return AttributeValue(tag, "src") ?? AttributeValue(tag, "xlink:href") ?? RecIndexKey(AttributeValue(tag, "recindex"));
    }

    /// <summary>MOBI 图像序号键：正整数 `recindex` 转为 <c>mobi:recindex:{n}</c>，否则返回空。</summary>
    private static string? RecIndexKey(string? recIndex)
    {
        // NumberStyles.None rejects signs and whitespace. "12" becomes "mobi:recindex:12", while
        // "0", "-3" and "abc" all give null.
        if (recIndex is null || !int.TryParse(recIndex, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int index) || index <= 0)
        {
            return null;
        }

        return "mobi:recindex:" + index.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// 取图像标签属性值：支持双/单引号形式与无引号形式，取不到返回空；HTML 实体在值内解码。
    /// 属性名须位于词首（位于开头或前一字符为空白），否则 <c>...raid=...</c> 之类会误命中。
    /// </summary>
    private static string? AttributeValue(string tag, string name)
    {
        // HTML 标签名/属性名大小写不敏感：检索与词首判断都在小写化的 probe 上做，
        // 返回的值切片从原 tag 取（只依赖索引——大小写折叠保持字符数）。
        string probe = tag.ToLowerInvariant();
        // The key includes '=', so an attribute only matches when it is written as name= with no
        // space before the equals sign.
        string key = name.ToLowerInvariant() + "=";
        int search = 0;
        int at;
        while (true)
        {
            at = probe.IndexOf(key, search, StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }

            // A hit preceded by any other char, such as the '-' in "data-src=", is skipped, and
            // the search resumes after that hit.
            if (at == 0 || probe[at - 1] is '\t' or '\n' or '\r' or ' ')
            {
                break;
            }

            search = at + key.Length;
        }

        int i = at + key.Length;
        // An attribute name at the very end of the tag, with nothing after the '=', has no value.
        if (i >= tag.Length)
        {
            return null;
        }

        StringBuilder raw = new();
        char quote = tag[i];
        // A quoted value runs to the matching quote, or to the end of the tag when that quote is
        // missing. An unquoted value stops at whitespace, '/' or '>'.
        if (quote is '"' or '\'')
        {
            i++;
            while (i < tag.Length && tag[i] != quote)
            {
                raw.Append(tag[i]);
                i++;
            }
        }
        else
        {
            while (i < tag.Length && tag[i] is not ('\t' or '\n' or '\r' or ' ' or '/' or '>'))
            {
                raw.Append(tag[i]);
                i++;
            }
        }

        string value = raw.ToString().Trim();
        // A value that is empty after trimming counts as absent, so ImageSourceOf moves on to its
        // next fallback attribute.
        return value.Length > 0 ? DecodeEntitiesIn(value) : null;
    }

    /// <summary>属性值里的实体引用一并解码，使图像地址按资源真实名称匹配；实体表同
    /// <see cref="TryDecodeEntity"/>。</summary>
    private static string DecodeEntitiesIn(string value)
    {
        foreach ((string entity, char decoded) in Entities)
        {
            // Each entity is replaced across the whole value, one entity after another, in the
            // order of the Entities table.
            value = value.Replace(entity, decoded.ToString(), StringComparison.Ordinal);
        }
        return value;
    }

    /// <summary>
    /// <c>\r\n</c>/<c>\r</c> 统一为换行；逐行去首尾空白并丢弃空行；每段首个字符前加段首缩进，
    /// 段与段之间插入一个换行。原稿投影只在后续构建阶段生成。
    /// </summary>
    private static List<Cell> Normalize(List<Cell> raw)
    {
        // This first pass keeps the '\n' of a CRLF pair and drops its '\r'. A lone '\r' becomes
        // '\n' but keeps its own source position.
        List<Cell> lines = new(raw.Count);
        for (int i = 0; i < raw.Count; i++)
        {
            Cell cell = raw[i];
            if (cell.Ch != '\r')
            {
                lines.Add(cell);
                continue;
            }

            if (i + 1 < raw.Count && raw[i + 1].Ch == '\n')
            {
                continue;
            }

            lines.Add(cell with { Ch = '\n' });
        }

        List<Cell> result = new(lines.Count);
        bool emittedParagraph = false;
        int lineStart = 0;
        // The loop runs to lines.Count inclusive so that a last line with no trailing newline is
        // still processed.
        for (int i = 0; i <= lines.Count; i++)
        {
            if (i < lines.Count && lines[i].Ch != '\n')
            {
                continue;
            }

            int start = lineStart;
            int end = i;
            lineStart = i + 1;
            // char.IsWhiteSpace also matches U+3000 and the space decoded from &nbsp;, so both are
            // trimmed from line edges.
            while (start < end && char.IsWhiteSpace(lines[start].Ch))
            {
                start++;
            }

            while (end > start && char.IsWhiteSpace(lines[end - 1].Ch))
            {
                end--;
            }

            if (end <= start)
            {
                continue;
            }

            if (emittedParagraph)
            {
                // A separator newline is added only between paragraphs, never before the first
                // paragraph or after the last.
                result.Add(new Cell('\n', -1, 0, false));
            }
            foreach (char indent in ParagraphIndent)
            {
                result.Add(new Cell(indent, -1, 0, false));
            }
            for (int j = start; j < end; j++)
            {
                result.Add(lines[j]);
            }
            emittedParagraph = true;
        }

        return result;
    }

    /// <summary>
    /// 一次扫描写出正文并生成原稿投影：首尾相接的逐字格合并为一段 <see cref="SourceRun"/>，
    /// 每行首个有出处的格记一个 <see cref="BlockMark"/>；原稿位置为 UTF-8 字节偏移加 <paramref name="baseOffset"/>。
    /// </summary>
    private static SourceOffsetMap Emit(
        List<Cell> cells,
        string body,
        int baseOffset,
        StringBuilder builder,
        List<EbookInlineImage> images)
    {
        // Cell source indices are normally non-decreasing, so byte counting proceeds
        // incrementally. A backward jump makes the cursor start over from zero.
        Utf8ByteCursor cursor = new(body);
        List<SourceRun> runs = new();
        List<BlockMark> blocks = new();
        // A value of -1 means no run is open. Flush does nothing in that state.
        int runRenderedStart = -1;
        int runSourceCharStart = 0;
        int runSourceCharEnd = 0;
        bool runVerbatim = true;

        void Flush()
        {
            if (runRenderedStart < 0)
            {
                return;
            }

            // The run's char range is turned into a byte range. Its rendered length is everything
            // appended to the builder since the run opened.
            int sourceStart = cursor.ByteOffsetAt(runSourceCharStart) + baseOffset;
            int sourceEnd = cursor.ByteOffsetAt(runSourceCharEnd) + baseOffset;
            runs.Add(new SourceRun(runRenderedStart, builder.Length - runRenderedStart, sourceStart, sourceEnd - sourceStart, runVerbatim));
            runRenderedStart = -1;
        }

        bool newLine = true;
        foreach (Cell cell in cells)
        {
            // The cursor starts in the new-line state, and each inserted newline sets it again.
            // The next cell that has a source therefore opens a BlockMark. Indent cells have no
            // source, so they leave the flag set.
            if (cell.Ch == '\n' && cell.SourceStart < 0)
            {
                newLine = true;
            }

            if (cell.SourceStart < 0)
            {
                // An inserted char closes the open run, so no run ever covers rendered text that
                // has no source.
                Flush();
                builder.Append(cell.Ch);
                continue;
            }

            bool verbatim = cell.Verbatim;
            // A run is extended only when both the run and the cell are verbatim and the cell
            // starts exactly where the run ends. For example, 'a' at source 10 opens a run ending
            // at 11, and 'b' at 11 extends it to 12, giving rendered length 2.
            if (!(runRenderedStart >= 0 && runVerbatim && verbatim && runSourceCharEnd == cell.SourceStart))
            {
                Flush();
                runRenderedStart = builder.Length;
                runSourceCharStart = cell.SourceStart;
                runVerbatim = verbatim;
            }

            runSourceCharEnd = cell.SourceStart + cell.SourceLength;
            if (newLine)
            {
                // The mark stores the rendered offset before the char is appended, together with
                // the byte offset of that char in the source.
                blocks.Add(new BlockMark(builder.Length, cursor.ByteOffsetAt(cell.SourceStart) + baseOffset));
                newLine = false;
            }

            if (cell.ImageSrc != null)
            {
                // The image position is the rendered index of its U+FFFC placeholder.
                images.Add(new EbookInlineImage(builder.Length, cell.ImageSrc));
            }
            builder.Append(cell.Ch);
        }

        Flush();
        // The final Flush closes a run still open at the end. The map stores the total rendered
        // length and text, title included.
        return new SourceOffsetMap(runs, blocks, builder.Length, builder.ToString());
    }

    /// <summary>txt 类格式的排版变体：丢弃空行，每段首个字符前缩进。</summary>
    public static string PlainBody(string body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // This is a string-only version of the plain-text path. CRLF is handled before a lone
        // '\r', so a CRLF pair yields one newline rather than two. No source map is produced.
        string normalized = body.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        string[] lines = normalized.Split('\n');
        StringBuilder builder = new();
        bool firstParagraph = true;
        foreach (string line in lines)
        {
            string text = line.Trim();
            if (text.Length == 0)
            {
                continue;
            }

            if (!firstParagraph)
            {
                builder.Append('\n');
            }
            builder.Append(ParagraphIndent).Append(text);
            firstParagraph = false;
        }

        return builder.ToString();
    }

    /// <summary>替代阅读器的 HTML 剥标签：所有标签转换行，常见实体解码。</summary>
    public static string StripTags(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        // Each tag becomes a newline, and entities are then replaced in sequence. Only the ends of
        // the whole string are trimmed, not each line.
        string withBreaks = TagRegex().Replace(html, "\n");
        return withBreaks
            .Replace("&nbsp;", " ", StringComparison.Ordinal)
            .Replace("&lt;", "<", StringComparison.Ordinal)
            .Replace("&gt;", ">", StringComparison.Ordinal)
            .Replace("&amp;", "&", StringComparison.Ordinal)
            .Replace("&quot;", "\"", StringComparison.Ordinal)
            .Trim();
    }

    /// <summary>
    /// TryDecodeEntity and DecodeEntitiesIn share this table. Matching is ordinal, so "&amp;LT;" is
    /// left as it is.
    /// </summary>
    private static readonly (string Entity, char Decoded)[] Entities =
    [
        ("&nbsp;", ' '),
        ("&lt;", '<'),
        ("&gt;", '>'),
        ("&amp;", '&'),
        ("&quot;", '"')
    ];

    /// <summary>
    /// The pattern requires at least one char inside the angle brackets, which is the same rule
    /// Strip applies to tags.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("<[^>]+>")]
    private static partial System.Text.RegularExpressions.Regex TagRegex();

    /// <summary>整形后的一格：字符与它在原稿 UTF-16 空间里的出处。插入的格（换行、缩进）的
    /// <see cref="SourceStart"/> 为 −1、<see cref="SourceLength"/> 为 0，只属于渲染层，
    /// 原稿投影层把它们全部忽略。<see cref="ImageSrc"/> 是图像锚点的资源地址。</summary>
    private readonly record struct Cell(char Ch, int SourceStart, int SourceLength, bool Verbatim, string? ImageSrc = null);
    /// <summary>
    /// The cursor caches the last char index and its byte offset, so it only counts the chars
    /// between the previous request and the current one.
    /// </summary>
    private sealed class Utf8ByteCursor
    {
        private readonly string _text;
        private int _charCursor;
        private int _byteCursor;

        public Utf8ByteCursor(string text)
        {
            _text = text;
        }

        public int ByteOffsetAt(int charIndex)
        {
            // Indices outside the text are clamped to [0, length], so an index past the end
            // returns the byte length of the whole text.
            int target = Math.Clamp(charIndex, 0, _text.Length);
            if (target < _charCursor)
            {
                _charCursor = 0;
                _byteCursor = 0;
            }

            if (target > _charCursor)
            {
                _byteCursor += System.Text.Encoding.UTF8.GetByteCount(_text.AsSpan(_charCursor, target - _charCursor));
                _charCursor = target;
            }

            return _byteCursor;
        }
    }
}

/// <summary>VIP 门禁：是 VIP 时放行；否则展示引导并返回 false。</summary>
public static class EbookVipGate
{
    public static bool EnsureVip(bool isVip, Action presentGuide)
    {
        if (isVip)
        {
            return true;
        }

        // The guide runs synchronously, and only for non-VIP users, before false is returned.
        presentGuide();
        return false;
    }
}

/// <summary>
/// 滚轮观测器：把原始滚轮增量（Avalonia 原始单位）、阶段与卷曲进度逐行追加到文件。
/// 由环境变量 `EBOOK_WHEEL_TRACE` 指定文件路径，空/未设时不做任何事。
/// </summary>
internal static class EbookWheelTrace
{
    private static readonly object Gate = new();
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// The variable is read once, when the type initializes. Setting it later in the process has no
    /// effect.
    /// </summary>
    private static readonly string? Path = Environment.GetEnvironmentVariable("EBOOK_WHEEL_TRACE") is { Length: > 0 } v ? v : null;
    /// <summary>
    /// The header flag is read and written only while Gate is held, so concurrent callers write the
    /// header at most once.
    /// </summary>
    private static bool _headerWritten;

    internal static bool IsEnabled => Path != null;

    internal static void Wheel(double deltaX, double deltaY, EbookScrollPhase phase, double progress)
        => Write("wheel", deltaX, deltaY, phase, progress);

    internal static void Idle(double progress)
        => Write("idle→ended", 0, 0, EbookScrollPhase.Ended, progress);

    private static void Write(string kind, double dx, double dy, EbookScrollPhase phase, double progress)
    {
        string? path = Path;
        if (path == null)
        {
            return;
        }
        // Every exception is swallowed, so a failing write never reaches the caller.
        try
        {
            lock (Gate)
            {
                StringBuilder sb = new();
                if (!_headerWritten)
                {
                    _headerWritten = true;
                    sb.AppendLine("# t(ms)\tkind\tdeltaX\tdeltaY\tphase\tprogress");
                    sb.AppendLine("# deltaX/deltaY 是 Avalonia 原始格数（未 ×10）；progress<0 表示当前没有卷曲图层");
                }
                System.Globalization.CultureInfo c = System.Globalization.CultureInfo.InvariantCulture;
                // The invariant culture keeps '.' as the decimal separator, so each line stays
                // tab-separated and parseable in any locale.
                sb.Append(Clock.Elapsed.TotalMilliseconds.ToString("F1", c)).Append('\t')
                  .Append(kind).Append('\t')
                  .Append(dx.ToString("F4", c)).Append('\t')
                  .Append(dy.ToString("F4", c)).Append('\t')
                  .Append(phase).Append('\t')
                  .Append(progress.ToString("F4", c));
                File.AppendAllText(path, sb + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // 观测绝不扰动渲染。
        }
    }
}

/// <summary>把核心的 EbookService 适配为桌面端加载端口；核心不依赖桌面类型。</summary>
public sealed class EbookServiceLoader : IEbookLoader
{
    private readonly EbookService _service;

    public EbookServiceLoader(EbookService service)
    {
        ArgumentNullException.ThrowIfNull(service);
        // The service is checked for null once in the constructor. Both methods below then forward
        // their arguments to it unchanged.
        _service = service;
    }

    public Task<EbookContent> LoadContentAsync(string pickCode, string ext, long sizeLimit, string displayName = "", CancellationToken ct = default)
        => _service.LoadContentAsync(pickCode, ext, sizeLimit, displayName, ct);

    public Task<byte[]> DownloadDataAsync(string pickCode, string ext, long sizeLimit, CancellationToken ct = default)
        => _service.DownloadDataAsync(pickCode, ext, sizeLimit, ct);
}
