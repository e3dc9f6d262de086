/*
 * Shows a square thumbnail of the given size. If the provider's Peek already returns an image, it
 * appears at once. Otherwise the fallback control shows until GetAsync finishes and the image
 * replaces it. Images are requested at twice the display size, rounded up.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>Shows an entry's fallback icon, then its thumbnail once the provider has made one.</summary>
public sealed class LocalThumbnailPresenter : ContentControl
{
    public LocalThumbnailPresenter(LocalEntry entry, double size, ILocalThumbnailProvider provider, Control fallback)
    {
        Width = size;
        Height = size;
        // For example, size 40.3 requests 81 pixels.
        var pixels = (int)Math.Ceiling(size * 2);
        if (provider.Peek(entry, pixels) is { } ready)
        {
            Content = new Image { Source = ready, Width = size, Height = size };
            return;
        }
        Content = fallback;
        _ = LoadAsync(entry, size, pixels, provider);
    }

    private async Task LoadAsync(LocalEntry entry, double size, int pixels, ILocalThumbnailProvider provider)
    {
        var image = await provider.GetAsync(entry, pixels).ConfigureAwait(false);
        // GetAsync resumes off the UI thread because of ConfigureAwait(false), so Content is set
        // through the dispatcher. A null result leaves the fallback in place.
        if (image is not null) Dispatcher.UIThread.Post(() => Content = new Image { Source = image, Width = size, Height = size });
    }
}
