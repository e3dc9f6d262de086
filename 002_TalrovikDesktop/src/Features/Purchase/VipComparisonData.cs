/*
 * Holds a fixed membership comparison table, with tiers as columns and services as rows. Columns
 * lists the tiers from left to right, and each Row carries one Cell per column, matched by
 * position rather than by Id. Rows is built from the private shorthands below. Rep and spread
 * elements fill runs of identical cells, and Cells is used where the values vary. Every row as
 * written has exactly 11 cells to match the 11 columns. Nothing checks this, so adding, removing
 * or reordering a column means editing every row.
 */
using System.Collections.Generic;
using System.Linq;

namespace Talrovik.Desktop.Features.Purchase;

/// <summary>会员功能对比数据。</summary>
public static class VipComparisonData
{
    /// <summary>
    /// The order here is the cell index used by every row. Only the fifth entry, at index 4, has
    /// Highlight set. The Id strings are kept as opaque values.
    /// </summary>
    public static readonly IReadOnlyList<Column> Columns =
    [
        new("24072401", "长期VIP(至尊版)", false),
        new("24072402", "长期VIP(超级版)", false),
        new("25071101", "长期VIP(特级版)", false),
        new("25071102", "长期VIP(高级版)", false),
        new("26063001", "年费VIP(1年)", true),
        new("11", "连续包月", false),
        new("5", "月费VIP(1个月)", false),
        new("24051002", "半年VIP(6个月)", false),
        new("103", "体验VIP(7天)", false),
        new("101", "尝鲜VIP(1天)", false),
        new("0", "原石用户", false),
    ];

    /// <summary>
    /// An expression-bodied property, so each use returns the shared Cell.Yes instance rather than
    /// building a new cell.
    /// </summary>
    private static Cell Y => Cell.Yes;
    /// <summary>
    /// Like Y, this returns the shared Cell.No instance, so many positions in Rows may point at the
    /// same record.
    /// </summary>
    private static Cell N => Cell.No;
    /// <summary>
    /// Builds a plain text cell. Rows use it for quotas and limits that are not a simple yes or no.
    /// </summary>
    private static Cell T(string s) => Cell.T(s);
    /// <summary>
    /// Builds a supported cell whose Text holds a qualifying note. An example is the per-file limit
    /// on video and audio preview.
    /// </summary>
    private static Cell YN(string s) => Cell.YesNote(s);
    /// <summary>
    /// Returns count references to the same cell. A count of 0 yields an empty list, and a negative
    /// count makes Enumerable.Repeat throw. For example, [.. Rep(Y, 5), .. Rep(N, 6)] gives five
    /// supported cells followed by six unsupported ones, 11 in total.
    /// </summary>
    private static List<Cell> Rep(Cell cell, int count) => Enumerable.Repeat(cell, count).ToList();
    /// <summary>
    /// Returns the params array itself. It exists so rows with many different values read as one
    /// call.
    /// </summary>
    private static Cell[] Cells(params Cell[] cells) => cells;

