using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Talrovik.Desktop.UI;

/// <summary>
/// 缩略图控件：<see cref="Source"/> 经共享的 <see cref="ThumbImageCache"/> 取图，取到前（或失败时）显示
/// <see cref="Placeholder"/>；<see cref="ReloadToken"/> 变化时重取。
/// </summary>
public sealed class CachedThumbImage : Decorator
{
    private static readonly HttpClient Http = new();
    private static readonly ThumbImageCache Cache = new(FetchAsync, bytes => new Bitmap(new MemoryStream(bytes)), decodeInBackground: true);
    private readonly Image _image = new() { Stretch = Stretch.UniformToFill };
    private Uri? _source;
    private Control? _placeholder;
    private int _reloadToken;

    public Uri? Source { get => _source; set { _source = value; Load(); } }

    public Control? Placeholder { get => _placeholder; set { _placeholder = value; Load(); } }

    /// <summary>True once the fetched image (not the placeholder) is shown.</summary>
    public bool HasBitmap => ReferenceEquals(Child, _image);

    public int ReloadToken { get => _reloadToken; set { if (_reloadToken != value) { _reloadToken = value; Load(); } } }

    private async void Load()
    {
        var url = _source;
        if (Cache.Peek(url) is IImage hit) { Show(hit); return; }
        Child = _placeholder;
        if (url is null) return;
        var loaded = await Cache.GetAsync(url).ConfigureAwait(true);
        if (url == _source && loaded is IImage image) Show(image);
    }

    private void Show(IImage image)
    {
        _image.Source = image;
        Child = _image;
    }

    private static async Task<ThumbResponse> FetchAsync(Uri url)
    {
        using var response = await Http.GetAsync(Zalbelor.Net.Networking.HostOverride.Apply(url)).ConfigureAwait(false);
        return new ThumbResponse((int)response.StatusCode, response.Content.Headers.ContentType?.MediaType,
            response.RequestMessage?.RequestUri, await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false));
    }
}
