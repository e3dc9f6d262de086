using System.Text;
using Talrovik.Desktop.Features.Ebook;
using Talrovik.Desktop.Features.Preview;

namespace Talrovik.Tests;

public class PreviewTests
{
    /// <summary>A two-page PDF written here (PDFium rebuilds the cross-reference table it lacks).</summary>
    private static byte[] Pdf() => Encoding.ASCII.GetBytes("""
        %PDF-1.4
        1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj
        2 0 obj << /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >> endobj
        3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 200 300] >> endobj
        4 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 300 200] >> endobj
        trailer << /Root 1 0 R >>
        %%EOF
        """);

    [Fact]
    public void PdfPreviewOpensThroughPdfium()
    {
        var doc = Assert.IsType<PdfiumDocument>(new PdfiumPreviewPdfLoader().Load(Pdf()));
        Assert.Equal(2, doc.PageCount);
        Assert.Null(new PdfiumPreviewPdfLoader().Load(Encoding.ASCII.GetBytes("not a pdf")));
    }
}
