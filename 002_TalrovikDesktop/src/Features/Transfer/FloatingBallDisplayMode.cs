/*
 * Three choices for when the floating ball shows: while dragging, always, or off.
 */
namespace Talrovik.Desktop.Features.Transfer;

public enum FloatingBallDisplayMode
{
    WhileDragging,
    Always,
    Off,
}
