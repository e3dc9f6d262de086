/*
 * Clipboard listener that works only while the user is logged in and the autoDetectMagnet setting
 * is on, which defaults to true. It normalizes the clipboard text as a download link and passes
 * the normalized link to the open callback.
 */
using Talrovik.Desktop.Platform.Association;

namespace Talrovik.Desktop.Features.Share;

// 剪贴板出现可识别的下载链接时自动打开下载窗口。
public sealed class MagnetClipboardListener : IClipboardListener
{
    private readonly Func<bool> _isLoggedIn;
    private readonly SettingsStore _settings;
    private readonly Action<string> _open;

    public MagnetClipboardListener(Func<bool> isLoggedIn, SettingsStore settings, Action<string> open)
    {
        ArgumentNullException.ThrowIfNull(isLoggedIn);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(open);
        _isLoggedIn = isLoggedIn;
        _settings = settings;
        _open = open;
    }

    public bool IsEnabled => _isLoggedIn() && _settings.GetBool("autoDetectMagnet", true);

    public bool TryHandle(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // IsEnabled is checked first, so disabled listeners skip normalization entirely; either
        // failure returns false without calling the callback.
        if (!IsEnabled || !DownloadLinkScheme.TryNormalize(text, out var link))
        {
            return false;
        }

        _open(link);
        return true;
    }
}
