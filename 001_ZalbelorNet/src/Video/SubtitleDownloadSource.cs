namespace Zalbelor.Net.Video;

/// <summary>A subtitle track to download, found again in its video's subtitle list.</summary>
public sealed record SubtitleDownloadSource(string VideoPickCode, SubtitleTrack Track)
{
    /// <summary>Task id: the video's pick code and the track's row id.</summary>
    public string TaskId => "subtitle:" + VideoPickCode + ":" + Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(Track.RowId)))[..12];
}
