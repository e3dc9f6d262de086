/*
 * Turns the download-link toggle into per-scheme registration calls. RegisterDownloadLinks and
 * RelinquishDownloadLinks each queue a single operation that loops over every registrar, so all
 * schemes are handled as one step in the queue's order.
 */
using Talrovik.Desktop.Features.Settings;

namespace Talrovik.Desktop.Platform.Association;

/// <summary>
/// <see cref="IDownloadLinkAssociation"/> 的生产实现：把开关翻译成对操作系统的
/// 协议关联登记调用，magnet/ed2k/thunder 各自独立登记。
/// </summary>
public sealed class DownloadLinkAssociationAdapter : IDownloadLinkAssociation
{
    private readonly IReadOnlyList<IUrlSchemeAssociationRegistrar> _registrars;
    private readonly Func<string> _executablePath;
    private readonly DeferredOperationQueue _queue;

    public DownloadLinkAssociationAdapter(
        IReadOnlyList<IUrlSchemeAssociationRegistrar> registrars,
        Func<string>? executablePath = null,
        bool deferOperations = false)
    {
        ArgumentNullException.ThrowIfNull(registrars);
        _registrars = registrars;
        // Without an override, the path comes from SystemIntegration.CurrentExecutablePath, which
        // throws when no process path can be found.
        _executablePath = executablePath ?? (() => SystemIntegration.CurrentExecutablePath);
        _queue = new DeferredOperationQueue(deferOperations);
    }

    public void RegisterDownloadLinks()
        => _queue.Enqueue(() =>
        {
            // The path is resolved inside the queued operation, once per call, so every scheme
            // gets the same value. If a registrar throws, the loop stops and the remaining schemes
            // are skipped for that call.
            var executablePath = _executablePath();
            foreach (var registrar in _registrars)
            {
                registrar.Register(executablePath);
            }
        });

    public void RelinquishDownloadLinks()
        => _queue.Enqueue(() =>
        {
            foreach (var registrar in _registrars)
            {
                registrar.Relinquish();
            }
        });
}
