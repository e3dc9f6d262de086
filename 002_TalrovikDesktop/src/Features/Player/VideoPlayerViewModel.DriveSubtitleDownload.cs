/*
 * Downloads a subtitle file from the cloud drive by resolving its pick code to a download URL plus
 * CDN cookies. It merges those cookies into the session cookie header and adds the user agent. The
 * bytes are fetched through the shared downloader and returned with the resolved URL.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net;
using Zalbelor.Net.Files;
using Zalbelor.Net.Transfer;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    /// <summary>取网盘字幕文件的下载地址，带会话 Cookie、CDN Cookie 与 UA 下载其字节。</summary>
    private async Task<(byte[] Data, Uri Url)> DownloadDriveSubtitleAsync(string pickCode, CancellationToken ct)
    {
        var info = await _downloadService.FetchDownloadInfoAsync(pickCode, ct).ConfigureAwait(false);

        var cookie = _cookieHeader();
        // CDN cookies are appended in ordinal key order so the header is stable; "; " goes only
        // between pairs, e.g. session "a=1" plus {x:2} gives "a=1; x=2".
        foreach (var (key, value) in info.CdnCookies.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            cookie += cookie.Length == 0 ? key + "=" + value : "; " + key + "=" + value;
        }

        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        // The Cookie header is left out entirely when both the session and CDN cookies are empty.
        if (cookie.Length != 0)
        {
            headers["Cookie"] = cookie;
        }
        headers["User-Agent"] = _userAgent();

        var data = await _downloader.DownloadAsync(info.Url, headers, ct).ConfigureAwait(false);
        return (data, info.Url);
    }
}
