/*
 * Source-generated regular expressions recognize share-link paths, pull a four-character access
 * code from a query parameter, a '#' fragment or labelled text, and check that a token is 32
 * lowercase hex digits.
 */
using System.Text.RegularExpressions;

namespace Zalbelor.Net;

public static partial class RegexPatterns
{
    // 分享链接: /xxxxxx/ 或 /xxxxxx-xxxx/
    [GeneratedRegex(@"(?:^|[\s（(【])/([0-9a-zA-Z]{6,})(?:-([0-9a-zA-Z]{4}))?/(?:$|[\s）)】])", RegexOptions.IgnoreCase)]
    public static partial Regex ShareLinkRegex();

    /// <summary>
    /// Anchored at both ends with no capture groups, so only a bare path such as "/abc123-x9Yz/"
    /// matches.
    /// </summary>
    [GeneratedRegex(@"^/[0-9a-zA-Z]{6,}(?:-[0-9a-zA-Z]{4})?/$", RegexOptions.IgnoreCase)]
    public static partial Regex ShareLinkPathRegex();

    // 密码参数
    [GeneratedRegex(@"/s/[0-9a-zA-Z]+[^#\s]*[?&](?:password|passwd|pwd)=([0-9a-zA-Z]{4})", RegexOptions.IgnoreCase)]
    public static partial Regex PasswordParamNameRegex();

    /// <summary>
    /// The match stops at the first '#' after the path and captures nothing.
    /// </summary>
    [GeneratedRegex(@"/s/[0-9a-zA-Z]+[^#\s]*#", RegexOptions.IgnoreCase)]
    public static partial Regex HashPasswordPathRegex();

    /// <summary>
    /// Any run of fullwidth colons, ASCII colons or whitespace may separate label and code, e.g.
    /// "提取码：ab12" captures "ab12".
    /// </summary>
    [GeneratedRegex(@"(?:访问码|提取码|访问密码|密码)[：:\s]*([0-9a-zA-Z]{4})", RegexOptions.IgnoreCase)]
    public static partial Regex PasswordTextRegex();

    // ECS token
    [GeneratedRegex(@"^[0-9a-f]{32}$")]
    public static partial Regex EcsTokenRegex();
}
