using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// The short-lived confirmation line the view shows after the desktop
/// placed a file (stored, named, or
/// exported). One outcome, one observable text — the user sees a brief line,
/// never a dialog.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Show"/> sets the text and (re)starts a hide timer; a later call
/// replaces and restarts it, so outcomes never stack (even completions placed
/// within the window replace rather than overlap).
/// </para>
/// <para>
/// State changes and the timer's hide post to the UI thread, cancel-guarded
/// so a superseded outcome never clears a newer line. The seams —
/// <paramref name="dispatch"/> and <paramref name="delay"/> — default to the
/// real Avalonia dispatcher and <see cref="Task.Delay(TimeSpan, CancellationToken)"/>;
/// tests inject synchronous hosts.
/// </para>
/// </remarks>
public sealed partial class DocToastModel : ObservableObject
{
    /// <summary>
    /// How long a line stays before clearing.
    /// </summary>
    private static readonly TimeSpan DisplayDuration = TimeSpan.FromSeconds(2.2);

    private readonly Action<Action> _dispatch;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private CancellationTokenSource? _cts;

    [ObservableProperty]
    private string? _text;

    /// <summary>
    /// Seams: <paramref name="dispatch"/> marshals an action to the thread
    /// that owns this model (default: a post to the Avalonia UI thread at the
    /// dispatcher's default priority); <paramref name="delay"/> drives the
    /// hide timer (default:
    /// <see cref="Task.Delay(TimeSpan, CancellationToken)"/>).
    /// Tests that need the line synchronously pass their own dispatch.
    /// </summary>
    public DocToastModel(Action<Action>? dispatch = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // Without a dispatch argument, Post queues the change on the UI thread and returns at
        // once, so the line appears later rather than during Show.
        _dispatch = dispatch ?? (static action => Dispatcher.UIThread.Post(action));
        _delay = delay ?? Task.Delay;
    }

    /// <summary>
    /// The pending hide-timer task of the latest <see cref="Show"/> — exposed
    /// so tests can await the clear deterministically rather than racing the
    /// real delay. Production does not consult it.
    /// </summary>
    internal Task? LastHideTask { get; private set; }

    /// <summary>
    /// Shows one short line: sets the line with the wording unchanged,
    /// cancelling any pending hide timer first so a new line both replaces
    /// and restarts.
    /// </summary>
    public void Show(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        _dispatch(() => Text = text);
        // Cancel the previous timer before replacing the source, so only the newest line's timer
        // can reach the clear; cancelling when nothing is pending is skipped by the null check.
        _cts?.Cancel();
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The timer task is not awaited here, so Show returns immediately; any exception other
        // than cancellation stays on this task.
        LastHideTask = HideAfterDelayAsync(cts.Token);
    }

    private async Task HideAfterDelayAsync(CancellationToken ct)
    {
        try
        {
            // ConfigureAwait(false) lets the continuation run on any thread; the clear below goes
            // back through _dispatch.
            await _delay(DisplayDuration, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled delay means a newer Show took over, so this timer must not clear that
            // newer line.
            return;
        }
        // An injected delay may finish without observing the token, so cancellation is checked
        // again before clearing.
        if (ct.IsCancellationRequested)
            return;
        _dispatch(() => Text = null);
    }
}
