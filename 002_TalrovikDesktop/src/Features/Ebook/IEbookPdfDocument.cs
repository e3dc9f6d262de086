namespace Talrovik.Desktop.Features.Ebook;

/// <summary>
/// 电子书 PDF 图片轨的集成缝。生产实现：<see cref="PdfiumDocument"/>。
/// </summary>
public interface IEbookPdfDocument
{
    /// <summary>总页数</summary>
    int PageCount { get; }

    /// <summary>按 0 起算的页索引渲染整页。</summary>
    EbookPageImage RenderPage(int index);

    /// <summary>纸张主题；默认白色，设置被忽略。</summary>
    EbookTheme PaperTheme
    {
        // Default members let image-only implementations skip the theme; any value set is dropped.
        get => EbookTheme.White;
        set { }
    }

    /// <summary>按 0 起算的页索引读取页内文字；默认没有。</summary>
    PdfiumDocument.PdfPageText? LoadPageText(int index) => null;
}
