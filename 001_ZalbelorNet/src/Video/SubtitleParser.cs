/*
 * Converts raw subtitle bytes to text, parses the text into a list of SubtitleCue values sorted by
 * start time, and finds the cue showing at a given moment. Decode tries a declared encoding first,
 * then strict UTF-8, then strict GB18030, and finally Latin-1. Parse picks ParseAss, ParseSrtOrVtt
 * or ParseSub from the type name. Each parser turns timestamps or frame counts into seconds and
 * removes markup through StripTags. CueAt relies on the start-sorted list that Parse returns, and
 * EmbeddedEventText reuses the ASS text cleanup for single event lines.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Zalbelor.Net.Video;

/// <summary>Client-side subtitle parser for SRT / WebVTT / ASS / SSA / MicroDVD / SubViewer.</summary>
public static partial class SubtitleParser
{
    /// <summary>
    /// The GB18030 code page, used by Decode's second strict attempt once UTF-8 has been rejected.
    /// </summary>
    private const int Gb18030CodePage = 54936;
    /// <summary>
    /// SubSonic times are treated as wrapping at this many seconds, so ParseSubSonic adds whole
    /// multiples of it whenever a time goes backwards.
    /// </summary>
    private const double SubSonicWrapSeconds = 256.0;

    /// <summary>
    /// Runs once before any member is used, so every GetEncoding call below can already see the
    /// registered provider.
    /// </summary>
    static SubtitleParser()
    {
        // .NET Core and later include only a few encodings by default, so without this provider
        // GB18030 and other legacy code pages would throw and their strict attempts would return
        // null.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Resolves a declared encoding name (e.g. from remote API) to an <see cref="Encoding"/>; null = unknown.</summary>
    public static Encoding? ResolveEncoding(string? name)
    {
        // An empty name or "auto" means "detect", so returning null skips the preferred attempt in
        // Decode.
        if (string.IsNullOrEmpty(name) || string.Equals(name, "auto", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // An unknown or unsupported name becomes null instead of an exception, so a bad declared
        // value only falls back to detection.
        try
        {
            return Encoding.GetEncoding(name);
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Decodes raw subtitle bytes with smart detection: UTF-8 validation,
    /// then GB18030/GBK, else Latin-1 fallback.  When <paramref name="encodingName"/> is given
    /// it is tried first (and wins when it produces fully-decoded text).
    /// </summary>
    public static string Decode(byte[] data, string? encodingName = null)
    {
        ArgumentNullException.ThrowIfNull(data);
        Encoding? preferred = ResolveEncoding(encodingName);
        if (preferred is not null)
        {
            // The declared encoding sees the bytes with any BOM still present, except that a
            // declared UTF-8 gets the UTF-8 BOM removed. If it fails strict decoding, automatic
            // detection still runs.
            string? attempt = TryDecodeStrict(
                preferred.CodePage == Encoding.UTF8.CodePage ? StripUtf8Bom(data) : data,
                preferred.CodePage);
            if (attempt is not null)
            {
                return attempt;
            }
        }

        // The BOM is removed for every automatic attempt so it is not decoded into the text as a
        // leading U+FEFF character.
        byte[] stripped = StripUtf8Bom(data);
        // Try UTF-8 with strict validation (an invalid sequence fails the attempt).
        string? utf8 = TryDecodeStrict(stripped, Encoding.UTF8.CodePage);
        // UTF-8 is checked first so that text which is valid UTF-8 is never read as GB18030.
        if (utf8 is not null)
        {
            return utf8;
        }

        // Try GB18030 with strict validation.
        string? gb = TryDecodeStrict(stripped, Gb18030CodePage);
        // Reached only when the bytes are not valid UTF-8.
        if (gb is not null)
        {
            return gb;
        }

        // Last resort: Latin-1 (never fails; preserves bytes 1:1).
        return Encoding.Latin1.GetString(stripped);
    }

    /// <summary>
    /// The exception fallbacks make an invalid byte sequence throw DecoderFallbackException instead
    /// of becoming U+FFFD. For example, UTF-8 bytes C3 28 return null rather than a replacement
    /// character. Null also covers a code page the runtime cannot supply.
    /// </summary>
    private static string? TryDecodeStrict(byte[] bytes, int codePage)
    {
        try
        {
            Encoding enc = Encoding.GetEncoding(
                codePage,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
            return enc.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a new array without the first three bytes only when they are EF BB BF, and otherwise
    /// returns the same array unchanged.
    /// </summary>
    private static byte[] StripUtf8Bom(byte[] data)
    {
        if (data.Length >= 3 &&
            data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
        {
            return data[3..];
        }

        return data;
    }

    /// <summary>
    /// The returned list is sorted by Start because CueAt depends on that order.
    /// </summary>
    public static IReadOnlyList<SubtitleCue> Parse(string content, string type)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(type);
        // Type names match case-insensitively, so "SRT" and "srt" take the same path.
        string t = type.ToLowerInvariant();

        List<SubtitleCue> cues;
        switch (t)
        {
            case "ass":
            case "ssa":
                cues = ParseAss(content);
                break;
            case "vtt":
            case "webvtt":
                cues = ParseSrtOrVtt(content);
                break;
            case "srt":
                cues = ParseSrtOrVtt(content);
                break;
            case "sub":
                cues = ParseSub(content);
                break;
            default:
                // For an unrecognised type the content is sniffed. A case-sensitive "[Events]"
                // section header, or "dialogue:" anywhere in any case, selects the ASS parser;
                // everything else goes to the SRT/WebVTT parser.
                if (content.Contains("[Events]", StringComparison.Ordinal) ||
                    content.Contains("dialogue:", StringComparison.OrdinalIgnoreCase))
                {
                    cues = ParseAss(content);
                }
                else
                {
                    cues = ParseSrtOrVtt(content);
                }
                break;
        }

        // OrderBy is a stable sort, so cues with equal starts keep the order they had in the file.
        return cues.OrderBy(static cue => cue.Start).ToList();
    }

    /// <summary>
    /// Handles three .sub layouts. SubSonic is tried first if any line matches the start pattern
    /// and the result has at least one cue. Otherwise lines are read for "start,end" ranges
    /// followed by text lines, and for "{start}{end}text" lines. If neither produces a cue, the
    /// content is parsed as SRT.
    /// </summary>
    private static List<SubtitleCue> ParseSub(string content)
    {
        if (SubSonicStartRegex().IsMatch(content))
        {
            List<SubtitleCue> subSonic = ParseSubSonic(content);
            if (subSonic.Count > 0)
            {
                return subSonic;
            }
        }

        string[] lines = content.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Split('\n');
        List<SubtitleCue> cues = [];
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i].Trim();
            // Blank lines and lines starting with '[' are skipped, so bracketed header lines never
            // reach the range parsers.
            if (line.Length == 0 || line.StartsWith('['))
            {
                continue;
            }

            if (TryParseSubRange(line, out (double Start, double End) range))
            {
                // Collects text lines until a blank line, another range line or a brace-range
                // line, any of which ends the current cue.
                i++;
                List<string> body = [];
                while (i < lines.Length)
                {
                    string next = lines[i].Trim();
                    if (next.Length == 0 ||
                        TryParseSubRange(next, out _) ||
                        TryParseMicroDvdRange(next, out _))
                    {
                        break;
                    }

                    body.Add(next);
                    i++;
                }

                // '|' inside the text also marks a line break. Cues with empty text or with an end
                // that is not after the start are dropped.
                string text = StripTags(string.Join('\n', body).Replace('|', '\n')).Trim();
                if (text.Length > 0 && range.End > range.Start)
                {
                    cues.Add(new SubtitleCue(range.Start, range.End, text));
                }

                i--;
                continue;
            }

            if (TryParseMicroDvdRange(line, out (double Start, double End) microRange))
            {
                // The cue text is whatever follows the second closing brace.
                string text = MicroDvdText(line).Replace('|', '\n');
                text = StripTags(text).Trim();
                if (text.Length > 0 && microRange.End > microRange.Start)
                {
                    cues.Add(new SubtitleCue(microRange.Start, microRange.End, text));
                }
            }
        }

        if (cues.Count > 0)
        {
            return cues;
        }

        // SRT-style when the .sub file uses arrows.
        return ParseSrtOrVtt(content);
    }

    /// <summary>
    /// A start line ("index time \ ~:\text") records a pending start and its text, and a later end
    /// line ("index time") closes that pending cue. wrapOffset only grows, and previousEnd actually
    /// holds the last accepted start, which later starts are compared against.
    /// </summary>
    private static List<SubtitleCue> ParseSubSonic(string content)
    {
        List<SubtitleCue> cues = [];
        double wrapOffset = 0.0;
        double previousEnd = 0.0;
        double? pendingStart = null;
        string? pendingText = null;

        string[] lines = content.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        foreach (string rawLine in lines)
        {
            // A leading U+FEFF left over from decoding is removed so that the first line can still
            // match.
            string line = rawLine.Trim().TrimStart('\uFEFF');
            Match startMatch = SubSonicStartRegex().Match(line);
            if (startMatch.Success && TryParseDouble(startMatch.Groups[1].Value.Trim(), out double rawStart))
            {
                double candidateStart = rawStart + wrapOffset;
                if (candidateStart < previousEnd)
                {
                    // Example: the last start was 250 and the raw start is 5 with offset 0. Since
                    // 5 < 250, Ceiling(245/256) = 1, so the offset becomes 256 and the start
                    // becomes 261.
                    wrapOffset += Math.Ceiling((previousEnd - candidateStart) / SubSonicWrapSeconds) * SubSonicWrapSeconds;
                    candidateStart = rawStart + wrapOffset;
                }

                previousEnd = candidateStart;
                pendingStart = candidateStart;
                pendingText = StripTags(startMatch.Groups[2].Value).Trim();
                continue;
            }

            // End lines count only while a start is pending; other lines are ignored. A new start
            // line replaces a pending one without emitting it.
            if (pendingStart is double startVal && pendingText is string textVal)
            {
                Match endMatch = SubSonicEndRegex().Match(line);
                if (endMatch.Success && TryParseDouble(endMatch.Groups[1].Value.Trim(), out double rawEnd))
                {
                    double start = pendingStart.Value;
                    double end = rawEnd + wrapOffset;
                    if (end < start)
                    {
                        // The end is lifted past the start without changing wrapOffset. Example:
                        // with start 250, raw end 4 and offset 0, the end 4 becomes 4 +
                        // Ceiling(246/256) * 256 = 260.
                        end += Math.Ceiling((start - end) / SubSonicWrapSeconds) * SubSonicWrapSeconds;
                    }

                    if (textVal.Length > 0 && end > start)
                    {
                        cues.Add(new SubtitleCue(start, end, textVal));
                    }

                    pendingStart = null;
                    pendingText = null;
                }
            }
        }

        return cues;
    }

    /// <summary>
    /// Group 1 is the start time and group 2 is the text after the \ ~:\ marker. Multiline lets
    /// IsMatch in ParseSub find a start line anywhere in the content.
    /// </summary>
    [GeneratedRegex(@"^\s*\d+\s+(\d+(?:\.\d+)?)\s+\\ ~:\\(.*)$", RegexOptions.Multiline)]
    private static partial Regex SubSonicStartRegex();

    /// <summary>
    /// Matches an end line made only of an index and a time, with no surrounding whitespace,
    /// because callers trim the line first.
    /// </summary>
    [GeneratedRegex(@"^\d+\s+(\d+(?:\.\d+)?)$")]
    private static partial Regex SubSonicEndRegex();

    /// <summary>
    /// Splits at the first comma, which must be neither the first nor the last character, and
    /// requires both halves to parse as timestamps. For example, "00:00:01.00,00:00:02.00" gives
    /// (1, 2).
    /// </summary>
    private static bool TryParseSubRange(string line, out (double Start, double End) range)
    {
        range = default;
        int commaIndex = line.IndexOf(',');
        if (commaIndex <= 0 || commaIndex >= line.Length - 1)
        {
            return false;
        }

        double? start = ParseTimestamp(line[..commaIndex].Trim());
        double? end = ParseTimestamp(line[(commaIndex + 1)..].Trim());
        if (start is null || end is null)
        {
            return false;
        }

        range = (start.Value, end.Value);
        return true;
    }

    /// <summary>
    /// Example: "{25}{50}Hello" has closeBrace 3, nextBrace 4 and secondClose 7, and tokens "25"
    /// and "50" give (1, 2). An empty brace pair, or a second brace that does not immediately
    /// follow the first, is rejected.
    /// </summary>
    private static bool TryParseMicroDvdRange(string line, out (double Start, double End) range)
    {
        range = default;
        if (!line.StartsWith('{'))
        {
            return false;
        }

        int closeBrace = line.IndexOf('}');
        int nextBrace = closeBrace >= 0 ? closeBrace + 1 : -1;
        int secondClose = nextBrace >= 0 && nextBrace < line.Length && line[nextBrace] == '{'
            ? line.IndexOf('}', nextBrace + 1)
            : -1;
        if (closeBrace <= 1 || secondClose <= nextBrace + 1)
        {
            return false;
        }

        if (!TryParseSubToken(line[1..closeBrace], out double start) ||
            !TryParseSubToken(line[(nextBrace + 1)..secondClose], out double end))
        {
            return false;
        }

        range = (start, end);
        return true;
    }

    /// <summary>
    /// Returns an empty string when there is no second closing brace or nothing follows it.
    /// </summary>
    private static string MicroDvdText(string line)
    {
        int closeBrace = line.IndexOf('}');
        int nextBrace = closeBrace >= 0 ? closeBrace + 1 : -1;
        int secondClose = nextBrace >= 0 ? line.IndexOf('}', nextBrace + 1) : -1;
        if (secondClose < 0 || secondClose + 1 >= line.Length)
        {
            return "";
        }

        return line[(secondClose + 1)..];
    }

    /// <summary>
    /// A token containing ':' is read as a timestamp. Any other token is a non-negative frame count
    /// divided by 25, so "50" gives 2 seconds.
    /// </summary>
    private static bool TryParseSubToken(string token, out double seconds)
    {
        if (token.Contains(':'))
        {
            double? parsed = ParseTimestamp(token);
            if (parsed is null)
            {
                seconds = 0;
                return false;
            }

            seconds = parsed.Value;
            return true;
        }

        if (!double.TryParse(token.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double frames) ||
            frames < 0)
        {
            seconds = 0;
            return false;
        }

        seconds = frames / 25.0;
        return true;
    }

    /// <summary>
    /// Binary search for the last cue whose Start is at or before time, which requires the list to
    /// be sorted by Start. That cue is returned only if time is before its End. With cues [0,2) and
    /// [3,5), a time of 2.5 selects the first cue, fails the End check, and returns null. When cues
    /// overlap, only the latest-starting one is considered.
    /// </summary>
    public static SubtitleCue? CueAt(double time, IReadOnlyList<SubtitleCue> cues)
    {
        ArgumentNullException.ThrowIfNull(cues);
        if (cues.Count == 0)
        {
            return null;
        }

        int lo = 0;
        int hi = cues.Count - 1;
        int? candidate = null;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            if (cues[mid].Start <= time)
            {
                candidate = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        if (candidate is not int index)
        {
            return null;
        }

        SubtitleCue cue = cues[index];
        return time < cue.End ? cue : null;
    }

    private static List<SubtitleCue> ParseSrtOrVtt(string content)
    {
        // Cues are blocks separated by an empty line. The WEBVTT header block and NOTE blocks are
        // skipped.
        string[] blocks = content.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\r", "\n", StringComparison.Ordinal)
            .Split("\n\n", StringSplitOptions.None);
        List<SubtitleCue> cues = [];
        foreach (string raw in blocks)
        {
            string block = raw.Trim();
            if (block.Length == 0 ||
                block.StartsWith("WEBVTT", StringComparison.Ordinal) ||
                block.StartsWith("NOTE", StringComparison.Ordinal))
            {
                continue;
            }

            string[] lines = block.Split('\n');
            // The first line containing "-->" is the timing line. Earlier lines, such as a cue
            // number or identifier, are ignored, and every later line is cue text.
            int timeIdx = Array.FindIndex(lines, line => line.Contains("-->", StringComparison.Ordinal));
            if (timeIdx < 0)
            {
                continue;
            }

            (double Start, double End)? range = ParseTimeRange(lines[timeIdx]);
            if (range is null)
            {
                continue;
            }

            (double start, double end) = range.Value;
            string text = StripTags(string.Join('\n', lines.Skip(timeIdx + 1))).Trim();
            if (text.Length == 0)
            {
                continue;
            }

            cues.Add(new SubtitleCue(start, end, text));
        }

        return cues;
    }

    /// <summary>
    /// Only the first whitespace-separated token after "--&gt;" is used, so trailing settings drop
    /// out. For example, "00:01.000 --&gt; 00:04.000 line:0" gives (1, 4).
    /// </summary>
    private static (double Start, double End)? ParseTimeRange(string line)
    {
        string[] parts = line.Split("-->", StringSplitOptions.None);
        if (parts.Length < 2)
        {
            return null;
        }

        string rawStart = parts[0].Trim();
        string rawEnd = (parts[1].Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "");
        double? start = ParseTimestamp(rawStart);
        double? end = ParseTimestamp(rawEnd);
        if (start is null || end is null)
        {
            return null;
        }

        return (start.Value, end.Value);
    }

    /// <summary>
    /// Commas become decimal points, so "00:00:01,500" gives 1.5. Three fields are read as h:m:s
    /// ("01:02:03.5" gives 3723.5), two fields as m:s ("02:03" gives 123), and any other count
    /// returns null. Field sizes are not checked, so "00:75:00" gives 4500.
    /// </summary>
    private static double? ParseTimestamp(string raw)
    {
        string normalized = raw.Replace(',', '.');
        string[] parts = normalized.Split(':', StringSplitOptions.None);
        if (parts.Length != 2 && parts.Length != 3)
        {
            return null;
        }

        double hours;
        double minutes;
        double sec;
        if (parts.Length == 3)
        {
            if (!TryParseDouble(parts[0], out double h) || !TryParseDouble(parts[1], out double m))
            {
                return null;
            }
            hours = h;
            minutes = m;
            sec = 0;
            if (!TryParseDouble(parts[2], out sec))
            {
                return null;
            }
        }
        else
        {
            hours = 0;
            if (!TryParseDouble(parts[0], out double m))
            {
                return null;
            }
            minutes = m;
            if (!TryParseDouble(parts[1], out sec))
            {
                return null;
            }
        }

        return hours * 3600 + minutes * 60 + sec;
    }

    /// <summary>
    /// Uses the invariant culture and allows only a decimal point and a leading sign. Whitespace,
    /// exponents and group separators all make parsing fail, which is why callers trim first.
    /// </summary>
    private static bool TryParseDouble(string s, out double value) =>
        double.TryParse(s,
            System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign,
            System.Globalization.CultureInfo.InvariantCulture,
            out value);

    /// <summary>
    /// Reads every "Dialogue:" line and ignores any Format line, taking field 1 as the start and
    /// field 2 as the end. Text begins at field 9 and is rejoined with commas because the text
    /// itself may contain commas. Lines with fewer than 10 fields are skipped, and an ASS time such
    /// as "0:00:01.50" gives 1.5.
    /// </summary>
    private static List<SubtitleCue> ParseAss(string content)
    {
        string normalized = content.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\r", "\n", StringComparison.Ordinal);
        List<SubtitleCue> cues = [];
        foreach (string raw in normalized.Split('\n'))
        {
            string line = raw.Trim();
            if (!line.StartsWith("dialogue:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string[] parts = line["dialogue:".Length..].Split(',');
            if (parts.Length < 10)
            {
                continue;
            }

            string rawStart = parts[1].Trim();
            string rawEnd = parts[2].Trim();
            double? start = ParseAssTimestamp(rawStart);
            double? end = ParseAssTimestamp(rawEnd);
            if (start is null || end is null)
            {
                continue;
            }

            string rawText = string.Join(',', parts.Skip(9));
            string text = StripAssText(rawText);
            if (text.Length == 0)
            {
                continue;
            }

            cues.Add(new SubtitleCue(start.Value, end.Value, text));
        }

        return cues;
    }

    private static double? ParseAssTimestamp(string raw) => ParseTimestamp(raw);

    private static string StripAssText(string raw)
    {
        // Override blocks are removed first, then \N and \n become line breaks and \h becomes an
        // ordinary space.
        string stripped = AssOverrideBlockRegex()
            .Replace(raw, "")
            .Replace(@"\N", "\n", StringComparison.Ordinal)
            .Replace(@"\n", "\n", StringComparison.Ordinal)
            .Replace(@"\h", " ", StringComparison.Ordinal);
        return StripTags(stripped).Trim();
    }

    /// <summary>Strips an embedded track's event line to plain text.</summary>
    public static string EmbeddedEventText(string raw)
    {
        // A "Dialogue:" line with at least 10 fields keeps the text from field 9. A line without
        // the prefix but with at least 9 fields keeps the text from field 8. Any other line is
        // cleaned whole.
        ArgumentNullException.ThrowIfNull(raw);
        string line = raw.Trim();
        if (line.StartsWith("dialogue:", StringComparison.OrdinalIgnoreCase))
        {
            string rest = line["dialogue:".Length..];
            string[] dialogueParts = rest.Split(',');
            if (dialogueParts.Length >= 10)
            {
                return StripAssText(string.Join(',', dialogueParts.Skip(9)));
            }

            return StripAssText(rest);
        }

        string[] parts = line.Split(',');
        if (parts.Length >= 9)
        {
            return StripAssText(string.Join(',', parts.Skip(8)));
        }

        return StripAssText(line);
    }

    private static string StripTags(string raw)
    {
        // Angle-bracket tags such as <i> are removed first, then brace blocks. This means any text
        // between '<' and '>' is dropped as well.
        string stripped = HtmlTagRegex().Replace(raw, "");
        // ASS/SSA override blocks `{\b1}text{\b0}` must be stripped too whenever
        // parsing an ASS/SSA-flavoured .sub file (the ParseSub path passes raw text
        // directly and never goes through ParseAss / StripAssText).
        return AssOverrideBlockRegex().Replace(stripped, "");
    }

    /// <summary>
    /// Matches '&lt;' through the next '&gt;', with at least one character between them.
    /// </summary>
    [GeneratedRegex(@"<[^>]+>")]
    private static partial Regex HtmlTagRegex();

    /// <summary>
    /// Matches '{' through the next '}', including the empty pair "{}".
    /// </summary>
    [GeneratedRegex(@"\{[^}]*\}")]
    private static partial Regex AssOverrideBlockRegex();
}
