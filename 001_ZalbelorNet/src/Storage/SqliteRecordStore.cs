/*
 * Keeps a list of T records in one SQLite file, one row per record keyed by the id selector with a
 * JSON payload, and stores the list order as a JSON array in a meta table. Every load and write
 * runs on a static task chain shared by all stores of the same T, so they execute one at a time in
 * scheduling order. Save registers the latest snapshot as pending and queues a drain. The drain
 * diffs that snapshot against the last loaded or written baseline and applies upserts, deletes and
 * the order in one transaction. Database and JSON errors are logged and swallowed rather than
 * thrown.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Zalbelor.Net.Storage;

/// <summary>
/// 传输持久化库：单个 SQLite 文件承载同一条传输链路的全部记录。
/// 每条记录独立成行，写入以事务 upsert 增量完成，并与全部待写快照
/// 共用同一条写链串行化。
/// <paramref name="legacyJsonPath"/> 指向对应的旧 JSON 记录文件，
/// 首次创建数据库时一次性导入并删除。
/// </summary>
public sealed class SqliteRecordStore<T> : IDisposable where T : class
{
    private const string OrderMetaKey = "order";

    /// <summary>
    /// Each step is appended with ContinueWith, which runs after the previous step whether it
    /// completed or faulted, so one failed step doesn't stop later ones.
    /// </summary>
    private static Task _writeChain = Task.CompletedTask;
    /// <summary>
    /// Guards reading and replacing _writeChain so that concurrent callers append in a single
    /// order.
    /// </summary>
    private static readonly Lock ChainLock = new();

    private readonly Lock _sync = new();
    /// <summary>
    /// Held across a whole load or write, and by Dispose, so database work and the committed
    /// baseline never interleave; it is never taken while _sync is held.
    /// </summary>
    private readonly Lock _ioGate = new();
    private static readonly ConcurrentDictionary<SqliteRecordStore<T>, byte> LiveStores = new();

    private readonly string _databasePath;
    private readonly string? _legacyJsonPath;
    private readonly Func<T, string> _idOf;
    private readonly ILogger? _logger;
    // 数据库文件是否在本进程打开库之前就已存在
    private readonly bool _databasePreexisted;

    // 最近一次与数据库相符的快照（以 _ioGate 保护）
    private Dictionary<string, T> _committed = new(StringComparer.Ordinal);
    private List<string> _committedOrder = [];

    // 最近一次登记但尚未写入的快照（以 _sync 保护）
    private List<T>? _pending;

    // 连接以 _sync 保护
    private SqliteConnection? _connection;
    /// <summary>
    /// Once set, Connection returns null for good, so for this instance loads yield empty lists and
    /// writes are dropped.
    /// </summary>
    private bool _connectionFailed;
    /// <summary>
    /// Set before migrating, so the legacy import is tried at most once per instance even if it
    /// fails.
    /// </summary>
    private bool _migrationChecked;
    // 只在持有 _sync 时读写；写链排空后的 Dispose 仍可能与并发 Save() 竞争
    private bool _disposed;

    /// <param name="databasePath">传输持久化库文件路径（完整路径）。</param>
    /// <param name="idSelector">记录主键：任务为最终文件路径，积分为内部事件唯一标识。</param>
    /// <param name="legacyJsonPath">对应的旧 JSON 记录文件；为空则不做迁移。</param>
    /// <param name="logger">为空时静默。</param>
    public SqliteRecordStore(string databasePath, Func<T, string> idSelector,
        string? legacyJsonPath = null, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(databasePath);
        ArgumentNullException.ThrowIfNull(idSelector);

        _databasePath = databasePath;
        _idOf = idSelector;
        _legacyJsonPath = legacyJsonPath;
        _logger = logger;

        // Creation errors are ignored here; if the directory is still missing, opening the
        // database fails later and is logged in Connection.
        string? directory = Path.GetDirectoryName(databasePath);
        if (!string.IsNullOrEmpty(directory))
        {
            try { Directory.CreateDirectory(directory); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Checked before any connection opens, so a file created by this instance's first open
        // doesn't count as preexisting; only in that case is the legacy JSON imported.
        _databasePreexisted = File.Exists(databasePath);
        LiveStores[this] = 0;
    }

    /// <summary>在写链上读取库内记录：按保存的顺序排列，顺序记录之外的记录追加在末尾。</summary>
    public List<T> Load()
    {
        // Blocks the caller until the chain reaches this step, so the load sees every save queued
        // earlier; calling it from a chain step would wait on itself.
        List<T> loaded = [];
        RunOnWriteChainAndWait(() => loaded = LoadCore());
        return loaded;
    }

    private void SetPending(IReadOnlyList<T> snapshot)
    {
        // Copies the list (not the items), so later changes to the caller's list don't alter what
        // gets written.
        List<T> pending = new(snapshot.Count);
        for (int i = 0; i < snapshot.Count; i++)
        {
            pending.Add(snapshot[i]);
        }

        lock (_sync)
        {
            // Replaces any snapshot not yet drained, so only the latest one is written.
            _pending = pending;
        }
    }

    private static void RunOnWriteChainAndWait(Action work)
    {
        Task task;
        lock (ChainLock)
        {
            task = _writeChain = _writeChain.ContinueWith(_ => work(), TaskScheduler.Default);
        }
        task.GetAwaiter().GetResult();
    }

    /// <summary>在写链上冲刷挂起快照，无挂起时跳过。</summary>
    private void DrainPending()
    {
        List<T>? snapshot;
        lock (_sync)
        {
            // Taking and clearing together lets saves coalesce: after Save(A) then Save(B) before
            // any drain runs, the first drain writes B and the second finds null and returns.
            snapshot = _pending;
            _pending = null;
        }
        if (snapshot == null)
        {
            return;
        }
        WriteSnapshot(snapshot);
    }

    // -----------------------------------------------------------------
    // 连接
    // -----------------------------------------------------------------

    private SqliteConnection? Connection()
    {
        lock (_sync)
        {
            if (_disposed || _connectionFailed)
            {
                return null;
            }
            if (_connection != null)
            {
                return _connection;
            }

            SqliteConnection? connection = null;
            try
            {
                // Pooling is off, so disposing the connection closes the file instead of returning
                // it to a pool.
                connection = new SqliteConnection(
                    new SqliteConnectionStringBuilder { DataSource = _databasePath, Pooling = false }.ConnectionString);
                connection.Open();
                Execute(connection, "PRAGMA journal_mode=WAL;");
                Execute(connection, "PRAGMA synchronous=FULL;");
                // Waits up to 5000 ms for locks held by other connections instead of failing at
                // once.
                Execute(connection, "PRAGMA busy_timeout=5000;");
                Execute(connection,
                    "CREATE TABLE IF NOT EXISTS records (id TEXT PRIMARY KEY, payload BLOB NOT NULL);");
                Execute(connection,
                    "CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value BLOB NOT NULL);");
                _connection = connection;
                return connection;
            }
            catch (SqliteException ex)
            {
                // Disposes the half-opened connection; the failure flag makes this the last
                // attempt for this instance.
                connection?.Dispose();
                _connectionFailed = true;
                _logger?.LogWarning(ex, "打开传输持久化库失败：{Path}", _databasePath);
                return null;
            }
        }
    }

    private static void Execute(SqliteConnection conn, string sql)
    {
        using SqliteCommand command = conn.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    // -----------------------------------------------------------------
    // 读取
    // -----------------------------------------------------------------
    private List<T> LoadCore()
    {
        using (_ioGate.EnterScope())
            return LoadCoreLocked();
    }

    private List<T> LoadCoreLocked()
    {
        SqliteConnection? conn = Connection();
        if (conn == null)
        {
            return [];
        }

        // The import runs before the read, so the migrated rows show up in this first load.
        if (!_migrationChecked)
        {
            _migrationChecked = true;
            if (!_databasePreexisted)
            {
                MigrateLegacyJson(conn);
            }
        }

        try
        {
            Dictionary<string, T> byId = new(StringComparer.Ordinal);
            using (SqliteCommand command = conn.CreateCommand())
            {
                command.CommandText = "SELECT id, payload FROM records";
                using SqliteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string id = reader.GetString(0);
                    // Rows whose payload deserializes to null are skipped.
                    T? item = JsonSerializer.Deserialize<T>((byte[])reader["payload"]);
                    if (item != null)
                    {
                        byId[id] = item;
                    }
                }
            }

            List<string> order = ReadOrder(conn);
            List<T> result = new(byId.Count);
            HashSet<string> taken = new(StringComparer.Ordinal);
            // Example: a stored order of [b, x, a] with rows a, b, c gives b, a, c. Here x has no
            // row and is skipped, and c is missing from the order and appended; taken also drops
            // repeated ids in the order.
            foreach (string id in order)
            {
                if (byId.TryGetValue(id, out T? item) && taken.Add(id))
                {
                    result.Add(item);
                }
            }
            // 未出现在顺序记录中的记录追加在末尾
            foreach ((string id, T item) in byId)
            {
                if (taken.Add(id))
                {
                    result.Add(item);
                }
            }

            // Resets the diff baseline to what was just read. Before any successful load or write
            // the baseline is empty, so a write then upserts every item and deletes no existing
            // row.
            _committed = new Dictionary<string, T>(StringComparer.Ordinal);
            _committedOrder = new List<string>(result.Count);
            foreach (T item in result)
            {
                string id = _idOf(item);
                _committed[id] = item;
                _committedOrder.Add(id);
            }
            return result;
        }
        catch (SqliteException ex)
        {
            // On failure the previous baseline is kept and callers get an empty list.
            _logger?.LogWarning(ex, "读取传输持久化库失败：{Path}", _databasePath);
            return [];
        }
        catch (JsonException ex)
        {
            _logger?.LogWarning(ex, "解码传输持久化记录失败：{Path}", _databasePath);
            return [];
        }
    }

    private static List<string> ReadOrder(SqliteConnection conn)
    {
        using SqliteCommand command = conn.CreateCommand();
        command.CommandText = "SELECT value FROM meta WHERE key = $k";
        command.Parameters.AddWithValue("$k", OrderMetaKey);
        // A missing row, a non-blob value or unreadable JSON all give an empty order, so every
        // record is then appended in dictionary order.
        if (command.ExecuteScalar() is byte[] blob)
        {
            try
            {
                return JsonSerializer.Deserialize<List<string>>(blob) ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }
        return [];
    }

    private void MigrateLegacyJson(SqliteConnection conn)
    {
        if (string.IsNullOrEmpty(_legacyJsonPath) || !File.Exists(_legacyJsonPath))
        {
            return;
        }

        try
        {
            byte[] data = File.ReadAllBytes(_legacyJsonPath);
            List<T> legacy = JsonSerializer.Deserialize<List<T>>(data) ?? [];

            // Rows and order are committed together, and the JSON file is deleted only after the
            // commit; any failure is just logged and, since _migrationChecked is already set, not
            // retried by this instance.
            using (SqliteTransaction transaction = conn.BeginTransaction())
            {
                List<string> order = new(legacy.Count);
                foreach (T item in legacy)
                {
                    string id = _idOf(item);
                    order.Add(id);
                    Upsert(conn, transaction, id, JsonSerializer.SerializeToUtf8Bytes(item));
                }
                WriteOrder(conn, transaction, order);
                transaction.Commit();
            }
            File.Delete(_legacyJsonPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or SqliteException)
        {
            _logger?.LogWarning(ex, "迁移旧传输持久化文件失败：{Path}", _legacyJsonPath);
        }
    }

    // -----------------------------------------------------------------
    // 写入
    // -----------------------------------------------------------------

    /// <summary>
    /// 将一份完整快照登记为挂起，并在写链上调度写入；不等待写入完成。
    /// </summary>
    public void Save(IReadOnlyList<T> snapshot)
    {
        // Returns at once; write failures are logged on the chain thread and never reach the
        // caller.
        ArgumentNullException.ThrowIfNull(snapshot);
        SetPending(snapshot);
        lock (ChainLock)
        {
            _writeChain = _writeChain.ContinueWith(_ => DrainPending(), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// 将一份完整快照登记为挂起，在写链上调度写入，并返回该次写入完成的任务。
    /// </summary>
    public Task SaveAndWaitAsync(IReadOnlyList<T> snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        SetPending(snapshot);
        Task chain;
        lock (ChainLock)
        {
            _writeChain = _writeChain.ContinueWith(_ => DrainPending(), TaskScheduler.Default);
            // The returned task ends after this drain, which writes this snapshot, a newer one
            // that replaced it, or nothing if an earlier queued drain already took it; logged
            // write failures still let it complete normally.
            chain = _writeChain;
        }
        return chain;
    }

    /// <summary>等待所有已调度但尚未入库的保存完成。仅供测试使用。</summary>
    internal static void FlushAllForTesting()
    {
        Task chain;
        lock (ChainLock)
        {
            // Waits for the whole shared chain, including work queued by other stores of the same
            // T.
            chain = _writeChain;
        }
        chain.GetAwaiter().GetResult();
    }

    private void WriteSnapshot(List<T> snapshot)
    {
        using (_ioGate.EnterScope())
            WriteSnapshotLocked(snapshot);
    }

    private void WriteSnapshotLocked(List<T> snapshot)
    {
        SqliteConnection? conn = Connection();
        if (conn == null)
        {
            return;
        }

        try
        {
            // With duplicate ids, the last item wins in byId while order keeps every occurrence:
            // ids [a, b, a] store the order [a, b, a] and the second a, and a later load returns
            // a, b.
            List<string> order = new(snapshot.Count);
            Dictionary<string, T> byId = new(snapshot.Count, StringComparer.Ordinal);
            foreach (T item in snapshot)
            {
                string id = _idOf(item);
                order.Add(id);
                byId[id] = item;
            }

            using (SqliteTransaction transaction = conn.BeginTransaction())
            {
                // 新增或变更的记录
                foreach ((string id, T item) in byId)
                {
                    // Unchanged means equal by EqualityComparer<T>.Default; when T keeps reference
                    // equality, an item mutated in place compares equal to its baseline entry and
                    // is not rewritten.
                    if (!_committed.TryGetValue(id, out T? committed) || !EqualityComparer<T>.Default.Equals(committed, item))
                    {
                        Upsert(conn, transaction, id, JsonSerializer.SerializeToUtf8Bytes(item));
                    }
                }

                // 已移除的记录
                foreach (string id in _committedOrder)
                {
                    if (!byId.ContainsKey(id))
                    {
                        Delete(conn, transaction, id);
                    }
                }

                // The order blob is rewritten only when the id sequence differs from the baseline.
                if (!order.SequenceEqual(_committedOrder, StringComparer.Ordinal))
                {
                    WriteOrder(conn, transaction, order);
                }
                transaction.Commit();
            }
            // The baseline moves only after a commit; on an exception the transaction is disposed
            // uncommitted, and the next write diffs against the old baseline again.
            _committed = byId;
            _committedOrder = order;
        }
        catch (SqliteException ex)
        {
            _logger?.LogWarning(ex, "写入传输持久化库失败：{Path}", _databasePath);
        }
        catch (JsonException ex)
        {
            _logger?.LogWarning(ex, "编码传输持久化记录失败：{Path}", _databasePath);
        }
    }

    private static void Upsert(SqliteConnection conn, SqliteTransaction tx, string id, byte[] payload)
    {
        using SqliteCommand command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "INSERT INTO records (id, payload) VALUES ($id, $p) " +
                              "ON CONFLICT(id) DO UPDATE SET payload = excluded.payload";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$p", payload);
        command.ExecuteNonQuery();
    }

    private static void Delete(SqliteConnection conn, SqliteTransaction tx, string id)
    {
        using SqliteCommand command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "DELETE FROM records WHERE id = $id";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    private static void WriteOrder(SqliteConnection conn, SqliteTransaction tx, List<string> order)
    {
        using SqliteCommand command = conn.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "INSERT INTO meta (key, value) VALUES ($k, $v) " +
                              "ON CONFLICT(key) DO UPDATE SET value = excluded.value";
        command.Parameters.AddWithValue("$k", OrderMetaKey);
        command.Parameters.AddWithValue("$v", JsonSerializer.SerializeToUtf8Bytes(order));
        command.ExecuteNonQuery();
    }

    // -----------------------------------------------------------------
    // 生命周期
    // -----------------------------------------------------------------

    public void Dispose()
    {
        // Waits only for the chain as it stands now; steps queued afterwards run against a
        // disposed store, where Connection returns null, so loads return empty and writes are
        // skipped.
        Task chain;
        lock (ChainLock)
        {
            chain = _writeChain;
        }
        try
        {
            chain.GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "关闭前排空写链失败：{Path}", _databasePath);
        }

        // Taking _ioGate first waits out any load or write still in progress and keeps the same
        // lock order as those paths.
        using (_ioGate.EnterScope())
        using (_sync.EnterScope())
        {
            if (_disposed) return;
            _disposed = true;
            _connection?.Dispose();
            _connection = null;
        }
        LiveStores.TryRemove(this, out _);
    }
}
