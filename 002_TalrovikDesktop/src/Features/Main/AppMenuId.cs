namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// Identity of a top-level menu.
/// </summary>
public enum AppMenuId
{
    /// <summary>
    /// Top-level menus, in menu bar order.
    /// </summary>
    App,
    File,
    Edit,
    View,
    Action,
    Account,
    Help,
}
