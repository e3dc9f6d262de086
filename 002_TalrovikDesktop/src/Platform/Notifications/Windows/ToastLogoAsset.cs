/*
 * Copies the embedded logo to a file path once per process and returns that path, or null on
 * failure. EnsureExtracted guards the single attempt with a lock. ExtractCore skips the copy when
 * a file of the same length already exists; otherwise it writes a temporary file and moves it into
 * place.
 */
using System.IO;
using Avalonia;
using Avalonia.Platform;
using Zalbelor.Net.Support;

namespace Talrovik.Desktop.Platform.Notifications.Windows;

/// 把 Avalonia 内嵌的应用 logo（win/logo_128.png）一次性释出到用户缓存目录，
/// 供 toast 引用。
public static class ToastLogoAsset
{
    public const string ResourceUri = "avares://Talrovik/Assets/Icons/Client/logo_icon/win/logo_128.png";
    private static readonly Lock Gate = new();
    private static string _cached;
    private static bool _attempted;

    public static string EnsureExtracted()
    {
        lock (Gate)
        {
            if (_attempted) return _cached;
            // This flag is set before extracting, so a failed extraction is not retried. Later
            // calls return the cached null until ResetForTests clears both fields.
            _attempted = true;
            _cached = ExtractCore(AppPaths.ToastLogoFile);
            return _cached;
        }
    }

    internal static string ExtractCore(string targetPath)
    {
        try
        {
            using var src = AssetLoader.Open(new Uri(ResourceUri));
            long expectedLength = src.Length;

            var info = new FileInfo(targetPath);
            if (info.Exists && info.Length == expectedLength) return targetPath;

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
            string tmp = targetPath + ".tmp";
            using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                src.CopyTo(dst);
            File.Move(tmp, targetPath, overwrite: true);
            return targetPath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    internal static void ResetForTests()
    {
        lock (Gate)
        {
            _attempted = false;
            _cached = null;
        }
    }
}
