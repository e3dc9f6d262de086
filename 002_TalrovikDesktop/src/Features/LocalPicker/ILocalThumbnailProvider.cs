using Avalonia.Media;

namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>
/// Thumbnails for local entries; callers check Peek first and fall back to GetAsync.
/// </summary>
public interface ILocalThumbnailProvider
{
    /// <summary>Cheap check whether a thumbnail can be provided for the entry.</summary>
    bool CanProvide(LocalEntry entry);

    /// <summary>Non-waiting cache check, so an already loaded thumbnail resolves instantly.</summary>
    IImage? Peek(LocalEntry entry, int pixelSize);

    /// <summary>
    /// Returns a rasterized thumbnail, or <see langword="null"/> when none can be made.
    /// </summary>
    Task<IImage?> GetAsync(LocalEntry entry, int pixelSize);
}
