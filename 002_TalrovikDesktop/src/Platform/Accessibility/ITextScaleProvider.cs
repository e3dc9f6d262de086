namespace Talrovik.Desktop.Platform.Accessibility;

/// <summary>
/// 全局文字缩放倍数的来源。跟随系统无障碍设置里的文字缩放；没有对等设置的平台不提供实现，
/// 调用方因此拿不到 provider、不监听、缩放恒为 1。
/// </summary>
public interface ITextScaleProvider : IDisposable
{
    /// <summary>当前倍数，无法读取或系统未设置时为 1。</summary>
    double Current { get; }

    /// <summary>
    /// Raised when the system text-scale setting changes; read Current again to get the new factor.
    /// </summary>
    event EventHandler? Changed;

    /// <summary>
    /// Start following the system setting; Changed can only fire after this has been called.
    /// </summary>
    void Start();
}
