/*
 * Maps a file entry to the preview category the viewer uses, by its lowercased extension and, for
 * extensions outside every list, by whether the entry reports a positive play duration. Folders
 * never get a preview. The preview view model uses the result to choose how to load the file and
 * which size limit applies.
 */
using System;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Preview;

public static class PreviewKindClassifier
{
    public static PreviewKind Of(FileItem item)
    {
        // A null item throws ArgumentNullException, but Ext is dereferenced without a check, so a
        // null extension would throw NullReferenceException here.
        ArgumentNullException.ThrowIfNull(item, "item");
        if (item.IsFolder)
        {
            return PreviewKind.Unsupported;
        }
        // Lowercasing first lets "JPG" and "jpg" match the same case; for example Ext "MKV"
        // becomes "mkv" and classifies as Video.
        switch (item.Ext.ToLowerInvariant())
        {
            case "jpg":
            case "jpeg":
            case "png":
            case "gif":
            case "bmp":
            case "webp":
            case "heic":
            case "tif":
            case "tiff":
            case "svg":
            case "livp":
                return PreviewKind.Image;
            case "ico":
            case "heif":
                // These two extensions are judged by duration rather than by name: a null or zero
                // PlayDuration becomes 0 through GetValueOrDefault and yields Unsupported, while
                // any positive value yields Video.
                if (item.PlayDuration.GetValueOrDefault() <= 0)
                {
                    return PreviewKind.Unsupported;
                }
                return PreviewKind.Video;
            case "mp4":
            case "mov":
            case "m4v":
            case "mkv":
            case "avi":
            case "wmv":
            case "flv":
            case "ts":
            case "webm":
            case "rmvb":
            case "iso":
            case "asf":
            case "rm":
            case "mpg":
            case "mpeg":
            case "mpe":
            case "3gp":
            case "vob":
            case "m2ts":
            case "mts":
            case "f4v":
            case "ogv":
            case "divx":
                return PreviewKind.Video;
            case "mp3":
            case "wav":
            case "flac":
            case "m4a":
            case "m4b":
            case "aac":
            case "ogg":
            case "oga":
            case "opus":
            case "ape":
            case "wma":
            case "aiff":
            case "aif":
            case "aifc":
            case "caf":
            case "dsf":
            case "dff":
            case "dsd":
            case "ac3":
            case "dts":
            case "tak":
            case "tta":
            case "wv":
            case "mka":
            case "mpc":
            case "ra":
            case "amr":
            case "w64":
            case "mp2":
            case "spx":
            case "3ga":
                return PreviewKind.Audio;
            case "pdf":
                return PreviewKind.Pdf;
            case "epub":
            case "fb2":
            case "fbz":
            case "mobi":
            case "azw":
            case "azw3":
            case "prc":
            case "pdb":
            case "cbz":
                return PreviewKind.Book;
            case "txt":
            case "md":
            case "log":
            case "json":
            case "xml":
            case "csv":
            case "swift":
            case "py":
            case "js":
            case "html":
            case "css":
            case "sh":
            case "yml":
            case "yaml":
            case "ini":
            case "conf":
                return PreviewKind.Text;
            // Unlisted extensions use the same duration test, so an unknown "xyz" file with
            // PlayDuration 90 is treated as Video, and one with null or 0 is Unsupported.
            default:
                if (item.PlayDuration.GetValueOrDefault() <= 0)
                {
                    return PreviewKind.Unsupported;
                }
                return PreviewKind.Video;
        }
    }
}
