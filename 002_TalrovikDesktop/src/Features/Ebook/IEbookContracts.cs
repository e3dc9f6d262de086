/*
 * Declares three contracts for the ebook reader. One loads a book's parsed content, or its raw
 * bytes, by pickCode and ext under a size limit. One lays out a chapter for given settings and
 * page size. One reports the reading position, the progress and the reading mode.
 */
using System.Threading;
using System.Threading.Tasks;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Ebook.Reader;

namespace Talrovik.Desktop.Features.Ebook;

public interface IEbookLoader
{
    Task<EbookContent> LoadContentAsync(string pickCode, string ext, long sizeLimit,
        string displayName = "", CancellationToken ct = default);

    Task<byte[]> DownloadDataAsync(string pickCode, string ext, long sizeLimit,
        CancellationToken ct = default);
}

public interface IEbookPaginator
{
    /// <summary>
    /// imageResolver is optional. When supplied, it maps a string to an EbookPageImage or returns
    /// null.
    /// </summary>
    IEbookChapterLayout Layout(EbookChapter chapter, EbookSettings settings,
        EbookPageSize pageSize, System.Func<string, EbookPageImage?>? imageResolver = null);
}

public interface IEbookProgressHost : IEbookAnnotationHost
{
    BookLocator CurrentPointLocator();
    double ProgressFraction { get; }
    double ChapterProgressPercent { get; }
    ReadingMode CurrentReadingMode { get; }
}
