/*
 * Keeps a local cache of listen types fetched from ListenService, along with the selection set,
 * the search text and the expanded root, and mirrors successful server-side adds, renames and
 * deletes into that cache. Each async operation awaits the service with ConfigureAwait(false), so
 * it may resume off the UI thread, and then sets observable properties only inside callbacks
 * passed to _dispatch. LoadAsync fills AllTypes; RenameAsync and AddCategoryAsync do nothing until
 * the cache holds the row or an active root. Recent ids round-trip through a string store, and
 * service failures end up in ErrorMessage instead of propagating.
 */
using System.Collections.Immutable;
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Zalbelor.Net.Listen;
using Zalbelor.Net.Networking;

namespace Talrovik.Desktop.Features.Listen;

/// <summary>
/// Backs <c>ListenTypePickerWindow</c>: lists every listen type, lets the user build a
/// multi-selection, search by substring, apply recents, and add / delete / rename a custom
/// type or category through the live <see cref="ListenService"/> APIs.
/// </summary>
public sealed partial class ListenTypePickerViewModel : ObservableObject
{
    /// <summary>
    /// Store key for the recents list, which holds ids as invariant-culture integer strings.
    /// </summary>
    private const string RecentsKey = "listen.type.recents";

    private readonly ListenService _service;
    private readonly IListenRecentsStore _recentsStore;
    /// <summary>
    /// By default this posts to Avalonia's UI thread, but a caller can supply any other runner,
    /// such as one that runs the action inline.
    /// </summary>
    private readonly Action<Action> _dispatch;
        /// <summary>
        /// Roots is computed from AllTypes, so replacing AllTypes must also raise a change for
        /// Roots.
        /// </summary>
        [NotifyPropertyChangedFor(nameof(Roots))]
        [ObservableProperty]
        private IReadOnlyList<ListenType> _allTypes = Array.Empty<ListenType>();

        /// <summary>
        /// Search filters only Children; Roots are never filtered.
        /// </summary>
        [ObservableProperty]
        private string _search = "";

        /// <summary>The selected listen-type id set. Replaced atomically on every toggle so a
        /// paired <c>SelectedCount</c> notification fires deterministically.</summary>
        [NotifyPropertyChangedFor(nameof(SelectedCount))]
        [ObservableProperty]
        private IReadOnlySet<int> _selected;

        /// <summary>Currently expanded root category id (null when none expanded).</summary>
        [ObservableProperty]
        private int? _activeRoot;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string? _errorMessage;

        /// <summary>
        /// The initial set is kept as given; every later selection change assigns a new set rather
        /// than mutating it.
        /// </summary>
        public ListenTypePickerViewModel(
            ListenService service,
            IReadOnlySet<int> initial,
            IListenRecentsStore? recentsStore = null,
            Action<Action>? dispatch = null)
        {
            ArgumentNullException.ThrowIfNull(service);
            ArgumentNullException.ThrowIfNull(initial);
            _service = service;
            _selected = initial;
            _recentsStore = recentsStore ?? new DefaultListenRecentsStore();
            _dispatch = dispatch ?? (static action => Dispatcher.UIThread.Post(action));
        }

        public int SelectedCount => Selected.Count;

        /// <summary>Roots are the items whose <c>ParentId</c> is 0; they always show.</summary>
        public IReadOnlyList<ListenType> Roots =>
            AllTypes.Where(t => t.ParentId == 0).ToImmutableArray();

        /// <summary>
        /// With an empty search, every child of the root is returned; otherwise only children whose
        /// names contain the text, ignoring case under the current culture. For example, "ja"
        /// matches "Jazz".
        /// </summary>
        public IReadOnlyList<ListenType> Children(int root) => (Search.Length == 0)
            ? AllTypes.Where(t => t.ParentId == root).ToImmutableArray()
            : AllTypes.Where(t => t.ParentId == root &&t.Name.Contains(Search, StringComparison.CurrentCultureIgnoreCase)).ToImmutableArray();

