namespace Talrovik.Desktop.Localization;

/// <summary>
/// Objects that rebuild cached text after a language switch. An entry whose
/// <see cref="ILocRefreshable.Refresh"/> returns false is dropped.
/// </summary>
public static class LocRefreshRegistry
{
    private static readonly List<ILocRefreshable> Entries = new();

    public static void Register(ILocRefreshable refreshable)
    {
        ArgumentNullException.ThrowIfNull(refreshable);
        lock (Entries) Entries.Add(refreshable);
    }

    internal static void RefreshAll()
    {
        ILocRefreshable[] snapshot;
        lock (Entries) snapshot = Entries.ToArray();
        foreach (var entry in snapshot)
        {
            if (!entry.Refresh())
                lock (Entries) Entries.Remove(entry);
        }
    }
}
