using System.Globalization;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>播放失败原因分类（纯静态）。
/// 一份分类权威表 + 三个消费面：
/// <list type="bullet">
///   <item>playback_failure 日志 tag（<see cref="Classify(string)"/>）；</item>
///   <item>播放器面板文案（<see cref="PlaybackFailureText"/>，调用方转 <see cref="L.T"/>）；</item>
///   <item>下载凭据原因（<see cref="ReadProbe"/>）。</item>
/// </list>
/// 这里只产出<b>稳定的分类键</b>（<see cref="PlaybackFailureKind"/>），<b>不</b>做本地化；
/// 面板文案在调用处按键查 <see cref="PlaybackFailureText"/> 并经 <see cref="L.T"/> 转换。
///
/// 设计：
/// <list type="bullet">
///   <item><b>数据驱动匹配</b>：「关键字 → 键」映射是下面静态表里的 <c>string[]</c>
///     模式表，新增一条模式只是往表里加一行。</item>
///   <item><b>顺序即优先级</b>：<b>先命中者胜</b>
///     （<see cref="PlaybackFailureKind.DiscScanFailed"/> → <see cref="PlaybackFailureKind.Forbidden"/>
///     → <see cref="PlaybackFailureKind.Decode"/> → <see cref="PlaybackFailureKind.Network"/>
///     → <see cref="PlaybackFailureKind.Unknown"/>）。Decode 排在 Network 之前。</item>
///   <item><b>尾部错误码判定是「以 ')' 结尾、最后一个 '(' 之后可解析为负整数」的纯谓词</b>：
///     取到负值后按当前 libc 形态的 errno 表判定网络类错误。</item>
/// </list>
/// </summary>
public static class PlaybackFailureClassifier
{
    /// <summary>errno 整数所属的 libc 形态：Linux(glibc) / macOS(BSD/Darwin) / Windows(UCRT)。</summary>
    internal enum LibcErrnoTable
    {
        /// <summary>Linux 用户态 libc 的 errno 值。</summary>
        Glibc,

        /// <summary>BSD / Apple Darwin 的 errno 值。</summary>
        Bsd,

        /// <summary>Windows UCRT 的 errno 值。</summary>
        Ucrt,
    }

    /// <summary>
    /// Checked before every other rule, so a disc-image failure wins even when the message also
    /// contains "403" or network wording.
    /// </summary>
    private const string DiscScanMarker = "光盘镜像打开失败";

    /// <summary>判为解码失败的子串（大小写敏感）。</summary>
    private static string[] DecodeMarkers { get; } =
    [
        "unsupported hardware decoder",
        "video decoder recovery exhausted",
        "video recovery: no keyframe",
        "v send(",
        "v receive",
        "zero-dim frames",
        "未解出任何画面",
    ];

    /// <summary>判为网络异常的子串（忽略大小写）。</summary>
    private static string[] NetworkMarkers { get; } =
    [
        "connection refused",
        "connection timed out",
        "connection reset",
        "network is unreachable",
        "no route to host",
        "operation timed out",
        "input/output error",                    // EIO 文案
        "i/o error",                              // EIO 文案别名
        "name or service not known",
        "temporary failure in name resolution",
        "网络异常",
    ];

    /// <summary>三套 libc 形态各自的网络类 errno 表，经参数化入口
    /// <see cref="Classify(string, LibcErrnoTable)"/> 选用。</summary>
    // EIO, ENETUNREACH, ECONNRESET, ETIMEDOUT, ECONNREFUSED, EHOSTUNREACH
    private static readonly int[] GlibcNetworkErrnos = [5, 101, 104, 110, 111, 113];

    // EIO, ENETUNREACH, ECONNRESET, ETIMEDOUT, ECONNREFUSED, EHOSTUNREACH
    private static readonly int[] BsdNetworkErrnos = [5, 51, 54, 60, 61, 65];

    // EIO, ENETUNREACH, ECONNRESET, ETIMEDOUT, ECONNREFUSED, EHOSTUNREACH
    private static readonly int[] UcrtNetworkErrnos = [5, 118, 108, 138, 107, 110];

    /// <summary>当前宿主的 libc 形态：Linux → Glibc，Windows → Ucrt，其余 → Bsd。</summary>
    private static readonly LibcErrnoTable CurrentTable =
        System.OperatingSystem.IsLinux() ? LibcErrnoTable.Glibc
        : System.OperatingSystem.IsWindows() ? LibcErrnoTable.Ucrt
        : LibcErrnoTable.Bsd;

    /// <summary>播放失败大类的<b>稳定分类键</b>。<b>不</b>本地化。</summary>
    public enum PlaybackFailureKind
    {
        /// <summary>不属于以下任何一类。</summary>
        Unknown,

        RendererReopen,

        /// <summary>光盘镜像打开失败。</summary>
        DiscScanFailed,

        /// <summary>直链 403/禁止。</summary>
        Forbidden,

        /// <summary>解码类故障。</summary>
        Decode,

        /// <summary>网络异常：native IO 错误等。</summary>
        Network,
    }

