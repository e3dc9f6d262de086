/*
 * Holds string constants that name theme icon asset paths, grouped by screen area into nested
 * static classes so that keys with the same name, such as User, Warning or ArrowDown, stay
 * distinct per area. Each value is a full slash-separated path without a file extension; most
 * begin with Win/, while the file filter keys and HideMode begin with Client/. Nothing here loads
 * or resolves a file; callers hand the strings on. Because the members are public const, their
 * values are copied into compiled callers, so changing a path needs those callers rebuilt.
 */
namespace Talrovik.Desktop.UI;

/// <summary>
/// Asset paths for the desktop Win theme icons.
/// </summary>
public static class WinIconAsset
{
    /// <summary>
    /// No constant below is built from Root; each path spells out its own first segment, so a
    /// caller must not prefix Root onto them a second time.
    /// </summary>
    public const string Root = "Win";

    /// <summary>File filter row icons under <c>file_filters/</c>.</summary>
    public static class FileFilters
    {
        /// <summary>
        /// These fifteen keys share one folder and differ only in the suffix after file_filter_;
        /// their declaration order here does not matter, only the order in All15 does.
        /// </summary>
        public const string All = "Client/file_filters/file_filter_all";
        public const string App = "Client/file_filters/file_filter_app";
        public const string Audio = "Client/file_filters/file_filter_audio";
        public const string Doc = "Client/file_filters/file_filter_doc";
        public const string Photo = "Client/file_filters/file_filter_photo";
        public const string Video = "Client/file_filters/file_filter_video";
        public const string Zip = "Client/file_filters/file_filter_zip";
        public const string Book = "Client/file_filters/file_filter_book";
        public const string Big = "Client/file_filters/file_filter_big";
        public const string Small = "Client/file_filters/file_filter_small";
        public const string New = "Client/file_filters/file_filter_new";
        public const string Old = "Client/file_filters/file_filter_old";
        public const string Az = "Client/file_filters/file_filter_az";
        public const string Za = "Client/file_filters/file_filter_za";
        public const string Other = "Client/file_filters/file_filter_other";

        /// <summary>All 15 filter keys in display order.</summary>
        public static readonly string[] All15 =
        [
            All, App, Audio, Doc, Photo, Video, Zip, Book,
            Big, Small, New, Old, Az, Za, Other
        ];

        /// <summary>The first 14 filters, without <see cref="Other"/>.</summary>
        public static readonly string[] All14 = All15[..14];
    }

    /// <summary>Common actions under <c>public/</c> (upload, delete, arrows, etc.).</summary>
    public static class Common
    {
        /// <summary>
        /// Names such as Warning, ArrowDown, User, Download and Delete recur in other nested
        /// classes with different paths, so a caller picks the icon by qualifying with the class
        /// name.
        /// </summary>
        public const string UploadCloud = "Win/public/upload_cloud";
        public const string UploadFolder = "Win/public/upload_folder";
        public const string AddFolder = "Win/public/add_folder";
        /// <summary>
        /// Unlike its neighbours, this path starts with Client/ rather than Win/, matching the file
        /// filter keys.
        /// </summary>
        public const string HideMode = "Client/public/hide_mode";
        public const string More = "Win/public/more";
        public const string Download = "Win/public/download";
        public const string Delete = "Win/public/delete";
        public const string Star = "Win/public/star";
        public const string ArrowDown = "Win/public/arrow_down";
        public const string ArrowRight = "Win/public/arrow_right";
        public const string Pause = "Win/public/pause";
        public const string Play = "Win/public/play";
        public const string Folder = "Win/public/folder";
        public const string Refresh = "Win/public/refresh";
        public const string Warning = "Win/public/warning";
        public const string CheckCircle = "Win/public/check_circle";
        public const string User = "Win/public/user";
        public const string Info = "Win/public/info";
        public const string Detail = "Win/public/detail";
        public const string Protect = "Win/public/protect";
        public const string Ask = "Win/public/ask";
        public const string CustomerService = "Win/public/customer_service";
    }

