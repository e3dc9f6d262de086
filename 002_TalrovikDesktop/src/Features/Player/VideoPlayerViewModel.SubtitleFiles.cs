/*
 * Loads an external subtitle, either downloaded from the drive by pick code or taken from local
 * bytes, and hands the result to the UI thread through _dispatch. Bitmap subtitles get a renderer
 * and no text cues, while other formats are parsed as text using the preferred encoding. An
 * exception ends loading for the given generation instead of propagating.
 */
using System.Text.Json.Nodes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net;
using Zalbelor.Net.Files;
using Zalbelor.Net.Video;
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Player;

/// <summary>视频播放门面：封装服务层播放/拖动调节流程，界面只绑定状态。</summary>
public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    private async Task LoadDriveSubtitleAsync(FileItem item, string ext, string pc, int generation)
    {
        try
        {
            var download = DownloadDriveSubtitleAsync(pc, CancellationToken.None).ConfigureAwait(false);
            var (data, url) = await download;
            var isPgs = IsBitmapSubtitle(ext, url, data);
            // VobSub data needs its index, looked up in the cloud by the subtitle's name and
            // parent folder; otherwise null.
            var cloudIndex = IsVobSubData(data)
                ? await FetchCloudVobSubIndexAsync(item.Name, item.ParentId, CancellationToken.None).ConfigureAwait(false)
                : null;
            var pgs = isPgs ? CreateBitmapSubtitleRenderer(ext, url, data, cloudIndex?.Item1) : null;
            // A bitmap subtitle whose renderer could not be built is reported as an open failure,
            // and nothing is applied.
            if (isPgs && pgs is null) { _dispatch(() => OpenSubtitleFailure(item.Name)); return; }
            var parsed = isPgs ? (string.Empty, Array.Empty<SubtitleCue>()) : await ParseSubtitleAsync(data, ext, _prefs.GetSubtitleEncoding(), CancellationToken.None).ConfigureAwait(false);
            _dispatch(() => ApplyParsedSubtitle(item, ext, data, url, parsed.Item1, parsed.Item2, pgs));
            var sourceDir = CurrentItem?.ParentId;
            // When the subtitle sits in a different folder from the playing video, it is copied
            // into the video's folder, along with the VobSub index if one was found; copy errors
            // are swallowed so the applied subtitle stays.
            if (!string.IsNullOrEmpty(sourceDir) && item.ParentId != sourceDir) try
            {
                var ids = cloudIndex?.Item2 is { } indexItem ? new[] { item.Id, indexItem.Id } : new[] { item.Id };
                await _fileService.CopyAsync(ids, sourceDir).ConfigureAwait(false);
            }
            catch (Exception) { }
            // Records this track for the current pick code; failures are ignored.
            try { await _subtitleService.RememberSubtitleAsync(_currentPickCode, new SubtitleTrack("0", string.Empty, item.Name, null, ext, SubtitleSource.External, item.Sha1 ?? string.Empty, string.Empty).RememberSid).ConfigureAwait(false); }
            catch (Exception) { }
            return;
        }
        catch (Exception) { _dispatch(() => FinishSubtitleLoading(generation)); }
    }

    private async Task LoadLocalSubtitleAsync(string localPath, string fileName, string ext, byte[] data, int generation)
    {
        try
        {
            var isPgs = IsBitmapSubtitle(ext, null, data);
            // The VobSub index is read from disk using localPath.
            var index = IsVobSubData(data) ? await ReadLocalVobSubIndexAsync(localPath, CancellationToken.None).ConfigureAwait(false) : null;
            var pgs = isPgs ? CreateBitmapSubtitleRenderer(ext, null, data, index) : null;
            if (isPgs && pgs is null) { _dispatch(() => OpenSubtitleFailure(fileName)); return; }
            var parsed = isPgs ? (string.Empty, Array.Empty<SubtitleCue>()) : await ParseSubtitleAsync(data, ext, _prefs.GetSubtitleEncoding(), CancellationToken.None).ConfigureAwait(false);
            // A local subtitle has no FileItem or URL, so both are passed as null.
            _dispatch(() => ApplyParsedSubtitle(null, ext, data, null, parsed.Item1, parsed.Item2, pgs));
        }
        catch (Exception) { _dispatch(() => FinishSubtitleLoading(generation)); }
    }
}
