namespace Talrovik.Desktop.Platform.Notifications;

/// <summary>
/// 通知点击深链，<c>talrovik://notify?target=</c> 是各平台通知动作共用的格式。
/// </summary>
public static class NotificationDeepLinks
{
    public const string Scheme = "talrovik";
    public const string Host = "notify";

    /// <summary>
    /// 任务完成类通知跳到传输页。
    /// </summary>
    public const string Transfer = Scheme + "://" + Host + "?target=transfer";

    /// <summary>
    /// 点击只拉起主窗口。
    /// </summary>
    public const string Activate = Scheme + "://" + Host + "?target=main";
}
