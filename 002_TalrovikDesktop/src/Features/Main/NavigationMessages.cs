using Talrovik.Desktop.Features.Main;

namespace Talrovik.Desktop.Features.Main;

/// <summary>Navigates to the share list page.</summary>
public sealed record NavigateToShareListMessage;

/// <summary>Navigates to a folder's browse view.</summary>
public sealed record NavigateToFolderMessage(string DirectoryId);

/// <summary>Navigates to the VIP purchase page, optionally at the given anchor.</summary>
public sealed record OpenVipPurchaseMessage(string? Anchor = null);

/// <summary>Hands a .torrent file path to the cloud-download page.</summary>
public sealed record OpenTorrentFileMessage(string Path);

/// <summary>Shows the cloud-download page without a task draft.</summary>
public sealed record NavigateToCloudDownloadMessage;
