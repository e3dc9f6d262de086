/*
 * Adds an inline ebook image to the scroll host's stack, either as a centered image or, when the
 * source can't be resolved into a drawable image, as a blank spacer one line tall.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Zalbelor.Net.Ebook;
using Zalbelor.Net.Ebook.Reader;
using Talrovik.Desktop.UI;
using System;

namespace Talrovik.Desktop.Features.Ebook
{

public partial class EbookReaderView : UserControl, IWindowChromeHost, IEbookPageCurlHost
{
    private sealed partial class EbookScrollHost : ScrollViewer
    {
        private void AppendImage(EbookInlineImage image, double lineHeight)
        {
            EbookPageImage? page = null;
            // A missing resolver yields null, and any exception from it is swallowed, so both
            // cases fall through to the spacer.
            try { page = _imageResolver?.Invoke(image.Src); }
            catch (Exception) { page = null; }

            if (page != null && page.Width > 0 && page.Height > 0 && page.Native is IImage source)
            {
                // Max sizes plus DownOnly mean a 600x400 image shrinks to fit a narrower column
                // but never grows past 600x400.
                _stack.Children.Add(new Image
                {
                    Source = source,
                    MaxWidth = page.Width, MaxHeight = page.Height,
                    Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    IsHitTestVisible = false,
                });
                return;
            }
            // The spacer keeps one line of vertical room where the image would have gone.
            _stack.Children.Add(new Border { Height = lineHeight, IsHitTestVisible = false });
        }
    }
}

} // namespace Talrovik.Desktop.Features.Ebook
