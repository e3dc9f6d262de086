/*
 * Parses HLS playlist text. TryParse turns a media playlist into segments with absolute URLs and
 * keeps the trimmed lines plus the index of each segment's URI line, so RewriteSegmentUris can
 * replace just those lines. HlsMasterSanitizer rewrites a master playlist line by line, resolving
 * relative URIs against a base and numbering repeated rendition names within a group.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Zalbelor.Net.Video;

/// <summary>One media segment of an HLS media playlist (absolute URL, duration in seconds).</summary>
public sealed record HlsMediaSegment(Uri Url, double DurationSec);

/// <summary>
/// A parsed HLS media playlist: its segments with absolute URLs, whether it is VOD
/// (#EXT-X-ENDLIST or PLAYLIST-TYPE:VOD), plus helpers on master playlist text.
/// </summary>
public sealed class HlsMediaPlaylist
{
    /// <summary>
    /// Source lines already trimmed by Lines, so rewritten text loses surrounding whitespace and
    /// carriage returns.
    /// </summary>
    private readonly string[] _lines;
    /// <summary>
    /// Entry i is the index in _lines of segment i's URI line.
    /// </summary>
    private readonly int[] _segmentLines;

    private HlsMediaPlaylist(string[] lines, int[] segmentLines, IReadOnlyList<HlsMediaSegment> segments, bool isVod)
    {
        _lines = lines;
        _segmentLines = segmentLines;
        Segments = segments;
        IsVod = isVod;
        TotalDurationSec = segments.Sum(s => s.DurationSec);
    }

    public IReadOnlyList<HlsMediaSegment> Segments { get; }
    public bool IsVod { get; }
    public double TotalDurationSec { get; }

    public static bool LooksLikeMaster(string text) => text.Contains("#EXT-X-STREAM-INF", StringComparison.Ordinal);

    /// <summary>True when the master names separate renditions (#EXT-X-MEDIA with a URI).</summary>
    public static bool HasSeparateRenditionUris(string text) =>
        Lines(text).Any(l => l.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal) && l.Contains("URI=\"", StringComparison.Ordinal));

    /// <summary>The URI line following the first #EXT-X-STREAM-INF, resolved against <paramref name="baseUri"/>.</summary>
    public static Uri? FirstMediaPlaylistUri(string text, Uri baseUri)
    {
        // Never reset: the first non-empty, non-tag line after the first #EXT-X-STREAM-INF is
        // taken, and a line that cannot be resolved ends the search with null.
        bool afterInf = false;
        foreach (var line in Lines(text))
        {
            if (line.StartsWith("#EXT-X-STREAM-INF", StringComparison.Ordinal)) { afterInf = true; continue; }
            if (afterInf && line.Length > 0 && line[0] != '#')
                return Uri.TryCreate(baseUri, line, out var uri) ? uri : null;
        }
        return null;
    }

    public static HlsMediaPlaylist? TryParse(string text, Uri baseUri)
    {
        // The BOM is stripped only for the #EXTM3U check; any text containing #EXT-X-STREAM-INF
        // counts as a master and is rejected.
        if (string.IsNullOrEmpty(text) || !text.TrimStart('\uFEFF').StartsWith("#EXTM3U", StringComparison.Ordinal) || LooksLikeMaster(text))
            return null;
        string[] lines = Lines(text).ToArray();
        var segments = new List<HlsMediaSegment>();
        var segmentLines = new List<int>();
        bool vod = false;
        // Duration of the last #EXTINF not yet paired with a URI; a URI line met while this is
        // null is skipped.
        double? duration = null;
        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            if (line.StartsWith("#EXTINF:", StringComparison.Ordinal))
            {
                // Drops the 8-character "#EXTINF:" prefix and keeps the text before the first
                // comma, so "#EXTINF:9.5,title" gives 9.5; an unparseable value becomes 0 instead
                // of dropping the segment.
                var value = line[8..].Split(',')[0];
                duration = double.TryParse(value, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            }
            else if (line == "#EXT-X-ENDLIST" || line == "#EXT-X-PLAYLIST-TYPE:VOD")
            {
                vod = true;
            }
            else if (line.Length > 0 && line[0] != '#' && duration is { } dur)
            {
                // A single URI that cannot be resolved against baseUri fails the whole parse.
                if (!Uri.TryCreate(baseUri, line, out var uri)) return null;
                segments.Add(new HlsMediaSegment(uri, dur));
                segmentLines.Add(i);
                duration = null;
            }
        }
        // Null when no #EXTINF was ever paired with a URI, so an instance always has at least one
        // segment.
        return segments.Count == 0 ? null : new HlsMediaPlaylist(lines, [.. segmentLines], segments, vod);
    }

    /// <summary>The playlist text with segment i's URI replaced by <paramref name="uriFor"/>(i).</summary>
    public string RewriteSegmentUris(Func<int, string> uriFor)
    {
        var copy = (string[])_lines.Clone();
        for (int i = 0; i < _segmentLines.Length; i++)
            copy[_segmentLines[i]] = uriFor(i);
        // Lines are joined with LF and a final LF is added, whatever line ending the input used.
        return string.Join("\n", copy) + "\n";
    }

    private static IEnumerable<string> Lines(string text) =>
        text.Split('\n').Select(l => l.Trim());
}

/// <summary>
/// Makes a master playlist servable from another origin: relative URIs become absolute, and
/// duplicate rendition NAMEs within one GROUP-ID get a numeric suffix.
/// </summary>
public static partial class HlsMasterSanitizer
{
    public readonly record struct Result(string Text, bool Changed);

    [GeneratedRegex("(?<attr>NAME|GROUP-ID|URI)=\"(?<value>[^\"]*)\"")]
    private static partial Regex AttrRegex();

    /// <summary>
    /// Lines are grouped by the (GROUP-ID, NAME) pair; a missing attribute counts as null, so two
    /// media lines in one group that both lack NAME are duplicates.
    /// </summary>
    public static bool HasDuplicateRenditionNames(string text) =>
        MediaLines(text).GroupBy(m => (Attr(m, "GROUP-ID"), Attr(m, "NAME"))).Any(g => g.Count() > 1);

    public static Result Sanitize(string text, Uri baseUri)
    {
        var seen = new Dictionary<(string?, string?), int>();
        var sb = new StringBuilder();
        bool changed = false;
        foreach (var raw in text.Split('\n'))
        {
            // The CR is removed before the comparison below, so CRLF input alone does not set
            // Changed, even though the output uses LF only.
            string line = raw.TrimEnd('\r');
            string trimmed = line.Trim();
            string output = line;
            if (trimmed.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal))
            {
                var key = (Attr(trimmed, "GROUP-ID"), Attr(trimmed, "NAME"));
                // n is 1 for the first occurrence of a pair and grows by one for each repeat: a
                // second NAME="English" in group "aud" becomes NAME="English 2".
                int n = seen[key] = seen.GetValueOrDefault(key) + 1;
                output = AttrRegex().Replace(trimmed, m => m.Groups["attr"].Value switch
                {
                    "NAME" when n > 1 => $"NAME=\"{m.Groups["value"].Value} {n}\"",
                    "URI" => $"URI=\"{Absolute(baseUri, m.Groups["value"].Value)}\"",
                    _ => m.Value,
                });
            }
            else if (trimmed.Length > 0 && trimmed[0] != '#')
            {
                // A non-tag line is a variant URI; Absolute returns it unchanged when it cannot be
                // resolved.
                output = Absolute(baseUri, trimmed);
            }
            changed |= output != line;
            sb.Append(output).Append('\n');
        }
        return new Result(sb.ToString(), changed);
    }

    private static string Absolute(Uri baseUri, string value) =>
        Uri.TryCreate(baseUri, value, out var uri) ? uri.AbsoluteUri : value;

    private static IEnumerable<string> MediaLines(string text) =>
        text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("#EXT-X-MEDIA:", StringComparison.Ordinal));

    private static string? Attr(string line, string name) =>
        AttrRegex().Matches(line).FirstOrDefault(m => m.Groups["attr"].Value == name)?.Groups["value"].Value;
}
