/*
 * Converts HTML markup or plain text into reader text in one forward pass over the UTF-8 bytes of
 * the input. As text is produced, the scanner records source runs, block marks, style spans and
 * image placeholders, all in rendered-character coordinates. Source positions are byte offsets
 * into that UTF-8 encoding, shifted by the caller's base offset. A Scanner is used once: construct
 * it, call RunHtml or RunPlain, then call Finish. Finish trims trailing separators, clips anything
 * past the new end and packages the lists. All emit and whitespace helpers share the same output
 * buffer, rendered length, open-run fields and pending-space state.
 */
using System.Text;

namespace Zalbelor.Net.Ebook.Reader;

/// <summary>
/// Renders book markup (HTML) to the plain text shown in the reader and produces a
/// <see cref="SourceOffsetMap"/> from every rendered character back to the source bytes, plus a
/// <see cref="StyleSpan"/> list for bold/italic/heading formatting.
/// <para>
/// Every character of rendered text comes from exactly one place in the UTF-8 source (a literal
/// string or a character reference), so the source offset of every non-synthetic rendered
/// character is exact. Only synthetic characters (block separators, list markers, image
/// placeholders) are approximated, each as an anchor between the real characters around it.
/// </para>
/// </summary>
public static class HTMLTextExtractor
{
    /// <summary>
    /// Encodes the string to UTF-8 first, so every recorded source offset is a byte index into that
    /// encoding plus baseOffset, not a char index into html.
    /// </summary>
    public static ExtractedText ExtractHtml(string html, int baseOffset)
    {
        // A null input throws before any scanning. An empty string skips the scan loop and yields
        // empty text with no runs or marks.
        ArgumentNullException.ThrowIfNull(html);
        Scanner scanner = new Scanner(Encoding.UTF8.GetBytes(html), baseOffset);
        scanner.RunHtml();
        return scanner.Finish();
    }

    /// <summary>
    /// Each non-blank line, trimmed at both ends, becomes its own block rendered verbatim. Inner
    /// whitespace is kept as it is, unlike the HTML path.
    /// </summary>
    public static ExtractedText ExtractPlainText(string plainText, int baseOffset)
    {
        ArgumentNullException.ThrowIfNull(plainText);
        Scanner scanner = new Scanner(Encoding.UTF8.GetBytes(plainText), baseOffset);
        scanner.RunPlain();
        return scanner.Finish();
    }

    /// <summary>Single-pass byte scanner shared by the HTML and plain-text paths.</summary>
    private sealed class Scanner
    {
        /// <summary>
        /// Opening one of these jumps past its matching close tag, so nothing inside is rendered. A
        /// close tag with one of these names matches no later branch in Apply and has no effect.
        /// </summary>
        private static readonly HashSet<string> SkippedElements = new HashSet<string>
        {
            "script", "style", "head", "title", "svg", "iframe", "object",
        };

        /// <summary>
        /// Tags with these names, open or close, stop in the void branch of Apply. Only br and img
        /// produce output there; the rest are absorbed silently.
        /// </summary>
        private static readonly HashSet<string> VoidElements = new HashSet<string>
        {
            "img", "br", "hr", "meta", "link", "input", "area", "base", "col", "embed", "source", "track", "wbr",
        };

        /// <summary>
        /// Opening one of these starts a new block. Closing one only discards pending whitespace;
        /// the separator comes from whatever block opens next.
        /// </summary>
        private static readonly HashSet<string> BlockElements = new HashSet<string>
        {
            "p", "div", "li", "tr", "section", "article", "aside", "header", "footer",
            "figure", "figcaption", "dd", "dt", "pre", "table", "tbody", "thead", "nav", "main",
        };

        /// <summary>
        /// Tag names are lowercased in ParseTag before lookup, so "&lt;B&gt;" and "&lt;b&gt;" map
        /// to the same style. Several names share one kind, but each closes only by its own name.
        /// </summary>
        private static readonly Dictionary<string, StyleKind> InlineStyles = new Dictionary<string, StyleKind>(StringComparer.Ordinal)
        {
            ["b"] = StyleKind.Bold, ["strong"] = StyleKind.Bold,
            ["i"] = StyleKind.Italic, ["em"] = StyleKind.Italic, ["cite"] = StyleKind.Italic, ["var"] = StyleKind.Italic,
            ["u"] = StyleKind.Underline, ["ins"] = StyleKind.Underline,
            ["s"] = StyleKind.Strike, ["del"] = StyleKind.Strike, ["strike"] = StyleKind.Strike,
            ["code"] = StyleKind.Monospace, ["kbd"] = StyleKind.Monospace, ["samp"] = StyleKind.Monospace, ["tt"] = StyleKind.Monospace,
        };

