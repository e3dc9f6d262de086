/*
 * Remembers signed-in accounts, each with its session and a profile snapshot, as one JSON list in
 * an ISessionStorage. SavedAccountStore loads the list lazily on first use and keeps it in memory.
 * Every mutation rewrites the whole list, unless persistence is switched off. Every public member
 * holds _lock, and the private …Locked helpers assume the caller already holds it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Zalbelor.Net.Networking;

namespace Zalbelor.Net.Auth;

/// <summary>
/// 已记住的账号：免重新登录的会话，附带本地资料快照（最后已知资料）。
/// </summary>
public sealed record SavedAccount
{
    /// <summary>
    /// These JSON names define the stored format, so renaming one stops existing stored entries
    /// from mapping.
    /// </summary>
    [JsonPropertyName("userId")]
    public required long UserId { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("avatarURL")]
    public string? AvatarUrl { get; init; }

    [JsonPropertyName("vipName")]
    public string? VipName { get; init; }

    [JsonPropertyName("session")]
    public required Session Session { get; init; }

    /// <summary>
    /// When the value is absent from the JSON it stays at its default, so the entry sorts last in
    /// Accounts and is evicted first.
    /// </summary>
    [JsonPropertyName("lastActiveAt")]
    public DateTimeOffset LastActiveAt { get; init; }
}

/// <summary>已记住账号（会话 + 资料快照）的落库存储：
/// 按 UserId 去重、最近活跃优先、最多保留 <see cref="MaxAccounts"/> 个、整体序列化写入 <see cref="ISessionStorage"/>。
/// 线程安全（内部锁）。默认落盘，可通过 <see cref="PersistenceEnabled"/> 关闭。</summary>
public sealed class SavedAccountStore
{
    /// <summary>最多保留账号数。</summary>
    public const int MaxAccounts = 5;

    private readonly ISessionStorage _storage;
    /// <summary>
    /// Guards _loaded, _cached and _persistence.
    /// </summary>
    private readonly Lock _lock = new();

    /// <summary>
    /// Set before storage is read, so an empty or unreadable load is not retried.
    /// </summary>
    private bool _loaded;
    private List<SavedAccount> _cached = [];
    /// <summary>
    /// Starts true on every new store and is not itself persisted.
    /// </summary>
    private bool _persistence = true;

    public SavedAccountStore(ISessionStorage storage)
    {
        _storage = storage;
    }

    /// <summary>账号列表是否落盘（记住登录开关）。关闭时清空已有落盘。</summary>
    public bool PersistenceEnabled
    {
        get { using (_lock.EnterScope()) { return _persistence; } }
        set
        {
            using (_lock.EnterScope())
            {
                // Setting the current value does nothing, so switching off twice does not clear
                // storage a second time.
                if (value == _persistence) { return; }
                // Loading before the flag flips keeps stored accounts in memory: switching off
                // clears storage but keeps, say, 3 cached accounts, and switching back on writes
                // those 3 back.
                LoadIfNeededLocked();
                _persistence = value;
                if (value) { WriteLocked(); }
                else { _storage.Clear(); }
            }
        }
    }

    /// <summary>全部已记住账号（按最近活跃倒序）。</summary>
    public IReadOnlyList<SavedAccount> Accounts
    {
        get
        {
            using (_lock.EnterScope())
            {
                LoadIfNeededLocked();
                // Returns a sorted copy; _cached stays in insertion order, with updates made in
                // place.
                return [.. _cached.OrderByDescending(a => a.LastActiveAt)];
            }
        }
    }

    /// <summary>按 userId 查找已记住账号。</summary>
    public SavedAccount? Account(long userId)
    {
        using (_lock.EnterScope())
        {
            LoadIfNeededLocked();
            // Upsert keeps at most one entry per userId, so the first match is normally the only
            // one.
            return _cached.FirstOrDefault(a => a.UserId == userId);
        }
    }

    /// <summary>新增或更新（按 userId 去重、新的最近活跃靠前），超出上限时丢弃最久未活跃者（不丢刚写入的）。</summary>
    public void Upsert(long userId, Session session,
                       string? name = null, string? avatarUrl = null, string? vipName = null,
                       DateTimeOffset? lastActiveAt = null)
    {
        // The timestamp is taken before the lock is entered.
        var date = lastActiveAt ?? DateTimeOffset.UtcNow;
        using (_lock.EnterScope())
        {
            LoadIfNeededLocked();
            int index = _cached.FindIndex(a => a.UserId == userId);
            if (index >= 0)
            {
                var old = _cached[index];
                // Name is kept when null or empty is passed, but AvatarUrl and VipName are kept
                // only on null, so an empty string overwrites them. An update does not change the
                // count, so it never evicts.
                _cached[index] = old with
                {
                    Session = session,
                    LastActiveAt = date,
                    Name = string.IsNullOrEmpty(name) ? old.Name : name,
                    AvatarUrl = avatarUrl ?? old.AvatarUrl,
                    VipName = vipName ?? old.VipName,
                };
            }
            else
            {
                _cached.Add(new SavedAccount
                {
                    UserId = userId,
                    Name = name ?? "",
                    AvatarUrl = avatarUrl,
                    VipName = vipName,
                    Session = session,
                    LastActiveAt = date,
                });
                // The new entry is excluded from eviction even if its time is oldest. Example: 5
                // stored plus the new one gives 6, and the other account with the earliest
                // LastActiveAt is dropped; loaded data holding 7 loses 3.
                while (_cached.Count > MaxAccounts)
                {
                    var eldest = _cached.Where(a => a.UserId != userId).OrderBy(a => a.LastActiveAt).FirstOrDefault();
                    if (eldest is null) { break; }
                    _cached.Remove(eldest);
                }
            }
            // Called even with persistence off; WriteLocked then returns without touching storage.
            WriteLocked();
        }
    }

    /// <summary>移除指定账号。</summary>
    public void Remove(long userId)
    {
        using (_lock.EnterScope())
        {
            LoadIfNeededLocked();
            // When nothing matched, storage is not rewritten.
            if (_cached.RemoveAll(a => a.UserId == userId) == 0) { return; }
            WriteLocked();
        }
    }

    /// <summary>清空全部已记住账号。</summary>
    public void Clear()
    {
        using (_lock.EnterScope())
        {
            // Marking the list as loaded stops stale stored data from being read back; storage is
            // cleared even when persistence is off.
            _cached = [];
            _loaded = true;
            _storage.Clear();
        }
    }

    private void LoadIfNeededLocked()
    {
        if (_loaded) { return; }
        _loaded = true;
        var data = _storage.Load();
        if (data is null) { return; }
        try
        {
            // Unreadable JSON leaves an empty list in memory, and the stored bytes stay until the
            // next write or clear.
            _cached = JsonSerializer.Deserialize<List<SavedAccount>>(data) ?? [];
        }
        catch (JsonException)
        {
            _cached = [];
        }
    }

    private void WriteLocked()
    {
        if (!_persistence) { return; }
        // An empty list clears storage instead of saving an empty JSON array.
        if (_cached.Count == 0)
        {
            _storage.Clear();
            return;
        }
        try
        {
            // Only JsonException is caught, so a storage failure propagates; the in-memory list
            // has already been changed either way.
            _storage.Save(JsonSerializer.SerializeToUtf8Bytes(_cached));
        }
        catch (JsonException)
        {
            // 写入失败不上抛，保持内存不变。
        }
    }
}
