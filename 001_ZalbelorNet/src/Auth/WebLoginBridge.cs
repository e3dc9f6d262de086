/*
 * Serves a small loopback HTTP exchange with a browser page. Parse turns the raw bytes received so
 * far into a ParsedRequest or an HTTP failure status, and is meant to be called again as more
 * bytes arrive, since it reports Incomplete until the blank line after the headers and the
 * declared Content-Length of body are both present. The Origin read from the request travels in
 * every ParseOutcome, so even an error reply built by Response can carry CORS headers, which
 * Response adds only when IsOriginAllowed accepts that origin. RateGate caps how many requests are
 * accepted, and StatusPayload shapes the JSON body that answers a status query.
 */
using System.Text;
using System.Text.Json;
using System.Web;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Auth;

/// <summary>
/// The loopback HTTP protocol the web version uses to have the signed-in desktop confirm its QR login:
/// <c>GET /status</c> (who is signed in), <c>POST /authorize</c> (uid, time, sign of the web's QR token),
/// <c>POST /cancel</c> (uid), and CORS preflights. Only the service's own https origins are served.
/// </summary>
public static class WebLoginBridge
{
    /// <summary>The fixed loopback ports the web page tries, in order.</summary>
    public static IReadOnlyList<int> CandidatePorts { get; } = [31150, 31151, 31152];

    /// <summary>
    /// Preflight is any OPTIONS request, whatever its path; each of the other three kinds matches
    /// exactly one path.
    /// </summary>
    public enum RequestKind { Preflight, QueryStatus, Authorize, Cancel }

    public enum ParseStatus { Incomplete, Success, Failure }

    public sealed record ParsedRequest(RequestKind Kind, string? Origin, string? Uid, long Time, string? Sign);

    /// <summary>
    /// FailureHttpStatus is nonzero only for Failure (400, 404 or 405); Origin is repeated outside
    /// Request so that a failed parse can still echo it back.
    /// </summary>
    public readonly record struct ParseOutcome(ParseStatus Status, ParsedRequest? Request, int FailureHttpStatus, string? Origin);