        /// <summary>
        /// Lookup is case-sensitive, so "&amp;AMP;" is not found and its '&amp;' renders literally.
        /// Any name missing from this table also falls back to a literal '&amp;'.
        /// </summary>
        private static readonly Dictionary<string, string> Named = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["amp"] = "&", ["lt"] = "<", ["gt"] = ">", ["quot"] = "\"", ["apos"] = "'", ["nbsp"] = "\u00A0",
            ["ldquo"] = "\u201C", ["rdquo"] = "\u201D", ["lsquo"] = "\u2018", ["rsquo"] = "\u2019",
            ["hellip"] = "\u2026", ["mdash"] = "\u2014", ["ndash"] = "\u2013", ["middot"] = "\u00B7",
            ["copy"] = "\u00A9", ["reg"] = "\u00AE", ["trade"] = "\u2122", ["deg"] = "\u00B0",
            ["laquo"] = "\u00AB", ["raquo"] = "\u00BB", ["bull"] = "\u2022", ["prime"] = "\u2032",
            ["times"] = "\u00D7", ["divide"] = "\u00F7", ["frac12"] = "\u00BD",
            ["sect"] = "\u00A7", ["para"] = "\u00B6", ["dagger"] = "\u2020", ["permil"] = "\u2030",
            ["euro"] = "\u20AC", ["pound"] = "\u00A3", ["yen"] = "\u00A5", ["cent"] = "\u00A2",
            ["ensp"] = "\u2002", ["emsp"] = "\u2003", ["thinsp"] = "\u2009", ["shy"] = "\u00AD",
        };

        /// <summary>
        /// Every internal offset indexes this array. _baseOffset is added only when a run or block
        /// mark is recorded.
        /// </summary>
        private readonly byte[] _bytes;
        private readonly int _baseOffset;
        /// <summary>
        /// _renderedLen is kept equal to _out.Length by every emit and by the trim in Finish. It is
        /// counted in UTF-16 chars, not source bytes.
        /// </summary>
        private readonly StringBuilder _out = new StringBuilder();
        /// <summary>
        /// Runs are appended in rendered order and never overlap, because a new run always starts
        /// at the current rendered length.
        /// </summary>
        private readonly List<SourceRun> _runs = new List<SourceRun>();
        private readonly List<BlockMark> _blocks = new List<BlockMark>();
        private readonly List<StyleSpan> _styles = new List<StyleSpan>();
        private readonly List<InlineImageRef> _images = new List<InlineImageRef>();

        /// <summary>
        /// HTML read cursor. Each handler advances it past everything it consumes.
        /// </summary>
        private int _pos;
        private int _renderedLen;

        // Current verbatim run being accumulated (source bytes copied 1:1, rendered identically).
        private int _runSrcStart = -1;
        /// <summary>
        /// Byte and char lengths differ for multibyte text. For example, "é" adds 2 to _runSrcLen
        /// and 1 to _runRendLen. A _runSrcStart of -1 means no run is open.
        /// </summary>
        private int _runSrcLen;
        private int _runRendStart;
        private int _runRendLen;
        /// <summary>
        /// False marks a substituted run. EmitVerbatim never extends such a run.
        /// </summary>
        private bool _runVerbatim = true;

        // Whitespace run collapsing: HTML collapses any run of whitespace to one space between
        // content, drops whitespace next to block edges, and a block never starts with a space.
        private int _pendingSpaceStart = -1;
        /// <summary>
        /// Whitespace is only held here and is emitted by FlushPendingSpace just before the next
        /// real content. Whitespace followed by a block boundary or the end of input is therefore
        /// never rendered.
        /// </summary>
        private int _pendingSpaceLen;
        /// <summary>
        /// False right after BeginBlock, so leading whitespace in a block is dropped. It becomes
        /// true after verbatim or substituted text, a list marker or an image placeholder.
        /// </summary>
        private bool _blockHasContent;

        // Open inline spans awaiting their end bound (StyleKind + rendered start offset).
        private readonly List<OpenInline> _openInline = new List<OpenInline>();

        // <ul>/<ol> nesting, for list-item markers.
        private readonly List<ListLevel> _listStack = new List<ListLevel>();

        /// <summary>
        /// Only stores its inputs; no scanning happens until RunHtml or RunPlain is called.
        /// </summary>
        internal Scanner(byte[] bytes, int baseOffset)
        {
            _bytes = bytes;
            _baseOffset = baseOffset;
        }

        /// <summary>Rendered text copied 1:1 from source bytes at <paramref name="srcStart"/> (length <paramref name="srcLen"/>).</summary>
        private void EmitVerbatim(string s, int srcStart, int srcLen)
        {
            // An empty string adds nothing and leaves the current run open.
            if (s.Length == 0)
            {
                return;
            }

            // Extends only when an open verbatim run ends exactly where this source begins. For
            // example, "ab" at bytes 10–11 followed by " " at byte 12 gives one run of 3 bytes and
            // 3 chars. Text after a skipped tag leaves a byte gap and starts a new run.
            if (_runSrcStart >= 0 && _runVerbatim && _runSrcStart + _runSrcLen == srcStart)
            {
                // Source-contiguous with the current verbatim run: extend the run.
                _runSrcLen += srcLen;
                _runRendLen += s.Length;
            }
            else
            {
                // The previous run is recorded first. The new run then starts at the current
                // rendered length.
                FlushRun();
                _runSrcStart = srcStart;
                _runSrcLen = srcLen;
                _runRendStart = _renderedLen;
                _runRendLen = s.Length;
                _runVerbatim = true;
            }

            _out.Append(s);
            _renderedLen += s.Length;
            _blockHasContent = true;
        }