    /// <summary>Image viewer toolbar icons.</summary>
    public static class ImageViewer
    {
        /// <summary>
        /// The final path segments here are used as they stand; the C# member names, not the file
        /// names, are what callers refer to.
        /// </summary>
        public const string ZoomIn = "Win/image_viewer/fangda";
        public const string ZoomOut = "Win/image_viewer/suoxiao";
        public const string FitWindow = "Win/image_viewer/shihechuangkou";
        public const string OriginalSize = "Win/image_viewer/yuanshi";
        public const string RotateRight = "Win/image_viewer/youxuanzhuan";
        public const string RotateLeft = "Win/image_viewer/zuoxuanzhuan";
        public const string Download = "Win/image_viewer/xiazai";
        public const string Delete = "Win/image_viewer/shanchu";
        public const string Previous = "Win/image_viewer/shangyizhang";
        public const string Next = "Win/image_viewer/xiayizhang";
        public const string LoadFailedPlaceholder = "Win/image_viewer/images_loading_fault";
        public const string UnusedOriginalImageTextPlate = "Win/image_viewer/yuantu";
    }

    /// <summary>Login / QR-login field icons.</summary>
    public static class Login
    {
        public const string User = "Win/login/user";
        public const string Lock = "Win/login/lock";
        public const string Display = "Win/login/display";
        public const string Hide = "Win/login/hide";
        public const string Warning = "Win/login/warning";
        public const string VerificationCode = "Win/login/verification_code";
        public const string QrCodeRefresh = "Win/login/qr_code_refresh";
        public const string ArrowDown = "Win/login/arrow_down";
    }

    /// <summary>Platform / share brand icons.</summary>
    public static class Platform
    {
        /// <summary>
        /// Brand icons for share targets; each path differs from the member name only in letter
        /// case and underscores, apart from Share115Chat.
        /// </summary>
        public const string WeChat = "Win/platform/wechat";
        public const string Qq = "Win/platform/qq";
        public const string Weibo = "Win/platform/weibo";
        public const string Qzone = "Win/platform/qzone";
        public const string Share115Chat = "Win/platform/share_115chat";
    }

    /// <summary>Status badges.</summary>
    public static class Status
    {
        /// <summary>
        /// Every status path ends in _line, so all six badges come from the same icon family and
        /// can be swapped without changing shape.
        /// </summary>
        public const string Wait = "Win/status/status_wait_line";
        public const string Success = "Win/status/status_success_line";
        public const string Error = "Win/status/status_error_line";
        public const string Warning = "Win/status/status_warning_line";
        public const string Info = "Win/status/status_info_line";
        public const string Off = "Win/status/status_off_line";
    }

    /// <summary>Storage channel tabs.</summary>
    public static class Storage
    {
        /// <summary>
        /// ListMode and CategoryMode sit in the same folder as the channel tab icon.
        /// </summary>
        public const string ChannelAllFiles = "Win/storage/channel_all_files";
        public const string ListMode = "Win/storage/list";
        public const string CategoryMode = "Win/storage/category";
    }

    /// <summary>Left navigation sidebar.</summary>
    public static class Tabbar
    {
        /// <summary>
        /// Sidebar icons use two file name prefixes, sidebar_ and tabbar_, so the member name does
        /// not tell which one a path uses.
        /// </summary>
        public const string Logo = "Win/tabbar/logo";
        public const string Transmission = "Win/tabbar/sidebar_transmission";
        public const string Help = "Win/tabbar/tabbar_help";
        public const string Setting = "Win/tabbar/sidebar_setting";
        public const string VipBuyButton = "Win/tabbar/vip_buy_button";
    }

    /// <summary>Update setup page.</summary>
    public static class Update
    {
        /// <summary>
        /// The only entry for the update page, kept in its own class so it is not confused with
        /// Tabbar.Logo.
        /// </summary>
        public const string ProductLogo = "Win/update/product_logo";
    }

    /// <summary>Window chrome (minimize / maximize / close).</summary>
    public static class Win
    {
        /// <summary>
        /// This nested class shares its name with the Root value, but its paths add a second win/
        /// segment, giving Win/win/.
        /// </summary>
        public const string Minimize = "Win/win/window_minimize";
        public const string Maximize = "Win/win/window_maximize";
        public const string Windowed = "Win/win/window_windowed";
        public const string Close = "Win/win/window_close";
    }
}
