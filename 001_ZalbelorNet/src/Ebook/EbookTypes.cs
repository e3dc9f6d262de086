/*
 * Ebook format and parse-error enums, plus a parsing contract over raw bytes and a file name.
 */
namespace Zalbelor.Net.Ebook;

/// <summary>电子书格式（由扩展名判定）。</summary>
public enum EbookFormat { Epub, Txt, Mobi, Azw3, Fb2, Cbz }

public enum EbookParseErrorKind { UnsupportedFormat, Corrupted, Empty }

public interface IEbookParsing
{
    EbookDocument Parse(byte[] data, string fileName);
}
