/*
 * Defines the sidebar's navigation targets and maps each one to a localized label and an icon
 * through two switch expressions. Every declared member has an arm in both switches, and any other
 * value, such as an integer cast to the enum, throws ArgumentOutOfRangeException. A new route
 * therefore needs an arm in both Title and Icon, or looking it up fails at runtime rather than at
 * compile time.
 */
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Main;

/// <summary>Navigation targets for the product's docked left sidebar.</summary>
public enum SidebarRoute
{
    /// <summary>
    /// Members take implicit values from 0 (Listen) to 14 (UploadTest), so inserting one here
    /// shifts the numeric value of every later member.
    /// </summary>
    Listen,
    Watch,
    AllFiles,
    Starred,
    RecentUpload,
    RecentReceive,
    RecentOperation,
    Tags,
    RecycleBin,
    Transfer,
    CloudDownload,
    Share,
    FamilyShare,
    Settings,
    UploadTest,
}

/// <summary>The title and icon the sidebar shows for each route.</summary>
public static class SidebarRouteInfo
{
    /// <summary>The localized label the sidebar shows for each route.</summary>
    public static string Title(SidebarRoute route) => route switch
    {
        SidebarRoute.Listen => L.T("我听"),
        SidebarRoute.Watch => L.T("我看"),
        SidebarRoute.AllFiles => L.T("全部文件"),
        SidebarRoute.Starred => L.T("星标文件"),
        SidebarRoute.RecentUpload => L.T("最近上传"),
        SidebarRoute.RecentReceive => L.T("最近接收"),
        SidebarRoute.RecentOperation => L.T("最近操作"),
        SidebarRoute.Tags => L.T("文件标签"),
        SidebarRoute.RecycleBin => L.T("回收站"),
        SidebarRoute.Transfer => L.T("传输管理"),
        SidebarRoute.CloudDownload => L.T("云下载"),
        SidebarRoute.Share => L.T("链接分享"),
        SidebarRoute.FamilyShare => L.T("家庭共享"),
        SidebarRoute.UploadTest => L.T("上传测试"),
        SidebarRoute.Settings => L.T("设置"),
        _ => throw new ArgumentOutOfRangeException(nameof(route), route, null),
    };

    /// <summary>
    /// Maps a route to its sidebar icon. Like Title, it throws for values outside the 15 members,
    /// for example (SidebarRoute)15.
    /// </summary>
    public static ClientIconAsset Icon(SidebarRoute route) => route switch
    {
        SidebarRoute.Listen => ClientIconAsset.Woting,
        SidebarRoute.Watch => ClientIconAsset.Video,
        SidebarRoute.AllFiles => ClientIconAsset.Folder,
        SidebarRoute.Starred => ClientIconAsset.Star,
        SidebarRoute.RecentUpload => ClientIconAsset.RecentUpload,
        SidebarRoute.RecentReceive => ClientIconAsset.Receive,
        SidebarRoute.RecentOperation => ClientIconAsset.Recently,
        SidebarRoute.Tags => ClientIconAsset.FileTags,
        SidebarRoute.RecycleBin => ClientIconAsset.Delete,
        SidebarRoute.Transfer => ClientIconAsset.Transmission,
        SidebarRoute.CloudDownload => ClientIconAsset.CloudDownload,
        SidebarRoute.Share => ClientIconAsset.Link,
        SidebarRoute.FamilyShare => ClientIconAsset.FamilyShare,
        SidebarRoute.UploadTest => ClientIconAsset.UploadCloud,
        SidebarRoute.Settings => ClientIconAsset.Setting,
        _ => throw new ArgumentOutOfRangeException(nameof(route), route, null),
    };
}
