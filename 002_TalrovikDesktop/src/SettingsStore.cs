/*
 * Keeps settings in memory as a map from key to JSON value, loaded once from a file and written
 * back as a sorted, indented JSON object. Typed getters return the caller's default for a missing
 * key or a value of the wrong JSON kind. Typed setters skip values that have not changed;
 * otherwise they raise SettingChanged and schedule a save 400 ms later, and each new change
 * cancels the save still pending. Flush and Dispose cancel any pending save and write at once. One
 * lock guards the map and the pending token, while serialization and file I/O run outside it.
 */
using System.Text.Json;

namespace Talrovik.Desktop;

/// <summary>
/// 设置持久化：单文件 JSON（键到任意 JSON 值），写入走临时文件 + 原子替换。
/// </summary>
public sealed class SettingsStore : IDisposable
{
    /// <summary>防抖等待时间：连续写入（拖动窗口/分割条）合并为最后一次落盘。</summary>
    private static readonly TimeSpan DebounceInterval = TimeSpan.FromMilliseconds(400);

    /// <summary>
    /// Guards _values and _pendingSaveCts; after construction, every read and write of either one
    /// goes through it.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly string _filePath;
    /// <summary>
    /// Awaited with the debounce interval and the pending save's token. It is Task.Delay by default
    /// and can be replaced so the wait can be controlled.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _debounceDelay;
    private readonly Dictionary<string, JsonElement> _values;
    /// <summary>
    /// Token of the one save currently waiting out the debounce, or null when no save is pending. A
    /// delayed save writes only if its token is still this one.
    /// </summary>
    private CancellationTokenSource? _pendingSaveCts;
    private bool _disposed;

    /// <summary>
    /// 仅供测试：最近一次调度的延时落盘任务，方便测试确定性地等待其完成，
    /// 避免与固定的 400ms 等待竞态。
    /// </summary>
    internal Task PendingSaveTaskForTests { get; private set; } = Task.CompletedTask;

    /// <summary>已持久化的设置键被变更并真正改值后触发；重复写入同一值不会触发。</summary>
    public event EventHandler<string>? SettingChanged;

    /// <summary>
    /// 创建设置存储对象。
    /// </summary>
    /// <param name="filePath">设置 JSON 文件的完整路径；文件不存在时使用空设置。</param>
    /// <param name="debounceDelay">测试用注入点（默认为 <see cref="Task.Delay(TimeSpan, CancellationToken)"/>）。</param>
    /// <exception cref="ArgumentException"><paramref name="filePath"/> 为空。</exception>
    public SettingsStore(string filePath, Func<TimeSpan, CancellationToken, Task>? debounceDelay = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(filePath);
        _filePath = filePath;
        _debounceDelay = debounceDelay ?? Task.Delay;
        _values = LoadFromFile(filePath);
    }

    // ---------- 读取 ----------

    /// <summary>读取字符串项，不存在或类型不符时返回默认值。</summary>
    /// <param name="key">设置键。</param>
    /// <param name="default">缺失或类型不符时返回的默认值。</param>
    /// <returns>字符串设置项；缺失、存储项不是字符串或读取值为空时返回 <paramref name="default"/>。</returns>
    public string GetString(string key, string @default)
    {
        using (_lock.EnterScope())
        {
            return _values.TryGetValue(key, out var element) && element.ValueKind == JsonValueKind.String
                ? element.GetString() ?? @default
                : @default;
        }
    }

    /// <summary>
    /// 判断是否存在指定键的字符串设置项，并在命中时一次性读取其值（避免调用方用
    /// <see cref="ContainsKey"/> + <see cref="GetString(string, string)"/> 两次加锁读同一键）。
    /// </summary>
    /// <param name="key">设置键。</param>
    /// <param name="value">
    /// 存在且类型为字符串时返回该值；不存在或类型不符时为 <see langword="null"/>（调用方应先判断返回值）。
    /// </param>
    /// <returns>指定键存在且存储项为字符串时为 <see langword="true"/>，否则为 <see langword="false"/>。</returns>
    public bool TryGetString(string key, out string value)
    {
        using (_lock.EnterScope())
        {
            if (_values.TryGetValue(key, out var element)
                && element.ValueKind == JsonValueKind.String
                && element.GetString() is { } stringValue)
            {
                value = stringValue;
                return true;
            }

            value = null!;
            return false;
        }
    }

    /// <summary>检查是否存在指定键，调用方应用此代替自行读取内部字典。</summary>
    /// <param name="key">设置键。</param>
    /// <returns>指定键已存在于设置项中时为 <see langword="true"/>，否则为 <see langword="false"/>。</returns>
    public bool ContainsKey(string key)
    {
        using (_lock.EnterScope())
        {
            return _values.ContainsKey(key);
        }
    }

