/*
 * Carries a failure Kind with a fixed message prefix; instances come only from the three
 * factories, because the constructor is private.
 */
namespace Zalbelor.Net.Ebook;

public sealed class EbookParseException : Exception
{
    public EbookParseErrorKind Kind { get; }

    private EbookParseException(EbookParseErrorKind kind, string message) : base(message) => Kind = kind;

    public static EbookParseException UnsupportedFormat(string ext) => new(EbookParseErrorKind.UnsupportedFormat, "暂不支持的电子书格式：" + ext);
    public static EbookParseException Corrupted(string detail) => new(EbookParseErrorKind.Corrupted, "电子书文件解析失败：" + detail);
    public static EbookParseException Empty() => new(EbookParseErrorKind.Empty, "电子书内容为空");
}