        public string DisplayName(int id)
        {
            ListenType? t = AllTypes.FirstOrDefault(x => x.Id == id);
            if (t is null)
            {
                // Ids missing from the cache render as "#42", using invariant formatting.
                return FormattableString.Invariant($"#{id}");
            }
            if (t.ParentId == 0)
            {
                return t.Name;
            }
            // Yields "Music/Jazz" for child "Jazz" under "Music"; if the parent is absent or
            // unnamed, only the child name is returned.
            string parentName = AllTypes.FirstOrDefault(x => x.Id == t.ParentId)?.Name ?? "";
            return parentName.Length != 0 ? parentName + "/" + t.Name : t.Name;
        }

        /// <summary>
        /// Re-reads the store on each get, keeps the stored order and silently skips entries that
        /// don't parse as integers.
        /// </summary>
        public IReadOnlyList<int> Recents
        {
            get
            {
                ImmutableArray<int>.Builder builder = ImmutableArray.CreateBuilder<int>();
                foreach (string raw in _recentsStore.Read(RecentsKey))
                {
                    if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                    {
                        builder.Add(id);
                    }
                }
                return builder.ToImmutable();
            }
        }

        public async Task LoadAsync(CancellationToken ct = default)
        {
            // IsLoading is set through _dispatch like every other property write, so property
            // changes stay on the dispatcher.
            _dispatch(() => IsLoading = true);
            IReadOnlyList<ListenType> fetched;
            try
            {
                fetched = await _service
                    .TypeListAsync(cancellationToken: ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // On failure, AllTypes and ActiveRoot keep their previous values and only the
                // error and loading flag change.
                _dispatch(() =>
                {
                    ErrorMessage = Localized(ex);
                    IsLoading = false;
                });
                return;
            }
            _dispatch(() =>
            {
                AllTypes = fetched;
                // An existing ActiveRoot survives a reload; otherwise the first root in fetched
                // order is expanded, or none if there are no roots.
                if (ActiveRoot is null)
                {
                    ActiveRoot = Roots.Count > 0 ? Roots[0].Id : null;
                }
                IsLoading = false;
            });
        }

        public void Toggle(int id)
        {
            // The copy gives Selected a new reference, which raises its change notification and
            // SelectedCount's; an in-place mutation would not.
            var next = new HashSet<int>(Selected);
            if (!next.Remove(id))
            {
                next.Add(id);
            }
            Selected = next;
        }

        /// <summary>
        /// Always assigns a new set, so a notification fires even when the selection was already
        /// empty.
        /// </summary>
        public void ClearSelection() => Selected = new HashSet<int>();

        /// <summary>Adds a top-level custom type via <see cref="ListenService.SaveTypeAsync"/>.
        /// On success the new entry appears under the root list; on failure surfaces the
        /// HTTP-mapped message.</summary>
        public async Task AddTypeAsync(string name, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(name);
            string trimmed = name.Trim();
            // Names that are empty after trimming are ignored without calling the service.
            if (trimmed.Length == 0)
            {
                return;
            }
            try
            {
                int id = await _service
                    .SaveTypeAsync(trimmed, parentId: 0, cancellationToken: ct)
                    .ConfigureAwait(false);
                _dispatch(() =>
                {
                    // The server-returned id is appended as a root and expanded at once.
                    AllTypes = AllTypes.Concat(new[] { new ListenType(id, trimmed, 0) }).ToImmutableArray();
                    ActiveRoot = id;
                });
            }
            catch (Exception ex)
            {
                _dispatch(() => ErrorMessage = Localized(ex));
            }
        }

        public async Task AddCategoryAsync(string name, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(name);
            string trimmed = name.Trim();
            // A category needs an expanded root as its parent; with none, the call is a no-op.
            if (trimmed.Length == 0 || ActiveRoot is not int root)
            {
                return;
            }
            try
            {
                int id = await _service
                    .SaveTypeAsync(trimmed, parentId: root, cancellationToken: ct)
                    .ConfigureAwait(false);
                _dispatch(() =>
                {
                    // Unlike AddTypeAsync, this leaves ActiveRoot unchanged.
                    AllTypes = AllTypes.Concat(new[] { new ListenType(id, trimmed, root) }).ToImmutableArray();
                });
            }
            catch (Exception ex)
            {
                _dispatch(() => ErrorMessage = Localized(ex));
            }
        }

        /// <summary>True when the row identified by <paramref name="id"/> has at least one child.
        /// </summary>
        public bool HasChildren(int id) => AllTypes.Any(t => t.ParentId == id);

        /// <summary>Deletes the row identified by <paramref name="id"/>; removes it from the
        /// list and clears any pending selection. Surfaces HTTP failures as
        /// <see cref="ErrorMessage"/> without throwing.</summary>
        public async Task DeleteTypeAsync(int id, CancellationToken ct = default)
        {
            try
            {
                await _service.DeleteTypeAsync(id, ct).ConfigureAwait(false);
                _dispatch(() =>
                {
                    // The cache is trimmed only after the service call succeeds, and only the row
                    // with this id is removed.
                    List<ListenType> trimmed = AllTypes.Where(t => t.Id != id).ToList();
                    AllTypes = trimmed;
                    // The selection is copied only when it contains the id, which avoids a
                    // needless notification.
                    if (Selected.Contains(id))
                    {
                        HashSet<int> nextSelected = new HashSet<int>(Selected);
                        nextSelected.Remove(id);
                        Selected = nextSelected;
                    }
                    if (ActiveRoot == id)
                    {
                        // Roots now reflects the trimmed list, so the fallback is the first
                        // remaining root, or null.
                        ActiveRoot = Roots.Count > 0 ? Roots[0].Id : null;
                    }
                });
            }
            catch (Exception ex)
            {
                _dispatch(() => ErrorMessage = Localized(ex));
            }
        }

        /// <summary>Renames the row identified by <paramref name="id"/>. Surfaces HTTP failures
        /// as <see cref="ErrorMessage"/> without throwing. No-ops when the new name is empty or
        /// when the row can't be located.</summary>
        public async Task RenameAsync(int id, string name, CancellationToken ct = default)
        {
            ArgumentNullException.ThrowIfNull(name);
            string trimmed = name.Trim();
            // The row is captured before the await so the rename keeps its current ParentId.
            ListenType? existing = AllTypes.FirstOrDefault(x => x.Id == id);
            if (trimmed.Length == 0 || existing is null)
            {
                return;
            }
            try
            {
                await _service.SaveTypeAsync(
                    trimmed,
                    id,
                    parentId: existing.ParentId,
                    cancellationToken: ct).ConfigureAwait(false);
                _dispatch(() =>
                {
                    List<ListenType> next = AllTypes.ToList();
                    // The index is looked up again inside the callback because AllTypes may have
                    // changed during the await. If the row is gone, the local rename is skipped.
                    int index = next.FindIndex(x => x.Id == id);
                    if (index >= 0)
                    {
                        next[index] = new ListenType(id, trimmed, existing.ParentId);
                        AllTypes = next;
                    }
                });
            }
            catch (Exception ex)
            {
                _dispatch(() => ErrorMessage = Localized(ex));
            }
        }

        /// <summary>Persists the up to 8 most-recent selected ids back to the recents store.</summary>
        public void PersistRecents()
        {
            // Ids not yet stored are inserted at the front, while ids already stored keep their
            // position. For example, stored ["3","5"] with selection {7,5} becomes ["7","3","5"].
            // HashSet iteration order decides the relative order of newly inserted ids.
            List<string> rebuilt = new List<string>(_recentsStore.Read(RecentsKey));
            foreach (int value in Selected)
            {
                string raw = value.ToString(CultureInfo.InvariantCulture);
                if (!rebuilt.Contains(raw))
                {
                    rebuilt.Insert(0, raw);
                }
            }
            // Only the first 8 entries are kept, so the oldest entries at the tail are dropped.
            List<string> capped = new List<string>(Math.Min(rebuilt.Count, 8));
            if (rebuilt.Count <= 8)
            {
                capped.AddRange(rebuilt);
            }
            else
            {
                capped.AddRange(rebuilt.GetRange(0, 8));
            }
            _recentsStore.Write(RecentsKey, capped);
        }

        /// <summary>
        /// Uses an ApiException's LocalizedMessage when it is present, and the exception's Message
        /// otherwise.
        /// </summary>
        private static string Localized(Exception ex) =>
            (ex as ApiException)?.LocalizedMessage ?? ex.Message;
}
