namespace Talrovik.Desktop.Platform.Startup;

/// <summary>
/// 本程序可执行文件的绝对路径，供 OS 登记（协议、关联、自启、右键菜单）写入。
/// </summary>
public static class AppExecutablePath
{
    /// <summary>
    /// Throws rather than return an empty path, so no OS registration is ever written with a blank
    /// command.
    /// </summary>
    public static string Resolve() =>
        Environment.ProcessPath is { Length: > 0 } path
            ? path
            : throw new InvalidOperationException("无法取得可执行文件路径");

    /// <summary>带双引号的路径，供命令行拼接。</summary>
    public static string Quote(string executablePath) => "\"" + executablePath + "\"";
}
