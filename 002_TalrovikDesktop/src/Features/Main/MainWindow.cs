using Avalonia.Controls;
using Microsoft.Win32;

namespace Talrovik.Desktop.Features.Main;

/// <summary>
/// Which root view the main window shows.
/// </summary>
public enum RootView
{
    /// <summary>
    /// The login view is shown until a session exists.
    /// </summary>
    Login,
    Main,
}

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

/// <summary>
/// Destinations of the sidebar.
/// </summary>
public enum SidebarRoute
{
    /// <summary>
    /// Routes shown as sidebar entries.
    /// </summary>
    AllFiles,
    RecentUpload,
    RecentReceive,
    RecentOperation,
    Listen,
    Watch,
    Starred,
    Tags,
    RecycleBin,
    Transfer,
    CloudDownload,
    Share,
    FamilyShare,
    UploadTest,
    Settings,
}
