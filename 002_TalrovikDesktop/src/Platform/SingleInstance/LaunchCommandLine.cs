/*
 * Turns process arguments into a single launch intent. CommandLineParser first collects the
 * --upload paths and the autostart flag. Parse then picks the first matching intent in a fixed
 * order: quit, upload, then per argument a link to this app, a download link, or a .torrent file,
 * then autostart, and finally Activate.
 */
using Talrovik.Desktop.Platform.Association;
using Talrovik.Desktop.Platform.Startup;

namespace Talrovik.Desktop.Platform.SingleInstance;

/// <summary>
/// 把进程参数翻成一条启动意图：--quit、--autostart、--upload 路径…、talrovik:// 链接、
/// 磁力 / 电驴 / 迅雷链接、.torrent 文件；其余（含无参数）为 Activate。
/// </summary>
public static class LaunchCommandLine
{
    public const string UploadFlag = "--upload";
    public const string QuitFlag = "--quit";

    /// <summary>
    /// Precedence example: ["--upload", "a", "--quit"] gives Quit, because the quit check comes
    /// before the upload check.
    /// </summary>
    public static IpcMessage Parse(string[]? args)
    {
        if (args is null || args.Length == 0) return IpcMessage.Activate;
        var request = CommandLineParser.Parse(args);
        if (args.Any(a => string.Equals(a, QuitFlag, StringComparison.OrdinalIgnoreCase)))
            return new IpcMessage(IpcMessageKind.Quit, Array.Empty<string>());
        if (request.HasUploads) return new IpcMessage(IpcMessageKind.Upload, request.UploadPaths);
        // Arguments are checked in order and the first hit wins, so ["x.torrent", "magnet:…"]
        // gives OpenTorrent.
        foreach (var arg in args)
        {
            if (Uri.TryCreate(arg, UriKind.Absolute, out var uri) && TalrovikUri.IsTalrovik(uri))
                return new IpcMessage(IpcMessageKind.OpenUrl, [arg]);
            if (DownloadLinkScheme.TryNormalize(arg, out var link))
                return new IpcMessage(IpcMessageKind.OpenDownloadLink, [link]);
            // Arguments starting with '-' are skipped; a relative path is resolved against the
            // current directory.
            if (arg.EndsWith(".torrent", StringComparison.OrdinalIgnoreCase) && !arg.StartsWith('-'))
                return new IpcMessage(IpcMessageKind.OpenTorrent, [Path.GetFullPath(arg)]);
        }
        // Autostart applies only when no other intent was found.
        return request.IsAutostart
            ? new IpcMessage(IpcMessageKind.Autostart, Array.Empty<string>())
            : IpcMessage.Activate;
    }
}

/// <summary>进程参数里的快传路径与自启动标志。</summary>
public sealed record CommandLineRequest(IReadOnlyList<string> UploadPaths, bool IsAutostart)
{
    public bool HasUploads => UploadPaths.Count > 0;
}

public static class CommandLineParser
{
    /// <summary>当前进程的参数（不含程序本身）。</summary>
    public static CommandLineRequest ParseProcessArguments() => Parse(Environment.GetCommandLineArgs().Skip(1).ToArray());

    /// <summary>--upload 之后直到下一个 -- 开关的参数都是要上传的路径。</summary>
    public static CommandLineRequest Parse(IReadOnlyList<string> args)
    {
        var uploads = new List<string>();
        var autostart = false;
        // Example: ["--upload", "a", "b", "--autostart"] gives uploads [full path of a, full path
        // of b] and autostart true.
        for (var i = 0; i < args.Count; i++)
        {
            if (string.Equals(args[i], StartupArguments.AutostartFlag, StringComparison.OrdinalIgnoreCase))
            {
                autostart = true;
            }
            else if (string.Equals(args[i], LaunchCommandLine.UploadFlag, StringComparison.OrdinalIgnoreCase))
            {
                // Collection stops only at an argument starting with "--"; a single-dash argument
                // is taken as a path.
                while (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    uploads.Add(Path.GetFullPath(args[++i]));
            }
        }
        return new CommandLineRequest(uploads, autostart);
    }
}
