namespace Zalbelor.Net.Transfer;

/// <summary>Done and total bytes of the current transfer batch.</summary>
public readonly record struct TransferBatchProgress(long DoneBytes, long TotalBytes)
{
    public double Fraction => TotalBytes <= 0 ? 0 : (double)DoneBytes / TotalBytes;
}

/// <summary>One task's bytes as the batch aggregator sees them.</summary>
internal readonly record struct TransferBatchSample(string Id, string? GroupId, long DoneBytes, long TotalBytes, bool IsActiveWork);

/// <summary>Per-key speed from byte counts over a sliding window of about 3 s.</summary>
internal sealed class SpeedTracker
{
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(3);
    private readonly Func<DateTime> _clock;
    private readonly Dictionary<string, Queue<(DateTime At, long Bytes)>> _samples = new(StringComparer.Ordinal);

    public SpeedTracker(Func<DateTime> clock) => _clock = clock;

    public void Add(string key, long bytes)
    {
        if (!_samples.TryGetValue(key, out var queue)) _samples[key] = queue = new();
        queue.Enqueue((_clock(), bytes));
    }

    public long Speed(string key)
    {
        if (!_samples.TryGetValue(key, out var queue)) return 0;
        var cutoff = _clock() - Window;
        while (queue.Count > 0 && queue.Peek().At < cutoff) queue.Dequeue();
        long sum = 0;
        foreach (var sample in queue) sum += sample.Bytes;
        return (long)(sum / Window.TotalSeconds);
    }

    public IReadOnlyCollection<string> Keys => _samples.Keys;

    public void Remove(string key) => _samples.Remove(key);
}

/// <summary>Total speed of all transfers over the same window, keyed by nothing.</summary>
internal sealed class AggregateSpeedTracker
{
    private readonly SpeedTracker _inner;

    public AggregateSpeedTracker(Func<DateTime> clock) => _inner = new SpeedTracker(clock);

    public void Add(long bytes) => _inner.Add("", bytes);

    public long Speed => _inner.Speed("");
}

/// <summary>Makes a name safe as one local file or folder name.</summary>
public static class LocalFileName
{
    private static readonly char[] Invalid = ['<', '>', ':', '"', '/', '\\', '|', '?', '*'];

    public static string Sanitize(string name)
    {
        var chars = name.Select(c => c < 32 || Invalid.Contains(c) ? '_' : c).ToArray();
        var result = new string(chars).Trim().TrimEnd('.');
        return result.Length == 0 || result is "." or ".." ? "_" : result;
    }
}

/// <summary>Marks a new .part file as sparse. Only Windows needs the mark; on Linux SetLength already leaves the file sparse, so this does nothing and answers false.</summary>
internal static class SparseFile
{
    public static bool TryDeclareSparse(FileStream stream) => false;
}
