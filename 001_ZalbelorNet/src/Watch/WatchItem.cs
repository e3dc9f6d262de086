using System.Text.RegularExpressions;
using Zalbelor.Net.Files;

namespace Zalbelor.Net.Watch;

/// <summary>
/// A recent 115 播放记录 (watch history entry) for an audio track.
///
/// The same history list can carry real audio plays as well as promotional
/// entries that have no play target. <see cref="IsPlayableFile"/> separates
/// the real audio plays from the rest.
/// </summary>
/// <param name="Id">Entry id.</param>
/// <param name="MultimediaId">Multimedia id.</param>
/// <param name="Title">Service-side title; often the file name itself (including its extension).</param>
/// <param name="FileName">Actual file name on 115 — the best display title.</param>
/// <param name="Cover">Cover value as sent by the service.</param>
/// <param name="CoverUrl">Thumbnail URL.</param>
/// <param name="Duration">Media length in seconds. Zero/negative → unknown.</param>
/// <param name="FilesCount">Number of files in the entry.</param>
/// <param name="FileId">Id identifying the file. Pairs with <see cref="PickCode"/>.</param>
/// <param name="PickCode">115's player id for the file.</param>
/// <param name="Sha1">Hex SHA1 of the file bytes.</param>
/// <param name="FileSize">Size in bytes.</param>
/// <param name="CreatedTime">File's 115 creation time.</param>
/// <param name="WatchedTime">When this row was (last) played.</param>
/// <param name="IsMark">Mark flag.</param>
public sealed record WatchItem(
    int Id,
    int MultimediaId,
    string Title,
    string FileName,
    string Cover,
    Uri CoverUrl,
    long? Duration,
    int? FilesCount,
    string FileId,
    string PickCode,
    string Sha1,
    long? FileSize,
    DateTime? CreatedTime,
    DateTime? WatchedTime,
    bool IsMark) {

    /// <summary>
    /// The best display title: <see cref="FileName"/> when present, else
    /// <see cref="Title"/>, with whitespace runs collapsed to a single space.
    /// </summary>
    public string DisplayTitle {
        get {
            var raw = !string.IsNullOrEmpty(FileName) ? FileName : Title;
            // Trim runs after the collapse so runs at either end don't leave a single space, e.g.
            // "  a\t\tb " becomes "a b".
            return WhitespaceRun.Replace(raw, " ").Trim();
        }
    }

    /// <summary>
    /// Best-effort artist, taken as the text before the first <c>" - "</c> in
    /// <see cref="DisplayTitle"/> (e.g. <c>"王菲 - 天空之城.MP3"</c> → <c>"王菲"</c>);
    /// null when no clean "artist - title" split is present.
    /// </summary>
    public string? Artist {
        get {
            var title = DisplayTitle;
            // The ordinal search splits only on the first spaced hyphen, so "A - B - C" gives "A",
            // and "Jay-Z.mp3" gives null.
            var idx = title.IndexOf(" - ", StringComparison.Ordinal);
            if (idx < 0) return null;
            var a = title[..idx].Trim();
            return a.Length > 0 ? a : null;
        }
    }

    /// <summary>
    /// <see cref="Duration"/> rendered as <c>mm:ss</c> (or <c>h:mm:ss</c> past
    /// an hour); null when duration is missing or zero/negative.
    /// </summary>
    public string? DurationText => FormatDuration(Duration);

    internal static string? FormatDuration(long? duration) {
        // The "not > 0" pattern turns away null as well as zero and negative values.
        if (duration is not > 0) return null;
        var secs = duration.Value;
        var h = secs / 3600;
        // Worked example: 3725 seconds gives h=1, m=2, s=5, so "1:02:05", while 125 seconds gives
        // "02:05".
        var m = secs % 3600 / 60;
        var s = secs % 60;

        if (h <= 0) {
            return $"{m:D2}:{s:D2}";
        }
        return $"{h}:{m:D2}:{s:D2}";
    }

    /// <summary>
    /// <see langword="true"/> for real playable audio rows (non-empty
    /// <see cref="PickCode"/> and <see cref="FileId"/>); false for the
    /// promotional entries that have no play target.
    /// </summary>
    public bool IsPlayableFile => !string.IsNullOrEmpty(PickCode) && !string.IsNullOrEmpty(FileId);

    /// <summary>
    /// <see cref="FileItem"/> shaped for use wherever a file list entry
    /// works, carrying the <see cref="PickCode"/> the player needs.
    /// Returns <see langword="null"/> for <see cref="IsPlayableFile"/>-false
    /// rows.
    ///
    /// <para>
    /// Uses <see cref="FileId"/> as the item id (not <see cref="PickCode"/>).
    /// <see cref="FileItem.Ext"/> is derived from the extension of
    /// <see cref="DisplayTitle"/>; thumb/duration come from this row's own fields.
    /// </para>
    /// </summary>
    public FileItem? AsFileItem {
        get {
            // IsPlayableFile already rules out null or empty values; the patterns only bind them
            // as non-nullable locals for the initializer below.
            if (!IsPlayableFile || FileId is not { } id || PickCode is not { } pc) return null;
            var name = DisplayTitle;
            var ext = DeriveExt(name);
            // The history row has no parent folder, so ParentId is empty. An unknown size becomes
            // 0.
            return new FileItem {
                Id = id,
                ParentId = "",
                Name = name,
                IsFolder = false,
                Size = FileSize ?? 0,
                ModifiedTime = CreatedTime,
                Ext = ext,
                Sha1 = Sha1,
                PickCode = pc,
                IsStarred = false,
                ThumbUrl = CoverUrl,
                PlayDuration = Duration is { } d ? (int)d : null,
            };
        }
    }

    /// <summary>
    /// Extension of <paramref name="name"/> without the leading dot, or empty
    /// when there is no usable extension (no dot, a leading-dot name like
    /// <c>.gitignore</c>, or a trailing dot).
    /// </summary>
    internal static string DeriveExt(string name) {
        var dot = name.LastIndexOf('.');
        // "dot <= 0" covers both no dot (-1) and a leading dot (0). Case is kept, so "天空之城.MP3"
        // gives "MP3", and "a." gives "".
        return dot <= 0 || dot == name.Length - 1 ? "" : name[(dot + 1)..];
    }

    /// <summary>
    /// In .NET, \s matches Unicode whitespace, so tabs, newlines and full-width spaces also
    /// collapse. One compiled instance is shared by all rows.
    /// </summary>
    private static readonly Regex WhitespaceRun = new(@"\s+", RegexOptions.Compiled);
}