    /// <summary>按优先级把一条播放失败文案分类到唯一的大类。见
    /// <see cref="PlaybackFailureKind"/> 与类注释中的优先级。</summary>
    public static PlaybackFailureKind Classify(string message)
    {
        // The host table is fixed once at type initialisation, so every call in the process uses
        // the same errno numbering.
        return Classify(message, CurrentTable);
    }

    /// <summary>按指定的 libc 形态分类同一条消息
    /// （<see cref="LibcErrnoTable.Bsd"/> / <see cref="LibcErrnoTable.Glibc"/> /
    ///  <see cref="LibcErrnoTable.Ucrt"/>）。生产路径经 <see cref="CurrentTable"/> 取当前宿主。</summary>
    /// <remarks>契约：<c>Classify(msg) == Classify(msg, CurrentTable)</c>。</remarks>
    internal static PlaybackFailureKind Classify(string message, LibcErrnoTable table)
    {
        // Null, empty or whitespace-only input returns Unknown before any Contains call, so no
        // null message reaches the matchers.
        if (string.IsNullOrWhiteSpace(message))
        {
            return PlaybackFailureKind.Unknown;
        }

        if (message.Contains(DiscScanMarker, StringComparison.Ordinal))
        {
            return PlaybackFailureKind.DiscScanFailed;
        }

        // Any "403" substring counts, even inside a longer number. It outranks the Decode and
        // Network rules.
        if (message.Contains("403", StringComparison.Ordinal) ||
            message.Contains("Forbidden", StringComparison.OrdinalIgnoreCase))
        {
            return PlaybackFailureKind.Forbidden;
        }
        // Decode is tested before Network. A message with both a decoder marker and "connection
        // reset" is therefore Decode. These markers match case-sensitively.
        if (DecodeMarkers.Any(d => message.Contains(d, StringComparison.Ordinal)))
        {
            return PlaybackFailureKind.Decode;
        }
        if (NetworkMarkers.Any(n => message.Contains(n, StringComparison.OrdinalIgnoreCase)))
        {
            return PlaybackFailureKind.Network;
        }

        // 尾部负错误码：取反后按 libc 表判定是否为网络类 errno。
        int? errno = TrailingAvError(message);
        // The errno fallback only runs when no keyword matched. For example, "read failed (-110)"
        // negates to 110, which is ETIMEDOUT in the Glibc table and so Network. The Bsd table does
        // not list 110, so the same message is Unknown there.
        if (errno.HasValue && IsNetworkErrno(-errno.Value, table))
        {
            return PlaybackFailureKind.Network;
        }

        return PlaybackFailureKind.Unknown;
    }

    /// <summary>消息（去尾部空白后）以 ')' 结尾，且最后一个 '(' 与结尾 ')' 之间是负整数时返回该值，否则为空。</summary>
    private static int? TrailingAvError(string message)
    {
        // Trailing whitespace or newlines are trimmed first so they cannot hide the closing ')'.
        ReadOnlySpan<char> text = message.AsSpan().TrimEnd();
        if (text.IsEmpty || text[^1] != ')')
        {
            return null;
        }

        // AllowLeadingSign permits no surrounding whitespace, so "( -5)" and "()" both fail to
        // parse. Positive values are rejected.
        int open = text.LastIndexOf('(');
        if (open >= 0 &&
            int.TryParse(text[(open + 1)..^1], NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out int errno) &&
            errno < 0)
        {
            return errno;
        }

        return null;
    }

    private static bool IsNetworkErrno(int errno, LibcErrnoTable table)
    {
        // Any table value not listed falls back to the Bsd numbers.
        int[] errnos = table switch
        {
            LibcErrnoTable.Glibc => GlibcNetworkErrnos,
            LibcErrnoTable.Ucrt => UcrtNetworkErrnos,
            _ => BsdNetworkErrnos,
        };
        return Array.IndexOf(errnos, errno) >= 0;
    }

    /// <summary>把直链探测结果归为下载凭据原因：0 → 网络，2xx → 可用，
    /// 403 带 "invalid signature" → 防盗链，其余 403 / 429 / 5xx → 限流，其他 → 未知。</summary>
    public static DirectLinkVerdict ReadProbe(DirectLinkProbeResult result)
    {
        // The "invalid signature" 403 arm must stay above the plain 403 arm, or AntiLeech is never
        // reached. A 403 with a null body is Throttled. A status of 0 means no HTTP response. 1xx,
        // 3xx and other 4xx codes are Unknown.
        return result.StatusCode switch
        {
            0 => DirectLinkVerdict.Network,
            >= 200 and <= 299 => DirectLinkVerdict.Usable,
            403 when result.Body != null &&
                     result.Body.Contains("invalid signature", StringComparison.OrdinalIgnoreCase) => DirectLinkVerdict.AntiLeech,
            403 or 429 => DirectLinkVerdict.Throttled,
            >= 500 and <= 599 => DirectLinkVerdict.Throttled,
            _ => DirectLinkVerdict.Unknown,
        };
    }
}
