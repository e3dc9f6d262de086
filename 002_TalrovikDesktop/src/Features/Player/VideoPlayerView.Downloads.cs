using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Zalbelor.Net.Files;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Player;

public partial class VideoPlayerView : UserControl, IWindowChromeHost
{
    // Hands the playing file to the download list; a failure only shows a toast, playback goes on.
    private async Task AddToDownloadsAsync(Func<FileItem, Task<bool>> download, FileItem item)
    {
        try
        {
            // Resumes on the UI context, so the toast below is raised on the UI thread.
            await download(item).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // Without a view model the failure passes silently.
            _vm?.ShowToast(L.T("加入下载列表失败"));
        }
    }
}
