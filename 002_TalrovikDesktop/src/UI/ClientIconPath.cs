/*
 * Builds icon resource paths as string constants, grouped into nested static classes by area. Each
 * nested class joins a private Root prefix, which ends in a slash, to a file name, so Editor.Undo
 * is "Client/editor/undo". Every part is const, so the join happens at compile time, and no file
 * extension is added. Roots stay private, so callers only see finished paths.
 */
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.UI;

public static class ClientIconPath
{
    /// <summary>
    /// Editor toolbar icons; OrderedList points at the file named list, not ordered_list.
    /// </summary>
    public static class Editor
    {
        private const string Root = "Client/editor/";
        public const string Undo = Root + "undo";
        public const string Redo = Root + "redo";
        public const string Bold = Root + "bold";
        public const string Italic = Root + "italic";
        public const string Underline = Root + "underline";
        public const string Strikethrough = Root + "strikethrough";
        public const string Font = Root + "font";
        public const string PaintBucket = Root + "paint_bucket";
        public const string UnorderedList = Root + "unordered_list";
        public const string OrderedList = Root + "list";
        public const string Link = Root + "link";
        public const string ClearFormatting = Root + "clear_formatting";
    }

    /// <summary>
    /// Each file name repeats the file_filter_ prefix, so All becomes
    /// "Client/file_filters/file_filter_all".
    /// </summary>
    public static class FileFilters
    {
        private const string Root = "Client/file_filters/";
        public const string All = Root + "file_filter_all";
        public const string App = Root + "file_filter_app";
        public const string Audio = Root + "file_filter_audio";
        public const string Az = Root + "file_filter_az";
        public const string Big = Root + "file_filter_big";
        public const string Book = Root + "file_filter_book";
        public const string Doc = Root + "file_filter_doc";
        public const string New = Root + "file_filter_new";
        public const string Old = Root + "file_filter_old";
        public const string Other = Root + "file_filter_other";
        public const string Photo = Root + "file_filter_photo";
        public const string Small = Root + "file_filter_small";
        public const string Video = Root + "file_filter_video";
        public const string Za = Root + "file_filter_za";
        public const string Zip = Root + "file_filter_zip";
    }

    /// <summary>
    /// LinkDetail's file name has no my_watch_ prefix, unlike the other three.
    /// </summary>
    public static class MyWatch
    {
        private const string Root = "Client/my_watch/";
        public const string LinkDetail = Root + "link_detail";
        public const string AddVideo = Root + "my_watch_add_video";
        public const string CreateCollection = Root + "my_watch_create_collection";
        public const string Uncollect = Root + "my_watch_uncollect";
    }

    /// <summary>
    /// Holds one path, add_woting under Client/my_listen/.
    /// </summary>
    public static class MyListen
    {
        private const string Root = "Client/my_listen/";
        public const string AddWoting = Root + "add_woting";
    }

    /// <summary>
    /// Root is two folders deep, so Logo48 resolves to "Client/logo_icon/win/logo_48".
    /// </summary>
    public static class WindowsLogo
    {
        private const string Root = "Client/logo_icon/win/";
        public const string Logo32 = Root + "logo_32";
        public const string Logo48 = Root + "logo_48";
        public const string Logo64 = Root + "logo_64";
        public const string Logo128 = Root + "logo_128";
    }

    /// <summary>
    /// Platform marks as lowercase names, such as "Client/platform/qq".
    /// </summary>
    public static class Platform
    {
        private const string Root = "Client/platform/";
        public const string WeChat = Root + "wechat";
        public const string Alipay = Root + "alipay";
        public const string Qq = Root + "qq";
    }

    /// <summary>
    /// SingleCycleGray's file name ends in greya, so the member name and file name differ.
    /// </summary>
    public static class AudioPlayer
    {
        private const string Root = "Client/players/audio_player/";
        public const string ListNote = Root + "audio_music_list_note";
        public const string Pause = Root + "audio_player_pause";
        public const string Play = Root + "audio_player_play";
        public const string Stop = Root + "audio_player_stop";
        public const string SingleCycleGray = Root + "audio_music_single_cycle_greya";
    }
}
