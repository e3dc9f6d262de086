using Avalonia.Controls;
using Microsoft.Win32;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// Groups of the sidebar.
/// </summary>
public enum SidebarGroup
{
    /// <summary>
    /// Sidebar section headings.
    /// </summary>
    Drive,
    Transfer,
    Share,
    Settings,
}
