/*
 * Wraps a PDF held in memory as a native PDFium document and offers its page count, per-page text
 * with one layout box per character, and page images tinted for the reading theme. TryOpen pins
 * the caller's byte array and keeps it pinned until Dispose, because the native document reads
 * from those bytes. Every native call, from any instance, runs under one static lock, and library
 * initialisation is attempted once under that lock. Pages are loaded and closed within each call,
 * so no page handle outlives it, and failures inside a call come back as null.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Talrovik.Desktop.Features.Ebook;

/// <summary>打包 PDFium。</summary>
public sealed class PdfiumDocument : IEbookPdfDocument, IDisposable
{
    /// <summary>
    /// Upper zoom factor over PDF points; MaxRenderEdge can lower it for large pages.
    /// </summary>
    private const int RenderScale = 2;

    private const int FormatBgra = 4;
    private const int RenderFlagAnnot = 0x01;
    private const uint White = 0xFFFFFFFF;
    /// <summary>
    /// Pixel cap on the longer bitmap edge.
    /// </summary>
    private const int MaxRenderEdge = 2560;

    /// <summary>
    /// Shared by every instance; guards all PDFium calls and the two initialisation flags below.
    /// </summary>
    private static readonly object s_lock = new();
    private static bool s_available;
    /// <summary>
    /// Set on the first attempt whether or not it succeeds, so initialisation runs once per
    /// process; s_available holds the outcome.
    /// </summary>
    private static bool s_initialized;

    private readonly nint _document;
    /// <summary>
    /// Keeps the PDF bytes fixed in memory for the life of _document; freed in Dispose.
    /// </summary>
    private GCHandle _pinnedData;
    private bool _disposed;

    private PdfiumDocument(nint document, GCHandle pinnedData, int pageCount)
    {
        _document = document;
        _pinnedData = pinnedData;
        PageCount = pageCount;
    }

    /// <inheritdoc />
    public int PageCount { get; private set; }

    /// <inheritdoc />
    public EbookTheme PaperTheme { get; set; }

    /// <summary>尝试打开内存 PDF。</summary>
    public static PdfiumDocument? TryOpen(byte[] data)
    {
        if (data is null || data.Length == 0)
        {
            return null;
        }

        lock (s_lock)
        {
            if (!EnsureInitializedLocked())
            {
                return null;
            }

            // The pin must outlive this method: on success it moves into the new instance, and
            // each failure path frees it.
            var pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            var document = nint.Zero;
            try
            {
                document = Native.FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), data.Length, nint.Zero);
                if (document == nint.Zero)
                {
                    pin.Free();
                    return null;
                }

                var count = Native.FPDF_GetPageCount(document);
                if (count <= 0)
                {
                    // document is cleared before closing so the catch block cannot close the same
                    // handle again if this close throws.
                    var doc = document;
                    document = nint.Zero;
                    Native.FPDF_CloseDocument(doc);
                    pin.Free();
                    return null;
                }

                return new PdfiumDocument(document, pin, count);
            }
            catch
            {
                if (document != nint.Zero)
                {
                    // Close errors are swallowed so the pin below is still freed.
                    try { Native.FPDF_CloseDocument(document); } catch { }
                }

                pin.Free();
                return null;
            }
        }
    }

    /// <summary>载入页面文本与字符级版面盒。</summary>
    public PdfPageText? LoadPageText(int index)
    {
        lock (s_lock)
        {
            if (_disposed || index < 0 || index >= PageCount)
            {
                return null;
            }

            var page = Native.FPDF_LoadPage(_document, index);
            if (page == nint.Zero)
            {
                return null;
            }

            var textPage = nint.Zero;
            try
            {
                textPage = Native.FPDFText_LoadPage(page);
                if (textPage == nint.Zero)
                {
                    return null;
                }

                var count = Native.FPDFText_CountChars(textPage);
                if (count <= 0)
                {
                    return null;
                }

                // UTF-16 + 终止符
                var utf16 = new ushort[count + 1];
                // The return value counts the terminator, so written - 1 is the number of
                // characters, clamped into 0..count.
                var written = Native.FPDFText_GetText(textPage, 0, count, utf16);
                var realCount = Math.Max(0, Math.Min(count, written - 1));
                if (realCount == 0)
                {
                    return null;
                }

                var chars = new char[realCount];
                for (var i = 0; i < realCount; i++)
                {
                    // Code units are copied one to one, so a surrogate pair stays two chars and
                    // each text index matches the box index built below.
                    chars[i] = (char)utf16[i];
                }

                var pageHeight = Native.FPDF_GetPageHeightF(page);
                var pageWidth = Native.FPDF_GetPageWidthF(page);
                var boxes = new List<Rect>(realCount);

                for (var i = 0; i < realCount; i++)
                {
                    if (Native.FPDFText_GetCharBox(textPage, i, out var left, out var right, out var bottom, out var top) == 0)
                    {
                        // An empty Rect keeps boxes aligned with the text by index;
                        // PdfTextLocator.CharacterRange skips such boxes.
                        boxes.Add(default);
                        continue;
                    }

                    // PDFium 用 PDF 坐标（左下原点），转为 Rect（左上原点）。
                    var rectTop = pageHeight - top;
                    // On a 792-point-high page, a glyph with top 700 and bottom 688 becomes a Rect
                    // at Y 92 with height 12.
                    var rectBottom = pageHeight - bottom;
                    boxes.Add(new Rect(left, rectTop, Math.Max(0, right - left), Math.Max(0, rectBottom - rectTop)));
                }

                return new PdfPageText(new string(chars), boxes, pageWidth, pageHeight);
            }
            catch
            {
                // Any failure yields null; the finally block still releases the handles.
                return null;
            }
            finally
            {
                // The text page is closed before the page it was loaded from.
                if (textPage != nint.Zero)
                {
                    Native.FPDFText_ClosePage(textPage);
                }

                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>按页渲染为可缩放位图。</summary>
    public EbookPageImage? RenderPage(int index)
    {
        lock (s_lock)
        {
            if (_disposed || index < 0 || index >= PageCount)
            {
                return null;
            }

            var page = Native.FPDF_LoadPage(_document, index);
            if (page == nint.Zero)
            {
                return null;
            }

            WriteableBitmap? bitmap = null;
            try
            {
                var pageWidth = Native.FPDF_GetPageWidthF(page);
                var pageHeight = Native.FPDF_GetPageHeightF(page);
                // Pages of one point or less in either dimension are not rendered.
                if (pageWidth <= 1f || pageHeight <= 1f)
                {
                    return null;
                }

                // The scale caps the longer edge at MaxRenderEdge: a 612×792 page keeps scale 2
                // and becomes 1224×1584, while a 3840×5120 page gets 0.5 and becomes 1920×2560.
                var scale = Math.Min(RenderScale, MaxRenderEdge / Math.Max(pageWidth, pageHeight));
                var width = (int)(pageWidth * scale);
                var height = (int)(pageHeight * scale);
                if (width <= 0 || height <= 0)
                {
                    return null;
                }

                // Bgra8888 matches the BGRA layout requested through FormatBgra; the opaque white
                // fill keeps every pixel at full alpha.
                bitmap = new WriteableBitmap(
                    new PixelSize(width, height),
                    new Vector(96, 96),
                    PixelFormat.Bgra8888,
                    AlphaFormat.Premul);

                var rendered = false;
                // Read once so the tint check and the tint itself use the same theme even if
                // PaperTheme changes meanwhile.
                var theme = PaperTheme;
                using (ILockedFramebuffer fb = bitmap.Lock())
                {
                    // PDFium draws straight into the locked framebuffer using its row stride; the
                    // native bitmap only wraps that memory and is destroyed before the lock ends.
                    var pdfBitmap = Native.FPDFBitmap_CreateEx(
                        width,
                        height,
                        FormatBgra,
                        fb.Address,
                        fb.RowBytes);
                    if (pdfBitmap != nint.Zero)
                    {
                        try
                        {
                            // Paints white paper first, since page content is drawn over whatever
                            // the buffer already holds.
                            Native.FPDFBitmap_FillRect(pdfBitmap, 0, 0, width, height, White);
                            // No rotation; the flag includes annotations in the image.
                            Native.FPDF_RenderPageBitmap(
                                pdfBitmap,
                                page,
                                0,
                                0,
                                width,
                                height,
                                0,
                                RenderFlagAnnot);
                            rendered = true;
                        }
                        finally
                        {
                            Native.FPDFBitmap_Destroy(pdfBitmap);
                        }

                        // Tinting happens while the framebuffer is still locked, because
                        // fb.Address is valid only inside the using block; pixels go to a managed
                        // array for TintBgra and are copied back.
                        if (rendered && EbookPaperTinting.NeedsTint(theme))
                        {
                            var byteCount = fb.RowBytes * height;
                            var buffer = new byte[byteCount];
                            Marshal.Copy(fb.Address, buffer, 0, byteCount);
                            EbookPaperTinting.TintBgra(buffer, width, height, fb.RowBytes, theme);
                            Marshal.Copy(buffer, 0, fb.Address, byteCount);
                        }
                    }
                }

                // rendered stays false when PDFium could not wrap the framebuffer, and the unused
                // bitmap is released.
                if (!rendered)
                {
                    bitmap.Dispose();
                    return null;
                }

                return new EbookPageImage(bitmap, width, height);
            }
            catch
            {
                bitmap?.Dispose();
                return null;
            }
            finally
            {
                Native.FPDF_ClosePage(page);
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (s_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // PageCount 0 makes every later index check fail as well.
            PageCount = 0;
            if (_document != nint.Zero)
            {
                // The document is closed before the pin is freed, so the native side never points
                // at unpinned memory.
                Native.FPDF_CloseDocument(_document);
            }

            if (_pinnedData.IsAllocated)
            {
                _pinnedData.Free();
            }
        }
    }

    /// <summary>
    /// Callers must hold s_lock. A missing library, a missing export or a binary built for another
    /// architecture marks PDFium unavailable, and that result is reused by every later open.
    /// </summary>
    private static bool EnsureInitializedLocked()
    {
        if (s_initialized)
        {
            return s_available;
        }

        s_initialized = true;
        try
        {
            Native.FPDF_InitLibrary();
            s_available = true;
        }
        catch (DllNotFoundException)
        {
            s_available = false;
        }
        catch (EntryPointNotFoundException)
        {
            s_available = false;
        }
        catch (BadImageFormatException)
        {
            s_available = false;
        }

        return s_available;
    }

    /// <summary>PDF 页面文本与字符级版面盒。</summary>
    public readonly record struct PdfPageText(
        string Text,
        IReadOnlyList<Rect> Boxes,
        double PageWidth,
        double PageHeight);

    /// <summary>
    /// P/Invoke bindings to the native pdfium library; the outer class makes every call while
    /// holding s_lock.
    /// </summary>
    private static class Native
    {
        private const string Lib = "pdfium";

        [DllImport(Lib, EntryPoint = "FPDF_InitLibrary")]
        internal static extern void FPDF_InitLibrary();

        [DllImport(Lib, EntryPoint = "FPDF_LoadMemDocument")]
        internal static extern nint FPDF_LoadMemDocument(nint dataBuffer, int size, nint password);

        [DllImport(Lib, EntryPoint = "FPDF_GetPageCount")]
        internal static extern int FPDF_GetPageCount(nint document);

        [DllImport(Lib, EntryPoint = "FPDF_LoadPage")]
        internal static extern nint FPDF_LoadPage(nint document, int pageIndex);

        [DllImport(Lib, EntryPoint = "FPDF_GetPageWidthF")]
        internal static extern float FPDF_GetPageWidthF(nint page);

        [DllImport(Lib, EntryPoint = "FPDF_GetPageHeightF")]
        internal static extern float FPDF_GetPageHeightF(nint page);

        [DllImport(Lib, EntryPoint = "FPDFBitmap_CreateEx")]
        internal static extern nint FPDFBitmap_CreateEx(
            int width,
            int height,
            int format,
            nint firstScan,
            int stride);

        [DllImport(Lib, EntryPoint = "FPDFBitmap_FillRect")]
        internal static extern void FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

        [DllImport(Lib, EntryPoint = "FPDF_RenderPageBitmap")]
        internal static extern void FPDF_RenderPageBitmap(
            nint bitmap,
            nint page,
            int startX,
            int startY,
            int sizeX,
            int sizeY,
            int rotate,
            int flags);

        [DllImport(Lib, EntryPoint = "FPDFBitmap_Destroy")]
        internal static extern void FPDFBitmap_Destroy(nint bitmap);

        [DllImport(Lib, EntryPoint = "FPDF_ClosePage")]
        internal static extern void FPDF_ClosePage(nint page);

        [DllImport(Lib, EntryPoint = "FPDF_CloseDocument")]
        internal static extern void FPDF_CloseDocument(nint document);

        [DllImport(Lib, EntryPoint = "FPDFText_LoadPage")]
        internal static extern nint FPDFText_LoadPage(nint page);

        [DllImport(Lib, EntryPoint = "FPDFText_ClosePage")]
        internal static extern void FPDFText_ClosePage(nint textPage);

        [DllImport(Lib, EntryPoint = "FPDFText_CountChars")]
        internal static extern int FPDFText_CountChars(nint textPage);

        /// <summary>
        /// result receives UTF-16 code units plus a terminator, so it needs count + 1 entries.
        /// </summary>
        [DllImport(Lib, EntryPoint = "FPDFText_GetText")]
        internal static extern int FPDFText_GetText(nint textPage, int start, int count,
            [Out] ushort[] result);

        /// <summary>
        /// Returns 0 when the character has no box.
        /// </summary>
        [DllImport(Lib, EntryPoint = "FPDFText_GetCharBox")]
        internal static extern int FPDFText_GetCharBox(nint textPage, int index,
            out double left, out double right, out double bottom, out double top);
    }
}