        /// <summary>
        /// Rendered text that is a character reference or collapsed whitespace standing in for
        /// source bytes: its source range cannot map onto <paramref name="s"/>, so the pair is a
        /// <b>substituted segment</b> (anchor mode).
        /// </summary>
        private void EmitSubstituted(string s, int srcStart, int srcLen)
        {
            if (s.Length == 0)
            {
                return;
            }

            // Flushing before and after keeps a substituted run apart from its neighbours on both
            // sides. After the second flush _runSrcStart is -1, so the next EmitVerbatim opens a
            // fresh run.
            FlushRun();
            _runSrcStart = srcStart;
            _runSrcLen = srcLen;
            _runRendStart = _renderedLen;
            _runRendLen = s.Length;
            _runVerbatim = false;
            _out.Append(s);
            _renderedLen += s.Length;
            FlushRun(); // substituted text always stands alone — never coalesced with neighbours
            _blockHasContent = true;
        }

        /// <summary>Rendered text with no source (block separators, list markers, image placeholders).</summary>
        private void EmitSynthetic(string s)
        {
            if (s.Length == 0)
            {
                return;
            }

            // Closing the open run leaves synthetic characters outside every recorded run.
            // _blockHasContent is not set, so a separator alone does not count as content.
            FlushRun();
            _out.Append(s);
            _renderedLen += s.Length;
        }

        private void FlushRun()
        {
            // Nothing is recorded when no run is open. The relative source start becomes absolute
            // here by adding _baseOffset.
            if (_runSrcStart >= 0 && _runRendLen > 0)
            {
                _runs.Add(new SourceRun(_runRendStart, _runRendLen, _baseOffset + _runSrcStart, _runSrcLen, _runVerbatim));
            }

            _runSrcStart = -1;
            _runSrcLen = 0;
            _runRendLen = 0;
        }

        private void FlushPendingSpace()
        {
            if (_pendingSpaceLen <= 0)
            {
                return;
            }

            // The pending state is cleared before emitting, so the emit calls below see no held
            // whitespace.
            int start = _pendingSpaceStart;
            int len = _pendingSpaceLen;
            _pendingSpaceStart = -1;
            _pendingSpaceLen = 0;

            // A single 0x20 byte renders as itself and can extend the neighbouring verbatim run.
            // Anything else, such as two spaces, a tab or "\r\n", becomes one substituted space
            // covering the whole held length. For example, "\r\n  " maps 4 bytes to 1 char.
            if (len == 1 && _bytes[start] == 0x20)
            {
                EmitVerbatim(" ", start, 1);
                return;
            }

            // A whitespace run (tabs/newlines/spaces) collapses to one space: substituted (anchor).
            EmitSubstituted(" ", start, len);
        }

        private void NoteWhitespace(int start, int length)
        {
            if (!_blockHasContent)
            {
                return; // leading whitespace at a block start collapses away
            }

            // The start is taken from the first piece of held whitespace, and the lengths of later
            // pieces are added to it.
            if (_pendingSpaceLen == 0)
            {
                _pendingSpaceStart = start;
            }

            _pendingSpaceLen += length;
        }

        /// <summary>Starts a new output block: a paragraph separator plus optional synthetic prefix (list marker).</summary>
        private void BeginBlock(int sourceStart, string prefix = "")
        {
            // Held whitespace never crosses a block boundary.
            _pendingSpaceStart = -1;
            _pendingSpaceLen = 0;
            // With empty output no separator is emitted, so rendered text never starts with a
            // newline.
            if (_out.Length > 0)
            {
                // HTML block breaks collapse like other whitespace: one newline at most per
                // boundary, and break-only markup does not stack meaningless blank lines.
                char lastChar = _out[_out.Length - 1];
                // At most one newline is added per boundary. For example, "a<br><br>b" renders
                // "a\nb", because the second break sees a trailing '\n'.
                if (lastChar != '\n')
                {
                    EmitSynthetic("\n");
                }
            }

            // The mark pairs the rendered position after any separator with the absolute source
            // byte of the opening tag, or of the first non-space byte of a plain line. Empty
            // blocks still add marks, so several marks can share one rendered position.
            _blocks.Add(new BlockMark(_renderedLen, _baseOffset + sourceStart));
            _blockHasContent = false;

            // Once a marker is present, whitespace after the li tag is held as a pending space
            // instead of being dropped as leading whitespace.
            if (prefix.Length > 0)
            {
                EmitSynthetic(prefix);
                _blockHasContent = true;
            }
        }

        // ------------------------------------------------------------ Finish

