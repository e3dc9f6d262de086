namespace Talrovik.Desktop.Features.Files;

/// <summary>
/// Process-wide gate that lets only one native file drag session run at a time.
/// </summary>
internal static class PlatformDragSessionGate
{
    /// <summary>
    /// 0 means no session is running, 1 means one is held.
    /// </summary>
    private static int _active;

    public static bool IsActive => Volatile.Read(ref _active) != 0;

    /// <summary>
    /// Only the caller that flips 0 to 1 gets true. Exit clears unconditionally, so only that
    /// caller should call it.
    /// </summary>
    public static bool TryEnter()
        => Interlocked.CompareExchange(ref _active, 1, 0) == 0;

    public static void Exit()
        => Interlocked.Exchange(ref _active, 0);
}
