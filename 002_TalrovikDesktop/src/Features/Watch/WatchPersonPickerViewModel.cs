using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Watch;
using Talrovik.Desktop.Localization;
using Talrovik.Desktop.UI;

namespace Talrovik.Desktop.Features.Watch;

/// <summary>Phone-style role-specific related-person picker: filter by role, search, A-Z toggle, patch pool.</summary>
public sealed partial class WatchPersonPickerViewModel : ObservableObject
{
    private const int RecentsMax = 8;
    private const string RecentsKey = "watch.person.recents";

    private readonly WatchService _service;
    private readonly Action<Action> _dispatch;
    private readonly Func<string, string> _pinyinInitial;
    private readonly Func<IReadOnlyList<string>> _readRecents;
    private readonly Action<IReadOnlyList<string>> _writeRecents;

    // VisiblePersons/Result are pure functions of Persons/Selected/ActiveRole/Search.
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Result))]
    private IReadOnlySet<string> _selected;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VisiblePersons))]
    private int? _activeRole;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty]
    public partial IReadOnlyList<WatchRelatedCategory> Categories { get; set; } = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VisiblePersons))] [NotifyPropertyChangedFor(nameof(Result))]
    public partial IReadOnlyList<WatchPersonEntry> Persons { get; set; } = [];
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VisiblePersons))]
    public partial string Search { get; set; } = "";
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VisiblePersons))]
    public partial bool Ascending { get; set; } = true;

    // Dispatch/pinyinInitial/recents swappable here for kernel testing without UI/Avalonia.
    public WatchPersonPickerViewModel(WatchService service, IEnumerable<(int CategoryId, string Name)> initial,
        Action<Action>? dispatch = null, Func<string, string>? pinyinInitial = null,
        Func<IReadOnlyList<string>>? readRecents = null, Action<IReadOnlyList<string>>? writeRecents = null)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(initial);
        _service = service;
        Persons = [.. initial.Select(p => new WatchPersonEntry(p.CategoryId, p.Name))];
        // Every person passed in at construction starts out selected.
        _selected = new HashSet<string>(Persons.Select(p => p.Id));
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _pinyinInitial = pinyinInitial ?? DefaultPinyinInitial;
        _readRecents = readRecents ?? (() => RecentsPreference.ReadStrings(RecentsKey));
        _writeRecents = writeRecents ?? (v => RecentsPreference.WriteStrings(RecentsKey, v));
    }

    /// <summary>Current category name; missing (e.g. deleted elsewhere) falls back to "角色{id}".</summary>
    public string RoleName(int id) =>
        Categories.FirstOrDefault(c => c.Id == id)?.Name ?? L.F("角色{0}", id);

    /// <summary>Selectable persons: role filter first (null = all), then search substring (empty = identity), final order by name.</summary>
    public IReadOnlyList<WatchPersonEntry> VisiblePersons
    {
        get
        {
            // Both branches copy the pool, so the Sort below never reorders Persons itself.
            var list = ActiveRole is { } role ? Persons.Where(p => p.CategoryId == role).ToList() : Persons.ToList();
            if (Search.Length > 0) // case-insensitive match on the name
                list = list.Where(p => p.Name.Contains(Search, StringComparison.CurrentCultureIgnoreCase)).ToList();
            list.Sort(CompareByName);
            return list;
        }
    }

    /// <summary>
    /// Storage is read on every get, with no caching.
    /// </summary>
    public IReadOnlyList<string> Recents => _readRecents();

    public WatchPersonEntry? PersonById(string id) => Persons.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Selected Ids that no longer match a person in Persons are left out of Result.
    /// </summary>
    public IReadOnlyList<(int CategoryId, string Name)> Result =>
        [.. Selected.Select(PersonById).Where(p => p is not null).Select(p => (p!.CategoryId, p.Name))];

    /// <summary>First pinyin/alphabet initial (head of the single-letter index row).</summary>
    public string? PinyinInitial(string? s) => _pinyinInitial(s!);

    /// <summary>Pulls the related-category list + every category's persons one after another; dispatch-triggered state folding only, never awaits on the dispatch thread.
    /// A failed request counts as empty. IsLoading always cleared.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // After ConfigureAwait(false), continuations may run off the UI thread. Every state write
        // therefore goes through _dispatch.
        _dispatch(() => IsLoading = true);
        IReadOnlyList<WatchRelatedCategory> cats;
        try
        {
            cats = await _service.RelatedCategoriesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Cancellation is caught here too, so a cancelled load still publishes its results and
            // clears IsLoading.
            cats = [];
        }
        _dispatch(() => Categories = cats);
        // The pool starts from the current Persons, so initial and locally added entries survive a
        // reload.
        var merged = new List<WatchPersonEntry>(Persons); // existing Persons kept, union
        foreach (var cat in cats)
        {
            IReadOnlyList<string> names;
            try
            {
                names = await _service.RelatedNamesAsync(cat.Id, ct).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // One failed role yields no names but does not stop the remaining roles from
                // loading.
                names = [];
            }
            foreach (var name in names)
            {
                if (name.Length == 0) continue;
                var entry = new WatchPersonEntry(cat.Id, name);
                if (!merged.Contains(entry)) merged.Add(entry); // List.Contains uses WatchPersonEntry value equality
            }
        }
        // Persons and IsLoading change in one dispatched action, so loading ends only once the
        // merged pool is in place.
        _dispatch(() => { Persons = merged; IsLoading = false; });
    }

    /// <summary>Selects <paramref name="id"/> if it is not selected, otherwise deselects it.</summary>
    public void Toggle(string id)
    {
        // Selected is never mutated in place. The setter only notifies when it receives a
        // different set instance.
        var sel = new HashSet<string>(Selected);
        if (!sel.Remove(id)) sel.Add(id);
        Selected = sel;
    }

    /// <summary>Add <paramref name="name"/> as a person under the current role:
    /// append to <see cref="Persons"/> (dedup) and add it to the selection.
    /// No-op without a role/name.</summary>
    public void AddPerson(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var n = name.Trim();
        // A null ActiveRole means the "all" view, which has no role to add under.
        if (n.Length == 0 || ActiveRole is not int role) return;
        var entry = new WatchPersonEntry(role, n);
        if (!Persons.Contains(entry))
            Persons = [.. Persons, entry];
        // The entry is selected even when it already existed in the pool.
        Selected = new HashSet<string>(Selected) { entry.Id };
    }

    /// <summary>User saved a surviving Result: only this moment writes to local persistence (phone behavior), never touches backend API.
    /// Order: currently Selected first, then remaining Recents; at most RecentsMax Ids are written.</summary>
    public void PersistRecents()
    {
        // Each selected Id that is not already in Recents is inserted at the front, so these come
        // out in reverse of Selected's enumeration order. Selected Ids already present keep their
        // old position. Example: with Recents [a, b] and Selected {c, a}, the result is [c, a, b],
        // and Take keeps the first 8.
        var ids = new List<string>(Recents);
        foreach (var id in Selected)
            if (!ids.Contains(id))
                ids.Insert(0, id);
        _writeRecents([.. ids.Take(RecentsMax)]);
    }

    private int CompareByName(WatchPersonEntry a, WatchPersonEntry b)
    {
        // Ordinal comparison orders by code unit, not by culture or pinyin. The same name in two
        // roles compares equal, and List.Sort is not stable, so those two entries have no fixed
        // relative order.
        var cmp = string.CompareOrdinal(a.Name, b.Name);
        var lt = Ascending ? cmp < 0 : cmp > 0;
        var gt = Ascending ? cmp > 0 : cmp < 0;
        return lt ? -1 : gt ? 1 : 0;
    }

    private static string DefaultPinyinInitial(string s) => Talrovik.Desktop.UI.PinyinInitial.Of(s);

    public async Task AddRoleAsync(string name, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return;
        try
        {
            var id = await _service.SaveRelatedCategoryAsync(trimmed, null, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                // New roles are appended at the end, not inserted in sorted order.
                Categories = [.. Categories, new WatchRelatedCategory(id, trimmed)];
                ActiveRole = id; // switch to the new role so you can add people to it right away
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    public async Task DeleteRoleAsync(int id, CancellationToken ct = default)
    {
        try
        {
            await _service.DeleteRelatedCategoryAsync(id, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                Categories = [.. Categories.Where(c => c.Id != id)];
                Persons = [.. Persons.Where(p => p.CategoryId != id)];
                var prefix = $"{id}|";
                // The prefix includes the '|' separator so that deleting role 1 does not drop Ids
                // such as "12|…". Ids are compared in the "{categoryId}|{name}" form built in the
                // rename and delete methods.
                Selected = new HashSet<string>(Selected.Where(s => !s.StartsWith(prefix, StringComparison.Ordinal)));
                // Leaving the filter on a deleted role would make VisiblePersons empty.
                if (ActiveRole == id) ActiveRole = null;
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    public async Task RenamePersonAsync(int categoryId, string name, string newName, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(newName);
        var trimmed = newName.Trim();
        // The trimmed new name is compared with the untrimmed old one.
        if (trimmed.Length == 0 || trimmed == name) return; // no-op, no request
        try
        {
            await _service.RenameRelatedValueAsync(categoryId, name, trimmed, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                var oldId = $"{categoryId}|{name}";
                var newId = $"{categoryId}|{trimmed}";
                // Rebuild pool: replace old entry (CategoryId equal && Name equal) with new entry.
                var persons = Persons.ToList();
                var idx = persons.FindIndex(p => p.CategoryId == categoryId && p.Name == name);
                // If the old entry is not in the pool, only the selection is updated.
                if (idx >= 0)
                {
                    persons[idx] = new WatchPersonEntry(categoryId, trimmed);
                    Persons = persons;
                }
                // If renamed value was selected, follow to new Id (remove old Id, add new Id).
                var sel = new HashSet<string>(Selected);
                // Assigning a new set fires change notifications for Selected and Result, so the
                // reassignment happens only when the old Id was actually selected.
                if (sel.Remove(oldId)) { sel.Add(newId); Selected = sel; } // only fire-notify when membership actually changed
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    public async Task DeletePersonAsync(int categoryId, string name, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        try
        {
            await _service.DeleteRelatedValueAsync(categoryId, name, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                // Remove (categoryId, name) from pool and selection; role stays.
                Persons = [.. Persons.Where(p => p.CategoryId != categoryId || p.Name != name)];
                var sel = new HashSet<string>(Selected);
                // Selected is reassigned, and so notifies, even when nothing was removed.
                sel.Remove($"{categoryId}|{name}"); Selected = sel;
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    public async Task RenameRoleAsync(int id, string name, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(name);
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return;
        try
        {
            await _service.SaveRelatedCategoryAsync(trimmed, id, ct).ConfigureAwait(false);
            _dispatch(() =>
            {
                var cats = Categories.ToList();
                var idx = cats.FindIndex(c => c.Id == id);
                // A role missing locally is left as is, and the rename still counts as done on the
                // server.
                if (idx >= 0) { cats[idx] = new WatchRelatedCategory(id, trimmed); Categories = cats; }
            });
        }
        catch (Exception ex)
        {
            _dispatch(() => ErrorMessage = Localized(ex));
        }
    }

    /// <summary>
    /// An ApiException's localized message is preferred, with the raw message as the fallback.
    /// </summary>
    private static string Localized(Exception ex) =>
        (ex as Zalbelor.Net.Networking.ApiException)?.LocalizedMessage ?? ex.Message;
}
