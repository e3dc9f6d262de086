/*
 * Holds the command-line flag that marks a login-triggered launch.
 */
namespace Talrovik.Desktop.Platform.Startup;

public static class StartupArguments
{
    /// <summary>开机自启项追加的标志:区分"系统随登录自动拉起"与"用户手动运行"两种进线方式。</summary>
    public const string AutostartFlag = "--autostart";
}
