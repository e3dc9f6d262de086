/*
 * Holds the asset path strings for the player icons, grouped into Audio, Shared and Video nested
 * classes so callers write paths such as PlayerIconAsset.Audio.Next. Each path is a
 * slash-separated location under either a Client or a Win root and has no file extension. Every
 * member is an internal const, so the strings are fixed at compile time and no instance is ever
 * created.
 */
namespace Talrovik.Desktop.Features.Player;

/// <summary>Asset paths of the player icons.</summary>
internal static class PlayerIconAsset
{
    /// <summary>
    /// Icons for the audio player: transport controls, repeat and shuffle modes, volume, lyrics,
    /// playlist and list actions.
    /// </summary>
    internal static class Audio
    {
        internal const string AlbumCover = "Client/players/audio_player/audio_album_cover";
        internal const string Speed = "Win/audo_player/beishu";
        /// <summary>
        /// RepeatOne and RepeatOneLoop point at two separate images for single-track repeat, and
        /// the code that reads them decides which to show.
        /// </summary>
        internal const string RepeatOne = "Client/players/audio_player/audio_music_single_cycle";
        internal const string RepeatOneLoop = "Client/players/audio_player/audio_music_single_cycle_greya";
        internal const string ListPlay = "Client/players/audio_player/audio_music_list_select";
        internal const string Folder = "Win/audo_player/folder";
        internal const string Lyrics = "Client/players/audio_player/audio_music_lyric";
        internal const string Playlist = "Client/players/audio_player/audio_music_list";
        internal const string Mute = "Client/players/audio_player/audio_volume_mute";
        internal const string TempPlaylist = "Win/audo_player/linshitingdan";
        /// <summary>
        /// PlayCircle pairs with PauseCircle, and PlayPadded pairs with PausePadded; a play/pause
        /// toggle that swaps within one pair stays in the same image family.
        /// </summary>
        internal const string PlayCircle = "Client/players/audio_player/audio_player_play";
        internal const string PlayPadded = "Client/players/audio_player/audio_player_play_padded";
        internal const string Recent = "Win/audo_player/recent";
        internal const string Delete = "Win/audo_player/shanchu";
        /// <summary>
        /// Star and StarFilled are the two star states under Client, while StarOutlineAlt points at
        /// a separate image under the Win root.
        /// </summary>
        internal const string Star = "Client/players/audio_player/music_star";
        internal const string StarFilled = "Client/players/audio_player/music_starred";
        internal const string PauseCircle = "Client/players/audio_player/audio_player_pause";
        internal const string PausePadded = "Client/players/audio_player/audio_player_pause_padded";
        internal const string Stop = "Client/players/audio_player/audio_player_stop";
        /// <summary>
        /// Shuffle and ShuffleLoop are distinct images, matching the separate shuffle-once and
        /// shuffle-loop modes of AudioPlayMode.
        /// </summary>
        internal const string Shuffle = "Client/players/audio_player/audio_music_random";
        internal const string ShuffleLoop = "Client/players/audio_player/audio_music_random_loop";
        internal const string AddTo = "Win/audo_player/tianjiadao";
        internal const string AddFile = "Win/audo_player/tianjiawenjian";
        internal const string SkipSilence = "Win/audo_player/tiaoguojingyin";
        /// <summary>
        /// Woting is taken from Client/public, outside the audio player folders.
        /// </summary>
        internal const string Woting = "Client/public/woting";
        internal const string Download = "Win/audo_player/xiazai";
        internal const string StarOutlineAlt = "Win/audo_player/xingbiao";
        internal const string RepeatAll = "Client/players/audio_player/audio_music_list_loop";
        internal const string Volume = "Client/players/audio_player/audio_volume";
        internal const string NowPlaying = "Client/players/audio_player/audio_music_list_play";
        /// <summary>
        /// NoContent is the image for an empty list state.
        /// </summary>
        internal const string NoContent = "Client/players/audio_player/no_content";
        internal const string Previous = "Client/players/audio_player/audio_music_previous";
        internal const string Next = "Client/players/audio_player/audio_music_next";
        internal const string Backward = "Client/players/audio_player/music_backward";
        internal const string Forward = "Client/players/audio_player/music_forward";
        internal const string ListNote = "Client/players/audio_player/audio_music_list_note";
    }

