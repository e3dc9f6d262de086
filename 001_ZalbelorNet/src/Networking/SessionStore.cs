using System.Text.Json;

namespace Zalbelor.Net.Networking;

/// <summary>Thread-safe in-memory session cache with pluggable persistence behind
/// <see cref="ISessionStorage"/>.</summary>
public sealed class SessionStore(ISessionStorage storage)
{
	private readonly ISessionStorage _storage = storage;

	private Session? _cached;

	private bool _loaded;

	private readonly Lock _lock = new();

	/// <summary>Whether the session is written to storage. Turning it off clears the
	/// storage; turning it back on writes the cached session.</summary>
	public bool PersistenceEnabled
	{
		get { using (_lock.EnterScope()) { return _persistenceEnabled; } }
		set
		{
			using (_lock.EnterScope())
			{
				// Setting the current value is a no-op, so enabling twice doesn't rewrite storage.
				if (_persistenceEnabled == value)
				{
					return;
				}

				_persistenceEnabled = value;
				if (value)
				{
					if (_cached is { } cached)
					{
						WriteToStorageLocked(cached);
					}
				}
				else
				{
					// Only storage is cleared. The cached session stays in memory and is written
					// again if persistence is re-enabled.
					_storage.Clear();
				}
			}
		}
	}

	private bool _persistenceEnabled = true;

	public Session? Session
	{
		get
		{
			using (_lock.EnterScope())
			{
				EnsureLoadedLocked();
				return _cached;
			}
		}
	}

	public void Save(Session session)
	{
		using (_lock.EnterScope())
		{
			_cached = session;
			// Marking loaded stops a later read from replacing this session with stored data.
			_loaded = true;
			WriteToStorageLocked(session);
		}
	}

	/// <summary>Merges incoming cookies into the cached session, adding new names and
	/// overwriting changed values, and returns the names that were added or changed.
	/// Nothing is merged when there is no cached session.</summary>
	public IReadOnlyList<string> MergeCookies(IReadOnlyDictionary<string, string> incoming)
	{
		using var scope = _lock.EnterScope();
		EnsureLoadedLocked();
		if (_cached is not { } cached || incoming.Count == 0)
		{
			return [];
		}

		// A copy, so the previous Session record and anyone holding it keep their cookies
		// unchanged.
		var merged = new Dictionary<string, string>(cached.Cookies);
		var changed = new List<string>();
		foreach (var (name, value) in incoming)
		{
			if (!merged.TryGetValue(name, out var existing))
			{
				merged[name] = value;
				changed.Add(name);
			}
			else if (existing != value)
			{
				merged[name] = value;
				changed.Add(name);
			}
		}

		if (changed.Count == 0)
		{
			return [];
		}

		var updated = cached with { Cookies = merged };
		_cached = updated;
		WriteToStorageLocked(updated);
		return changed;
	}

	/// <summary>
	/// Removes the named cookies from the cached session. Without a cached session
	/// nothing is removed, and names the session doesn't hold are ignored.
	/// Returns the sorted names actually removed.
	/// </summary>
	public IReadOnlyList<string> RemoveCookies(IEnumerable<string> names)
	{
		ArgumentNullException.ThrowIfNull(names);
		// Names are materialised before the lock so a lazy sequence never runs inside it.
		var wanted = names.ToHashSet(StringComparer.Ordinal);
		if (wanted.Count == 0)
		{
			return [];
		}

		using var scope = _lock.EnterScope();
		EnsureLoadedLocked();
		if (_cached is not { } cached)
		{
			return [];
		}

		var merged = new Dictionary<string, string>(cached.Cookies, StringComparer.Ordinal);
		// Remove is the filter: each wanted name is dropped as a side effect, and ToList forces it
		// to run.
		var removed = wanted.Where(merged.Remove).Order(StringComparer.Ordinal).ToList();
		if (removed.Count == 0)
		{
			return [];
		}

		var updated = cached with { Cookies = merged };
		_cached = updated;
		WriteToStorageLocked(updated);
		return removed;
	}

	public void Clear()
	{
		using (_lock.EnterScope())
		{
			_cached = null;
			_loaded = true;
			_storage.Clear();
		}
	}

	private void EnsureLoadedLocked()
	{
		if (_loaded)
		{
			return;
		}

		// Storage is read at most once. Unreadable JSON leaves no session until Save is called.
		var bytes = _storage.Load();
		if (bytes is not null)
		{
			try
			{
				_cached = JsonSerializer.Deserialize<Session>(bytes);
			}
			catch (JsonException)
			{
				_cached = null;
			}
		}

		_loaded = true;
	}

	private void WriteToStorageLocked(Session session)
	{
		if (!_persistenceEnabled)
		{
			return;
		}

		// Serialisation failures are swallowed. The in-memory session is already updated either
		// way.
		try
		{
			var bytes = JsonSerializer.SerializeToUtf8Bytes(session);
			_storage.Save(bytes);
		}
		catch (JsonException)
		{
		}
	}
}