    /// <summary>Parses one request from what has arrived so far; Incomplete until headers and body are in.</summary>
    public static ParseOutcome Parse(ReadOnlySpan<byte> data)
    {
        // The whole buffer is decoded on every call, so the caller can pass the same growing
        // receive buffer again after each read.
        var text = Encoding.UTF8.GetString(data);
        var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        // No origin is reported yet, because the header lines have not been read.
        if (headerEnd < 0) return new(ParseStatus.Incomplete, null, 0, null);
        var lines = text[..headerEnd].Split("\r\n");
        var start = lines[0].Split(' ');
        string? origin = null;
        var length = 0;
        // Lines with no colon, or with the colon first, are skipped, and a repeated Origin keeps
        // its last value. A Content-Length that is not an int fails with 400 at once; when the
        // header is absent, length stays 0, so whatever body has arrived counts as complete.
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var (name, value) = (line[..colon].Trim(), line[(colon + 1)..].Trim());
            if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase)) origin = value;
            else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !int.TryParse(value, out length))
                return new(ParseStatus.Failure, null, 400, origin);
        }
        // The request line must split into exactly method, target and version on single spaces.
        if (start.Length != 3) return new(ParseStatus.Failure, null, 400, origin);
        // The body is measured in UTF-8 bytes so that it compares with Content-Length, which
        // counts bytes: a body of two Chinese characters is 6 bytes, not 2.
        var bodyBytes = Encoding.UTF8.GetByteCount(text[(headerEnd + 4)..]);
        if (bodyBytes < length) return new(ParseStatus.Incomplete, null, 0, origin);

        var (method, target) = (start[0], start[1]);
        var query = target.IndexOf('?');
        var path = query < 0 ? target : target[..query];
        // Query arguments come first, and the body adds to them. A JSON object body goes through
        // ReadJson, which overwrites same-named keys, while a form body is appended, so a key sent
        // in both the query and the form reads back as comma-joined values.
        var args = HttpUtility.ParseQueryString(query < 0 ? "" : target[(query + 1)..]);
        var body = text[(headerEnd + 4)..];
        if (body.TrimStart().StartsWith('{')) ReadJson(body, args);
        else if (body.Length > 0) args.Add(HttpUtility.ParseQueryString(body));

        // OPTIONS is answered as a preflight before the path is checked.
        if (method == "OPTIONS") return Ok(RequestKind.Preflight);
        // Trailing slashes are trimmed, so "/status/" matches; the comparison is case-sensitive.
        var kind = path.TrimEnd('/') switch
        {
            "/status" => RequestKind.QueryStatus,
            "/authorize" => RequestKind.Authorize,
            "/cancel" => RequestKind.Cancel,
            _ => (RequestKind?)null,
        };
        if (kind is null) return new(ParseStatus.Failure, null, 404, origin);
        // Status must be fetched with GET and the other two kinds sent with POST; any other method
        // gives 405.
        if (method != (kind == RequestKind.QueryStatus ? "GET" : "POST")) return new(ParseStatus.Failure, null, 405, origin);
        var uid = args["uid"];
        if (kind != RequestKind.QueryStatus && string.IsNullOrEmpty(uid)) return new(ParseStatus.Failure, null, 400, origin);
        // Authorize also needs a sign and a time that parses as a long; for example, time "abc"
        // gives 400.
        if (kind == RequestKind.Authorize && (string.IsNullOrEmpty(args["sign"]) || !long.TryParse(args["time"], out _)))
            return new(ParseStatus.Failure, null, 400, origin);
        // For Status and Cancel, a missing or unparsable time becomes 0.
        return new(ParseStatus.Success,
            new ParsedRequest(kind.Value, origin, uid, long.TryParse(args["time"], out var t) ? t : 0, args["sign"]), 0, origin);

        ParseOutcome Ok(RequestKind k) => new(ParseStatus.Success, new ParsedRequest(k, origin, null, 0, null), 0, origin);
    }

    /// <summary>
    /// Copies each top-level property of a JSON object into args: strings by their value, anything
    /// else as raw JSON text, so {"time":123} yields "123". A body that is valid JSON but not an
    /// object, or that is not valid JSON at all, leaves args unchanged.
    /// </summary>
    private static void ReadJson(string body, System.Collections.Specialized.NameValueCollection args)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            foreach (var p in doc.RootElement.EnumerateObject())
                args[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
        }
        catch (JsonException)
        {
        }
    }

    /// <summary>Only the service's own pages over https may ask.</summary>
    public static bool IsOriginAllowed(string? origin) =>
        Uri.TryCreate(origin, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && (uri.Host == InsecureRedirectUpgrade.OwnDomains[0] || uri.Host.EndsWith("." + InsecureRedirectUpgrade.OwnDomains[0], StringComparison.OrdinalIgnoreCase));

    /// <summary>An HTTP/1.1 answer with JSON body; CORS headers for an allowed origin.</summary>
    public static byte[] Response(int status, string? body, string? origin)
    {
        // Content-Length is the UTF-8 byte count of the body, to match the bytes actually sent.
        body ??= "";
        var sb = new StringBuilder();
        sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
        sb.Append("Content-Type: application/json; charset=utf-8\r\n");
        sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body)).Append("\r\n");
        if (IsOriginAllowed(origin))
        {
            sb.Append("Access-Control-Allow-Origin: ").Append(origin).Append("\r\n");
            sb.Append("Access-Control-Allow-Methods: GET, POST, OPTIONS\r\n");
            sb.Append("Access-Control-Allow-Headers: Content-Type\r\n");
            // Allow-Private-Network answers the browser's check before a public https page may
            // reach a loopback address; Vary: Origin is sent because Allow-Origin echoes the
            // request's own origin.
            sb.Append("Access-Control-Allow-Private-Network: true\r\nVary: Origin\r\n");
        }
        // Every reply announces Connection: close, so one connection carries one request and one
        // reply.
        sb.Append("Connection: close\r\n\r\n").Append(body);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Status codes not listed here still get the reason phrase "Error".
    /// </summary>
    private static string Reason(int status) => status switch
    {
        200 => "OK", 202 => "Accepted", 204 => "No Content", 400 => "Bad Request", 403 => "Forbidden",
        404 => "Not Found", 405 => "Method Not Allowed", 409 => "Conflict", 429 => "Too Many Requests", _ => "Error",
    };

    /// <summary>At most <see cref="Limit"/> requests in any <see cref="Window"/>.</summary>
    public sealed class RateGate
    {
        public const int Limit = 20;
        public static readonly TimeSpan Window = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Holds the timestamps of accepted requests, oldest at the head; the lock lets concurrent
        /// connections share one gate.
        /// </summary>
        private readonly Queue<DateTime> _recent = new();
        private readonly Lock _lock = new();

        /// <summary>
        /// Drops timestamps at least Window old, then accepts only when fewer than Limit remain.
        /// Refused calls are not recorded, so they do not lengthen the block. Example: 20 calls at
        /// 0s fill the gate, a call at 9.9s is refused, and a call at 10s is accepted because all
        /// 20 have expired.
        /// </summary>
        public bool Allow(DateTime now)
        {
            lock (_lock)
            {
                while (_recent.Count > 0 && now - _recent.Peek() >= Window) _recent.Dequeue();
                if (_recent.Count >= Limit) return false;
                _recent.Enqueue(now);
                return true;
            }
        }
    }

    /// <summary>What <c>GET /status</c> answers: the client and the signed-in user.</summary>
    public sealed record StatusPayload(string Version, StatusPayload.UserInfo User, string Os)
    {
        public sealed record UserInfo(long Uid, string Name, string? Avatar);

        /// <summary>
        /// The JSON uses the names the page reads (version, os, user.user_id, user.user_name,
        /// face); a null Avatar is written as null.
        /// </summary>
        public string ToJson() => JsonSerializer.Serialize(new
        {
            version = Version,
            os = Os,
            user = new { user_id = User.Uid, user_name = User.Name, face = User.Avatar },
        });
    }
}
