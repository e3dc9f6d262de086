using Avalonia.Input;
using Talrovik.Desktop.Features.Preview;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// Action resolved from a key-down in the main window.
/// </summary>
public enum MainShortcutAction
{
    /// <summary>
    /// None means the key is not handled here.
    /// </summary>
    None,
    ToggleSidebar,
}