    /// <summary>
    /// The field is declared after Columns and the helpers. The helpers only reach Cell's own
    /// statics, so they do not depend on Columns being set first. For example, "fast_download" uses
    /// Rep(Y, 10) for indexes 0 to 9 and one text cell for index 10, the tier with Id "0".
    /// </summary>
    public static readonly IReadOnlyList<Row> Rows =
    [
        new("space", "初始空间容量", "svc_initial_storage_capacity",
            Cells(T("5PB+15GB"), T("1PB+15GB"), T("15GB+115TB"), T("15GB"), T("15GB"), T("15GB"), T("15GB"), T("15GB"), T("15GB"), T("15GB"), T("15GB"))),
        new("fast_download", "高速传输", "svc_high_speed_transfer",
            [.. Rep(Y, 10), T("普通速度")]),
        new("upload_limit", "大文件上传", "svc_large_file_upload",
            [.. Rep(T("115GB"), 9), T("15GB"), T("5GB")]),
        new("offline_count", "云下载配额", "svc_cloud_download_quota",
            Cells(T("5000个/月"), T("3000个/月"), T("1500个/月"), T("2000个/月"), T("1500个/月"), T("200个/月"), T("200个/月"), T("200个/月"), T("70个"), T("15个"), N)),
        new("online_video", "在线预览视频", "svc_online_video_preview",
            [.. Rep(YN("(单个文件30GB且10小时以内)"), 10), N]),
        new("play_audio", "在线播放音频", "svc_online_audio_playback",
            [.. Rep(YN("(单个文件500MB以内)"), 10), YN("(单个文件50MB以内)")]),
        new("video_original_play", "播放原文件", "svc_play_original_file",
            [.. Rep(Y, 5), .. Rep(N, 6)]),
        new("offline_file_size", "云下载大小", "svc_cloud_download_size",
            [.. Rep(T("500GB/次 (需足够的存储空间)"), 5), .. Rep(T("115GB/次 (需足够的存储空间)"), 5), T("115GB/次 (配额需另外购买)")]),
        new("unzip", "在线云解压", "svc_online_cloud_extraction",
            [.. Rep(T("20GB内压缩包"), 8), .. Rep(N, 3)]),
        new("filecleanup", "文件清理", "svc_file_cleanup",
            [.. Rep(Y, 10), N]),
        new("share_count", "分享文件数上限", "svc_share_file_limit",
            [.. Rep(T("10万/次"), 5), .. Rep(T("1万/次"), 6)]),
        new("receive_count", "接收文件数上限", "svc_receive_file_limit",
            [.. Rep(T("10万/次"), 5), .. Rep(T("1万/次"), 5), T("500/次")]),
        new("shared_folder", "共享文件数上限", "svc_shared_file_limit",
            [.. Rep(T("10万/个"), 5), .. Rep(T("1万/个"), 5), N]),
        new("recycle_bin_expire", "回收站有效期", "svc_recycle_bin_retention_period",
            [.. Rep(T("30天"), 8), .. Rep(T("15天"), 3)]),
        new("online_editing", "新建/编辑文档", "svc_create_edit_document",
            [.. Rep(Y, 10), N]),
        new("4k_transcode", "视频4K超清转码", "svc_video_4k_ultra_hd_transcoding",
            [.. Rep(Y, 5), .. Rep(N, 6)]),
        new("video_speed", "视频5倍速", "svc_video_5x_speed",
            [.. Rep(Y, 10), N]),
        new("video_airplay", "视频投屏", "svc_video_cast",
            [.. Rep(Y, 10), N]),
        new("video_pip", "视频画中画", "svc_video_picture_in_picture",
            [.. Rep(Y, 10), N]),
        new("video_selection", "视频选集", "svc_video_playlist",
            [.. Rep(Y, 10), N]),
        new("video_sub_diy", "自定义字幕", "svc_custom_subtitles",
            [.. Rep(Y, 10), N]),
        new("video_record", "视频录制/截图", "svc_video_recording_screenshot",
            [.. Rep(Y, 10), N]),
        new("community_code", "村庄码", "svc_village_code",
            Cells(T("5个/年"), T("2个/年"), T("1个/年"), T("1个/年"), T("1个"), N, N, N, N, N, N)),
        new("jh_post", "发表江湖传说", "svc_post_legend",
            Cells(T("每日可发，每日限3条"), T("每日可发，每日限3条"), T("每日可发，每日限1条"), T("每日可发，每日限1条"), T("每日可发，每日限1条"), N, N, N, N, N, N)),
        new("jh_reply", "评论江湖传说", "svc_comment_legend",
            [.. Rep(T("不限"), 5), .. Rep(T("15条/天"), 5), N]),
        new("life_record", "时光记录", "svc_time_record",
            [.. Rep(Y, 8), .. Rep(N, 3)]),
        new("throw_bottle", "扔瓶子数量", "svc_throw_bottle_count",
            Cells(T("15次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("5次/天"), T("5次/天"), T("5次/天"), T("3次/天"), T("3次/天"), T("1次/天"))),
        new("get_bottle", "捡瓶子数量", "svc_pick_bottle_count",
            Cells(T("15次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("5次/天"), T("5次/天"), T("5次/天"), T("3次/天"), T("3次/天"), T("1次/天"))),
        new("send_wish", "发布许愿次数", "svc_publish_wish_count",
            Cells(T("15次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("5次/天"), T("5次/天"), T("5次/天"), T("3次/天"), T("3次/天"), T("1次/天"))),
        new("get_wish", "查看新愿望次数", "svc_view_new_wish_count",
            Cells(T("15次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("5次/天"), T("5次/天"), T("5次/天"), T("3次/天"), T("3次/天"), T("1次/天"))),
        new("help_wish", "每天助愿次数", "svc_daily_wish_help_count",
            Cells(T("15次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("9次/天"), T("5次/天"), T("5次/天"), T("5次/天"), T("3次/天"), T("3次/天"), T("1次/天"))),
        new("help_space", "答谢礼大小", "svc_thank_you_gift_size",
            Cells(T("5~115GB/次"), T("5~95GB/次"), T("5~75GB/次"), T("5~75GB/次"), T("5~75GB/次"), T("5~55GB/次"), T("5~55GB/次"), T("5~55GB/次"), T("5~25GB/次"), T("5~25GB/次"), T("5GB/次"))),
        new("vip_id", "尊贵身份标识", "svc_premium_identity_badge",
            [.. Rep(Y, 10), N]),
    ];

    /// <summary>
    /// Yes and No cells carry no Text, while Text and YesNote cells carry a string in Cell.Text.
    /// </summary>
    public enum CellKind
    {
        /// <summary>支持。</summary>
        Yes,

        /// <summary>不支持。</summary>
        No,

        /// <summary>文字单元格。</summary>
        Text,

        /// <summary>支持，附带补充说明文字。</summary>
        YesNote,
    }

    /// <summary>服务行中的一个单元格。</summary>
    public sealed record Cell(CellKind Kind, string? Text = null)
    {
        /// <summary>
        /// A single shared instance. Because Cell is a record, equality compares Kind and Text, not
        /// identity.
        /// </summary>
        public static readonly Cell Yes = new(CellKind.Yes);
        /// <summary>
        /// The shared unsupported cell, used by N throughout Rows.
        /// </summary>
        public static readonly Cell No = new(CellKind.No);
        /// <summary>
        /// Each call creates a new record. Two calls with the same text still compare equal under
        /// record equality.
        /// </summary>
        public static Cell T(string text) => new(CellKind.Text, text);
        /// <summary>
        /// The note is stored in Text, just as T stores its text, and only Kind tells the two
        /// apart.
        /// </summary>
        public static Cell YesNote(string note) => new(CellKind.YesNote, note);
    }

    /// <summary>对比表格列定义。</summary>
    public sealed record Column(string Id, string Name, bool Highlight);

    /// <summary>对比表格的一行：标识 + 服务名 + 图标 + 各列单元格。</summary>
    public sealed record Row(string Id, string Title, string Icon, IReadOnlyList<Cell> Cells);
}
