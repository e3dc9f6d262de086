/*
 * Keeps one user's directory pages in memory, each under its storage key, and mirrors them to a
 * per-user JSON file. SwitchUser picks the file, clears memory and loads it; until a user is set,
 * changes stay in memory because Persist skips when no file is chosen. Lookup and Save move keys
 * to the end of _order, so _order runs from least to most recently used, and Save drops keys from
 * the front once there are more than MaxEntries. Every change serializes a snapshot under
 * _stateLock and queues a disk write on _writeChain under _chainLock. Writes and the load in
 * SwitchUser therefore reach the disk one after another, in call order.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zalbelor.Net.Files;

/// <summary>
/// 已缓存的一页目录分页：排序页条目 + 最后一次联网确认时的 <c>utime</c>
/// </summary>
public sealed class CachedFileList {
    /// <summary>当前页条目</summary>
    public required IReadOnlyList<FileItem> Items { get; init; }
    /// <summary>目录总条数</summary>
    public required int TotalCount { get; init; }
    /// <summary>下一页的偏移</summary>
    public int NextPageOffset { get; init; }
    /// <summary>从根到当前目录的路径</summary>
    public required IReadOnlyList<PathNode> Path { get; init; }
    /// <summary>服务端时间：有效性判据</summary>
    public required long ServerUtime { get; init; }
    /// <summary>本地保存时间：诊断/审计用</summary>
    public required DateTime SavedAt { get; init; }
}

/// <summary>
/// 文件列表页的持久化目录缓存：按存储键分槽，按用户存为单个 JSON 文件，
/// 超过容量时淘汰最久未访问的条目，落盘在后台写入链中顺序执行
/// </summary>
public sealed class FileListCache {
    /// <summary>
    /// 缓存最大条目数，超限时淘汰最久未访问的一条
    /// </summary>
    public const int MaxEntries = 50;

    private string? _fileUrl; // 当前用户的缓存文件路径
    private readonly Dictionary<string, CachedFileList> _entries = [];
    private readonly List<string> _order = []; // 访问顺序（最旧在前），用于按总量淘汰
    /// <summary>
    /// Guards only reads and replacements of _writeChain; Persist takes it while already holding
    /// _stateLock.
    /// </summary>
    private readonly Lock _chainLock = new();
    /// <summary>
    /// Guards _entries, _order and _fileUrl; every public method that touches them holds it for its
    /// whole body.
    /// </summary>
    private readonly Lock _stateLock = new();
    /// <summary>
    /// Tail of the sequential disk task chain; starting completed lets the first queued write run
    /// at once.
    /// </summary>
    private Task _writeChain = Task.CompletedTask;

    /// <param name="directory">缓存目录：按用户存为 <c>fileListCache_{uid}.json</c></param>
    /// <param name="clock">可选的时间源，测试可注入确定性输入；缺省取系统 UTC</param>
    public FileListCache(string directory, Func<DateTime>? clock = null) {
        // Throws for a null or empty directory.
        ArgumentException.ThrowIfNullOrEmpty(directory);
        _directory = directory;
        _clock = clock ?? (static () => DateTime.UtcNow);
        // Creates the folder if it is missing, so later snapshot writes have a place to land.
        Directory.CreateDirectory(directory);
    }

    /// <summary>统一的 UTC 时钟读取入口（配合构造器注入的可选时间源）</summary>
    internal DateTime Now() => _clock();

    private readonly string _directory;
    private readonly Func<DateTime> _clock;

    /// <summary>切换当前用户的缓存文件（<c>null</c> 用于清空当前用户的视图）</summary>
    public void SwitchUser(long? userId) {
        using (_stateLock.EnterScope()) {
            // Memory is cleared before the new file is read, so a missing, unreadable or malformed
            // file leaves this user with an empty cache.
            _entries.Clear();
            _order.Clear();
            if (userId == null) {
                _fileUrl = null;
                return;
            }
            string url = Path.Combine(_directory, $"fileListCache_{userId.Value}.json");
            _fileUrl = url;
            // Waits for every queued write before reading, including writes for the previous user,
            // so a snapshot saved just before the switch is seen.
            byte[]? raw = ReadAfterPendingWrites(url);
            if (raw == null) return; // 无缓存文件或读取失败：从空白开始
            Stored? file;
            try { file = JsonSerializer.Deserialize<Stored>(raw); }
            catch (JsonException) { file = null; }
            // A file that lacks either part is ignored as a whole.
            if (file?.Entries == null || file.Order == null) return;
            foreach ((string k, CachedFileList v) in file.Entries) _entries[k] = v;
            // Only order keys that have a loaded entry are kept.
            _order.AddRange(file.Order.Where(_entries.ContainsKey));
        }
    }

    /// <summary>查询缓存；命中即视为最近使用（过期判定由调用方负责）</summary>
    public CachedFileList? Lookup(FileListCacheKey key) {
        string k = key.StorageKey;
        using (_stateLock.EnterScope()) {
            if (!_entries.TryGetValue(k, out var value)) return null;
            // A hit moves the key to the end of _order, so it becomes the last to be evicted.
            Touch(k);
            return value;
        }
    }

    /// <summary>写入缓存条目，按访问顺序淘汰并序列化落盘</summary>
    public void Save(FileListCacheKey key, CachedFileList value) {
        string k = key.StorageKey;
        using (_stateLock.EnterScope()) {
            _entries[k] = value;
            Touch(k);
            // Example: saving a 51st distinct key evicts _order[0], the least recently touched
            // key, which leaves 50 entries.
            EvictIfNeeded();
            Persist();
        }
    }

    /// <summary>移除某目录的全部缓存条目并落盘（无对应条目时跳过落盘）</summary>
    public void Invalidate(string directoryId) {
        // The trailing bar keeps the match exact: for directoryId 42 the prefix 42| matches keys
        // that start with 42| but not those that start with 420|.
        string prefix = $"{directoryId}|";
        using (_stateLock.EnterScope()) {
            // Matching keys are copied into a list first, because removing from _entries while
            // enumerating its keys would throw.
            List<string> stale = [.. _entries.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal))];
            if (stale.Count == 0) return;
            foreach (string k in stale) _entries.Remove(k);
            _order.RemoveAll(stale.Contains);
            Persist();
        }
    }

    /// <summary>原地改写某目录缓存中一条条目（本地改动后用，如标签修改），有改动时落盘</summary>
    public void UpdateItem(string directoryId, string itemId, Action<FileItem> mutate) {
        ArgumentNullException.ThrowIfNull(mutate);
        string prefix = $"{directoryId}|";
        bool changed = false;
        using (_stateLock.EnterScope()) {
            // Every cached page of the directory is checked, since a directory may be cached under
            // several keys. In each page, the first item with a matching Id is changed in place,
            // so later Lookup results return the changed object.
            foreach ((string key, CachedFileList cached) in _entries) {
                if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
                FileItem? item = cached.Items.FirstOrDefault(i => i.Id == itemId);
                if (item == null) continue;
                mutate(item);
                changed = true;
            }
            if (changed) Persist();
        }
    }

    /// <summary>清空所有缓存条目并落盘</summary>
    public void RemoveAll() {
        using (_stateLock.EnterScope()) {
            _entries.Clear();
            _order.Clear();
            Persist();
        }
    }

    /// <summary>等待已登记的落盘全部写入磁盘（测试用）</summary>
    public void FlushForTesting() {
        Task chain;
        // Only the current tail is read under the lock; the wait happens outside it, so new writes
        // can still be queued.
        using (_chainLock.EnterScope()) chain = _writeChain;
        chain.GetAwaiter().GetResult();
    }

    // 磁盘格式
    private sealed class Stored {
        public Dictionary<string, CachedFileList>? Entries { get; init; }
        public List<string>? Order { get; init; }
    }

    private void Touch(string k) {
        // Remove followed by Add moves an existing key to the end, or appends a new key; the cost
        // grows with the list length.
        _order.Remove(k);
        _order.Add(k);
    }

    private void EvictIfNeeded() {
        // This loops instead of removing a single key, so the count drops all the way back to
        // MaxEntries.
        while (_entries.Count > MaxEntries && _order.Count > 0) {
            string oldest = _order[0];
            _entries.Remove(oldest);
            _order.RemoveAt(0);
        }
    }

    /// <summary>序列化当前快照并追加到写入链；调用方已持 _stateLock</summary>
    private void Persist() {
        // With no user selected, the change stays in memory only.
        if (_fileUrl == null) return;
        // 序列化快照
        Stored file = new() {
            Entries = new(_entries),
            Order = [.. _order],
        };
        // Serialization runs here, under _stateLock, on copies of the dictionary and the list, so
        // later changes cannot alter this write. A JsonException drops only this snapshot.
        byte[] data;
        try { data = JsonSerializer.SerializeToUtf8Bytes(file); }
        catch (JsonException) { return; }
        // The path is captured now, so a later SwitchUser cannot redirect this queued write.
        string url = _fileUrl;
        using (_chainLock.EnterScope()) {
            // Each write continues from the previous tail, so snapshots land in the order Persist
            // was called and the last one wins.
            _writeChain = _writeChain.ContinueWith(_ => WriteSnapshot(url, data), TaskScheduler.Default);
        }
    }

    /// <summary>读失败按无缓存处理，而非崩溃</summary>
    private static byte[]? TryReadFile(string path) {
        if (!File.Exists(path)) return null;
        try {
            return File.ReadAllBytes(path);
        }
        catch (IOException) {
            return null;
        }
        catch (UnauthorizedAccessException) {
            return null;
        }
    }

    private byte[]? ReadAfterPendingWrites(string path) {
        byte[]? result = null;
        Task read;
        using (_chainLock.EnterScope()) {
            // The read is queued on the same chain as the writes, so it starts only after every
            // earlier write ends. It also becomes the new tail, so later writes wait for it.
            read = _writeChain.ContinueWith(_ => result = TryReadFile(path), TaskScheduler.Default);
            _writeChain = read;
        }
        // Blocks the caller until the read ends; in SwitchUser, _stateLock is still held during
        // the wait.
        read.GetAwaiter().GetResult();
        return result;
    }

    /// <summary>快照写入：经临时文件替换目标文件；静默失败，下次快照覆盖</summary>
    private static void WriteSnapshot(string path, byte[] data) {
        // The random part gives each write its own temp name beside the target.
        string temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try {
            File.WriteAllBytes(temp, data);
            // The target is only ever replaced by a fully written file and is never written in
            // place.
            File.Move(temp, path, overwrite: true);
        }
        catch (IOException) {
        }
        catch (UnauthorizedAccessException) {
        }
    }
}
