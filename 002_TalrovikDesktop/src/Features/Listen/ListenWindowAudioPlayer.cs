/*
 * Opens the shell's audio player for a chosen file. Each call to Open resolves the orchestrator
 * through the stored delegate. It then picks the queue and finds the item's position by ordinal Id
 * match. Finally it passes the queue and that index to OpenAudioPlayer.
 */
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// <see cref="IListenAudioPlayer"/> 的宿主实现：把当前队列交给壳层的
/// <see cref="WindowOrchestrator.OpenAudioPlayer"/> 播放。
/// 引用在调用时解析：<see cref="WindowOrchestrator"/> 由 <see cref="AppServices"/>
/// 在其它服务之后才构造，而听歌页可能在应用启动期内就已 new 出来。
/// </summary>
public sealed class ListenWindowAudioPlayer(Func<WindowOrchestrator> windows) : IListenAudioPlayer
{
    private readonly Func<WindowOrchestrator> _windows = windows
        ?? throw new ArgumentNullException(nameof(windows));

    /// <summary>生产构造函数，引用壳层单例。</summary>
    public ListenWindowAudioPlayer()
        : this(() => AppServices.Instance?.Windows)
    {
    }

    public void Open(FileItem item, IReadOnlyList<FileItem> playlist)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(playlist);

        var shell = _windows();
        if (shell is null)
        {
            // When the delegate yields null, for instance while AppServices.Instance is still
            // null, nothing is opened and no error is raised.
            return;
        }

        // 队列为空时退化成只放它自己的单曲队列；自身不在队列里时从第一首开始。
        var queue = playlist.Count > 0 ? playlist : (IReadOnlyList<FileItem>)new[] { item };

        // Index stays 0 when no Id matches, so playback starts at the first entry; with duplicate
        // Ids the first match wins.
        var index = 0;
        for (var i = 0; i < queue.Count; i++)
        {
            if (string.Equals(queue[i].Id, item.Id, StringComparison.Ordinal))
            {
                index = i;
                break;
            }
        }

        shell.OpenAudioPlayer(queue, index);
    }
}
