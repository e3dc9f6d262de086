namespace Zalbelor.Net.Video;

/// <summary>字幕来源（C# 侧标记）。</summary>
public enum SubtitleSource
{
    /// <summary>
    /// Unknown is the default value (0) for fields that are never set.
    /// </summary>
    Unknown,
    Online,     // 在线字幕（video_subtitle）
    External,   // 导入/搜索下载的本地字幕
    Statical,   // 伴生同名文件
    Builtin     // 内嵌轨
}
