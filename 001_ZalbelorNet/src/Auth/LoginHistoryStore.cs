/*
 * Keeps a most-recent-first list of saved login credentials, at most MaxEntries long and unique by
 * account, stored as JSON through an injected ISessionStorage. Every read and every
 * read-modify-write runs under one lock and loads the list afresh from storage each time instead
 * of caching it. An empty list is stored by clearing the storage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Zalbelor.Net.Networking;
using System.Text.Json;

namespace Zalbelor.Net.Auth;

/// <summary>
/// 登录历史持久化（最近 10 条，按账号去重，最新在前）。
/// 调用方可注入任意 <see cref="ISessionStorage"/> 实现。
/// </summary>
public sealed class LoginHistoryStore
{
    public const int MaxEntries = 10;

    private readonly ISessionStorage _storage;
    private readonly Lock _lock = new();

    public LoginHistoryStore(ISessionStorage storage)
    {
        _storage = storage;
    }

    /// <summary>按最近使用顺序返回历史记录。</summary>
    public IReadOnlyList<SavedLoginCredential> Entries
    {
        get { lock (_lock) return LoadLocked(); }
    }

    /// <summary>登录成功后记录，按账号去重并置顶。</summary>
    public void Record(SavedLoginCredential credential)
    {
        // The trimmed account is used both for the duplicate check and for the stored entry; a
        // blank account records nothing.
        var account = credential.Account.Trim();
        if (account.Length == 0) return;

        lock (_lock)
        {
            var list = LoadLocked()
                .Where(e => e.Account != account)
                .ToList();
            list.Insert(0, credential with { Account = account });
            // For example, ten stored entries plus a new account make eleven, and the oldest one
            // is dropped.
            if (list.Count > MaxEntries)
                list.RemoveRange(MaxEntries, list.Count - MaxEntries);
            WriteLocked(list);
        }
    }

    public void Remove(string account)
    {
        lock (_lock)
        {
            var list = LoadLocked();
            // Matches the raw account without trimming; storage is rewritten only when an entry
            // was actually removed.
            var next = list.Where(e => e.Account != account).ToList();
            if (next.Count != list.Count) WriteLocked(next);
        }
    }

    public void Remove(long userId)
    {
        lock (_lock)
        {
            var list = LoadLocked();
            var next = list.Where(e => e.UserId != userId).ToList();
            if (next.Count != list.Count) WriteLocked(next);
        }
    }

    public void Clear()
    {
        lock (_lock) _storage.Clear();
    }

    private List<SavedLoginCredential> LoadLocked()
    {
        var data = _storage.Load();
        // Missing data and JSON that fails to parse both read as an empty list.
        if (data is null) return [];
        try
        {
            return JsonSerializer.Deserialize<List<SavedLoginCredential>>(data) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private void WriteLocked(List<SavedLoginCredential> list)
    {
        if (list.Count == 0)
        {
            _storage.Clear();
            return;
        }
        try
        {
            _storage.Save(JsonSerializer.SerializeToUtf8Bytes(list));
        }
        catch (JsonException)
        {
        }
    }
}
