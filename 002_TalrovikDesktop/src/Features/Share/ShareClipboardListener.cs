/*
 * Clipboard listener for share links. When enabled, it trims the clipboard text, parses it as a
 * share, and forwards the parsed share to the open callback. The callback's result becomes
 * TryHandle's return value.
 */
using Zalbelor.Net.Sharing;

namespace Talrovik.Desktop.Features.Share;

// 剪贴板出现 115 分享链接时自动打开接收窗口。
public sealed class ShareClipboardListener : IClipboardListener
{
    private readonly Func<bool> _isLoggedIn;
    private readonly Func<bool> _isReceiveWindowOpen;
    private readonly SettingsStore _settings;
    private readonly Func<ParsedShare, bool> _open;

    public ShareClipboardListener(
        Func<bool> isLoggedIn,
        Func<bool> isReceiveWindowOpen,
        SettingsStore settings,
        Func<ParsedShare, bool> open)
    {
        ArgumentNullException.ThrowIfNull(isLoggedIn);
        ArgumentNullException.ThrowIfNull(isReceiveWindowOpen);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(open);
        _isLoggedIn = isLoggedIn;
        _isReceiveWindowOpen = isReceiveWindowOpen;
        _settings = settings;
        _open = open;
    }

    /// <summary>
    /// Also disabled while a receive window is already open, so a second share link copied
    /// meanwhile is ignored rather than replacing it. The setting defaults to on.
    /// </summary>
    public bool IsEnabled =>
        _isLoggedIn()
        && !_isReceiveWindowOpen()
        && _settings.GetBool("autoDetectShareLink", true);

    public bool TryHandle(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!IsEnabled || ShareLinkParser.Parse(text.Trim()) is not { } parsed)
        {
            return false;
        }

        return _open(parsed);
    }
}
