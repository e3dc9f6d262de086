/*
 * Extracts a share code and an optional four-character receive code from free text. A full link on
 * a whitelisted host is tried first. If that fails, a bare token of the form /code/ or /code-rcpt/
 * is tried. Each path falls back to a labelled receive code found elsewhere in the text. Null
 * means nothing usable was found.
 */
using System.Text.RegularExpressions;

namespace Zalbelor.Net.Sharing;

public static partial class ShareLinkParser
{
    private static readonly string[] HostWhitelist = ["115.com", "115cdn.com", "anxia.com"];
    private static readonly string[] CommandKeywords = ["口令", "115", "分享", "接收码"];

    public static ParsedShare? Parse(string text)
    {
        var raw = text.Trim();
        if (raw.Length == 0) return null;
        var lower = raw.ToLowerInvariant();
        // The host test is a plain substring check on the lowercased text. If no /s/ segment
        // follows, control still falls through to token parsing.
        if (Array.Exists(HostWhitelist, host => lower.Contains(host)))
        {
            var shareCode = FirstMatch(raw, StandardLinkPattern());
            // A ?password=, passwd= or pwd= query value wins. If there is none and a # follows the
            // share path, the labelled-code search is skipped, so the receive code stays null.
            if (shareCode is not null) return new(shareCode, ParseUrlReceiveCode(raw) ?? (HasLinkFragmentMarker(raw) ? null : ParseTextReceiveCode(raw)));
        }
        var token = ParseCommandToken(raw);
        // A token is accepted only when it is the whole text or the text holds a keyword. For
        // example, "/abcdef-1a2b/" alone yields share code abcdef and receive code 1a2b.
        if (token is not null && (IsStandaloneToken(raw) || Array.Exists(CommandKeywords, raw.Contains)))
            return new(token.Value.ShareCode, token.Value.ReceiveCode ?? ParseTextReceiveCode(raw));
        return null;
    }
    private static bool IsStandaloneToken(string text) => StandaloneTokenPattern().IsMatch(text);
    private static ParsedShare? ParseCommandToken(string text) { var match = TokenContextPattern().Match(text); return match.Success ? new(match.Groups[1].Value, match.Groups[2].Success ? match.Groups[2].Value : null) : null; }
    private static string? ParseUrlReceiveCode(string text) => FirstMatch(text, UrlReceiveCodePattern());
    private static bool HasLinkFragmentMarker(string text) => LinkFragmentMarkerPattern().IsMatch(text);
    private static string? ParseTextReceiveCode(string text) => FirstMatch(text, TextReceiveCodePattern());
    /// <summary>
    /// Returns capture group 1 of the first match, or null when there is no match or no group.
    /// </summary>
    private static string? FirstMatch(string text, Regex regex) { var match = regex.Match(text); return match.Success && match.Groups.Count >= 2 ? match.Groups[1].Value : null; }
    [GeneratedRegex(@"/s/([0-9a-zA-Z]+)", RegexOptions.IgnoreCase)] private static partial Regex StandardLinkPattern();
    /// <summary>
    /// The token must sit between the string edges, whitespace or (full-width) brackets, with a
    /// code of at least six characters.
    /// </summary>
    [GeneratedRegex(@"(?:^|[\s（(【])/([0-9a-zA-Z]{6,})(?:-([0-9a-zA-Z]{4}))?/(?:$|[\s）)】])", RegexOptions.IgnoreCase)] private static partial Regex TokenContextPattern();
    [GeneratedRegex(@"^/[0-9a-zA-Z]{6,}(?:-[0-9a-zA-Z]{4})?/$", RegexOptions.IgnoreCase)] private static partial Regex StandaloneTokenPattern();
    [GeneratedRegex(@"/s/[0-9a-zA-Z]+[^#\s]*[?&](?:password|passwd|pwd)=([0-9a-zA-Z]{4})", RegexOptions.IgnoreCase)] private static partial Regex UrlReceiveCodePattern();
    [GeneratedRegex(@"/s/[0-9a-zA-Z]+[^#\s]*#", RegexOptions.IgnoreCase)] private static partial Regex LinkFragmentMarkerPattern();
    [GeneratedRegex(@"(?:访问码|提取码|访问密码|密码)[：:\s]*([0-9a-zA-Z]{4})", RegexOptions.IgnoreCase)] private static partial Regex TextReceiveCodePattern();
}