    /// <summary>
    /// Window control icons kept apart from the Audio and Video groups; all three paths sit under
    /// Client/public.
    /// </summary>
    internal static class Shared
    {
        internal const string Close = "Client/public/close";
        internal const string Minimize = "Client/public/small_window";
        internal const string Restore = "Client/public/pip_exit";
    }

    /// <summary>
    /// Icons for the video player: transport, full screen, capture, drawer, star, volume,
    /// subtitles, playlist and Danmu.
    /// </summary>
    internal static class Video
    {
        /// <summary>
        /// Play and Pause live under Client/players/video_player, while PlayBadge and PauseBadge
        /// further down are separate images under Win/video_player.
        /// </summary>
        internal const string Play = "Client/players/video_player/video_play";
        internal const string Pause = "Client/players/video_player/video_pause";
        internal const string Next = "Client/players/video_player/video_next";
        internal const string Previous = "Client/players/video_player/video_previous";
        internal const string Screenshot = "Win/video_player/cut";
        /// <summary>
        /// FullScreen and ExitFullScreen form the enter and leave pair for one toggle.
        /// </summary>
        internal const string FullScreen = "Client/players/video_player/video_full_screen";
        internal const string ExitFullScreen = "Client/players/video_player/video_zoom_out";
        internal const string RecordGif = "Win/video_player/gif";
        internal const string Home = "Win/video_player/home";
        internal const string Loading = "Win/video_player/loading_b";
        internal const string PlayBadge = "Win/video_player/play_b";
        internal const string PauseBadge = "Win/video_player/pause_b";
        internal const string Recently = "Win/video_player/recently";
        internal const string Share = "Client/public/share";
        internal const string Setting = "Win/video_player/shezhi";
        /// <summary>
        /// DrawerCollapse and DrawerExpand are the two states of one drawer toggle.
        /// </summary>
        internal const string DrawerCollapse = "Win/video_player/shouqi";
        internal const string DrawerExpand = "Win/video_player/zhankai";
        /// <summary>
        /// These Star and StarFilled resolve to Client/public paths, not to the audio group's
        /// strings, so changing one group leaves the other untouched.
        /// </summary>
        internal const string Star = "Client/public/star";
        internal const string StarFilled = "Client/public/star_cancel";
        /// <summary>
        /// Volume sits under the Client root and VolumeMuted under the Win root, so the two states
        /// come from different folders.
        /// </summary>
        internal const string Volume = "Client/players/video_player/volume";
        internal const string VolumeMuted = "Win/video_player/yinliang_jy";
        /// <summary>
        /// Captions, SubtitleOff and Subtitle cover the subtitle button states, and the entries
        /// after them up to SubtitleDevice all come from Client/public.
        /// </summary>
        internal const string Captions = "Client/players/video_player/video_captions";
        internal const string SubtitleOff = "Client/players/video_player/video_subtitle_off";
        internal const string Subtitle = "Client/players/video_player/video_subtitle";
        internal const string SubtitleFile = "Client/public/file";
        internal const string SubtitleSync = "Client/public/auto_time";
        internal const string SubtitleAdd = "Client/public/add_circle";
        internal const string SubtitleStorage = "Client/public/storage_disk";
        internal const string SubtitleDevice = "Client/public/device";
        internal const string Playlist = "Client/players/video_player/video_play_list";
        /// <summary>
        /// Danmu and DanmuOff are the on and off images of one toggle.
        /// </summary>
        internal const string Danmu = "Client/players/video_player/video_danmu";
        internal const string DanmuOff = "Client/players/video_player/video_danmu_off";
    }
}
