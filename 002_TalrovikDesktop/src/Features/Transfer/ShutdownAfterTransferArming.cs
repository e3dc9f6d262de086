namespace Talrovik.Desktop.Features.Transfer;

/// <summary>
/// When "shut down after transfers" may act: once enabled it waits for transfer work, and when the
/// work has stayed at zero (no new tasks) for <see cref="SettleWindow"/> it asks for the countdown;
/// new work during the countdown dismisses it.
/// </summary>
public sealed class ShutdownAfterTransferArming
{
    public static readonly TimeSpan SettleWindow = TimeSpan.FromSeconds(3);

    public enum Phase { Disabled, WaitingForWork, Active, Settling, CountingDown }

    public enum Effect { None, PresentCountdown, DismissCountdown }

    private DateTime _settledSince;

    public Phase CurrentPhase { get; private set; }

    /// <summary>The owner must evaluate again after the settle window.</summary>
    public bool NeedsSettleRecheck => CurrentPhase == Phase.Settling;

    public Effect SetEnabled(bool enabled, int activeWork)
    {
        var wasCounting = CurrentPhase == Phase.CountingDown;
        if (!enabled)
        {
            CurrentPhase = Phase.Disabled;
            return wasCounting ? Effect.DismissCountdown : Effect.None;
        }
        if (CurrentPhase == Phase.Disabled) CurrentPhase = activeWork > 0 ? Phase.Active : Phase.WaitingForWork;
        return Effect.None;
    }

    public Effect Update(int activeWork, bool taskListGrew, DateTime now)
    {
        var busy = activeWork > 0 || taskListGrew;
        switch (CurrentPhase)
        {
            case Phase.WaitingForWork when busy:
                CurrentPhase = Phase.Active;
                break;
            case Phase.Active when activeWork == 0:
                CurrentPhase = Phase.Settling;
                _settledSince = now;
                break;
            case Phase.Settling when busy:
                CurrentPhase = Phase.Active;
                break;
            case Phase.Settling when now - _settledSince >= SettleWindow:
                CurrentPhase = Phase.CountingDown;
                return Effect.PresentCountdown;
            case Phase.CountingDown when busy:
                CurrentPhase = Phase.Active;
                return Effect.DismissCountdown;
        }
        return Effect.None;
    }

    /// <summary>A countdown ended (shut down or cancelled): the "always" switch arms the next round.</summary>
    public void CountdownDidFinish(bool stillAlways, int activeWorkNow) =>
        CurrentPhase = !stillAlways ? Phase.Disabled : activeWorkNow > 0 ? Phase.Active : Phase.WaitingForWork;
}
