namespace Talrovik.Desktop.Features.Cloud;

/// <summary>Text helpers for cloud tasks and the files inside a torrent.</summary>
internal static class CloudTaskPresentation
{
    /// <summary>The extension of the path's last part, without the dot ("a/b.MKV" → "MKV"); empty when it has none.</summary>
    public static string PathExtension(string path)
    {
        var name = path[(path.LastIndexOfAny(['/', '\\']) + 1)..];
        var dot = name.LastIndexOf('.');
        return dot < 0 ? "" : name[(dot + 1)..];
    }
}
