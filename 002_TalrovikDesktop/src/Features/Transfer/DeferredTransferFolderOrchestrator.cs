/*
 * Forwards each folder suspend, resume and cancel request by wrapping it in a callback and handing
 * that callback to the supplied dispatch action, which decides where and when the work runs. The
 * target orchestrator is obtained from the factory only inside that callback, so it does not have
 * to exist when this proxy is built. Whether a call has finished by the time a method returns
 * depends entirely on the dispatch action.
 */
using System;

namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// 传输页文件夹调度代理：每个调用都先经 dispatch 派发，再转交给协调器。
/// </summary>
public sealed class DeferredTransferFolderOrchestrator : ITransferFolderOrchestrator
{
    /// <summary>
    /// The factory is called again in every dispatched callback rather than once in the
    /// constructor, so each call resolves the orchestrator at the moment its work runs.
    /// </summary>
    private readonly Func<TransferFolderOrchestrator> _orchestrator;
    private readonly Action<Action> _dispatch;

    public DeferredTransferFolderOrchestrator(
        Func<TransferFolderOrchestrator> orchestrator,
        Action<Action> dispatch)
    {
        ArgumentNullException.ThrowIfNull(orchestrator);
        ArgumentNullException.ThrowIfNull(dispatch);
        _orchestrator = orchestrator;
        _dispatch = dispatch;
    }

    public void SuspendUploadFolder(string groupId)
        => _dispatch(() => _orchestrator().SuspendUploadFolder(groupId));

    public void ResumeUploadFolder(string groupId)
        => _dispatch(() => _orchestrator().ResumeUploadFolder(groupId));

    public void ResumeAllUploadFolders()
        => _dispatch(() => _orchestrator().ResumeAllUploadFolders());

    public void SuspendFolderEnumeration(string groupId)
        => _dispatch(() => _orchestrator().SuspendFolderEnumeration(groupId));

    public void ResumeFolderEnumeration(string groupId)
        => _dispatch(() => _orchestrator().ResumeFolderEnumeration(groupId));

    public void CancelFolderEnumeration(string groupId)
        => _dispatch(() => _orchestrator().CancelFolderEnumeration(groupId));

    public void SuspendAllFolderEnumerations()
        => _dispatch(() => _orchestrator().SuspendAllFolderEnumerations());

    public void ResumeAllFolderEnumerations()
        => _dispatch(() => _orchestrator().ResumeAllFolderEnumerations());
}