        internal ExtractedText Finish()
        {
            // Whitespace still held at the end is dropped, and the last open run is recorded
            // before trimming.
            _pendingSpaceStart = -1;
            _pendingSpaceLen = 0;
            FlushRun();

            // Trim trailing separators so the last rendered character is real content.
            while (_out.Length > 0 && _out[_out.Length - 1] == '\n')
            {
                _out.Length -= 1;
                _renderedLen--;
            }

            // Spans already closed past the trimmed end now end at the final length, or are
            // dropped when nothing of them is left; block marks past it are dropped.
            _styles.RemoveAll(s => s.RenderedStart >= _renderedLen && s.RenderedEnd > _renderedLen);
            for (int i = 0; i < _styles.Count; i++)
            {
                if (_styles[i].RenderedEnd > _renderedLen)
                {
                    _styles[i] = _styles[i] with { RenderedEnd = _renderedLen };
                }
            }

            // Marks exactly at the final length are kept; only those strictly past it go.
            _blocks.RemoveAll(b => b.RenderedStart > _renderedLen);

            // Close any spans left open (unclosed markup) at the final length.
            foreach (OpenInline open in _openInline)
            {
                if (open.Start < _renderedLen)
                {
                    _styles.Add(new StyleSpan(open.Kind, open.Start, _renderedLen));
                }
            }

            _openInline.Clear();

            string text = _out.ToString();
            SourceOffsetMap map = new SourceOffsetMap(_runs, _blocks, _renderedLen, text);
            // Image refs whose placeholder index falls past the trimmed text are dropped.
            InlineImageRef[] images = _images.Where(img => img.RenderedIndex < _renderedLen).ToArray();
            return new ExtractedText(text, map, _styles, images);
        }

        // ------------------------------------------------------------ Plain text

        internal void RunPlain()
        {
            int start = 0;
            // The loop runs to i == length inclusive, so a last line without a trailing LF is
            // still added. For example, "a\nb" calls AppendPlainLine(0,1) and then (2,3). A CR
            // before an LF is trimmed as a space byte.
            for (int i = 0; i <= _bytes.Length; i++)
            {
                if (i == _bytes.Length || _bytes[i] == 0x0A)
                {
                    AppendPlainLine(start, i);
                    start = i + 1;
                }
            }
        }

        /// <summary>
        /// Blank or all-whitespace lines add no block. Any number of blank lines between text
        /// therefore still yields a single separator.
        /// </summary>
        private void AppendPlainLine(int lo, int hi)
        {
            int start = lo;
            int end = hi;
            while (start < end && IsSpaceByte(_bytes[start]))
            {
                start++;
            }

            while (end > start && IsSpaceByte(_bytes[end - 1]))
            {
                end--;
            }

            if (start >= end)
            {
                return; // blank line
            }

            BeginBlock(start, "");
            EmitVerbatim(Decode(start, end), start, end - start);
        }

        // ------------------------------------------------------------ HTML

        internal void RunHtml()
        {
            // Each branch advances _pos by at least one byte, so the loop always ends. Routing is
            // decided by the current byte: '<' goes to markup, '&' to references, space bytes to
            // whitespace collection, and anything else to literal text.
            while (_pos < _bytes.Length)
            {
                byte b = _bytes[_pos];
                if (b == (byte)'<')
                {
                    HandleTagLike();
                }
                else if (b == (byte)'&')
                {
                    HandleEntity();
                }
                else if (IsSpaceByte(b))
                {
                    // The whole run of consecutive space bytes is gathered and noted as one piece.
                    int ws = _pos;
                    while (_pos < _bytes.Length && IsSpaceByte(_bytes[_pos]))
                    {
                        _pos++;
                    }

                    NoteWhitespace(ws, _pos - ws);
                }
                else
                {
                    // A literal chunk: its characters are the source bytes, verbatim.
                    int start = _pos;
                    // A chunk stops at whitespace, so each word is emitted separately, yet words
                    // and single spaces still coalesce into one verbatim run. Bytes of a multibyte
                    // UTF-8 sequence are all 0x80 or above, so a chunk never splits a character.
                    while (_pos < _bytes.Length && _bytes[_pos] != (byte)'<' && _bytes[_pos] != (byte)'&' && !IsSpaceByte(_bytes[_pos]))
                    {
                        _pos++;
                    }

                    // Held whitespace is flushed first so that it lands before this word.
                    FlushPendingSpace();
                    EmitVerbatim(Decode(start, _pos), start, _pos - start);
                }
            }
        }

