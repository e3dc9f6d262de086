using System.IO;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>视频播放 ViewModel：播放列表切集、音轨、字幕装载与外挂渲染、片头片尾跳过、换链收尾。</summary>
public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    #region 播放列表

    public void PlayNext()
    {
        if (Playlist.Count == 0) return;
        int next = PlaylistIndex + 1;
        if (next >= Playlist.Count)
        {
            if (PlayMode != PlayMode.ListLoop) return;
            next = 0;
        }
        PlayItem(next);
    }

    public void PlayPrevious()
    {
        if (Playlist.Count == 0) return;
        int previous = PlaylistIndex - 1;
        if (previous < 0)
        {
            if (PlayMode != PlayMode.ListLoop) return;
            previous = Playlist.Count - 1;
        }
        PlayItem(previous);
    }

    public void PlayItem(int index)
    {
        if (index < 0 || index >= Playlist.Count) return;
        StopAutoNext();
        var item = Playlist[index];
        int? progress = item.IsPlayedEnd || item.CurrentPlayTime <= 0 ? null : item.CurrentPlayTime;
        StartOpen(new OpenRequest(item.PickCode, item.Name, progress, _presetPlaylist, _playlistProvider, _listSort, _listCid,
            () =>
            {
                PlaylistIndex = index;
                _currentFileId = item.FileId;
                IsStarred = false;
                CurrentItem = new FileItem { Id = item.FileId, ParentId = OwningDirectoryId() ?? "", Name = item.Name, IsFolder = false, Size = item.Size, Ext = PathExtension(item.Name), PickCode = item.PickCode };
                FileProps = null;
                RefreshFileProps(); // 星标等详情随新条目回填
            }));
    }

    /// <summary>自然播完：单集循环从头再播；列表顺序/循环进入自动连播倒计时；单集播放停在末尾。</summary>
    private void HandlePlaybackEnded()
    {
        ReportProgressNow();
        switch (PlayMode)
        {
            case PlayMode.SingleLoop:
                Seek(0);
                Play();
                break;
            case PlayMode.ListLoop when Playlist.Count > 0:
            case PlayMode.ListSequential when PlaylistIndex + 1 < Playlist.Count:
                StartAutoNextCountdown();
                break;
        }
    }

    #endregion

    #region 片头片尾

    private string? SkipSettingsFolder() => OwningDirectoryId();

    private void LoadSkipSettings()
    {
        var folder = SkipSettingsFolder();
        SkipIntroSeconds = folder is null ? 0 : _prefs.GetSkipIntro(folder);
        SkipOutroSeconds = folder is null ? 0 : _prefs.GetSkipOutro(folder);
    }

    private void PersistSkipIntro(int seconds)
    {
        if (SkipSettingsFolder() is { } folder) _prefs.SetSkipIntro(folder, seconds);
    }

    private void PersistSkipOutro(int seconds)
    {
        if (SkipSettingsFolder() is { } folder) _prefs.SetSkipOutro(folder, seconds);
    }

    /// <summary>从头起播且设了片头时长时，时长一到手就跳过片头（每次打开只跳一次）。</summary>
    private void MaybeSkipIntro()
    {
        if (!_pendingIntroSkip || SkipIntroSeconds <= 0) return;
        _pendingIntroSkip = false;
        if (Duration > SkipIntroSeconds && CurrentTime < SkipIntroSeconds)
        {
            Seek(SkipIntroSeconds);
            ShowToast(L.T("已跳过片头"));
        }
    }

    /// <summary>进入片尾区间时切下一集（没有下一集则照常播完）。</summary>
    private void CheckOutroSkip(double time)
    {
        if (_outroTriggered || SkipOutroSeconds <= 0 || Duration <= SkipOutroSeconds) return;
        if (time < Duration - SkipOutroSeconds) return;
        _outroTriggered = true;
        bool hasNext = PlayMode == PlayMode.ListLoop ? Playlist.Count > 1 : PlaylistIndex + 1 < Playlist.Count;
        if (PlayMode is PlayMode.SingleLoop or PlayMode.SingleOnce || !hasNext) return;
        ShowToast(L.T("已跳过片尾"));
        PlayNext();
    }

    #endregion

    #region 音轨

    public void SelectAudioTrack(int index)
    {
        if (index < 0 || index >= AudioTrackTitles.Count) return;
        SelectedAudioTrackIndex = index;
        _preferredAudioTrackIndex = index;
        _preferredAudioTrackTitle = AudioTrackTitles[index];
        _currentEngine?.SelectAudioTrack(index);
        ShowToast(L.F("音轨：{0}", AudioTrackTitles[index]));
    }

    /// <summary>引擎音轨名；条数与服务端多音轨列表一致时用服务端的名字。</summary>
    private IReadOnlyList<string> ResolvedAudioTrackTitles(IReadOnlyList<string> engineTitles) =>
        _serverAudioTracks.Count > 0 && _serverAudioTracks.Count == engineTitles.Count ? _serverAudioTracks : engineTitles;

    /// <summary>换源/换档后按名字（其次序号）恢复用户选过的音轨，每次装载只做一次。</summary>
    private void RestorePreferredAudioTrackIfNeeded(IVideoPlayerEngine engine, int generation)
    {
        if (_audioTrackRestoreGeneration == generation || AudioTrackTitles.Count == 0) return;
        _audioTrackRestoreGeneration = generation;
        int index = _preferredAudioTrackTitle is { } title ? IndexOf(AudioTrackTitles, title) : -1;
        if (index < 0 && _preferredAudioTrackIndex is { } i && i < AudioTrackTitles.Count) index = i;
        SelectedAudioTrackIndex = Math.Max(0, index);
        if (index > 0) engine.SelectAudioTrack(index);
    }

    private static int IndexOf(IReadOnlyList<string> list, string value)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i] == value) return i;
        return -1;
    }

    private void ResetAudioTrackPreference()
    {
        _preferredAudioTrackIndex = null;
        _preferredAudioTrackTitle = null;
        SelectedAudioTrackIndex = 0;
    }

    /// <summary>按引擎报告的内嵌字幕轨重建内嵌条目（sid = embedded:序号）。</summary>
    private void RefreshEmbeddedSubtitles()
    {
        var tracks = _currentEngine is { IsFFmpeg: true } engine ? engine.EmbeddedSubtitleTracks : [];
        _embeddedSubtitles = tracks.Select((t, i) => new SubtitleTrack(
            EmbeddedSidPrefix + i, "", string.IsNullOrWhiteSpace(t.Title) ? L.F("内嵌字幕 {0}", i + 1) : t.Title,
            null, t.IsBitmap ? "pgs" : "srt", SubtitleSource.Builtin)).ToList();
        RebuildSubtitleList();
    }

    #endregion

    #region 字幕装载

    /// <summary>添加网盘中的字幕文件并选用。</summary>
    public void AddExternalSubtitle(FileItem file)
    {
        ShowAddSubtitlePicker = false;
        if (string.IsNullOrEmpty(file.PickCode)) return;
        _ = LoadDriveSubtitleAsync(file, file.Ext.Trim().TrimStart('.').ToLowerInvariant(), file.PickCode, _loadGeneration);
    }

    /// <summary>添加本机字幕文件并选用；有本机路径时记入本地字幕记录。</summary>
    public void AddLocalSubtitle(string fileName, byte[] data, string? localPath)
    {
        var ext = Path.GetExtension(fileName).TrimStart('.').ToLowerInvariant();
        var track = new SubtitleTrack(SubtitleTrack.LocalSidPrefix + (localPath ?? fileName), "", fileName, null, ext, SubtitleSource.External);
        _sessionLocalSubtitleData[track.Sid] = data;
        if (localPath != null && LocalSubtitleScope() is { } scope)
        {
            try { scope.Store.Add(scope.UserId, scope.PickCode, new LocalSubtitleEntry(localPath, fileName, ext)); }
            catch (Exception ex) { FFCoreVideoPlayerEngine.PlayerDiag("本地字幕记录写入失败：" + ex.Message); }
        }
        InsertLocalSubtitle(track);
        _userPickedSubtitle = true;
        CurrentSubtitle = track;
        RememberLocalSubtitleSelection(track, true);
        _ = LoadLocalSubtitleAsync(localPath ?? "", fileName, ext, data, _loadGeneration);
    }

    /// <summary>按当前字幕选择装载字幕：内嵌交给引擎，本机读文件，其余下载后解析。</summary>
    private void ApplyCurrentSubtitle(int generation)
    {
        _subtitleCts?.Cancel();
        _subtitleCts = null;
        CurrentCues = Array.Empty<SubtitleCue>();
        _currentSubtitleRaw = null;
        StopExternalSubtitleRenderers();
        var track = CurrentSubtitle;
        if (track == null) return;
        if (track.Sid.StartsWith(EmbeddedSidPrefix, StringComparison.Ordinal))
        {
            if (_currentEngine is { IsFFmpeg: true } engine && int.TryParse(track.Sid.AsSpan(EmbeddedSidPrefix.Length), out var index))
            {
                engine.OnEmbeddedTextCues = cues => _dispatch(() => CurrentCues = cues);
                engine.SelectEmbeddedSubtitle(index);
            }
            return;
        }
        var cts = new CancellationTokenSource();
        _subtitleCts = cts;
        if (track.IsLocalFile)
            _ = RunApplyLocalSubtitleAsync(track, generation, cts.Token);
        else
            _ = RunApplyRemoteSubtitleAsync(track, generation, cts.Token);
    }

    private async Task RunApplyRemoteSubtitleAsync(SubtitleTrack track, int generation, CancellationToken ct)
    {
        try
        {
            byte[] data;
            Uri? url = track.Url;
            if (track.PickCode.Length > 0)
                (data, url) = await DownloadDriveSubtitleAsync(track.PickCode, ct).ConfigureAwait(false);
            else if (url != null)
                data = await _downloader.DownloadAsync(url, PlaybackHeaders(), ct).ConfigureAwait(false);
            else
                return;
            await ApplySubtitleDataAsync(data, track.Type, url, generation, ct, null).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            _dispatch(() => FinishSubtitleLoading(generation));
        }
        catch (Exception)
        {
            // 已切走：结果作废。
        }
    }

    /// <summary>字幕字节 → 位图渲染器（PGS/VobSub）、libass 渲染器（ASS/SSA）或文本 cue。</summary>
    private async Task ApplySubtitleDataAsync(byte[] data, string type, Uri? url, int generation, CancellationToken ct, byte[]? vobSubIndex)
    {
        var ext = type.Trim().TrimStart('.').ToLowerInvariant();
        if (IsBitmapSubtitle(ext, url, data))
        {
            var renderer = CreateBitmapSubtitleRenderer(ext, url, data, vobSubIndex);
            _dispatch(() =>
            {
                if (Stale(generation, ct)) { renderer?.StopRendering(); return; }
                if (renderer is null) { OpenSubtitleFailure(CurrentSubtitle?.Title ?? ext); return; }
                ApplyLoadedSubtitle(ext, data, string.Empty, Array.Empty<SubtitleCue>(), renderer);
            });
            return;
        }
        var (text, cues) = await ParseSubtitleAsync(data, ext, _prefs.GetSubtitleEncoding(), ct).ConfigureAwait(false);
        _dispatch(() =>
        {
            if (Stale(generation, ct)) return;
            ApplyLoadedSubtitle(ext, data, text, cues, null);
        });
    }

    private static Task<(string Text, IReadOnlyList<SubtitleCue> Cues)> ParseSubtitleAsync(byte[] data, string ext, string? encoding, CancellationToken ct) =>
        Task.Run(() =>
        {
            var text = SubtitleParser.Decode(data, encoding);
            return (text, SubtitleParser.Parse(text, ext));
        }, ct);

    /// <summary>网盘/本机新加字幕解析完成：网盘条目并入列表并选中，然后显示。</summary>
    private void ApplyParsedSubtitle(FileItem? item, string ext, byte[] data, Uri? url, string text, IReadOnlyList<SubtitleCue> cues, IExternalSubtitleRenderer? bitmapRenderer)
    {
        if (item != null && SubtitleTrack.ExternalFile(item) is { } track)
        {
            _userPickedSubtitle = true;
            CurrentSubtitle = AdoptDriveAddedSubtitle(track);
        }
        _subtitleCts?.Cancel();
        _subtitleCts = null;
        ApplyLoadedSubtitle(ext, data, text, cues, bitmapRenderer);
    }

    private void ApplyLoadedSubtitle(string ext, byte[] data, string text, IReadOnlyList<SubtitleCue> cues, IExternalSubtitleRenderer? bitmapRenderer)
    {
        StopExternalSubtitleRenderers();
        _currentSubtitleRaw = (data, ext);
        CurrentCues = Array.Empty<SubtitleCue>();
        if (bitmapRenderer != null)
        {
            AttachExternalRenderer(bitmapRenderer, ass: false);
            return;
        }
        if (ext is "ass" or "ssa" && text.Length > 0)
        {
            IExternalSubtitleRenderer? ass = null;
            try { ass = _assRendererFactory(text, ext, _currentEngine?.VideoPixelSize ?? PixelSize.Zero); }
            catch (Exception ex) { FFCoreVideoPlayerEngine.PlayerDiag("ASS 渲染器创建失败，改走文本：" + ex.Message); }
            if (ass != null)
            {
                AttachExternalRenderer(ass, ass: true);
                return;
            }
        }
        CurrentCues = cues;
        if (cues.Count == 0) ShowToast(L.T("字幕内容为空或格式不支持"));
    }

    private void AttachExternalRenderer(IExternalSubtitleRenderer renderer, bool ass)
    {
        renderer.OnImage = image => _dispatch(() =>
        {
            if (ReferenceEquals(_externalAss, renderer) || ReferenceEquals(_externalPgs, renderer))
                ExternalSubtitleImage = image;
        });
        if (ass) _externalAss = renderer;
        else _externalPgs = renderer;
        PushExternalSubtitleClock();
    }

    private void StopExternalSubtitleRenderers()
    {
        var ass = _externalAss;
        var pgs = _externalPgs;
        _externalAss = null;
        _externalPgs = null;
        ass?.StopRendering();
        pgs?.StopRendering();
        ExternalSubtitleImage = null;
    }

    /// <summary>把播放时钟（扣除字幕同步偏移）推给外挂位图字幕渲染器；非播放态速率记 0。</summary>
    private void PushExternalSubtitleClock()
    {
        if (_externalAss is null && _externalPgs is null) return;
        double time = CurrentTime - SubtitleSyncOffset;
        double rate = EngineState == EngineState.Playing ? Rate : 0;
        _externalAss?.UpdateClock(time, rate);
        _externalPgs?.UpdateClock(time, rate);
    }

    /// <summary>改字幕编码后按新编码重解析当前文本字幕。</summary>
    private void ReapplySubtitleEncoding()
    {
        if (_currentSubtitleRaw is not { } raw || IsBitmapSubtitle(raw.Format, null, raw.Data)) return;
        int generation = _loadGeneration;
        var cts = new CancellationTokenSource();
        _subtitleCts?.Cancel();
        _subtitleCts = cts;
        _ = ApplySubtitleDataAsync(raw.Data, raw.Format, null, generation, cts.Token, null);
    }

    private void FinishSubtitleLoading(int generation)
    {
        if (generation == _loadGeneration) ShowToast(L.T("字幕加载失败"));
    }

    private void OpenSubtitleFailure(string name) => ShowToast(L.F("无法打开字幕：{0}", name));

    /// <summary>PGS（.sup，以 "PG" 开头）与 VobSub（.sub 且为 MPEG-PS 数据）是位图字幕。</summary>
    private static bool IsBitmapSubtitle(string ext, Uri? url, byte[] data)
    {
        if (ext.Length == 0 && url != null) ext = Path.GetExtension(url.AbsolutePath).TrimStart('.').ToLowerInvariant();
        return ext is "sup" or "pgs"
            || (data.Length >= 2 && data[0] == (byte)'P' && data[1] == (byte)'G')
            || IsVobSubData(data);
    }

    /// <summary>VobSub 的 .sub 是 MPEG-PS：以 pack 头 00 00 01 BA 开始。</summary>
    private static bool IsVobSubData(byte[] data) =>
        data.Length >= 4 && data[0] == 0 && data[1] == 0 && data[2] == 1 && data[3] == 0xBA;

    /// <summary>本机 VobSub 的索引：同名 .idx 文件。</summary>
    private static async Task<byte[]?> ReadLocalVobSubIndexAsync(string? subPath, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(subPath)) return null;
        var idx = Path.ChangeExtension(subPath, ".idx");
        try { return File.Exists(idx) ? await File.ReadAllBytesAsync(idx, ct).ConfigureAwait(false) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>网盘 VobSub 的索引：同目录同名 .idx 文件的字节与条目。</summary>
    private async Task<(byte[] Data, FileItem Item)?> FetchCloudVobSubIndexAsync(string subName, string folderId, CancellationToken ct)
    {
        try
        {
            var idxName = Path.ChangeExtension(subName, ".idx");
            var page = await _fileService.ListAsync(folderId, 0, 1000, ct: ct).ConfigureAwait(false);
            var item = page.Items.FirstOrDefault(f => string.Equals(f.Name, idxName, StringComparison.OrdinalIgnoreCase));
            if (item?.PickCode is not { Length: > 0 } pc) return null;
            var (data, _) = await DownloadDriveSubtitleAsync(pc, ct).ConfigureAwait(false);
            return (data, item);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private IExternalSubtitleRenderer? CreateBitmapSubtitleRenderer(string ext, Uri? url, byte[] data, byte[]? vobSubIndex)
    {
        try
        {
            return IsVobSubData(data)
                ? vobSubIndex is null ? null : _vobSubRendererFactory(data, vobSubIndex)
                : _pgsRendererFactory(data);
        }
        catch (Exception ex)
        {
            FFCoreVideoPlayerEngine.PlayerDiag($"位图字幕渲染器创建失败（{ext}）：{ex.Message}");
            return null;
        }
    }

    /// <summary>字幕标题的语言偏好分：双语 3，简体 2，繁体 1，其余 0。</summary>
    private static int SubtitleLanguageScore(string title)
    {
        var t = title.ToLowerInvariant();
        bool chs = t.Contains("简") || t.Contains("chs") || t.Contains("zh-cn") || t.Contains("zh-hans") || t.Contains("中文");
        bool cht = t.Contains("繁") || t.Contains("cht") || t.Contains("zh-tw") || t.Contains("zh-hant");
        bool eng = t.Contains("英") || t.Contains("eng");
        if (t.Contains("双语") || (chs || cht) && eng) return 3;
        return chs ? 2 : cht ? 1 : 0;
    }

    #endregion

    #region 换链收尾

    /// <summary>换链时服务端带画质提示的拒绝：按入口拒绝处理，不再显示失败。</summary>
    private bool TryAcceptQualityTip(Exception ex)
    {
        if (ex is not ApiException { PlayTip: { } tip }) return false;
        _awaitingRefreshReopen = false;
        HandleEntryDenied(tip);
        return true;
    }

    /// <summary>探针判定新链不可用：直接落失败态并给出原因。</summary>
    private void FailFresh(string message)
    {
        _awaitingRefreshReopen = false;
        EngineState = new EngineState.Failed(message);
    }

    /// <summary>换来的原文件直链：记下播放信息后在原位置重开。</summary>
    private void ApplyOriginInfo(VideoPlayInfo info, int generation, double startAt)
    {
        if (generation != _loadGeneration) return;
        _currentInfo = info;
        QualityAccess = info.QualityAccess;
        SupportsOriginFile = info.OriginFileUrl != null;
        if (_isDiscMode) _discCdnCookies = new Dictionary<string, string>(info.CdnCookies, StringComparer.Ordinal);
        if ((info.OriginFileUrl ?? info.DownloadUrl) is not { } url)
        {
            FailFresh(PlaybackFailureText.RetryLater);
            return;
        }
        LoadInto(_ffmpegEngine, PlaybackKind.OriginFFmpeg, url, startAt, generation);
    }

    private static string HeaderValue(HttpRequestMessage request, string name) =>
        request.Headers.TryGetValues(name, out var values) ? string.Join("; ", values) : "";

    #endregion
}
