/*
 * Intents one instance can forward to another; Unknown is the zero default.
 */
namespace Talrovik.Desktop.Platform.SingleInstance;

public enum IpcMessageKind
{
    Unknown,
    Activate,
    Autostart,
    OpenUrl,
    OpenDownloadLink,
    OpenTorrent,
    Upload,
    /// <summary>请求第一份实例退出。</summary>
    Quit
}
