using Avalonia;
using Avalonia.Controls;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 飞行起点的引用点桥：取「当前指针 / 显式指定点」
/// 在 <see cref="Reference"/> 坐标系里的位置。
/// </summary>
public sealed class TransferFlyAnchors
{
    /// <summary>
    /// <see cref="Avalonia.VisualExtensions.TranslatePoint"/> 的引用系。
    /// </summary>
    public Visual? Reference { get; set; }

    private Point? _pointer;
    private Point? _pinned;

    /// <summary>当前指针在 <see cref="Reference"/> 里的位置。</summary>
    public Point? PointerInReference => _pointer;

    /// <summary>刷新当前指针位置。</summary>
    public void TrackPointer(Point pointInReference) => _pointer = pointInReference;

    /// <summary>明确指定下一次飞行的起点；它优先于指针。</summary>
    public void Pin(Point pointInReference) => _pinned = pointInReference;

    /// <summary>
    /// 指定控件中心为起点；<paramref name="source"/> 的坐标系里由
    /// 自身 Bounds 决定中心, 不依赖指针停在它上面。
    /// </summary>
    public bool PinCenterOf(Visual? source)
    {
        if (source is null || Reference is null)
        {
            return false;
        }

        // Only Bounds width and height matter, because the center is expressed in the source's own
        // coordinates; a 120x40 control pins (60,20) before mapping.
        var center = new Point(source.Bounds.Width / 2, source.Bounds.Height / 2);
        return PinAt(source, center);
    }

    /// <summary>
    /// 指定 <paramref name="source"/> 坐标系里的任意一点再映射到
    /// Reference 里；映射失败（两者无共同祖先）时返回 false 且不改写 pin。
    /// </summary>
    public bool PinAt(Visual? source, Point pointInSource)
    {
        if (source is null || Reference is null)
        {
            return false;
        }

        // TranslatePoint yields null when the two visuals share no common ancestor; an earlier pin
        // then stays as it was.
        if (source.TranslatePoint(pointInSource, Reference) is not { } mapped)
        {
            return false;
        }

        _pinned = mapped;
        return true;
    }

    /// <summary>
    /// 消费本次飞行的起点：若 pin 过，则取一次后丢弃；否则回落指针最近位置
    /// （没有任何指针上下文时返回 null）。
    /// </summary>
    public Point? Take()
    {
        // A pin is single-use. Clearing it here makes the next flight fall back to the pointer
        // unless it is pinned again.
        if (_pinned is { } pin)
        {
            _pinned = null;
            return pin;
        }

        // Take never clears the pointer, so repeated calls without a pin return the same last
        // position.
        return _pointer;
    }

    /// <summary>清掉残留 pin。</summary>
    public void ClearPin() => _pinned = null;
}