        private void HandleTagLike()
        {
            int start = _pos;

            // Comments render nothing, and an unterminated one consumes the rest of the input.
            // Whitespace on either side stays pending, so "a <!-- x --> b" renders one space.
            if (Matches("<!--", _pos))
            {
                if (IndexAfter("-->", _pos + 4) is int end)
                {
                    _pos = end;
                }
                else
                {
                    _pos = _bytes.Length;
                }

                return;
            }

            // The match is byte-exact, so lowercase "<![cdata[" takes the generic '!' branch below
            // and is skipped. The 9-byte opener is why bodyStart is _pos + 9. The body renders
            // verbatim, with no reference decoding or whitespace collapsing.
            if (Matches("<![CDATA[", _pos))
            {
                int bodyStart = _pos + 9;
                if (IndexOf("]]>", bodyStart) is int bodyEnd)
                {
                    if (bodyStart < bodyEnd)
                    {
                        FlushPendingSpace();
                        EmitVerbatim(Decode(bodyStart, bodyEnd), bodyStart, bodyEnd - bodyStart);
                    }

                    // IndexOf only matches where all three bytes fit, so bodyEnd + 3 stays within the
                    // input.
                    _pos = Math.Min(bodyEnd + 3, _bytes.Length);
                }
                else
                {
                    // An unterminated section renders everything after the opener.
                    if (bodyStart < _bytes.Length)
                    {
                        FlushPendingSpace();
                        EmitVerbatim(Decode(bodyStart, _bytes.Length), bodyStart, _bytes.Length - bodyStart);
                    }

                    _pos = _bytes.Length;
                }

                return;
            }

            // Declarations and processing instructions are skipped to the first '>'. Quoted values
            // are not honoured here, unlike in ParseTag.
            if (_pos + 1 < _bytes.Length && (_bytes[_pos + 1] == (byte)'!' || _bytes[_pos + 1] == (byte)'?'))
            {
                // <!DOCTYPE ...> or <?xml ...?>: skip to the next '>'.
                if (IndexAfter(">", _pos + 2) is int end)
                {
                    _pos = end;
                }
                else
                {
                    _pos = _bytes.Length;
                }

                return;
            }

            // ParseTag returns null when '<' is the last byte or is not followed by a name byte.
            // For example, "a < b" renders the '<' as text.
            if (ParseTag(_pos) is not Tag tag)
            {
                // A stray '<' (not markup) renders as itself.
                FlushPendingSpace();
                EmitVerbatim("<", _pos, 1);
                _pos++;
                return;
            }

            // The cursor moves past the tag before Apply, because Apply may move it further for
            // skipped elements.
            _pos = tag.End;
            Apply(tag, start);
        }

        private Tag? ParseTag(int start)
        {
            // Parsing starts at the '<'. An optional '/' marks a close tag, followed by a name
            // made of ASCII letters, digits, '-', '_' or ':'.
            int i = start + 1;
            if (i >= _bytes.Length)
            {
                return null;
            }

            bool isClose = false;
            if (_bytes[i] == (byte)'/')
            {
                isClose = true;
                i++;
            }

            int nameStart = i;
            while (i < _bytes.Length && IsNameByte(_bytes[i]))
            {
                i++;
            }

            // No name bytes, as in "</>" or "< p", means the '<' is not markup.
            if (i <= nameStart)
            {
                return null;
            }

            string name = Decode(nameStart, i).ToLowerInvariant();

            // Find '>' honouring quoted attribute values (which may contain '>' or '/').
            byte quote = 0;
            // The scan ends at the first '>' outside quotes. For example, <a title="x>y"> ends at
            // its final '>'.
            for (; i < _bytes.Length; i++)
            {
                byte b = _bytes[i];
                if (quote != 0)
                {
                    if (b == quote)
                    {
                        quote = 0;
                    }
                }
                else if (b == (byte)'"' || b == (byte)'\'')
                {
                    quote = b;
                }
                else if (b == (byte)'>')
                {
                    // A tag is self-closing when the byte just before '>' is '/', as in "<br/>" or
                    // "<b />".
                    bool selfClosing = i > start && _bytes[i - 1] == (byte)'/';
                    return new Tag(name, isClose, selfClosing, i + 1);
                }
            }

            // Unterminated tag at EOF: the remainder belongs to the tag.
            return new Tag(name, isClose, false, _bytes.Length);
        }

