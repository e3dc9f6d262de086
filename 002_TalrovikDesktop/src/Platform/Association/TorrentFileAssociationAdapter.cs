/*
 * Turns the torrent-file toggle into Register and Relinquish calls on one file-association
 * registrar. Both go through a DeferredOperationQueue, so they run in call order, either inline or
 * in the background depending on deferOperations.
 */
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// <see cref="ITorrentFileAssociation"/> 的生产实现：把开关翻译成对操作系统的
/// <c>.torrent</c> 关联登记调用。
/// </summary>
public sealed class TorrentFileAssociationAdapter : ITorrentFileAssociation
{
    private readonly IFileAssociationRegistrar _registrar;
    private readonly Func<string> _executablePath;
    private readonly DeferredOperationQueue _queue;

    public TorrentFileAssociationAdapter(
        IFileAssociationRegistrar registrar,
        Func<string>? executablePath = null,
        bool deferOperations = false)
    {
        ArgumentNullException.ThrowIfNull(registrar);
        _registrar = registrar;
        _executablePath = executablePath ?? (() => SystemIntegration.CurrentExecutablePath);
        _queue = new DeferredOperationQueue(deferOperations);
    }

    /// <summary>
    /// The executable path is fetched when the queued operation runs, not when Register is called.
    /// </summary>
    public void Register()
        => _queue.Enqueue(() => _registrar.Register(_executablePath()));

    public void Relinquish()
        => _queue.Enqueue(_registrar.Relinquish);
}
