using Avalonia.Input;

namespace Talrovik.Desktop.Features.Preview;

/// <summary>
/// Action resolved from a key-down in the photo viewer.
/// </summary>
public enum PhotoShortcutAction
{
    /// <summary>
    /// Escape-like actions close the top layer first: the delete confirm, then info, then the grid,
    /// then the viewer.
    /// </summary>
    None,
    CloseDeleteConfirm,
    CloseInfo,
    CloseGrid,
    CloseViewer,
    Prev,
    Next,
    ZoomIn,
    ZoomOut,
}
