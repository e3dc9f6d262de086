/*
 * Wraps another sleep inhibitor so each change to its active state is first reported to the app
 * lock manager as playback activity, then passed on unchanged.
 */
using System;
using Talrovik.Desktop.Platform.Power;

namespace Talrovik.Desktop.Features.Settings;

internal sealed class PlaybackActivitySleepInhibitor : ISystemSleepInhibitor
{
    private readonly ISystemSleepInhibitor _inner;
    private readonly AppLockManager _appLock;

    public PlaybackActivitySleepInhibitor(ISystemSleepInhibitor inner, AppLockManager appLock)
    {
        // A null dependency fails at construction rather than at the first SetActive call.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _appLock = appLock ?? throw new ArgumentNullException(nameof(appLock));
    }

    public void SetActive(bool active)
    {
        // The lock manager hears of the change before the inner inhibitor does.
        _appLock.SetPlaybackActive(this, active);
        _inner.SetActive(active);
    }
}
