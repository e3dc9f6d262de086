using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Watch;
using Talrovik.Desktop.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talrovik.Desktop.Features.Watch
{
    /// <summary>
    /// State of the watch-type picker:
    /// <para>- The data is the FLAT type set (parentId 0 = root);
    /// search is local over that set.</para>
    /// <para>- One root is active at a time; its children are listed below it.</para>
    /// <para>- Many-to-many selection.</para>
    /// <para>- Recents via <see cref="RecentsPreference"/>.</para>
    /// </summary>
    public sealed partial class WatchTypePickerViewModel : ObservableObject
    {
        private const int RecentsMax = 8;
        private readonly WatchService _service;
        private readonly Action<Action> _dispatch;

        private const string RecentsKey = "watch.type.recents";

        private readonly Func<IReadOnlyList<int>> _readRecents;
        private readonly Action<IReadOnlyList<int>> _writeRecents;

        /// <summary>
        /// Roots is computed from AllTypes, so AllTypes is always replaced with a new list rather
        /// than changed in place. That way its change notice also refreshes Roots.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Roots))]
        private IReadOnlyList<WatchType> _allTypes = Array.Empty<WatchType>();
        [ObservableProperty] private IReadOnlySet<int> _selected;
        [ObservableProperty] private int? _activeRoot;
        [ObservableProperty] private string _search = "";
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private string _errorMessage;

        public WatchTypePickerViewModel(
            WatchService service,
            IEnumerable<int> initial,
            Action<Action> dispatch = null,
            Func<IReadOnlyList<int>> readRecents = null,
            Action<IReadOnlyList<int>> writeRecents = null)
        {
            ArgumentNullException.ThrowIfNull(service);
            ArgumentNullException.ThrowIfNull(initial);
            _service = service;
            // The initial ids are copied into a set of our own. Later changes assign a new set so
            // that observers are notified.
            _selected = new HashSet<int>(initial);
            // Safe default: marshal changes onto the UI thread via Avalonia.
            _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
            _readRecents = readRecents ?? (() => RecentsPreference.ReadInts(RecentsKey));
            _writeRecents = writeRecents ?? (v => RecentsPreference.WriteInts(RecentsKey, v));
        }

        /// <summary>Roots (parentId 0), API order.</summary>
        public IReadOnlyList<WatchType> Roots =>
            AllTypes.Where(t => t.ParentId == 0).ToList();

        /// <summary>Children of <paramref name="root"/>, filtered by <see cref="Search"/>.</summary>
        public IReadOnlyList<WatchType> Children(int root)
        {
            var kids = AllTypes.Where(t => t.ParentId == root);
            return Search.Length == 0
                ? kids.ToList()
                : kids.Where(t => t.Name.Contains(Search, StringComparison.CurrentCultureIgnoreCase)).ToList();
        }

        /// <summary>Display label: children are prefixed with their parent's name, so identical names can be told apart.</summary>
        public string DisplayName(int id)
        {
            var t = AllTypes.FirstOrDefault(x => x.Id == id);
            if (t is null) return $"#{id}";
            if (t.ParentId == 0) return t.Name;
            var parent = AllTypes.FirstOrDefault(x => x.Id == t.ParentId)?.Name ?? "";
            return parent.Length == 0 ? t.Name : $"{parent}/{t.Name}";
        }

        // Most recent first; <see cref="PersistRecents"/> puts newly picked ones on top.
        public IReadOnlyList<int> Recents => _readRecents();

        /// <summary>
        /// Loads the flat set (one call; on failure the set is kept and ErrorMessage is set). If
        /// no root is active yet, the first root becomes active.
        /// </summary>
        public async Task LoadAsync(CancellationToken ct = default)
        {
            // Every state change goes through _dispatch. After ConfigureAwait(false), the code may
            // continue off the UI thread.
            _dispatch(() => IsLoading = true);
            IReadOnlyList<WatchType> types;
            try { types = await _service.TypeListAsync(ct: ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                _dispatch(() =>
                {
                    ErrorMessage = Localized(ex);
                    IsLoading = false;
                });
                return;
            }

            _dispatch(() =>
            {
                AllTypes = types;
                // An already active root is kept. Only when none is active does the first root in
                // API order take over.
                ActiveRoot ??= Roots.Count > 0 ? Roots[0].Id : null;
                IsLoading = false;
            });
        }

        /// <summary>Many-to-many pick: read, make a copy, switch on/off, write.</summary>
        public void Toggle(int id)
        {
            // Assigning the same set instance would raise no change notice, so a copy is edited
            // and then assigned.
            var next = new HashSet<int>(Selected);
            // Remove returns false when the id was absent, so that id gets added instead.
            if (!next.Remove(id))
            {
                next.Add(id);
            }
            Selected = next;
        }

        /// <summary>
        /// Adds a root (parent=0) and makes it the active root. The list changes only
        /// after the server returns the new id.
        /// </summary>
        public async Task AddTypeAsync(string name, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(name);
            var trimmed = name.Trim();
            if (trimmed.Length == 0) return;
            try
            {
                var id = await _service.SaveTypeAsync(trimmed, parentId: 0, isCollection: 0, ct: ct)
                    .ConfigureAwait(false);
                _dispatch(() =>
                {
                    // The new root is appended, so it comes last in Roots.
                    AllTypes = AllTypes.Concat(new[] { new WatchType(id, trimmed, 0) }).ToList();
                    ActiveRoot = id;
                });
            }
            catch (Exception ex)
            {
                // On failure the local set stays unchanged and only ErrorMessage is set.
                _dispatch(() => ErrorMessage = Localized(ex));
            }
        }

        /// <summary>Adds a child to <see cref="ActiveRoot"/>.</summary>
        public async Task AddCategoryAsync(string name, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(name);
            var trimmed = name.Trim();
            // With no active root there is no parent, so nothing is sent.
            if (trimmed.Length == 0 || ActiveRoot is not int root) return;
            try
            {
                var id = await _service.SaveTypeAsync(trimmed, parentId: root, isCollection: 0, ct: ct)
                    .ConfigureAwait(false);
                _dispatch(() =>
                {
                    // The new child is neither selected nor does it change the active root.
                    AllTypes = AllTypes.Concat(new[] { new WatchType(id, trimmed, root) }).ToList();
                });
            }
            catch (Exception ex)
            {
                _dispatch(() => ErrorMessage = Localized(ex));
            }
        }

        /// <summary>Whether <paramref name="id"/> is a root with at least one child (for delete confirmation).</summary>
        public bool HasChildren(int id) => AllTypes.Any(t => t.ParentId == id);

        public async Task DeleteTypeAsync(int id, CancellationToken ct = default)
        {
            try
            {
                await _service.DeleteTypeAsync(id, ct).ConfigureAwait(false);
                _dispatch(() =>
                {
                    // Only the entry with this id leaves the local set. A child whose parent is
                    // gone shows its bare name in DisplayName.
                    AllTypes = AllTypes.Where(t => t.Id != id).ToList();
                    var next = new HashSet<int>(Selected);
                    next.Remove(id);
                    Selected = next;
                    // If the active root was deleted, the first remaining root takes over, or null
                    // when none are left.
                    if (ActiveRoot == id) ActiveRoot = Roots.Count > 0 ? Roots[0].Id : null;
                });
            }
            catch (Exception ex)
            {
                _dispatch(() => ErrorMessage = Localized(ex));
            }
        }

        /// <summary>Renames the item (save with its id), without moving it in the tree.</summary>
        public async Task RenameAsync(int id, string name, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(name);
            var trimmed = name.Trim();
            if (trimmed.Length == 0) return;
            // Unknown ids are ignored without calling the service.
            var existing = AllTypes.FirstOrDefault(x => x.Id == id);
            if (existing is null) return;
            try
            {
                // The existing ParentId is passed again so the item stays under the same parent.
                await _service.SaveTypeAsync(trimmed, id, existing.ParentId, ct: ct).ConfigureAwait(false);
                _dispatch(() =>
                {
                    AllTypes = AllTypes.Select(x => x.Id == id
                        ? new WatchType(id, trimmed, existing.ParentId)
                        : x).ToList();
                });
            }
            catch (Exception ex)
            {
                _dispatch(() => ErrorMessage = Localized(ex));
            }
        }

        /// <summary>
        /// Done: picked ones not yet in the recents go on top; the list is kept to <see cref="RecentsMax"/> entries.
        /// </summary>
        public void PersistRecents()
        {
            // Ids already in the recents keep their place. New ones are each inserted at index 0,
            // in set enumeration order. For example, recents [3,4] with Selected {3,5} gives
            // [5,3,4]; past 8 entries the oldest tail is dropped.
            var recents = new List<int>(Recents);
            foreach (var id in Selected)
            {
                if (!recents.Contains(id)) recents.Insert(0, id);
            }
            _writeRecents(recents.Take(RecentsMax).ToList());
        }

        /// <summary>The API's localized message; otherwise the exception's message.</summary>
        private static string Localized(Exception ex) =>
            (ex as Zalbelor.Net.Networking.ApiException)?.LocalizedMessage ?? ex.Message;
    }
}
