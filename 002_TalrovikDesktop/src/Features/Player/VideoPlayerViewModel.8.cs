/*
 * Holds the player's bindable playback state as private fields. The CommunityToolkit MVVM source
 * generator turns each [ObservableProperty] field into a public property that raises
 * PropertyChanged when its value changes. Fields marked NotifyPropertyChangedFor also raise change
 * notifications for a derived property, so bindings on that property refresh whenever one of its
 * inputs changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Video;
using Talrovik.Desktop.Features.BangumiBinding;
using Talrovik.Desktop.Features.Library;
using Talrovik.Desktop.Features.Settings;
using Talrovik.Desktop.Features.WebProbing;
using Talrovik.Desktop.Services;
using Logger;

namespace Talrovik.Desktop.Features.Player;

/// <summary>
/// VideoPage 的绑定目标。视图只读订阅，全部交互走命令。
/// 进度条、稍后再看、字幕、音量/速率/画面比例、EQ 预设、
/// 音频增益与延迟、播放列表与播放模式、章节、转码状态与续播提示。
/// </summary>
public sealed partial class VideoPlayerViewModel : ObservableObject, IDisposable, IPlaybackProgressFlushable
{
    /// <summary>
    /// Setting this also raises a notification for ShouldShowTranscodePanel. ErrorMessage below
    /// does the same, because the panel's visibility depends on both fields.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowTranscodePanel))]
    private EngineState _engineState = EngineState.New;

    [ObservableProperty]
    private int _loadingElapsed;

    /// <summary>
    /// List fields start as empty collections rather than null, so bindings and iteration work
    /// before any data is loaded.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<CachedRange> _cachedRanges = [];

    [ObservableProperty]
    private bool _bufferOverlayVisible;

    [ObservableProperty]
    private double _currentTime;

    [ObservableProperty]
    private double _duration;

    // 倍速。
    [ObservableProperty]
    private float _rate = 1f;

    [ObservableProperty]
    private float _volume = 1f;

    // 音频增益与音频延迟：纯播放期参数。
    [ObservableProperty]
    private float _audioGain = 1f;

    [ObservableProperty]
    private double _audioDelay = 0;

    // 音频均衡预设；自定义增益另存。
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EqEffectiveGains))]
    private AudioEQPreset _eqPreset = AudioEQPreset.Default;

    // 仅 <see cref="AudioEQPreset.Custom"/> 生效。
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EqEffectiveGains))]
    private IReadOnlyList<float> _eqCustomGains = [];

    [ObservableProperty]
    private IReadOnlyList<VideoDefinition> _definitions = [];

    /// <summary>
    /// Starts on the automatic definition choice, so the selection has a value before the
    /// Definitions list is filled.
    /// </summary>
    [ObservableProperty]
    private DefinitionChoice _currentDefinition = new("AUTO", "自动", VideoDefinition.AUTO);

    [ObservableProperty]
    private bool _supportsOriginFile;

    [ObservableProperty]
    private IReadOnlyList<SubtitleTrack> _subtitles = [];

    [ObservableProperty]
    private SubtitleTrack? _currentSubtitle;

    [ObservableProperty]
    private IReadOnlyList<SubtitleCue> _currentCues = [];

    /// <summary>外挂 ASS 解析出的当前图片帧（Avalonia 原生 <c>IImage</c>）。</summary>
    [ObservableProperty]
    private object? _externalSubtitleImage;

    // 播放列表与播放模式。
    [ObservableProperty]
    private IReadOnlyList<MediaListItem> _playlist = [];

    [ObservableProperty]
    private int _playlistIndex;

    /// <summary>
    /// Playback begins in single-loop mode until something else sets the mode.
    /// </summary>
    [ObservableProperty]
    private PlayMode _playMode = PlayMode.SingleLoop;

    // 画面比例：适应画面 / 填满裁切 / 原始大小。
    [ObservableProperty]
    private AspectMode _aspectMode = AspectMode.Uniform;

    [ObservableProperty]
    private IReadOnlyList<VideoChapter> _chapters = [];

    /// <summary>
    /// Nullable, so "no buffer progress known" (null) stays distinct from a real progress of zero.
    /// </summary>
    [ObservableProperty]
    private double? _bufferProgress;

    // 缓冲进度浮层副文案（当前会话转码状态）。
    [ObservableProperty]
    private TranscodeStatus? _transcodeStatus;

    // 115 云端稍后再看播放进度。
    [ObservableProperty]
    private PlayTip? _playTip;

    // 原始与转码画质（资源访问条目）。
    [ObservableProperty]
    private IReadOnlyList<PlayQualityAccess> _qualityAccess = [];

    // 快捷键速览。
    [ObservableProperty]
    private bool _showShortcutHelp;

    /// <summary>
    /// Clearing or setting an error re-notifies ShouldShowTranscodePanel, the same as EngineState
    /// does.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShouldShowTranscodePanel))]
    private string? _errorMessage;

    // 保留上次进度的短提示。
    [ObservableProperty]
    private string? _resumeToast;

    // 临时短提示。
    [ObservableProperty]
    private string? _toast;

    /// <summary>
    /// Any change to this token also raises IsFFmpegEngineActive, so views bound to that property
    /// re-read it when the token moves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFFmpegEngineActive))]
    private int _videoViewToken;
}