    /// <summary>读取布尔项，不存在或类型不符时返回默认值。</summary>
    /// <param name="key">设置键。</param>
    /// <param name="default">缺失或类型不符时返回的默认值。</param>
    /// <returns>布尔设置项；缺失或存储项不是 JSON 布尔值时返回 <paramref name="default"/>。</returns>
    public bool GetBool(string key, bool @default)
    {
        using (_lock.EnterScope())
        {
            return _values.TryGetValue(key, out var element) && IsJsonBool(element)
                ? element.GetBoolean()
                : @default;
        }
    }

    /// <summary>读取整数项，不存在或类型不符时返回默认值。</summary>
    /// <param name="key">设置键。</param>
    /// <param name="default">缺失或类型不符时返回的默认值。</param>
    /// <returns>可解析为 <see cref="int"/> 的数字设置项；其它情况返回 <paramref name="default"/>。</returns>
    public int GetInt(string key, int @default)
    {
        using (_lock.EnterScope())
        {
            // TryGetInt32 fails for numbers with a fraction or outside the int range, such as 3.5
            // or 3000000000, so those also return the default.
            return _values.TryGetValue(key, out var element)
                && element.ValueKind == JsonValueKind.Number
                && element.TryGetInt32(out var value)
                    ? value
                    : @default;
        }
    }

    /// <summary>读取浮点项，不存在或类型不符时返回默认值。</summary>
    /// <param name="key">设置键。</param>
    /// <param name="default">缺失或类型不符时返回的默认值。</param>
    /// <returns>可解析为 <see cref="double"/> 的数字设置项；其它情况返回 <paramref name="default"/>。</returns>
    public double GetDouble(string key, double @default)
    {
        using (_lock.EnterScope())
        {
            return _values.TryGetValue(key, out var element)
                && element.ValueKind == JsonValueKind.Number
                && element.TryGetDouble(out var value)
                    ? value
                    : @default;
        }
    }

    // ---------- 写入（值未变化时不落盘、不通知；变化后延迟 400ms 落盘）----------

    /// <summary>写入字符串项；值未变化时不触发通知、不安排落盘。</summary>
    /// <param name="key">设置键（非空）。</param>
    /// <param name="value">字符串值（不可为 <see langword="null"/>）。</param>
    /// <exception cref="ArgumentException"><paramref name="key"/> 为空。</exception>
    /// <exception cref="ArgumentNullException"><paramref name="value"/> 为 <see langword="null"/>。</exception>
    public void SetString(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentNullException.ThrowIfNull(value);
        // The predicate checks the stored kind as well as the value. A key holding the number 1 is
        // therefore replaced by the string "1" and counts as a change.
        SetValue(key, JsonSerializer.SerializeToElement(value), existing => existing.ValueKind == JsonValueKind.String && existing.GetString() == value);
    }

    /// <summary>写入布尔项；值未变化时不触发通知、不安排落盘。</summary>
    /// <param name="key">设置键（非空）。</param>
    /// <param name="value">布尔值。</param>
    /// <exception cref="ArgumentException"><paramref name="key"/> 为空。</exception>
    public void SetBool(string key, bool value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        SetValue(key, JsonSerializer.SerializeToElement(value), existing => IsJsonBool(existing) && existing.GetBoolean() == value);
    }

    /// <summary>写入整数项；值未变化时不触发通知、不安排落盘。</summary>
    /// <param name="key">设置键（非空）。</param>
    /// <param name="value">整数值。</param>
    /// <exception cref="ArgumentException"><paramref name="key"/> 为空。</exception>
    public void SetInt(string key, int value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        SetValue(key, JsonSerializer.SerializeToElement(value), existing =>
            existing.ValueKind == JsonValueKind.Number && existing.TryGetInt32(out var stored) && stored == value);
    }

    /// <summary>
    /// 写入浮点项。非有限值（<see cref="double.NaN"/>、<see cref="double.PositiveInfinity"/>、
    /// <see cref="double.NegativeInfinity"/>）会被静默丢弃——属于"无效输入"的规范恢复。
    /// </summary>
    /// <param name="key">设置键（非空）。</param>
    /// <param name="value">浮点值；必须为有限值。</param>
    /// <exception cref="ArgumentException"><paramref name="key"/> 为空。</exception>
    public void SetDouble(string key, double value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // 不接受非有限值（NaN / 无穷）：JSON 无法表示它们。
        if (!double.IsFinite(value))
        {
            return;
        }

        // Any stored number that converts to double is compared, so SetDouble(key, 5.0) over a
        // stored 5 counts as unchanged and leaves the stored 5 in place.
        SetValue(key, JsonSerializer.SerializeToElement(value), existing =>
            existing.ValueKind == JsonValueKind.Number && existing.TryGetDouble(out var stored) && stored.Equals(value));
    }

    // ---------- 落盘 ----------

    /// <summary>立即取消防抖挂起并落盘。</summary>
    public void Flush()
    {
        // The pending token is detached under the lock before it is cancelled, so its delayed save
        // finds it is no longer current and skips writing. The save then runs synchronously on the
        // caller's thread, even when nothing was pending.
        CancellationTokenSource? pending;
        using (_lock.EnterScope())
        {
            pending = _pendingSaveCts;
            _pendingSaveCts = null;
        }

        pending?.Cancel();
        SaveToFile();
    }

