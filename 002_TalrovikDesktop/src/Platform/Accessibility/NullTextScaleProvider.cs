namespace Talrovik.Desktop.Platform.Accessibility;

/// <summary>
/// 非 Windows 或测试场景的空实现：<see cref="Current" /> 恒为 1.0、永不触发
/// <see cref="Changed" />。
/// </summary>
public sealed class NullTextScaleProvider : ITextScaleProvider
{
    /// <summary>默认无缩放。</summary>
    public double Current => 1.0;

    /// <summary>永不触发。</summary>
    public event EventHandler? Changed
    {
        // Handlers are discarded without being stored, so subscribers are never held and never
        // called.
        add { }
        remove { }
    }

    public void Start()
    {
    }

    public void Dispose()
    {
    }

    /// <summary>无状态，可全应用共用一份。</summary>
    public static NullTextScaleProvider Instance { get; } = new();

    /// <summary>
    /// The constructor is private, so Instance is the only object of this type.
    /// </summary>
    private NullTextScaleProvider()
    {
    }
}
