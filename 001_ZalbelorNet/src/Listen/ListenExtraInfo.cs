/*
 * Immutable record holding four optional descriptive strings for listen content; IsEmpty tells
 * whether any of them carries a value.
 */
namespace Zalbelor.Net.Listen;

public sealed record ListenExtraInfo
{
    public string Version { get; init; }

    /// <summary>声音风格</summary>
    public string Timbre { get; init; }

    public string Track { get; init; }

    /// <summary>场景音效</summary>
    public string Scene { get; init; }

    /// <summary>
    /// Arguments are stored as given without null checks, so any property may be null, and IsEmpty
    /// treats null like empty.
    /// </summary>
    public ListenExtraInfo(string Version, string Timbre, string Track, string Scene)
    {
        this.Version = Version;
        this.Timbre = Timbre;
        this.Track = Track;
        this.Scene = Scene;
    }

    /// <summary>四个字段是否都为空</summary>
    public bool IsEmpty
        => string.IsNullOrEmpty(Version)
           && string.IsNullOrEmpty(Timbre)
           && string.IsNullOrEmpty(Track)
           && string.IsNullOrEmpty(Scene);
}