    /// <summary>释放时立即落盘设置文件。</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before flushing, so a second Dispose returns without writing again.
        _disposed = true;
        Flush();
    }

    // ---------- 内部 ----------

    private void SetValue(string key, JsonElement newValue, Func<JsonElement, bool> matchesExisting)
    {
        bool changed;
        using (_lock.EnterScope())
        {
            // The predicate gets the stored element and decides whether the new value equals it; a
            // missing key always counts as a change.
            if (_values.TryGetValue(key, out var existing) && matchesExisting(existing))
            {
                changed = false;
            }
            else
            {
                _values[key] = newValue;
                changed = true;
            }
        }

        // The event and the save scheduling run after the lock is released, so handlers already
        // see the new value and do not run while the lock is held.
        if (!changed)
        {
            return;
        }

        SettingChanged?.Invoke(this, key);
        ScheduleDebouncedSave();
    }

    /// <summary>挂起一次延迟落盘，并取消旧的挂起（即「防抖」：连续写入只落盘最后一次）。</summary>
    private void ScheduleDebouncedSave()
    {
        // Example: a write at 0 ms schedules save A, and a write at 100 ms cancels A and schedules
        // B. B writes at about 500 ms, so the two changes produce a single file write.
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        using (_lock.EnterScope())
        {
            previous = _pendingSaveCts;
            _pendingSaveCts = cts;
        }

        previous?.Cancel();
        PendingSaveTaskForTests = RunDebouncedSaveAsync(cts);
    }

    private async Task RunDebouncedSaveAsync(CancellationTokenSource cts)
    {
        try
        {
            // ConfigureAwait(false) lets the rest of the method, including the file write,
            // continue on a thread-pool thread rather than the caller's context.
            await _debounceDelay(DebounceInterval, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Covers a delay that finishes without throwing even though the token was cancelled, such
        // as an injected delay that ignores the token.
        if (cts.Token.IsCancellationRequested)
        {
            return;
        }

        using (_lock.EnterScope())
        {
            // After the delay, a newer schedule or a Flush may have replaced or cleared the
            // pending token. Only the still-current save goes on, so an outdated save never
            // writes.
            if (!ReferenceEquals(_pendingSaveCts, cts))
            {
                return;
            }

            _pendingSaveCts = null;
        }

        // 保存失败（磁盘满、权限等）时异常留在任务中；下一次写入会重新安排落盘。
        SaveToFile();
    }

    private void SaveToFile()
    {
        List<KeyValuePair<string, JsonElement>> snapshot;
        using (_lock.EnterScope())
        {
            // Copies the entries under the lock, so the rest of the save works on a stable
            // snapshot while other threads keep reading and writing.
            snapshot = _values.ToList();
        }

        // JSON 序列化在锁外，避免长序列化期间长时间阻塞并发的 Get/Set 调用。
        snapshot.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        // The snapshot, sorted by ordinal key so the file's key order does not depend on insertion
        // order, is written into memory as one indented JSON object before any file is touched.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            foreach (var (key, element) in snapshot)
            {
                writer.WritePropertyName(key);
                element.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        // Creates the target folder when the path has a directory part; a bare file name is
        // written relative to the current directory.
        var directory = Path.GetDirectoryName(_filePath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // 临时文件名带随机后缀：即使出现并发落盘（Flush 与防抖任务同时触发），
        // 也不会出现两个写入共享同一临时文件名而互相覆盖的情况。
        var temp = $"{_filePath}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temp, buffer.ToArray());
        // The target is replaced only by moving the fully written temp file over it, so a failure
        // while writing the bytes leaves the existing settings file untouched.
        File.Move(temp, _filePath, overwrite: true);
    }

    private static Dictionary<string, JsonElement> LoadFromFile(string filePath)
    {
        // Every failure path here (missing file, read error, denied access, malformed JSON, or a
        // root that is not an object) starts with empty settings instead of throwing.
        if (!File.Exists(filePath))
        {
            return new();
        }

        string raw;
        try
        {
            raw = File.ReadAllText(filePath);
        }
        catch (IOException)
        {
            return new();
        }
        catch (UnauthorizedAccessException)
        {
            return new();
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return new();
            }

            var loaded = new Dictionary<string, JsonElement>();
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Clone detaches each value from the document, which is disposed when this block
                // exits. If a property name repeats, the last value wins.
                loaded[property.Name] = property.Value.Clone();
            }

            return loaded;
        }
        catch (JsonException)
        {
            return new();
        }
    }

    /// <summary>
    /// JSON booleans have two separate kinds, True and False, rather than a single boolean kind.
    /// </summary>
    private static bool IsJsonBool(JsonElement element)
        => element.ValueKind is JsonValueKind.True or JsonValueKind.False;
}
