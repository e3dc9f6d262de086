using System.Collections.Generic;
using Zalbelor.Net.Files;

namespace Talrovik.Desktop.Features.Files;

/// <summary>Snackbar message (replacing FilesPage.ShowUndoToast/ShowCompletionToast).</summary>
public sealed record ToastMessage(string Text, bool IsError);

/// <summary>Request to open the manage-share dialog.</summary>
public sealed record ManageShareRequest(string ShareId, string FileName, string FileId);

/// <summary>Request to present the move-target picker (assembly wires via messenger); resulting confirmation
/// returns through <see cref="MoveConflictPrompt"/> back to the task.</summary>
/// <param name="SourceDirectoryIds">OriginalParentIds of the selection, wired by the task so the picker can
/// mark/disable source folders (and non-directory sources) through the pure <c>FileMovePolicy</c> helpers.</param>
public sealed record PathMoveRequest(
    IReadOnlyList<string> Ids,
    string TargetId,
    string TargetName,
    IReadOnlyList<string>? SourceDirectoryIds = null)
{
    /// <summary>Correlates this request with its conflict prompt (Guid, not int — a PathMoveRequest and a
    /// MoveConflictPrompt are different message types, so there is no shared id space).</summary>
    public Guid Id { get; } = Guid.NewGuid();
}

/// <summary>Same-stem conflicts awaiting confirmation (the dialog asks; it never blocks the queue).</summary>
public sealed record MoveConflictPrompt(
    IReadOnlyList<string> Ids,
    string TargetId,
    string TargetName,
    MoveConflictCheck Check,
    IReadOnlyList<string>? SourceDirectoryIds = null)
{
    /// <summary>Correlates the confirmation with this prompt (see <see cref="PathMoveRequest.Id"/>).</summary>
    public Guid Id { get; } = Guid.NewGuid();
}

/// <summary>Progress tuple clustering reads off move progress events.</summary>
public sealed record MoveProgressState(int Count, int Percent);

/// <summary>Confirms deletion of share targets (hosted folders go with them) before delete runs.</summary>
public sealed record ShareDeleteWarning(IReadOnlyList<FileItem> Targets, string Message)
{
    /// <summary>
    /// Each instance gets a fresh Guid, so the confirmation can be matched to this warning and not
    /// to another with the same targets. Record equality also compares this property's backing
    /// field, so two warnings with identical Targets and Message are never equal. A copy made with
    /// a with-expression keeps the same Id.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
}
