namespace Talrovik.Desktop.Platform.Accessibility;

/// <summary>
/// 按操作系统创建<b>系统文本缩放</b>提供者：Windows 返回 <see cref="WindowsTextScaleProvider" />，
/// 其他操作系统返回 <see cref="NullTextScaleProvider" />。
/// </summary>
public static class TextScaleProviderFactory
{
    /// <summary>创建适用于当前 OS 的实例；未启动，由调用方 <see cref="ITextScaleProvider.Start" />。</summary>
    public static ITextScaleProvider Create() =>
        OperatingSystem.IsWindows() ? new WindowsTextScaleProvider() : NullTextScaleProvider.Instance;
}
