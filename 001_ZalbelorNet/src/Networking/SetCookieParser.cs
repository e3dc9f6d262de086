using System.Net.Http.Headers;

namespace Zalbelor.Net.Networking;

/// <summary>
/// Reads the cookies a <see cref="HttpResponseMessage"/> set via HTTP <c>Set-Cookie</c>
/// headers into plain name/value pairs.
/// </summary>
public static class SetCookieParser
{
    /// <summary>
    /// Returns the parsed name/value pairs, in the order they appeared in the headers.
    /// Attributes (Domain / Path / Expires / Max-Age / Secure / HttpOnly / SameSite) are
    /// discarded — only the first <c>;</c>-segment of each header is taken as the cookie.
    /// Names and values are trimmed.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> Parse(HttpResponseMessage response)
    {
        ArgumentNullException.ThrowIfNull(response);
        if (!response.Headers.TryGetValues("Set-Cookie", out var headers))
        {
            return [];
        }

        var result = new List<(string, string)>();
        foreach (var header in headers)
        {
            // Only the part before the first ';' is the cookie: "a=b; Path=/" gives "a=b".
            var semi = header.Split(';', 2);
            var first = semi[0].Trim();
            if (first.Length == 0)
            {
                continue;
            }

            int eq = first.IndexOf('=');
            // Skips segments without '=' and those with an empty name such as "=x".
            if (eq <= 0)
            {
                continue;
            }

            var name = first[..eq].Trim();
            // Split at the first '=' only, so "t=x=y" yields value "x=y", and "a=" yields an empty
            // value.
            var value = first[(eq + 1)..].Trim();
            if (name.Length > 0)
            {
                result.Add((name, value));
            }
        }

        return result;
    }
}
