/*
 * Gives each icon in the client set an enum member. Members carry no explicit values, so each
 * takes its position: Add is 0, AddCircle 1, and so on. Inserting, removing or moving a member
 * shifts every value after it, which matters to any code that stores or compares the numbers.
 * Members are grouped loosely by line, with later blocks for reader-style toggles, column layouts
 * and a final mixed set.
 */
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.UI;

public enum ClientIconAsset
{
    Add, AddCircle, AddFolder, AddTime, ArrowDown, ArrowLeft, ArrowRight, ArrowUp,
    Ask, AutoTime, Brower, ChangeCode,
    CheckCircle,
    CloudDownload, Copy,
    Cover, CoverGeneration,
    Delete, DeleteCompleted, DeleteFailed, DeleteWait, Display, Download, DownloadOff, DownloadOn, DownloadPackage,
    Edit,
    FamilyShare, FamilyShareCancel, FileRating, FileTags, FileTree, Folder,
    Hidden, Info,
    Label, Leftbar, Link, ListMode, Lock, LogOut, LongtimeLink,
    Manage, More, Move, MoveTo,
    No, NotStarted, Notification,
    OpenFile,
    Pause, Pencil, Play, PowerOff, Privacy,
    QuickAccess, QuickAccessCancel,
    Receive, RecentUpload, Recently,
    Report, Recovery,
    Refresh, Remarks, Rename,
    Search, Select, SequenceNumber, Setting, Share, Sort, Speed, Star, StarCancel,
    StatusErrorLine, StatusInfoLine, StatusOffLine, StatusSuccessLine, StatusWaitLine, StatusWarningLine,
    ThumbnailMode, Time, TopList, TopListCancel, Transmission,
    UploadCloud, UserAllow,
    Video,
    Vip,
    Woting,
    Close, GridMode,
    OrginalImage,
    Police,
    SkipIntro, SkipSilence,
    StarOff, Window,
    ZoomIn, ZoomOut,

    /// <summary>
    /// Blank lines do not restart numbering; Book simply follows ZoomOut.
    /// </summary>
    Book,
    BookmarkAdd,

    BookmarkCancel,
    BookmarkList,
    DoubleColumn,
    Font,
    Fullscreen,
    HideMode,
    HideModeOff,
    HighBrightness,
    Loudspeaker,
    LowBrightness,
    Note,
    PenUnderline,
    ReadAuto,
    SingleColumn,
    SmallWindow,
    SmoothScrolling,
    Sort1,
    Sort2,
    Underline,
    User,
    VerticalScrolling,

    /// <summary>
    /// Twelve column-layout icons, each name spelling out its column count and split.
    /// </summary>
    ColumnOneColumn,
    ColumnTwoColumnsLeftOneRightOne,
    ColumnTwoColumnsTopOneBottomOne,
    ColumnFourColumns,
    ColumnThreeColumnsLeftOneRightTwo,
    ColumnThreeColumnsLeftTwoRightOne,
    ColumnThreeColumnsTopOneBottomTwo,
    ColumnThreeColumnsTopTwoBottomOne,
    ColumnThreeColumnsVertical,
    ColumnThreeColumnsHorizontal,
    ColumnFourColumnsHorizontal,
    ColumnFourColumnsVertical,

    /// <summary>
    /// Final mixed block; the trailing comma after Warning adds no member.
    /// </summary>
    Visible, Viewing,
    Bookmark, BookmarkFilled, BookmarkSolid, ChevronDown, ChevronRight, CsvUpload, Fastlink, FileText,
    HomeShortcut, PinFilled, PinOff, PinOutline, PinSolid, RuleWarning, SortAsc, SortDesc, SquiggleArrowLeft,
    StarFilled, StarOutline, StarSolid, VideoPlayerThreeDot, Warning,
}
