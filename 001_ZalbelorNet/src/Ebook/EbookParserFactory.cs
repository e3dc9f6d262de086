/*
 * Picks a parser for a file extension and wraps the static EPUB, TXT and FB2 parsers in
 * IEbookParsing adapters; MOBI and AZW3 share MobiParser.
 */
namespace Zalbelor.Net.Ebook;

public sealed class EpubParserAdapter : IEbookParsing
{
    public EbookDocument Parse(byte[] data, string fileName) => EpubParser.Parse(data, fileName);
}
public sealed class TxtParserAdapter : IEbookParsing
{
    public EbookDocument Parse(byte[] data, string fileName) => TxtParser.Parse(data, fileName);
}
public sealed class Fb2ParserAdapter : IEbookParsing
{
    public EbookDocument Parse(byte[] data, string fileName) => Fb2Parser.Parse(data, fileName);
}

public static class EbookParserFactory
{
    public static IEbookParsing? ParserFor(string ext)
    {
        ArgumentNullException.ThrowIfNull(ext);
        // Returns a new parser on each call, or null for any format without a branch, which
        // callers treat as unsupported.
        return EbookFormatExtensions.FromExtension(ext) switch
        {
            EbookFormat.Epub => new EpubParserAdapter(),
            EbookFormat.Txt => new TxtParserAdapter(),
            EbookFormat.Mobi or EbookFormat.Azw3 => new MobiParser(),
            EbookFormat.Fb2 => new Fb2ParserAdapter(),
            _ => null
        };
    }
}
