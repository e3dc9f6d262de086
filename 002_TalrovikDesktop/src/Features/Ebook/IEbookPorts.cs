/*
 * Defines two ports: a decoder that turns raw bytes into a page image or an opened PDF, and an
 * annotation host that supplies the reader service, identifiers, chapter state, locators and
 * excerpts, and accepts decoration refreshes, toasts and asset warnings.
 */
using Zalbelor.Net.Ebook.Reader;

namespace Talrovik.Desktop.Features.Ebook;

public interface IEbookImageDecoder
{
    EbookPageImage Decode(byte[] data);
    IEbookPdfDocument OpenPdf(byte[] data);
}

public interface IEbookAnnotationHost
{
    BookReaderService ReaderService { get; }
    string PickCode { get; }
    string ShareId { get; }
    bool AssetsAvailable { get; }
    int CurrentChapterIndex { get; }
    string CurrentChapterTitle { get; }
    int PageNoForServer { get; }
    BookLocator CurrentPageLocator();
    BookLocator CurrentRangeLocator();
    BookLocator RightPageLocator();
    BookLocator RightPageRangeLocator();
    BookLocator RangeLocator(SourceByteRange source, int? page = null);
    string CurrentPageExcerpt();
    string Excerpt(SourceByteRange source);
    void RefreshLayoutDecorations();
    /// <summary>
    /// Omitting kind shows a success toast.
    /// </summary>
    void Toast(string message, EbookToastKind kind = EbookToastKind.Success);
    void LogAssetWarning(string message);
}

public enum EbookToastKind
{
    Success,
    Failure
}
