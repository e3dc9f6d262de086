/*
 * Holds the messages the player panel shows when playback fails, one property per failure case.
 * Each property passes its fixed source string through L.T on every read rather than caching the
 * result, so the text is looked up again each time.
 */
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>播放失败时播放器面板显示的本地化文案，键由 <see cref="PlaybackFailureClassifier"/> 决定。</summary>
public static class PlaybackFailureText
{
    public static string Throttled => L.T("网络异常，请稍等片刻后重试");

    public static string RetryLater => L.T("播放出现异常，请稍后重试");

    public static string SeekLandingFailed => L.T("进度跳转没有成功。\n（请点击重新播放继续观看；反复出现可尝试切换清晰度或稍后再试）");

    public static string SupplyStalled => L.T("视频加载停滞，多次自动恢复未成功。\n（多为网络不稳或被限速，请检查网络后点击重新播放）");

    public static string AntiLeech => L.T("下载凭据校验未通过，不是限流，干等没用。\n（多为登录态过期或客户端标识不一致，重新登录后再试）");

    public static string Network => L.T("网络连接异常，没能读到文件数据。\n（可能是网络不稳、代理/VPN 切换，或链路被限速，请检查网络后重试）");

    /// <summary>
    /// The three decode texts share the same first sentence and differ only in the hint after the
    /// line break.
    /// </summary>
    public static string DecodeFailedAwaitTranscode => L.T("本机无法解码这个视频的画面，硬件解码和软件解码都没有成功。\n（云端正在转码，转码完成后点击重新播放即可观看）");

    public static string DecodeFailedSwitchDefinition => L.T("本机无法解码这个视频的画面，硬件解码和软件解码都没有成功。\n（可在「清晰度」中切换到转码档位观看）");

    public static string DecodeFailed => L.T("本机无法解码这个视频的画面，硬件解码和软件解码都没有成功。\n（视频编码格式本机不支持或文件已损坏，可下载后用其他播放器打开）");

    public static string DiscScanFailed => L.T("光盘结构识别失败，镜像目录没读全。\n（多为网络不稳或读取被限速，稍后重试；反复失败可先下载到本地再播）");
}
