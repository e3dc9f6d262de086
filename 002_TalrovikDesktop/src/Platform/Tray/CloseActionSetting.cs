namespace Talrovik.Desktop.Platform.Tray;

/// <summary>
/// 关闭动作偏好的 <c>settings.json</c> 键与原始值约定（纯逻辑·可单测）。
/// 原始值·<c>tray</c> / <c>quit</c>。
/// </summary>
public static class CloseActionSetting
{
    /// <summary>原始值 <c>tray</c>·关闭隐藏到托盘。</summary>
    public const string TrayRaw = "tray";

    /// <summary>原始值 <c>quit</c>·关闭退出应用。</summary>
    public const string QuitRaw = "quit";

    /// <summary>
    /// 解析关闭动作原始值：缺省或 <c>tray</c> → <see cref="CloseAction.Tray"/>；其它任何值 → <see cref="CloseAction.Quit"/>。
    /// </summary>
    public static CloseAction Parse(string? raw) =>
        raw is null || string.Equals(raw, TrayRaw, StringComparison.Ordinal)
            ? CloseAction.Tray
            : CloseAction.Quit;

    /// <summary>从 <see cref="SettingsStore"/> 读取关闭动作·默认 <see cref="CloseAction.Tray"/>。</summary>
    public static CloseAction Read(SettingsStore settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Only a missing key defaults to Tray here. A present value goes through Parse, which
        // matches ordinally and case-sensitively, so "Tray" or an empty string means Quit.
        return settings.TryGetString("closeAction", out var raw)
            ? Parse(raw)
            : CloseAction.Tray;
    }
}
