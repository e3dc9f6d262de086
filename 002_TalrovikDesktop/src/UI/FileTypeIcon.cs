/*
 * Maps a file-list item to an icon name. IconNameForItem checks in priority order: a multi-item
 * selection, then folders, then a video definition code, and only then the extension. For a
 * folder, the shared flag decides first, then a table of exact folder names. IconName resolves the
 * extension through a set of direct names, an alias table and category sets, and finally falls
 * back to "unknow". ExtOf produces the lowercase extension that IconName expects. All tables are
 * static and are only read after initialisation.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrovik.Desktop.UI;

public static class FileTypeIcon
{
    public const string MultiFileIconName = "multiple_files";
    public const string DefaultFolderIconName = "folder";
    public const string DefaultIconName = "unknow";

    /// <summary>
    /// Because the checks run in this order, a multi-file item that is also a folder gets the
    /// multi-file icon. A definition code known to ResolutionIconName beats the extension:
    /// videoDefinition 4 yields "p1080" even for "clip.mkv", while null or 7 falls through to the
    /// extension lookup.
    /// </summary>
    public static string IconNameForItem(bool isMultiFile, bool isFolder, bool isShared, string? folderName, int? videoDefinition, string ext)
    {
        if (isMultiFile)
        {
            return MultiFileIconName;
        }

        if (isFolder)
        {
            return FolderIconName(isShared, folderName);
        }

        return ResolutionIconName(videoDefinition) ?? IconName(false, ext);
    }

    /// <summary>
    /// Sharing wins over the name, so a shared folder listed in SystemFolderIcons still gets the
    /// family-share icon. The lookup uses the dictionary's default case-sensitive comparer, so only
    /// exact names match. A null name gets the plain folder icon.
    /// </summary>
    public static string FolderIconName(bool isShared, string? name)
    {
        if (isShared)
        {
            return "folder_familyshare";
        }

        return name is not null && SystemFolderIcons.TryGetValue(name, out var icon)
            ? icon
            : DefaultFolderIconName;
    }

    /// <summary>
    /// Returns null for null and for every unlisted code, so IconNameForItem can fall back to the
    /// extension with ??.
    /// </summary>
    public static string? ResolutionIconName(int? vdi)
    {
        return vdi switch
        {
            1 => "standard",
            2 => "high",
            3 => "ultra",
            4 => "p1080",
            5 => "k4",
            100 => "original",
            _ => null,
        };
    }

    /// <summary>
    /// Takes the text after the last dot, lowercased. "Clip.Final.MP4" gives "mp4" and ".bashrc"
    /// gives "bashrc". "notes.", "README", null and empty input all give an empty string.
    /// </summary>
    public static string ExtOf(string? name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return string.Empty;
        }

        var dot = name.LastIndexOf('.');
        return dot >= 0 && dot < name.Length - 1 ? name[(dot + 1)..].ToLowerInvariant() : string.Empty;
    }

    /// <summary>
    /// The folder branch skips the system-name table that FolderIconName uses. ext must be non-null
    /// because it is lowercased directly. The first hit wins: "flac" is its own icon, "zip" becomes
    /// "rar" by alias, "opus" becomes "other_audio", "toml" becomes "other_code", and an empty or
    /// unknown extension returns DefaultIconName.
    /// </summary>
    public static string IconName(bool isFolder, string ext)
    {
        if (isFolder)
        {
            return DefaultFolderIconName;
        }

        // Lowercasing here also covers raw extensions such as "PNG" that did not pass through
        // ExtOf.
        var key = ext.ToLowerInvariant();
        if (DirectIcons.Contains(key))
        {
            return key;
        }

        if (IconAliases.TryGetValue(key, out var aliased))
        {
            return aliased;
        }

        if (AudioExts.Contains(key))
        {
            return "other_audio";
        }

        if (VideoExts.Contains(key))
        {
            return "other_video";
        }

        if (ImageExts.Contains(key))
        {
            return "other_image";
        }

        if (BookExts.Contains(key))
        {
            return "epub";
        }

        if (CodeExts.Contains(key))
        {
            return "other_code";
        }

        if (InstallExts.Contains(key))
        {
            return DefaultIconName;
        }

        return DefaultIconName;
    }

    private static readonly Dictionary<string, string> SystemFolderIcons = new()
    {
        ["云下载"] = "folder_offline",
        ["最近接收"] = "folder_receive",
        ["手机相册"] = "folder_photo",
        ["相册"] = "folder_photo",
        ["我的相册"] = "folder_photo",
        ["手机备份"] = "folder_backup",
        ["文件夹备份"] = "folder_backup",
        ["电脑备份"] = "folder_backup",
        ["微信文件"] = "folder_backup",
        ["云收藏"] = "folder_collect",
        ["我的收藏"] = "folder_collect",
        ["家庭共享"] = "folder_familyshare",
    };

    /// <summary>
    /// Extensions whose own name is also an icon name, so IconName returns the key itself.
    /// </summary>
    private static readonly HashSet<string> DirectIcons =
    [
        "aac","aif","aiff","amr","ape","au","awb","caf","cda","dsf","dts","flac","it","m4a","mid","midi","mp1",
        "mp2","mp3","mpa","mpc","ogg","ra","ram","rmi","s3m","snd","stm","tak","tta","voc","vqf","wav","wma",
        "xm","aep","asf","avi","divx","dv","dvix","f4v","flc","fli","flv","gp3","m2ts","m4v","mkv","mod","mov",
        "mp4","mpe","mpeg","mpg","mpg4","mts","qt","rm","rmvb","ts","vob","webm","wmv","wmx","wvx","ai","bmp",
        "cdr","dds","emf","gif","heic","jpeg","jpg","png","ppm","psb","psd","raw","svg","tif","tiff","webp",
        "cad","dwg","vsd","doc","docx","md","odt","pages","pdf","rtf","txt","wps","wri","csv","et","mdb",
        "numbers","ods","pxl","ttbl","xlam","xls","xlsb","xlsx","xltm","dps","keynote","odp","pot","ppa","pps",
        "ppsx","ppt","ttpl","chm","epub","umd","bt","dmg","img","iso","mac","mdf","rar","apk","crx","deb","exe",
        "ipa","jar","msi","pkg","sis","ass","cue","idx","lrc","srt","ssa","sub","m3u","m3u8","fla","rp",
        "sketch","xd","oplx","xmind","bat","htm","html","ini","json","reg","mpp","dat",
    ];

    /// <summary>
    /// Extensions that borrow another icon. DirectIcons is checked first, so an alias only takes
    /// effect for keys missing there.
    /// </summary>
    private static readonly Dictionary<string, string> IconAliases = new()
    {
        ["livp"] = "heic",
        ["sup"] = "sub",
        ["zip"] = "rar", ["7z"] = "rar", ["tar"] = "rar", ["gz"] = "rar", ["tgz"] = "rar",
        ["bz2"] = "rar", ["xz"] = "rar", ["z"] = "rar", ["cab"] = "rar", ["rar5"] = "rar",
        ["pptx"] = "ppt", ["ppsm"] = "pps", ["potx"] = "pot",
        ["xlsm"] = "xlsx", ["xlt"] = "xls", ["xltx"] = "xltm",
        ["docm"] = "docx", ["dotx"] = "docx", ["dot"] = "doc",
        ["azw3"] = "epub", ["cbr"] = "epub", ["cbz"] = "epub", ["mobi"] = "epub", ["azw"] = "epub",
        ["fb2"] = "epub", ["lit"] = "epub", ["prc"] = "epub", ["pdb"] = "epub",
        ["key"] = "keynote",
        ["jpe"] = "jpeg", ["3gp"] = "gp3", ["3gpp"] = "gp3",
        ["xml"] = "other_code", ["yml"] = "other_code", ["yaml"] = "other_code", ["js"] = "other_code",
        ["ts2"] = "other_code", ["css"] = "other_code", ["py"] = "other_code", ["java"] = "other_code",
        ["c"] = "other_code", ["cpp"] = "other_code", ["h"] = "other_code", ["go"] = "other_code",
        ["rb"] = "other_code", ["php"] = "other_code", ["sh"] = "other_code", ["swift"] = "other_code",
        ["kt"] = "other_code", ["rs"] = "other_code", ["conf"] = "other_code", ["cfg"] = "other_code",
        ["log"] = "other_code",
    };

    /// <summary>
    /// Category sets, consulted only after DirectIcons and IconAliases miss; each maps a whole
    /// family to one generic icon.
    /// </summary>
    private static readonly HashSet<string> AudioExts = ["wav", "flac", "m4b", "opus", "mka"];
    private static readonly HashSet<string> VideoExts = ["3g2", "ogv", "mxf", "vp9", "rec", "swf"];
    private static readonly HashSet<string> ImageExts = ["ico", "dng", "jfif", "avif", "exr", "tga", "pcx"];
    private static readonly HashSet<string> BookExts = ["azw", "fb2", "lit", "prc", "pdb"];
    private static readonly HashSet<string> CodeExts = ["m", "scss", "less", "vue", "jsx", "tsx", "toml"];
    private static readonly HashSet<string> InstallExts = ["rpm", "appimage", "snap", "xapk", "vsix"];
}
