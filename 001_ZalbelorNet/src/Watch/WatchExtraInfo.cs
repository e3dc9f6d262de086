/*
 * Holds four optional extra video attributes; IsEmpty is true only when each one is null or empty.
 */
namespace Zalbelor.Net.Watch;

/// <summary>视频附加信息：版本、音色、音轨、场景。字段均为字符串（空串即无）。</summary>
public sealed record WatchExtraInfo(string Version, string Timbre, string Track, string Scene)
{
    public bool IsEmpty => string.IsNullOrEmpty(Version) && string.IsNullOrEmpty(Timbre) && string.IsNullOrEmpty(Track) && string.IsNullOrEmpty(Scene);
}
