#if !ANDROID

using System.Collections.Generic;

namespace Talrovik.Desktop;

/// <summary>
/// 外壳集成的一次完整结果。
/// </summary>
public sealed record ShellIntegrationInstallReport(
    bool ProtocolRewritten,
    bool TorrentSynced,
    bool LaunchAtLoginRepaired,
    bool ShellMenuRegistered,
    bool ShellMenuRepaired,
    IReadOnlyList<string> Failures,
    bool DownloadLinksSynced = false)
{
    public bool Succeeded => Failures.Count == 0;
}

#endif
