using System.Security.Cryptography;
using System.Text;

namespace Zalbelor.Net.Support;

/// <summary>
/// Persistent byte cache for decoded preview segments, bounded by a byte budget.
///
/// Entries are written via a staging file and a same-directory move, so a crash
/// mid-write can never leave a truncated entry behind — at worst the segment is re-fetched.
///
/// Keys are free-form strings; files are named by their SHA-256, so a key never needs
/// path escaping and two callers can never collide by accident as long as they keep
/// their key namespaces distinct.
/// </summary>
public sealed class PreviewByteCache
{
    private const string EntryExtension = ".bin";
    private readonly string _directory;
    private readonly long _capacity;
    // One clean-up at a time: every sweep sums and deletes the shared directory, and two
    // concurrent sweeps would double every filesystem call.
    private readonly object _evictLock = new();

    /// <param name="directory">Root folder of the cache.</param>
    /// <param name="capacity">Byte budget; must be positive.</param>
    public PreviewByteCache(string directory, long capacity)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        _directory = directory;
        _capacity = capacity;
    }

    /// <summary>The resolved root, for settings display and support.</summary>
    public string Directory => _directory;

    /// <summary>
    /// Returns the bytes stored under <paramref name="key"/>, or null on a miss. A hit
    /// refreshes the entry's timestamp so eviction approximates least-recently-used.
    /// </summary>
    public byte[]? TryRead(string key)
    {
        var path = PathFor(key);
        try
        {
            if (!File.Exists(path)) return null;
            var data = File.ReadAllBytes(path);
            // Eviction orders entries by this timestamp, so without the refresh a frequently read
            // entry would age like an unused one.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return data;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Stores <paramref name="data"/> and, if the directory then exceeds its budget,
    /// evicts oldest-first until it fits again. An entry larger than the whole budget
    /// is silently dropped rather than evicting everything and still not fitting.
    /// Cache failures never surface to the caller — a dropped entry only costs a re-fetch.
    /// </summary>
    public void Write(string key, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // An empty payload is not stored, so a zero-length file is never kept as an entry.
        if (data.Length == 0 || data.Length > _capacity) return;

        var path = PathFor(key);
        // The random suffix gives each write its own staging file, so two writes of the same key
        // never share one, and the .tmp ending keeps it out of the *.bin listing that eviction
        // sums.
        var staging = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            System.IO.Directory.CreateDirectory(_directory);
            File.WriteAllBytes(staging, data);
            // The move stays in the same directory, so a reader sees either the old complete entry
            // or the new one, never a partial file.
            File.Move(staging, path, overwrite: true);
        }
        catch (IOException)
        {
            TryDelete(staging);
            return;
        }
        catch (UnauthorizedAccessException)
        {
            TryDelete(staging);
            return;
        }
        EvictIfNeeded(path);
    }

    /// <summary>
    /// Resolves a key to its entry path. Public so a caller whose downstream tool wants a
    /// file already has one and need not copy first.
    /// </summary>
    public string PathFor(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // SHA-256 gives 32 bytes, so every entry name is 64 lowercase hex characters plus the
        // extension.
        var name = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return Path.Combine(_directory, $"{name}{EntryExtension}");
    }

    // Best-effort by design: a failed delete leaves the cache over budget until the next write.
    // Never give up on the first error, or one file held open by a reader pins the cache oversize.
    // The entry just written is never evicted.
    private void EvictIfNeeded(string keep)
    {
        lock (_evictLock)
        {
            FileInfo[] entries;
            try { entries = new DirectoryInfo(_directory).GetFiles($"*{EntryExtension}"); }
            catch (IOException) { return; }
            catch (UnauthorizedAccessException) { return; }

            var total = entries.Sum(f => f.Length);
            if (total <= _capacity) return;

            // With a budget of 100 and entries of 40 (oldest), 50 and 30 (just written), the total
            // is 120; deleting the 40 leaves 80 and the loop stops.
            foreach (var info in entries.OrderBy(f => f.LastWriteTimeUtc))
            {
                if (total <= _capacity) return;
                // Both sides are full paths, so a relative cache root still matches the entry just
                // written.
                if (string.Equals(info.FullName, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
                // The total only drops when a delete succeeds, so a locked file is skipped and the
                // next-oldest entry is tried.
                if (TryDelete(info.FullName)) total -= info.Length;
            }
        }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
}
