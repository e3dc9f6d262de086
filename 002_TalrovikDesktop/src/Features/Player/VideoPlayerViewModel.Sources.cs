/*
 * Starts playback for drive files (Open, through StartOpen), disc images (OpenDisc) and share
 * files (OpenShareDirect), and hands the chosen stream to an engine through LoadInto. OpenDisc and
 * OpenShareDirect report progress, cancel earlier work, bump _loadGeneration and reset per-media
 * state on the calling thread. They then start unawaited tasks whose results are applied through
 * _dispatch only while the generation (and usually the token) still match. StartPlayback maps a
 * play info and quality choice onto HLS, origin FFmpeg, transcode polling or an upgrade prompt.
 * HLS goes through RunLoadHlsAsync, which may rewrite the master playlist before loading. Entry
 * refusals carrying a PlayTip all go to HandleEntryDenied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Files;
using Zalbelor.Net.Networking;
using Zalbelor.Net.Sharing;
using Zalbelor.Net.Video;
using Zalbelor.Net.Video.Play;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// 视频播放 ViewModel：网盘文件、光盘镜像与分享文件的起播、清晰度选择与续播。
/// </summary>
public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
	/// <summary>Scans the containing folder for external subtitle files and merges them into the
	/// subtitle list. Best-effort: a failure logs and keeps the existing list.</summary>
	private async Task LoadDirectoryExternalSubtitlesAsync(string folder, int generation, CancellationToken ct) {
		// A blank folder returns at once and leaves the current subtitle list untouched.
		if (string.IsNullOrWhiteSpace(folder)) return;
		try {
			// Reads at most 1000 entries from offset 0, using the list's sort or, when none was
			// given, an update-time sort.
			var page = await _fileService.ListAsync(
				folder, 0, 1000, _listSort ?? new FileSort(FileSort.Field.UpdateTime, false), FileTypeFilter.All,
				"", ct: ct).ConfigureAwait(false);
			// If another open started during the await, the scan result is dropped.
			if (Stale(generation, ct)) return;
			// OfType keeps only non-null tracks, so entries for which ExternalFile yields null are
			// discarded.
			var derived = page.Items
				.Select(SubtitleTrack.ExternalFile)
				.OfType<SubtitleTrack>()
				.ToArray();
			// Dedup against the server's own tracks.
			_dispatch.Invoke(() => {
				// Checked again on the UI thread, because a new open can start between the check
				// above and the moment this action runs.
				if (Stale(generation, ct)) return;
				var existing = _serverSubtitles.Select(t => t.RememberSid).ToHashSet(StringComparer.OrdinalIgnoreCase);
				// HashSet.Add returns false for an id already seen, so this drops folder tracks
				// that match a server track and also repeats within the scan, ignoring case.
				// Example: server "a.srt", folder "A.srt", "b.srt", "B.srt" keeps only "b.srt".
				_derivedExternalSubtitles = derived.Where(track => existing.Add(track.RememberSid)).ToArray();
				RebuildSubtitleList();
			});
		} catch (OperationCanceledException) when (ct.IsCancellationRequested) {
		} catch (Exception ex) {
			// Failures are only logged, and the list keeps its previous contents; a cancellation
			// of the caller's token is swallowed silently above.
			FFCoreVideoPlayerEngine.PlayerDiag("字幕目录补扫失败：" + ex.Message);
		}
	}

	/// <summary>读取播放历史中的续播位置；失败返回 null。</summary>
	private async Task<int?> TryHistoryAsync(string pickCode, CancellationToken ct) {
		try {
			return await _historyService.PlayHistoryAsync(pickCode, 1, ct).ConfigureAwait(false);
		} catch (Exception) {
			// Every exception, cancellation included, becomes null, so awaiting this never throws.
			return null;   // 历史只是辅助，失败不阻断播放
		}
	}

	/// <summary>从文件列表中打开一个视频（点击视频文件）。
	/// 续播位置随 <c>FileItem.WatchedSeconds</c> 一并传入；presetPlaylist 不为空时直接作为连播列表。</summary>
	public void Open(FileItem item, IReadOnlyList<MediaListItem>? presetPlaylist = null, Func<Task<IReadOnlyList<MediaListItem>>>? playlistProvider = null, FileSort? listSort = null) {
		// A null pick code becomes the empty string, and that same value is later used to find the
		// item in the preset playlist.
		var k = item.PickCode ?? "";
		StartOpen(new OpenRequest(k,
			item.Name,
			item.WatchedSeconds,
			presetPlaylist,
			playlistProvider,
			listSort,
			item.ParentId,
			CommitSelection: () => {
				// These assignments run only when the callback is invoked, not when Open is
				// called.
				_currentFileId = item.Id;
				IsStarred = item.IsStarred;
				CurrentItem = item;
				FileProps = null;
				// Only a non-empty preset replaces the playlist; if the pick code is not in it,
				// index 0 is selected.
				if (presetPlaylist is { Count: > 0 }) {
					Playlist = presetPlaylist;
					PlaylistIndex = IndexOfPickCode(presetPlaylist, k) ?? 0;
				}
			}));
	}

	/// <summary>打开光盘镜像。已有 source 时直接复用，否则取光盘直链；错误以提示呈现，不阻塞列表。</summary>
	public void OpenDisc(FileItem item, FileSort? listSort = null, IReadOnlyList<MediaListItem>? presetPlaylist = null, VideoPlayInfo? source = null) {
		// Runs before the cancel and the generation bump so the outgoing file's position is still
		// reported.
		ReportProgressNow();   // 切走前上报当前进度
		CancelTasks();
		// The bump makes every pending callback from the previous open see a mismatched generation
		// and return; gen is the value the new tasks compare against.
		_loadGeneration++;
		var gen = _loadGeneration;
		_isDiscMode = true;
		_isShareMode = false;
		// Retry and fallback counters restart so the new disc gets its own retry budget.
		_discRetries = 0;
		_listSort = listSort;
		_presetPlaylist = presetPlaylist;
		_listCid = item.ParentId;
		CurrentItem = item;
		_currentFileId = item.Id;
		IsStarred = item.IsStarred;
		_currentPickCode = item.PickCode ?? "";
		_cacheKey = _currentPickCode;
		FileName = item.Name;
		_currentExt = PathExtension(item.Name);
		_originRetryAttempts = 0;
		_failedAutoRetriesUsed = 0;
		_originIsTranscodeFallback = false;
		_lastLinkVerdict = DirectLinkVerdict.Unknown;
		_suppressProbeForNextOriginRetry = false;
		_hlsRefreshTried = false;
		_hlsCacheDisabledForMedia = false;
		_currentKind = null;
		_lastKnownTime = 0;
		EngineState = EngineState.Loading;
		CurrentTime = 0;
		Duration = 0;
		ErrorMessage = null;
		ResumeToast = null;
		Toast = null;
		PlayTip = null;
		QualityAccess = [];
		TranscodeStatus = null;
		AutoNextCountdown = null;
		_serverAudioTracks = [];
		_serverSubtitles = [];
		_derivedExternalSubtitles = [];
		_driveAddedSubtitles.Clear();   // discs aren't folder-scanned for subtitles
		_subtitleFolderId = null;
		_embeddedSubtitles = [];
		Subtitles = [];
		CurrentSubtitle = null;
		CurrentCues = [];
		// Runs after all server, derived and embedded subtitle lists were emptied, so nothing from
		// the previous file reaches the rebuilt list or the reselected track.
		RestoreLocalSubtitles();
		RebuildSubtitleList();
		CurrentSubtitle = RememberedLocalSubtitle();
		ResetAudioTrackPreference();
		Playlist = [];
		Chapters = [];
		Definitions = [];
		SupportsOriginFile = true;
		CurrentDefinition = new DefinitionChoice.Origin();
		StartDiscLoading();
		// An empty pick code fails before any token source is created, so no background task
		// starts.
		if (_currentPickCode.Length == 0) {
			StopDiscLoading();
			EngineState = new EngineState.Failed(L.T("缺少提取码"));
			return;
		}
		var cts = new CancellationTokenSource();
		_openCts = cts;
		// 同目录连播列表与取直链并行
		FetchDiscDirectoryPlaylistAsync(item, gen, cts.Token);
		RunOpenDiscAsync(item, gen, source, cts.Token);
	}

	/// <summary>拉取光盘所在目录的文件作为连播列表；有预置列表时直接复用。</summary>
	private async Task FetchDiscDirectoryPlaylistAsync(FileItem item, int generation, CancellationToken ct) {
		// Captured once, because a later open reassigns _presetPlaylist.
		var preset = _presetPlaylist;
		if (preset is { Count: > 0 }) {
			_dispatch.Invoke(() => {
				if (ct.IsCancellationRequested || generation != _loadGeneration) return;
				Playlist = preset;
				PlaylistIndex = IndexOfPickCode(preset, _currentPickCode) ?? 0;
			});
			return;
		}
		var cid = item.ParentId;   // list the current directory
		// With no parent id the playlist stays empty.
		if (cid == null || cid.Length <= 0) return;
		try {
			var page = await _fileService.ListAsync(cid, 0, 500, _listSort ?? new FileSort(FileSort.Field.UpdateTime, false), FileTypeFilter.All, "", false, true, ct: ct).ConfigureAwait(false);
			_dispatch.Invoke(() => {
				if (ct.IsCancellationRequested || generation != _loadGeneration) return;
				var items = MediaListItem.FromFileItems(page.Items);
				Playlist = items;
				PlaylistIndex = IndexOfPickCode(items, _currentPickCode) ?? 0;
			});
		} catch (Exception ex) {
			// Errors, cancellation included, are only logged; the playlist stays empty.
			FFCoreVideoPlayerEngine.PlayerDiag("disc playlist error=" + Localized(ex));
		}
	}

	/// <summary>Identifies the kind of a disc image from its header.</summary>
	private static async Task<DiscImageKind> IdentifyDiscAsync(Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken ct) {
		using var probe = new DiscImageProbe();
		return await probe.IdentifyAsync(url, headers, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Fetches the disc play info (or reuses the given one), optionally probes for an SACD image,
	/// then computes the resume point and loads the origin URL into the FFmpeg engine.
	/// </summary>
	private async Task RunOpenDiscAsync(FileItem item, int generation, VideoPlayInfo? source, CancellationToken ct) {
		try {
			// 取光盘直链与取播放历史互相独立，并发。
			var sourceTask = source != null
				? Task.FromResult(source)                                 // 入口已识别起播时直接复用
				: _playService.DiscPlayInfoAsync(_currentPickCode, ct);
			// History is requested before awaiting the source so the two requests run
			// concurrently.
			var historyTask = TryHistoryAsync(_currentPickCode, ct);
			var info = await sourceTask.ConfigureAwait(false);
			if (ct.IsCancellationRequested || generation != _loadGeneration) return;
			// The header probe runs only when a handler is attached; otherwise the disc opens as
			// video directly.
			var audioDiscDetected = AudioDiscDetected;
			if (audioDiscDetected is not null) {
				var discUrl = info.OriginFileUrl ?? info.DownloadUrl;
				if (discUrl is not null) {
					DiscImageKind? kind = null;
					try {
						var probed = await _identifyDisc(discUrl, PlaybackHeadersFor(info), ct).ConfigureAwait(false);
						kind = probed;
					} catch (Exception ex) when (!ct.IsCancellationRequested) {
						FFCoreVideoPlayerEngine.PlayerDiag("disc signature probe failed; continuing video open: " + Localized(ex));
					}
					if (ct.IsCancellationRequested || generation != _loadGeneration) return;
					// For SACD the handler gets the item and info, and no video is loaded; the
					// history result is never awaited.
					if (kind == DiscImageKind.Sacd) {
						_dispatch.Invoke(() => {
							if (!ct.IsCancellationRequested && generation == _loadGeneration) audioDiscDetected(item, info);
						});
						return;
					}
				}
			}
			var history = await historyTask.ConfigureAwait(false);

			_dispatch.Invoke(() => {
				if (ct.IsCancellationRequested || generation != _loadGeneration) return;
				var uri = info.OriginFileUrl ?? info.DownloadUrl;
				// With neither an origin nor a download URL there is nothing to play, so loading
				// stops with a failure.
				if (uri is null) {
					StopDiscLoading();
					EngineState = new EngineState.Failed(L.T("此文件不支持原文件播放（需年费 VIP）"));
					return;
				}
				// Cookies are copied into a new dictionary with ordinal keys.
				_discCdnCookies = new Dictionary<string, string>(info.CdnCookies, StringComparer.Ordinal);
				_currentInfo = info;
				Definitions = info.Definitions;
				Duration = 0;
				// 先于 LoadInto 标记本次播放源为光盘镜像
				_ffmpegEngine.DiscIso = true;
				// 续播位置以播放历史为准，其次退回列表项的已看秒数
				var resume = history ?? Math.Max(item.WatchedSeconds, 0);
				var total = info.Duration > 0 ? info.Duration : item.PlayDuration ?? 0;
				// Example with total 3600: resume 3597 gives nearEnd and a start at 0; resume 120
				// starts at 120 with a toast; resume 4 starts at 0 without a toast. With total 0,
				// nearEnd is always false.
				var nearEnd = total > 0 && resume >= total - 5;   // 末尾 5 秒内 ⇒ 视为播完，从头播。
				var start = 0d;
				if (!item.IsPlayedEnd && !nearEnd && resume > 5) {
					start = resume;
					ShowResumeToast(L.F("已从 {0} 继续播放", FormatTime(resume)));
				}
				LoadInto(_ffmpegEngine, PlaybackKind.OriginFFmpeg, uri, start, generation);
			});
		} catch (Exception ex) {
			_dispatch.Invoke(() => {
				if (ct.IsCancellationRequested || generation != _loadGeneration) return;
				// A service refusal with a tip is shown as a prompt rather than as the generic
				// failure text.
				if (ex is ApiException { PlayTip: { } tip, }) {   // 服务端带播放提示的拒绝统一收口
					HandleEntryDenied(tip);
					return;
				}
				StopDiscLoading();
				EngineState = new EngineState.Failed(L.F("无法获取光盘直链：{0}", Localized(ex)));
			});
		}
	}

	/// <summary>打开分享中的媒体文件：并发取播放信息与直链，拿到直链后用 FFmpeg 引擎播放。</summary>
	public void OpenShareDirect(ShareDetailFile file, string shareId) {
		ReportProgressNow();
		CancelTasks();
		_loadGeneration++;
		var gen = _loadGeneration;
		_isShareMode = true;
		_isDiscMode = false;
		// Cleared because the FFmpeg engine is shared with the disc path, which sets this flag.
		_ffmpegEngine.DiscIso = false;
		// Share playback keys its cache on the share pick code; the drive pick code is emptied.
		_currentPickCode = "";
		CurrentItem = null;   // 分享文件不属于自己的网盘，收藏 / 标记已播无法落到网盘文件上
		_currentFileId = file.Fid;
		_sharePickCode = file.PickCode;
		_cacheKey = _sharePickCode;
		_shareId = shareId;
		IsStarred = false;
		FileName = file.Name;
		// An empty Ext falls back to the extension taken from the name.
		_currentExt = file.Ext.Length == 0 ? PathExtension(file.Name) : file.Ext;
		_originRetryAttempts = 0;
		_failedAutoRetriesUsed = 0;
		_originIsTranscodeFallback = false;
		_lastLinkVerdict = DirectLinkVerdict.Unknown;
		_suppressProbeForNextOriginRetry = false;
		_hlsRefreshTried = false;
		_hlsCacheDisabledForMedia = false;
		_currentKind = null;
		_lastKnownTime = 0;
		CurrentTime = 0;
		Duration = 0;
		ErrorMessage = null;
		ResumeToast = null;
		Toast = null;
		PlayTip = null;
		QualityAccess = [];
		TranscodeStatus = null;
		AutoNextCountdown = null;
		_serverAudioTracks = [];
		_serverSubtitles = [];
		_derivedExternalSubtitles = [];
		_driveAddedSubtitles.Clear();
		_subtitleFolderId = null;
		_embeddedSubtitles = [];
		Subtitles = [];
		CurrentSubtitle = null;
		CurrentCues = [];
		RestoreLocalSubtitles();
		RebuildSubtitleList();
		CurrentSubtitle = RememberedLocalSubtitle();
		ResetAudioTrackPreference();
		Playlist = [];
		Chapters = [];
		Definitions = [];
		SupportsOriginFile = true;
		CurrentDefinition = new DefinitionChoice.Origin();
		EngineState = EngineState.Loading;
		// Fails before any token source is created, so no request is made.
		if (_sharePickCode.Length == 0) {
			EngineState = new EngineState.Failed(L.T("缺少提取码"));
			return;
		}
		// 播放信息请求独立于直链请求立刻发出。
		var cts = new CancellationTokenSource();
		_openCts = cts;
		// One info task feeds both consumers below; awaiting the same task twice yields the same
		// result.
		var shareInfoTask = TryShareInfoAsync(_sharePickCode, shareId, cts.Token);
		RunOpenShareAsync(shareId, shareInfoTask, gen, cts.Token);
		// 清晰度档位由播放信息单独补上
		RunLoadShareDefinitionsAsync(shareInfoTask, gen, cts.Token);
	}

	/// <summary>
	/// Only a successful info fills definitions and quality access; a refusal or error leaves them
	/// empty.
	/// </summary>
	private async Task RunLoadShareDefinitionsAsync(Task<(VideoPlayInfo? Info, PlayTip? Tip)> shareInfoTask, int generation, CancellationToken ct) {
		var (info, _) = await shareInfoTask.ConfigureAwait(false);
		if (info is null) return;
		_dispatch.Invoke(() => {
			if (Stale(generation, ct)) return;
			_currentInfo = info;
			Definitions = info.Definitions;
			QualityAccess = info.QualityAccess;
		});
	}

	/// <summary>
	/// An empty pick code returns (null, null) without a request; a refusal returns its tip; any
	/// other error, cancellation included, returns (null, null).
	/// </summary>
	private async Task<(VideoPlayInfo? Info, PlayTip? Tip)> TryShareInfoAsync(string pickCode, string? shareId, CancellationToken ct) {
		if (pickCode.Length == 0) return (null, null);
		try {
			var info = await _playService.PlayInfoAsync(pickCode, false, shareId, ct).ConfigureAwait(false);
			return (info, null);
		} catch (ApiException ex) when (ex.PlayTip is { } tip) {
			// 服务端拒绝播放并给出提示时，带回提示
			return (null, tip);
		} catch (Exception) {
			return (null, null);
		}
	}

	private async Task RunOpenShareAsync(string? shareId, Task<(VideoPlayInfo? Info, PlayTip? Tip)> shareInfoTask, int generation, CancellationToken ct) {
		try {
			// The URL request starts before the info await, so both requests overlap.
			var urlTask = _familyShareService.DownloadUrlAsync(_sharePickCode, shareId, ct);
			var (_, denied) = await shareInfoTask.ConfigureAwait(false);
			// A refusal takes precedence; the pending URL result is abandoned.
			if (denied is not null) {
				_dispatch.Invoke(() => {
					if (generation != _loadGeneration) return;
					HandleEntryDenied(denied);
				});
				return;
			}
			// If the URL request failed, the exception is thrown here and the outer catch shows
			// the failure text.
			var (url, cookies) = await urlTask.ConfigureAwait(false);
			_dispatch.Invoke(() => {
				// Only the generation is compared here, not the token.
				if (generation != _loadGeneration) return;
				_shareCdnCookies = new Dictionary<string, string>(cookies, StringComparer.Ordinal);
				Duration = 0;
				LoadInto(_ffmpegEngine, PlaybackKind.OriginFFmpeg, url, 0, generation);
			});
		} catch (Exception ex) {
			_dispatch.Invoke(() => {
				if (generation != _loadGeneration) return;
				EngineState = new EngineState.Failed(L.F("无法获取共享直链：{0}", Localized(ex)));
			});
		}
	}

	/// <summary>按播放信息与所选档位决定播放形态并启动播放：HLS、原文件、等待转码或提示升级。</summary>
	private void StartPlayback(VideoPlayInfo info, bool wantOrigin, double startAt, int generation) {
		AdoptKnownDuration(info.Duration);
		var source = PlaybackDecision.ResolvePlaybackSource(info, wantOrigin, _currentExt);
		// Only for transcoded choices: true when a transcode was requested but resolution gave the
		// origin stream because no video URL exists. For origin choices the flag keeps its
		// previous value.
		if (!wantOrigin) _originIsTranscodeFallback = source is PlaybackSource.OriginFFmpeg && info.VideoUrl == null;
		switch (source) {
			case PlaybackSource.Hls hls:
				LoadHls(hls.Url, startAt, generation);
				break;
			// When the info has no video or download URL and the origin URL is the one being
			// played, the selection switches back to Origin so the UI matches what plays.
			case PlaybackSource.OriginFFmpeg origin:
				// 没有转码地址、只剩原文件直链时，档位切回原文件。
				if (!wantOrigin && info.VideoUrl == null && info.DownloadUrl == null && info.OriginFileUrl == origin.Url && CurrentDefinition is not DefinitionChoice.Origin)
					CurrentDefinition = new DefinitionChoice.Origin();
				// 原文件交给 FFmpeg 引擎播放。
				LoadInto(_ffmpegEngine, PlaybackKind.OriginFFmpeg, origin.Url, startAt, generation);
				break;
			// The transcode wait counts as having entered preview, which changes how later upgrade
			// refusals are shown in HandleEntryDenied.
			case PlaybackSource.NeedTranscodeWait needTranscode:
				// 需等待转码：轮询转码状态
				_hasEnteredPreview = true;
				EngineState = EngineState.Idle;
				StartTranscodePolling(needTranscode.QueueUrl, generation);
				break;
			case PlaybackSource.UpgradeRequired:
				// 原文件档需要升级：提示升级，不报「暂不可用」
				EngineState = EngineState.Idle;
				// A denied origin tier with an upgrade tip shows both the upgrade prompt and its
				// title; otherwise only the tip title or the default text is shown.
				if (OriginQualityAccess is { Allowed: false, Tip: { IsUpgrade: true, } tip, }) {
					PlayTip = tip;
					ErrorMessage = tip.Title;
				} else {
					ErrorMessage = OriginQualityAccess?.Tip?.Title ?? L.T("原文件暂不可用，请切换其他清晰度");
				}
				break;
		}
	}

	/// <summary>入口处的播放拒绝统一收口：尚未进入预览的升级提示交给上层，其余显示为提示条或错误文案。</summary>
	private void HandleEntryDenied(PlayTip tip) {
		EngineState = EngineState.Idle;
		StopDiscLoading();
		// An upgrade tip before preview goes to the EntryDenied handler if one is attached; an
		// upgrade tip otherwise becomes the PlayTip prompt; any other tip sets ErrorMessage.
		if (tip is { IsUpgrade: true, } && !_hasEnteredPreview && EntryDenied is { } denied) {
			denied(tip);
		} else if (tip is { IsUpgrade: true, }) {
			PlayTip = tip;
		} else {
			ErrorMessage = tip.Title;
		}
	}

	/// <summary>播放中的画质切换被拒：升级类提示显示为带按钮的提示条；其余或无 tip 时退化为 toast。</summary>
	public void PresentQualityTip(PlayTip? tip) {
		// No tip shows a generic toast; an upgrade tip gets the prompt; any other tip shows its
		// title as a toast.
		if (tip is null) {
			ShowToast(L.T("该清晰度暂不可用"));
		} else if (tip.IsUpgrade) {
			PlayTip = tip;
		} else {
			ShowToast(tip.Title);
		}
	}

	/// <summary>某个转码清晰度的访问判定；清晰度无编号时返回 null。</summary>
	public PlayQualityAccess? QualityAccessFor(VideoDefinition definition) {
		// Definitions without a Vdi yield null; otherwise the first non-origin entry with a
		// matching definition, or null if none matches.
		if (definition.Vdi is not { } vdi) return null;
		return QualityAccess.FirstOrDefault(a => !a.IsOriginFile && a.Definition == vdi);
	}

	/// <summary>原文件档的访问判定；没有时为 null。</summary>
	public PlayQualityAccess? OriginQualityAccess => QualityAccess.FirstOrDefault(a => a.IsOriginFile);

	private void LoadHls(Uri url, double startAt, int generation) {
		_hasEnteredPreview = true;
		EngineState = EngineState.Loading;
		var headers = PlaybackHeaders();
		// Only a transcoded choice carries a bitrate; origin yields 0.
		var bitrate = CurrentDefinition is DefinitionChoice.Transcoded transcoded ? transcoded.Bitrate : 0;
		_lastHlsBitrate = bitrate;   // 原文件 ⇒ 0
		// Replaces _openCts with a new source for the HLS load.
		var cts = new CancellationTokenSource();
		_openCts = cts;
		// 取 master 播放列表后按档位整理再交给播放引擎；失败时直连原地址。
		RunLoadHlsAsync(url, headers, bitrate, startAt, generation, cts.Token);
	}

	private async Task RunLoadHlsAsync(Uri url, IReadOnlyDictionary<string, string> headers, int bitrate, double startAt, int generation, CancellationToken ct) {
		// Defaults to the original master, so a stale generation or a rewrite failure still loads
		// a usable URL.
		var play = url;
		try {
			if (!Stale(generation, ct)) play = await TrimAndServeHlsAsync(url, headers, bitrate, ct).ConfigureAwait(false);
		} catch (Exception) {
			/* 整理失败 → 直连原 master */
		}
		// The stale check runs again after the fallback, so a superseded load never reaches the
		// engine.
		_dispatch.Invoke(() => {
			if (Stale(generation, ct)) return;
			LoadInto(_avEngine, PlaybackKind.Hls, play, startAt, generation);
		});
	}

	private async Task<Uri> TrimAndServeHlsAsync(Uri url, IReadOnlyDictionary<string, string> headers, int bitrate, CancellationToken ct) {
		// The master playlist is downloaded with the playback headers and decoded as UTF-8.
		var bytes = await _downloader.DownloadAsync(url, headers, ct).ConfigureAwait(false);
		var text = Encoding.UTF8.GetString(bytes);
		// HLS cache mode: when a cached media playlist is available the player gets it as its
		// single video URL; any failure falls back to the direct path.
		try {
			var cached = await TryServeCachedHlsAsync(text, url, headers, bitrate, ct).ConfigureAwait(false);
			if (cached is not null) return cached;
		} catch (OperationCanceledException) {
			throw;
		} catch (Exception ex) {
			FFCoreVideoPlayerEngine.PlayerDiag($"HLS 分片缓存装配失败（{ex.GetType().Name}: {ex.Message}）→ 回退直连路径");
		}
		// A rewrite is needed only for duplicate rendition names or when selection for the bitrate
		// changes the text; otherwise the original master URL is played.
		var changed = HlsMasterSanitizer.HasDuplicateRenditionNames(text) || HlsVariantSelector.SelectVariant(text, bitrate).Changed;
		if (!changed) return url;   // 无需改写 → 直连原 master
		var sanitize = HlsMasterSanitizer.Sanitize(text, url);
		// Selection runs again on the sanitized text, because the earlier call saw the unsanitized
		// master.
		var selection = HlsVariantSelector.SelectVariant(sanitize.Text, bitrate);
		// A null from the proxy falls back to the original master URL.
		return await _hlsProxy.ServeAsync(selection.Text, ct).ConfigureAwait(false) ?? url;
	}
}