        /// <summary>
        /// The checks run in a fixed order, and the first match returns. Tags that match nothing,
        /// such as span, a, html or body, have no effect, and whitespace around them stays pending.
        /// </summary>
        private void Apply(Tag tag, int tagStart)
        {
            // A self-closing "<script/>" skips nothing.
            if (!tag.IsClose && SkippedElements.Contains(tag.Name))
            {
                if (!tag.SelfClosing)
                {
                    // Nesting is not tracked: the first close tag with the same name ends the
                    // skip. With no such close tag, the rest of the input is skipped.
                    _pos = IndexAfterCloseTag(tag.Name, _pos) ?? _bytes.Length;
                }

                return;
            }

            if (VoidElements.Contains(tag.Name))
            {
                // Open and close forms, including "</br>", both start a block. Since BeginBlock
                // adds at most one newline, consecutive breaks yield one line break.
                if (tag.Name == "br")
                {
                    BeginBlock(tagStart);
                }

                // The key comes from src, then xlink:href, then recindex, in that order of
                // preference. An image with none of these, or with an unusable recindex, renders
                // nothing.
                if (tag.Name == "img" && !tag.IsClose)
                {
                    string key = Attribute("src", tagStart, tag.End)
                        ?? Attribute("xlink:href", tagStart, tag.End)
                        ?? RecIndexKey(Attribute("recindex", tagStart, tag.End))
                        ?? string.Empty;
                    if (key.Length > 0)
                    {
                        string alt = Attribute("alt", tagStart, tag.End) ?? string.Empty;
                        // The placeholder gets its own block, and its rendered index is recorded
                        // before the character is emitted. Marking the block as having content
                        // keeps the following text on the same line, after a collapsed space.
                        BeginBlock(tagStart);
                        _images.Add(new InlineImageRef(_renderedLen, key, alt));
                        EmitSynthetic("\uFFFC");
                        _blockHasContent = true;
                    }
                }

                return;
            }

            // Each list open pushes a level with counter 0. A close with an empty stack is
            // ignored.
            if (tag.Name == "ul" || tag.Name == "ol")
            {
                if (tag.IsClose)
                {
                    if (_listStack.Count > 0)
                    {
                        _listStack.RemoveAt(_listStack.Count - 1);
                    }
                }
                else
                {
                    _listStack.Add(new ListLevel(tag.Name == "ol", 0));
                }

                return;
            }

            if (tag.Name == "li")
            {
                if (tag.IsClose)
                {
                    return;
                }

                // Outside any list, or in an unordered one, the marker is a bullet. The
                // incremented level is written back because ListLevel is a struct copied out of
                // the list. For example, three li tags in an ol get "1. ", "2. " and "3. ".
                string marker = "• ";
                if (_listStack.Count > 0)
                {
                    var level = _listStack[_listStack.Count - 1];
                    if (level.Ordered)
                    {
                        level.Counter += 1;
                        _listStack[_listStack.Count - 1] = level;
                        marker = level.Counter + ". ";
                    }
                }

                BeginBlock(tagStart, marker);
                // This zero-length span marks where the item's text begins, just after the marker.
                _styles.Add(new StyleSpan(StyleKind.ListItem, _renderedLen, _renderedLen));
                return;
            }

            // Opening records the current rendered length; a self-closing "<b/>" records nothing.
            // A close tag bounds the most recent open entry with the same name, so mismatched
            // nesting still works. For example, "<b><i>x</b>y</i>" gives Bold over "x" and Italic
            // over "xy".
            if (InlineStyles.TryGetValue(tag.Name, out StyleKind inlineKind))
            {
                if (tag.IsClose)
                {
                    CloseInline(tag.Name, null);
                }
                else if (!tag.SelfClosing)
                {
                    _openInline.Add(new OpenInline(tag.Name, inlineKind, _renderedLen));
                }

                return;
            }

            // Only h1 to h6 match; "h0" or "h7" fall through. A heading closes only by its own
            // name, so "</h3>" does not end "<h2>".
            if (tag.Name.Length == 2 && tag.Name[0] == 'h' && int.TryParse(tag.Name.AsSpan(1), out int level2) && level2 >= 1 && level2 <= 6)
            {
                if (tag.IsClose)
                {
                    CloseInline(tag.Name, null);
                }
                else
                {
                    BeginBlock(tagStart);
                    _openInline.Add(new OpenInline(tag.Name, StyleKind.Heading(level2), _renderedLen));
                }

                return;
            }

            // A blockquote close bounds the span but does not start a block. The separator comes
            // from the next block that opens.
            if (tag.Name == "blockquote")
            {
                if (tag.IsClose)
                {
                    CloseInline("blockquote", StyleKind.Blockquote);
                }
                else
                {
                    BeginBlock(tagStart);
                    _openInline.Add(new OpenInline("blockquote", StyleKind.Blockquote, _renderedLen));
                }

                return;
            }

            if (!tag.IsClose && BlockElements.Contains(tag.Name))
            {
                BeginBlock(tagStart);
                return;
            }

            // Discards held whitespace only; no separator is emitted here.
            if (tag.IsClose && BlockElements.Contains(tag.Name))
            {
                // Block edges collapse away adjacent whitespace.
                _pendingSpaceStart = -1;
                _pendingSpaceLen = 0;
                return;
            }

            if (!tag.IsClose && (tag.Name == "td" || tag.Name == "th"))
            {
                // Nothing is held when the block has no content yet, so the first cell in a block
                // gets no space. If no whitespace was already pending, the held byte is the tag's
                // '<', so the space becomes a substituted one anchored on the tag.
                NoteWhitespace(tagStart, 1); // ensure table cells are separated by a (collapsed) space
            }
        }

