/*
 * Picks the folder a download is saved to. Normally this is the stored download directory; when
 * the ask-each-time setting is on and the owner window can pick folders, a folder picker opens at
 * that directory instead.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 下载前定目标目录：设置「每次下载前询问位置」(askDownloadPath) 打开时弹目录选择，否则用下载目录设置。
/// </summary>
public sealed class DownloadDestinationPicker(SettingsStore settings, DownloadDestination destination, Func<TopLevel?> owner)
{
    /// <summary>目标目录；用户取消选择时为 null。</summary>
    public async Task<string?> ChooseAsync(string fileName)
    {
        // Asking is off, there is no owner window, or its storage provider cannot pick folders:
        // each of these returns the stored directory without a prompt.
        if (!settings.GetBool("askDownloadPath", false) || owner()?.StorageProvider is not { CanPickFolder: true } storage)
            return destination.Current;
        var start = await storage.TryGetFolderFromPathAsync(destination.Current).ConfigureAwait(true);
        var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = L.T("下载") + " · " + fileName,
            SuggestedStartLocation = start,
        }).ConfigureAwait(true);
        // Only the first picked folder counts. An empty result, as when the picker is cancelled,
        // gives null, and so does a folder without a local path.
        return picked is [var folder, ..] ? folder.TryGetLocalPath() : null;
    }
}