        private void CloseInline(string name, StyleKind? overrideKind)
        {
            // Searches from the most recent entry backward and removes only the match, leaving
            // spans opened inside it still open. A span with no text is dropped, and overrideKind
            // replaces the recorded kind when given.
            for (int i = _openInline.Count - 1; i >= 0; i--)
            {
                if (string.Equals(_openInline[i].Name, name, StringComparison.Ordinal))
                {
                    OpenInline open = _openInline[i];
                    _openInline.RemoveAt(i);
                    if (open.Start < _renderedLen)
                    {
                        _styles.Add(new StyleSpan(overrideKind ?? open.Kind, open.Start, _renderedLen));
                    }

                    return;
                }
            }
            // An orphan close tag has nothing to bound.
        }

        private void HandleEntity()
        {
            int start = _pos;
            int scan = _pos + 1;
            // The ';' must appear within 12 bytes after '&' and before any '&' or whitespace.
            // Names longer than 11 bytes therefore render the '&' literally.
            int limit = Math.Min(_bytes.Length, _pos + 12);
            while (scan < limit && _bytes[scan] != (byte)';' && _bytes[scan] != (byte)'&' && !IsSpaceByte(_bytes[scan]))
            {
                scan++;
            }

            // The first check covers a reference cut off by the end of input.
            if (scan >= _bytes.Length || _bytes[scan] != (byte)';')
            {
                // Bare '&' with no terminating ';' renders literally.
                FlushPendingSpace();
                EmitVerbatim("&", _pos, 1);
                _pos++;
                return;
            }

            string name = Decode(start + 1, scan);
            string? decoded = DecodeEntity(name);
            // When a name is unknown or a number is invalid, only the '&' is consumed. The rest of
            // the reference is then read as ordinary text.
            if (decoded == null)
            {
                FlushPendingSpace();
                EmitVerbatim("&", _pos, 1);
                _pos++;
                return;
            }

            FlushPendingSpace();
            // The substituted segment covers the whole reference, from '&' through ';'. For
            // example, "&mdash;" maps one rendered char to 7 source bytes.
            EmitSubstituted(decoded, start, scan + 1 - start);
            _pos = scan + 1;
        }

        // ------------------------------------------------------------ Decoding helpers

        private string Decode(int lo, int hi)
        {
            return Encoding.UTF8.GetString(_bytes, lo, hi - lo);
        }

        private static bool IsSpaceByte(byte b)
        {
            // Only space, tab, LF, CR and form feed count. U+00A0 from "&nbsp;" is never
            // collapsed.
            return b == 0x20 || b == 0x09 || b == 0x0A || b == 0x0D || b == 0x0C;
        }

        private static bool IsNameByte(byte b)
        {
            return (b >= (byte)'a' && b <= (byte)'z') || (b >= (byte)'A' && b <= (byte)'Z') || (b >= (byte)'0' && b <= (byte)'9')
                || b == (byte)'-' || b == (byte)'_' || b == (byte)':';
        }

        /// <summary>
        /// Compares bytes exactly, so the match is case-sensitive, and it returns false when the
        /// pattern would run past the end.
        /// </summary>
        private bool Matches(string s, int index)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(s);
            if (index + bytes.Length > _bytes.Length)
            {
                return false;
            }

            for (int i = 0; i < bytes.Length; i++)
            {
                if (_bytes[index + i] != bytes[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Byte offset of the first occurrence of ASCII <paramref name="s"/> at or after <paramref name="from"/>.</summary>
        private int? IndexOf(string s, int from)
        {
            // A plain linear search. It returns null for an empty needle, a negative start or no
            // match.
            byte[] needle = Encoding.UTF8.GetBytes(s);
            if (needle.Length == 0 || from < 0)
            {
                return null;
            }

            for (int i = from; i + needle.Length <= _bytes.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < needle.Length; j++)
                {
                    if (_bytes[i + j] != needle[j])
                    {
                        match = false;
                        break;
                    }
                }

                if (match)
                {
                    return i;
                }
            }

            return null;
        }

        private int? IndexAfter(string s, int from)
        {
            // Returns the index just past the match, which is where scanning should resume.
            return IndexOf(s, from) is int i ? i + Encoding.UTF8.GetByteCount(s) : (int?)null;
        }

        /// <summary>The image key for a MOBI <c>recindex</c> value.</summary>
        private static string? RecIndexKey(string? recIndex)
        {
            // Only unsigned decimal digits with a positive value are accepted. For example, "0005"
            // gives key "mobi:recindex:5", while "0" or "abc" gives null.
            if (recIndex == null || !int.TryParse(recIndex, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int recordIndex) || recordIndex <= 0)
            {
                return null;
            }

            return "mobi:recindex:" + recordIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Value of the first attribute <paramref name="name"/> on the tag spanning <c>[tagStart, end)</c>.</summary>
        private string? Attribute(string name, int tagStart, int end)
        {
            // Matching is done on a lowercased copy of the tag text, and the value is read from
            // the original text at the matching position.
            if (tagStart < 0 || end > _bytes.Length || tagStart >= end)
            {
                return null;
            }

            string tag = Encoding.UTF8.GetString(_bytes, tagStart, end - tagStart);
            string lower = tag.ToLowerInvariant();
            string needle = name.ToLowerInvariant() + "=";
            int search = 0;
            int at;
            while (true)
            {
                at = lower.IndexOf(needle, search, StringComparison.Ordinal);
                if (at < 0)
                {
                    return null;
                }

                // The name must follow whitespace. For example, a search for "src=" passes over
                // "data-src=" because '-' precedes it. Spaces around '=' are not matched.
                bool boundary = at > 0 && lower[at - 1] is (' ' or '\t' or '\n' or '\r');
                if (boundary)
                {
                    break;
                }

                search = at + needle.Length;
            }

            int i = at + needle.Length;
            if (i >= tag.Length)
            {
                return null;
            }

            char quote = tag[i];
            var value = new StringBuilder();
            // A quoted value runs to the matching quote or the end of the tag text. An unquoted
            // value stops at whitespace, '>' or '/'.
            if (quote == '"' || quote == '\'')
            {
                i++;
                while (i < tag.Length && tag[i] != quote)
                {
                    value.Append(tag[i]);
                    i++;
                }
            }
            else
            {
                while (i < tag.Length && " \t\r\n>/".Contains(tag[i], StringComparison.Ordinal) == false)
                {
                    value.Append(tag[i]);
                    i++;
                }
            }

            string raw = value.ToString().Trim();
            // An empty or whitespace-only value returns null, so the next alternative in the img
            // key chain is tried.
            return raw.Length == 0 ? null : DecodeEntities(raw);
        }

        /// <summary>Minimal entity decode for an attribute value (src / recindex).</summary>
        private static string DecodeEntities(string s)
        {
            return s.Replace("&amp;", "&", StringComparison.Ordinal)
                .Replace("&lt;", "<", StringComparison.Ordinal)
                .Replace("&gt;", ">", StringComparison.Ordinal)
                .Replace("&quot;", "\"", StringComparison.Ordinal)
                .Replace("&#39;", "'", StringComparison.Ordinal);
        }

        /// <summary>
        /// Offset just past the matching <c>&lt;/name&gt;</c> for <paramref name="name"/> starting
        /// at <paramref name="from"/>, or null. Crude (does not respect nesting) — sufficient to
        /// skip non-rendered elements such as scripts and styles.
        /// </summary>
        private int? IndexAfterCloseTag(string name, int from)
        {
            // Checks every '<' after from, but parses only those followed by '/'. Names are
            // compared after lowercasing, so "</SCRIPT>" ends a script. Each rejected candidate is
            // passed by one byte.
            int at = from;
            while (at < _bytes.Length)
            {
                if (IndexOf("<", at) is not int lt)
                {
                    return null;
                }

                if (lt + 1 < _bytes.Length && _bytes[lt + 1] == (byte)'/')
                {
                    Tag? tag = ParseTag(lt);
                    if (tag is Tag { IsClose: true } t && string.Equals(t.Name, name, StringComparison.Ordinal))
                    {
                        return t.End;
                    }
                }

                at = lt + 1;
            }

            return null;
        }

        /// <summary>Decodes the contents of an <c>&amp;...;</c> reference (without the delimiters).</summary>
        private static string? DecodeEntity(string name)
        {
            // "#x" or "#X" is read as hex, and any other '#' form as decimal. For example, "#8212"
            // and "#x2014" both give U+2014. Values above 0x10FFFF and surrogate code points are
            // rejected. A supplementary value such as "#x1F600" renders as two UTF-16 chars in one
            // substituted run.
            if (name.StartsWith('#'))
            {
                ReadOnlySpan<char> digits = name.AsSpan(1);
                bool decodedNumber;
                uint value;
                if (digits.StartsWith("x", StringComparison.Ordinal) || digits.StartsWith("X", StringComparison.Ordinal))
                {
                    decodedNumber = uint.TryParse(digits.Slice(1), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out value);
                }
                else
                {
                    decodedNumber = uint.TryParse(digits, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out value);
                }

                if (!decodedNumber || value > 0x10FFFF || (value >= 0xD800 && value <= 0xDFFF))
                {
                    return null;
                }

                return char.ConvertFromUtf32((int)value);
            }

            return Named.TryGetValue(name, out string? named) ? named : null;
        }

        /// <summary>
        /// The name is kept because closing matches by tag name, not by kind. For example, b and
        /// strong are both Bold but each closes only its own entry.
        /// </summary>
        private readonly record struct OpenInline(string Name, StyleKind Kind, int Start);

        /// <summary>
        /// A mutable struct, so a copy read from the stack must be stored back for a counter change
        /// to persist.
        /// </summary>
        private struct ListLevel
        {
            internal ListLevel(bool Ordered, int Counter)
            {
                this.Ordered = Ordered;
                this.Counter = Counter;
            }

            internal bool Ordered { get; set; }

            internal int Counter { get; set; }
        }

        /// <summary>
        /// End is the index just past the closing '&gt;', or the input length when the tag is
        /// unterminated.
        /// </summary>
        private readonly record struct Tag(string Name, bool IsClose, bool SelfClosing, int End);
    }
}
