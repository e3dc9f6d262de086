/*
 * Backs a local file and folder picker: it lists one directory at a time through ILocalFileSystem,
 * keeps a back/forward history, and turns the raw listing into the filtered, sorted Entries that
 * the view binds to. Every navigation goes through Load or LoadAsync into ApplyLoaded, which
 * stores the raw list, sets CurrentDirectory and calls Project; the history methods then adjust
 * _history and _historyIndex. Async paths run file system work through RunIoAsync and use a
 * generation counter, so only the newest request may apply its results or clear IsLoading.
 * Selection is a case-insensitive set of paths with an anchor for range picks, and the last shown
 * directory is saved to settings on Dispose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.LocalPicker;

/// <summary>Browser state for a dialog-style local picker.</summary>
/// <remarks>
/// The view model owns navigation, search, sorting, and selection; callers
/// read <see cref="SelectedPaths"/> after closing.
/// <para>
/// Lists are snapshots (new instances on every projection) rather than
/// shared collections that are mutated in place.
/// </para>
/// </remarks>
public sealed partial class LocalFilePickerViewModel : ObservableObject, System.IDisposable
{
    private readonly ILocalFileSystem _fs;
    /// <summary>
    /// Optional. When present, it supplies the starting folder and receives the last shown folder
    /// on Dispose, both under the same key.
    /// </summary>
    private readonly SettingsStore? _settings;
    private readonly string? _startDirectory;
    /// <summary>
    /// Set from deferInitialLoad. It decides whether RunIoAsync runs work inline on the caller or
    /// on the thread pool behind _ioGate.
    /// </summary>
    private readonly bool _runIoInBackground;
    /// <summary>
    /// Background file system calls run one at a time through this gate, so overlapping async
    /// navigations never enumerate concurrently.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _ioGate = new(1, 1);
    /// <summary>
    /// Each async load increments this. A request whose captured value no longer matches has been
    /// superseded and discards its results.
    /// </summary>
    private int _navigationGeneration;
    private bool _disposed;
    /// <summary>
    /// The last path picked singly, by toggle or by SelectAll. It is the fixed end of a range pick
    /// in Select and stays null until the first such pick.
    /// </summary>
    private string? _anchor;
    /// <summary>
    /// Paths compare case-insensitively, so the same file spelled with different casing counts
    /// once.
    /// </summary>
    private readonly HashSet<string> _selected = new(System.StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _history = new();
    /// <summary>
    /// A value of -1 means no directory has been recorded yet; otherwise it indexes the history
    /// entry currently shown.
    /// </summary>
    private int _historyIndex = -1;
    // Unfiltered view of the current directory.
    private IReadOnlyList<LocalEntry> _raw = System.Array.Empty<LocalEntry>();

    /// <summary>
    /// Breadcrumb and CanGoUp are computed from this value, so changing the directory also raises
    /// their notifications.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanGoUp), nameof(Breadcrumb))]
    private string _currentDirectory = string.Empty;

    [ObservableProperty]
    private bool _isThisPcExpanded = true;

    [ObservableProperty]
    private bool _isNetworkExpanded;

    /// <summary>
    /// The filtered, sorted view of _raw. Project replaces it with a new list each time it runs.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<LocalEntry> _entries = System.Array.Empty<LocalEntry>();

    /// <summary>
    /// Setting this re-runs Project through the generated change hook.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Setting this re-runs Project through the generated change hook.
    /// </summary>
    [ObservableProperty]
    private bool _showHidden;

    [ObservableProperty]
    private LocalPickerViewMode _viewMode;

    /// <summary>
    /// Changing this does not re-project by itself. SortBy updates it and then calls Project.
    /// </summary>
    [ObservableProperty]
    private LocalPickerSortField _sortField;

    [ObservableProperty]
    private bool _sortAscending = true;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Only the async load paths raise this flag; the synchronous ones leave it false.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>Fixed for the lifetime of the picker instance.</summary>
    public LocalPickerMode Mode { get; }

    public IReadOnlyList<LocalShortcut> Shortcuts { get; private set; }

    /// <summary>
    /// Holds the special and library shortcuts, rebuilt from Shortcuts on every read.
    /// </summary>
    public IReadOnlyList<LocalShortcut> TopShortcuts
    {
        get
        {
            var segments = new List<LocalShortcut>();
            segments.AddRange(Shortcuts.Where(s => s.Kind is LocalShortcutKind.Special or LocalShortcutKind.Library));
            return segments.AsReadOnly();
        }
    }

    public IReadOnlyList<LocalShortcut> PinnedShortcuts
    {
        get
        {
            var segments = new List<LocalShortcut>();
            segments.AddRange(Shortcuts.Where(s => s.Kind == LocalShortcutKind.Pinned));
            return segments.AsReadOnly();
        }
    }

    public IReadOnlyList<LocalShortcut> Drives
    {
        get
        {
            var segments = new List<LocalShortcut>();
            segments.AddRange(Shortcuts.Where(s => s.Kind == LocalShortcutKind.Drive));
            return segments.AsReadOnly();
        }
    }

    public IReadOnlyList<LocalShortcut> NetworkLocations
    {
        get
        {
            var segments = new List<LocalShortcut>();
            segments.AddRange(Shortcuts.Where(s => s.Kind == LocalShortcutKind.Network));
            return segments.AsReadOnly();
        }
    }

    /// <summary>Top shortcuts followed by the pinned ones.</summary>
    public IReadOnlyList<LocalShortcut> QuickLocations
    {
        get
        {
            var top = TopShortcuts;
            var pinned = PinnedShortcuts;
            // The array is sized to both counts combined, so the two loops fill it exactly. With 4
            // top and 2 pinned shortcuts it holds 6 items, top ones first.
            LocalShortcut[] items = new LocalShortcut[top.Count + pinned.Count];
            var index = 0;
            foreach (var shortcut in top)
            {
                items[index] = shortcut;
                index++;
            }

            foreach (var shortcut in pinned)
            {
                items[index] = shortcut;
                index++;
            }

            return System.Array.AsReadOnly(items);
        }
    }

    public IReadOnlyList<BreadcrumbSegment> Breadcrumb => BuildBreadcrumb(CurrentDirectory);

    /// <summary>
    /// Exposes the live set, not a copy; SelectionSnapshot gives a frozen copy.
    /// </summary>
    public IReadOnlyCollection<string> SelectedPaths => _selected;
    public int SelectedCount => _selected.Count;
    public bool CanConfirm => _selected.Count > 0;
    public bool CanGoBack => _historyIndex > 0;
    /// <summary>
    /// This is false when history is empty (index -1) or the index is at the last entry. With three
    /// entries and index 1, it is true.
    /// </summary>
    public bool CanGoForward => _historyIndex >= 0 && _historyIndex < _history.Count - 1;
    /// <summary>
    /// True only when the file system reports a parent for the current directory; it is asked on
    /// every read.
    /// </summary>
    public bool CanGoUp => _fs.Parent(CurrentDirectory) != null;

    public LocalFilePickerViewModel(
        ILocalFileSystem fileSystem,
        LocalPickerMode mode = LocalPickerMode.FilesAndFolders,
        string? startDirectory = null,
        bool deferInitialLoad = false,
        SettingsStore? settings = null)
    {
        _fs = fileSystem ?? throw new System.ArgumentNullException(nameof(fileSystem));
        _settings = settings;
        // An explicit start directory wins. Otherwise the one saved by Dispose is used, or an
        // empty string when no settings exist.
        _startDirectory = startDirectory ?? settings?.GetString("lastUploadDirectory", string.Empty);
        _runIoInBackground = deferInitialLoad;
        Mode = mode;
        // Deferred mode leaves shortcuts and the listing empty, so the caller must await
        // InitializeAsync before anything is shown.
        if (deferInitialLoad)
        {
            Shortcuts = System.Array.Empty<LocalShortcut>();
            return;
        }

        Shortcuts = fileSystem.Shortcuts();
        // A saved directory that no longer exists falls back to the file system default.
        var initial = !string.IsNullOrWhiteSpace(_startDirectory) && fileSystem.DirectoryExists(_startDirectory)
            ? _startDirectory
            : fileSystem.DefaultDirectory();
        // Open seeds the history with this first entry at index 0, so CanGoBack starts false.
        Open(initial);
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first one.
        if (_disposed) return;
        _disposed = true;
        _ioGate.Dispose();
        // Persists the directory, so the next picker built with the same settings starts here.
        if (!string.IsNullOrWhiteSpace(CurrentDirectory))
            _settings?.SetString("lastUploadDirectory", CurrentDirectory);
    }

    /// <summary>
    /// Re-read the shortcuts and publish them only when they differ from the
    /// current ones.
    /// </summary>
    public void RefreshShortcuts()
    {
        var latest = _fs.Shortcuts();
        ApplyShortcuts(latest);
    }

    /// <summary>
    /// Same as <see cref="RefreshShortcuts"/>, with the enumeration run
    /// through the IO gate.
    /// </summary>
    public async System.Threading.Tasks.Task RefreshShortcutsAsync(
        System.Threading.CancellationToken ct = default)
    {
        // ConfigureAwait(true) brings ApplyShortcuts back to the captured context, where the
        // property notifications are raised.
        var latest = await RunIoAsync(_fs.Shortcuts, ct).ConfigureAwait(true);
        ApplyShortcuts(latest);
    }

    private void ApplyShortcuts(IReadOnlyList<LocalShortcut> latest)
    {
        // Compares element by element in order using ==. When the counts match and all pairs are
        // equal, no notifications fire; a reordered list counts as changed.
        if (latest.Count == Shortcuts.Count
            && latest.Zip(Shortcuts).All(pair => pair.First == pair.Second))
            return;
        Shortcuts = latest;
        // Each derived list is recomputed from Shortcuts on read, so each one needs its own
        // notification.
        OnPropertyChanged(nameof(Shortcuts));
        OnPropertyChanged(nameof(TopShortcuts));
        OnPropertyChanged(nameof(PinnedShortcuts));
        OnPropertyChanged(nameof(Drives));
        OnPropertyChanged(nameof(NetworkLocations));
        OnPropertyChanged(nameof(QuickLocations));
    }

    /// <summary>
    /// Deferred first load: reads the shortcuts, picks the start folder and
    /// lists it, then seeds the history. Does nothing once a folder is shown.
    /// </summary>
    public async System.Threading.Tasks.Task InitializeAsync(
        System.Threading.CancellationToken ct = default)
    {
        // A non-empty directory means the constructor or an earlier call already loaded one.
        if (CurrentDirectory.Length > 0) return;
        // Claims a generation. Any navigation started while this awaits increments the counter and
        // makes this result stale.
        var generation = System.Threading.Interlocked.Increment(ref _navigationGeneration);
        IsLoading = true;
        try
        {
            // Reading shortcuts, choosing the start folder and enumerating all run as one IO call.
            // The resulting snapshot is applied afterwards on the awaiting context.
            var snapshot = await RunIoAsync(() =>
            {
                var shortcuts = _fs.Shortcuts();
                var directory = !string.IsNullOrWhiteSpace(_startDirectory) && _fs.DirectoryExists(_startDirectory)
                    ? _startDirectory
                    : _fs.DefaultDirectory();
                // When no directory could be chosen, the listing is empty rather than an
                // enumeration of a blank path.
                IReadOnlyList<LocalEntry> entries = !string.IsNullOrWhiteSpace(directory)
                    ? _fs.Enumerate(directory)
                    : System.Array.Empty<LocalEntry>();
                return new InitialSnapshot(shortcuts, directory, entries);
            }, ct).ConfigureAwait(true);
            // Superseded by a newer navigation, so the snapshot is dropped. This stops it
            // overwriting the newer listing or history.
            if (generation != System.Threading.Volatile.Read(ref _navigationGeneration))
                return;

            ApplyShortcuts(snapshot.Shortcuts);
            ApplyLoaded(snapshot.Directory, snapshot.Entries);
            // History starts fresh, with this folder at index 0.
            _history.Add(snapshot.Directory);
            _historyIndex = 0;
            NotifyHistory();
        }
        finally
        {
            // Only the newest request clears the flag, so an older one finishing late cannot hide
            // the newer one's loading state.
            if (generation == System.Threading.Volatile.Read(ref _navigationGeneration))
                IsLoading = false;
        }
    }

    /// <summary>
    /// Outside <see cref="LocalPickerMode.FilesAndFolders"/> only files are
    /// selectable; paths not in the current listing are allowed.
    /// </summary>
    public bool CanSelect(string path)
    {
        // In files-and-folders mode everything is selectable.
        if (Mode == LocalPickerMode.FilesAndFolders) return true;
        var entry = _raw.FirstOrDefault(e =>
            string.Equals(e.Path, path, System.StringComparison.OrdinalIgnoreCase));
        // Paths not in the current listing are allowed; only listed directories are refused.
        if (entry == null) return true;
        return entry.IsDirectory ? false : true;
    }

    public bool IsSelected(string path) => _selected.Contains(path);

    /// <summary>Navigate to a directory and push it onto the history stack.</summary>
    public void Open(string directoryPath)
    {
        // A blank path makes Load return false and leaves history untouched.
        if (!Load(directoryPath)) return;
        // Opening after going back drops the forward entries. With [A, B, C] at index 0, opening D
        // removes B and C, giving [A, D] at index 1.
        if (_historyIndex >= 0 && _historyIndex < _history.Count - 1)
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
        _history.Add(directoryPath);
        _historyIndex = _history.Count - 1;
        NotifyHistory();
    }

    public async System.Threading.Tasks.Task<bool> OpenAsync(
        string directoryPath,
        System.Threading.CancellationToken ct = default)
    {
        // A blank or superseded load returns false and leaves history as it was.
        if (!await LoadAsync(directoryPath, ct).ConfigureAwait(true))
            return false;
        if (_historyIndex >= 0 && _historyIndex < _history.Count - 1)
            _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
        _history.Add(directoryPath);
        _historyIndex = _history.Count - 1;
        NotifyHistory();
        return true;
    }

    /// <summary>Direct-address navigation (e.g. from a typed address).</summary>
    public bool NavigateTo(string directoryPath)
    {
        // Unlike Open, this checks the path first. A typed address that does not exist sets
        // ErrorMessage and keeps the current listing.
        if (!_fs.DirectoryExists(directoryPath))
        {
            ErrorMessage = L.F("找不到目录：{0}", directoryPath);
            return false;
        }
        Open(directoryPath);
        return true;
    }

    public async System.Threading.Tasks.Task<bool> NavigateToAsync(
        string directoryPath,
        System.Threading.CancellationToken ct = default)
    {
        // Blank input returns false without touching IsLoading or the generation.
        if (string.IsNullOrWhiteSpace(directoryPath)) return false;
        var generation = System.Threading.Interlocked.Increment(ref _navigationGeneration);
        IsLoading = true;
        try
        {
            // The existence check and the enumeration run in one IO call, so the answer and the
            // listing come from the same pass.
            var snapshot = await RunIoAsync(() => _fs.DirectoryExists(directoryPath)
                ? new NavigationSnapshot(true, _fs.Enumerate(directoryPath))
                : new NavigationSnapshot(false, System.Array.Empty<LocalEntry>()), ct).ConfigureAwait(true);
            // Stale results return false without setting an error.
            if (generation != System.Threading.Volatile.Read(ref _navigationGeneration))
                return false;
            if (!snapshot.Exists)
            {
                ErrorMessage = L.F("找不到目录：{0}", directoryPath);
                return false;
            }

            ApplyLoaded(directoryPath, snapshot.Entries);
            // Applies the same forward-history truncation as Open.
            if (_historyIndex >= 0 && _historyIndex < _history.Count - 1)
                _history.RemoveRange(_historyIndex + 1, _history.Count - _historyIndex - 1);
            _history.Add(directoryPath);
            _historyIndex = _history.Count - 1;
            NotifyHistory();
            return true;
        }
        finally
        {
            if (generation == System.Threading.Volatile.Read(ref _navigationGeneration))
                IsLoading = false;
        }
    }

    public void GoBack()
    {
        if (!CanGoBack) return;
        // Back only moves within existing history; it never adds or trims entries.
        _historyIndex--;
        Load(_history[_historyIndex]);
        NotifyHistory();
    }

    public async System.Threading.Tasks.Task GoBackAsync(
        System.Threading.CancellationToken ct = default)
    {
        if (!CanGoBack) return;
        // The index moves only once the load succeeds and is not superseded, so a stale back
        // request leaves the position unchanged.
        var targetIndex = _historyIndex - 1;
        if (await LoadAsync(_history[targetIndex], ct).ConfigureAwait(true))
        {
            _historyIndex = targetIndex;
            NotifyHistory();
        }
    }

    public void GoForward()
    {
        if (!CanGoForward) return;
        _historyIndex++;
        Load(_history[_historyIndex]);
        NotifyHistory();
    }

    public async System.Threading.Tasks.Task GoForwardAsync(
        System.Threading.CancellationToken ct = default)
    {
        if (!CanGoForward) return;
        // As in GoBackAsync, the index moves only after a successful, current load.
        var targetIndex = _historyIndex + 1;
        if (await LoadAsync(_history[targetIndex], ct).ConfigureAwait(true))
        {
            _historyIndex = targetIndex;
            NotifyHistory();
        }
    }

    public void GoUp()
    {
        var parent = _fs.Parent(CurrentDirectory);
        if (parent != null) Open(parent);
    }

    public System.Threading.Tasks.Task<bool> GoUpAsync(
        System.Threading.CancellationToken ct = default)
    {
        // Returns the OpenAsync task directly, or a completed false when there is no parent.
        var parent = _fs.Parent(CurrentDirectory);
        return parent == null
            ? System.Threading.Tasks.Task.FromResult(false)
            : OpenAsync(parent, ct);
    }

    public void SortBy(LocalPickerSortField field)
    {
        // Choosing the active field again flips the direction; a new field starts ascending.
        if (SortField == field)
            SortAscending = !SortAscending;
        else
        {
            SortField = field;
            SortAscending = true;
        }
        // The sort properties do not trigger Project themselves, so the list is rebuilt here.
        Project();
    }

    public void ClearSelection()
    {
        // Skips notifications when there is nothing to clear.
        if (_selected.Count == 0) return;
        _selected.Clear();
        NotifySelection();
    }

    public void Select(string path, bool additive = false, bool range = false)
    {
        if (!CanSelect(path)) return;
        // Range picks need an anchor. Both ends are looked up in the visible Entries, so the range
        // follows the current sort and filter.
        if (range && _anchor != null)
        {
            var from = IndexOf(_anchor);
            var to = IndexOf(path);
            if (from >= 0 && to >= 0)
            {
                // Without additive, the range replaces the selection; with it, the range joins
                // what is already picked.
                if (!additive) _selected.Clear();
                // The range is inclusive in either direction: anchor at 5 and target at 2 selects
                // indices 2 through 5. The anchor is not moved, so the next range pick extends
                // from the same point.
                var low = System.Math.Min(from, to);
                var high = System.Math.Max(from, to);
                for (var i = low; i <= high; i++)
                {
                    if (CanSelect(Entries[i].Path))
                        _selected.Add(Entries[i].Path);
                }
                NotifySelection();
                return;
            }
        }

        // Reached for single picks, and for range picks whose anchor or target is not in Entries.
        if (additive)
        {
            // Additive picks toggle. Remove returns false when the path is absent, and then the
            // path is added instead.
            if (!_selected.Remove(path)) _selected.Add(path);
        }
        else
        {
            _selected.Clear();
            _selected.Add(path);
        }
        // The picked path becomes the new anchor, even when the toggle removed it.
        _anchor = path;
        NotifySelection();
    }

    public void SelectAll()
    {
        var changed = false;
        string? anchor = null;
        foreach (var entry in Entries)
        {
            // Directories are skipped in file-only modes.
            if (!CanSelect(entry.Path)) continue;
            // The first selectable entry in view order becomes the anchor.
            anchor ??= entry.Path;
            changed |= _selected.Add(entry.Path);
        }
        // When every selectable entry was already picked, neither the anchor nor any notification
        // changes.
        if (!changed) return;
        _anchor = anchor;
        NotifySelection();
    }

    /// <summary>Replace the selection with a rubber-band pick plus its base.</summary>
    public void ApplyMarquee(IReadOnlyCollection<string> paths, IReadOnlyCollection<string> baseSelection)
    {
        // Base paths go back in without the CanSelect check; only the marquee paths are filtered.
        _selected.Clear();
        foreach (var path in baseSelection) _selected.Add(path);
        foreach (var path in paths)
        {
            if (CanSelect(path)) _selected.Add(path);
        }
        NotifySelection();
    }

    /// <summary>Freeze the selection while a marquee gesture is in flight.</summary>
    public IReadOnlyCollection<string> SelectionSnapshot() => System.Array.AsReadOnly(_selected.ToArray());

    /// <summary>
    /// Runs a linear, case-insensitive search of the visible Entries. It returns -1 when the path
    /// is filtered out or absent.
    /// </summary>
    private int IndexOf(string path)
    {
        for (var i = 0; i < Entries.Count; i++)
        {
            if (string.Equals(Entries[i].Path, path, System.StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    /// <summary>Synchronous directory load (also seeds the initial folder).</summary>
    private bool Load(string directoryPath)
    {
        // Unlike LoadAsync, there is no IsLoading or generation bookkeeping, and the enumeration
        // runs on the calling thread.
        if (string.IsNullOrWhiteSpace(directoryPath)) return false;
        ApplyLoaded(directoryPath, _fs.Enumerate(directoryPath));
        return true;
    }

    private async System.Threading.Tasks.Task<bool> LoadAsync(
        string directoryPath,
        System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(directoryPath)) return false;
        // Each load claims a new generation, which makes earlier in-flight loads stale.
        var generation = System.Threading.Interlocked.Increment(ref _navigationGeneration);
        IsLoading = true;
        try
        {
            var entries = await RunIoAsync(() => _fs.Enumerate(directoryPath), ct).ConfigureAwait(true);
            // Stale, because a later navigation has applied or will apply its own listing.
            if (generation != System.Threading.Volatile.Read(ref _navigationGeneration))
                return false;
            ApplyLoaded(directoryPath, entries);
            return true;
        }
        finally
        {
            if (generation == System.Threading.Volatile.Read(ref _navigationGeneration))
                IsLoading = false;
        }
    }

    private void ApplyLoaded(string directoryPath, IReadOnlyList<LocalEntry> entries)
    {
        // The raw list is kept so that search, hidden-file and sort changes can re-project without
        // touching the file system.
        _raw = entries;
        CurrentDirectory = directoryPath;
        // Clears any error left by a failed address entry.
        ErrorMessage = null;
        var droppedSelf = DropSelfFromSelection(directoryPath);
        Project();
        // Project raises the Entries change itself. Selection notifications are needed only when
        // the folder was removed from the selection.
        if (droppedSelf) NotifySelection();
    }

    /// <summary>
    /// A folder that becomes the current directory is removed from the
    /// selection; the user's other picks stay intact.
    /// </summary>
    private bool DropSelfFromSelection(string directoryPath)
    {
        if (_selected.Count == 0 || string.IsNullOrWhiteSpace(directoryPath)) return false;
        // Trailing separators are ignored on both sides, so a selected C:\Docs\ is removed when
        // C:\Docs is opened.
        var target = directoryPath.TrimEnd('/', '\\');
        var self = _selected.FirstOrDefault(p =>
            string.Equals(p.TrimEnd('/', '\\'), target, System.StringComparison.OrdinalIgnoreCase));
        // Only the first match is removed.
        return self != null && _selected.Remove(self);
    }

    private async System.Threading.Tasks.Task<T> RunIoAsync<T>(
        System.Func<T> work,
        System.Threading.CancellationToken ct)
    {
        // Non-deferred pickers run the work inline on the caller, so the callers' awaits complete
        // synchronously. Cancellation is checked only before the work starts.
        if (!_runIoInBackground)
        {
            ct.ThrowIfCancellationRequested();
            return work();
        }

        // Callers await with ConfigureAwait(true), so resuming on a pool thread here does not move
        // their continuations.
        await _ioGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The token only stops the task from starting; an enumeration already running does not
            // observe it.
            return await System.Threading.Tasks.Task.Run(work, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so a throwing enumeration cannot block later IO.
            _ioGate.Release();
        }
    }

    private void Project()
    {
        IEnumerable<LocalEntry> segments = _raw;
        // Hidden entries are removed before the search filter applies.
        if (!ShowHidden) segments = segments.Where(e => !e.IsHidden);
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The search text is trimmed and matched as a case-insensitive substring of the name,
            // so "rep" matches "Report.pdf".
            var needle = SearchText.Trim();
            segments = segments.Where(e => e.Name.Contains(needle, System.StringComparison.OrdinalIgnoreCase));
        }
        // Folders always group first.
        var ordered = segments.OrderBy(e => e.IsDirectory ? 0 : 1);
        IOrderedEnumerable<LocalEntry> final;
        switch (SortField)
        {
            case LocalPickerSortField.Size:
                // Equal sizes fall back to name ascending, even when size sorts descending.
                final = SortAscending
                    ? ordered.ThenBy(e => e.Size).ThenBy(e => e.Name, System.StringComparer.CurrentCulture)
                    : ordered.ThenByDescending(e => e.Size).ThenBy(e => e.Name, System.StringComparer.CurrentCulture);
                break;
            case LocalPickerSortField.Modified:
                // Entries without a modified time sort as the earliest value: first when
                // ascending, last when descending.
                final = SortAscending
                    ? ordered.ThenBy(e => e.Modified ?? System.DateTime.MinValue).ThenBy(e => e.Name, System.StringComparer.CurrentCulture)
                    : ordered.ThenByDescending(e => e.Modified ?? System.DateTime.MinValue).ThenBy(e => e.Name, System.StringComparer.CurrentCulture);
                break;
            default:
                final = SortAscending
                    ? ordered.ThenBy(e => e.Name, System.StringComparer.CurrentCulture)
                    : ordered.ThenByDescending(e => e.Name, System.StringComparer.CurrentCulture);
                break;
        }
        // Replace the list rather than mutate it, so the bound view gets a
        // single change notification.
        var snapshot = new List<LocalEntry>();
        snapshot.AddRange(final);
        Entries = snapshot.AsReadOnly();
    }

    private List<BreadcrumbSegment> BuildBreadcrumb(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return new List<BreadcrumbSegment>();
        // Both separators split the path, and empty pieces from leading, doubled or trailing
        // separators are dropped. A bare "/" therefore yields no crumbs.
        var parts = path.Split(new[] { '/', '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return new List<BreadcrumbSegment>();
        // Windows roots and UNC network paths use backslashes; POSIX uses slashes.
        var separator = path.Contains('\\', System.StringComparison.Ordinal) ? '\\' : '/';
        var crumbs = new List<BreadcrumbSegment>(parts.Length);
        var cumulative = string.Empty;
        for (var i = 0; i < parts.Length; i++)
        {
            // For example, C:\Users\me gives C:\, C:\Users and C:\Users\me, and \\srv\share gives
            // \\srv\ then \\srv\share. /home/u gives /home then /home/u, so a POSIX path has no
            // crumb for / itself.
            cumulative = i == 0
                ? (separator == '\\'
                    ? (path.StartsWith(@"\\", System.StringComparison.Ordinal) ? @"\\" : string.Empty) + parts[0] + separator
                    : separator + parts[0])
                : $"{cumulative.TrimEnd(separator)}{separator}{parts[i]}";
            // Only the first crumb can take a shortcut name; the others show their raw folder
            // name.
            var name = i == 0 ? RootName(cumulative, parts[0]) : parts[i];
            crumbs.Add(new BreadcrumbSegment(name, cumulative));
        }
        return crumbs;
    }

    private string RootName(string rootPath, string rawPart)
    {
        // Drive / network crumbs take the matching shortcut's name when one is known.
        var trimmed = rootPath.TrimEnd('/', '\\');
        // Separators are trimmed on both sides, so the crumb path C:\ matches a drive shortcut
        // stored as either C:\ or C:.
        var shortcut = Shortcuts.FirstOrDefault(s =>
            s.Kind is LocalShortcutKind.Drive or LocalShortcutKind.Network
            && string.Equals(s.Path.TrimEnd('/', '\\'), trimmed, System.StringComparison.OrdinalIgnoreCase));
        // Falls back to the raw first segment, such as C: or srv.
        return shortcut?.Name ?? rawPart;
    }

    private void NotifyHistory()
    {
        // CanGoUp is included because moving through history changes the current directory.
        OnPropertyChanged(nameof(CanGoBack));
        OnPropertyChanged(nameof(CanGoForward));
        OnPropertyChanged(nameof(CanGoUp));
    }

    private void NotifySelection()
    {
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(SelectedPaths));
        OnPropertyChanged(nameof(CanConfirm));
    }

    /// <summary>
    /// Rebuilds Entries at once. The selection is left as is, even for paths that are now filtered
    /// out.
    /// </summary>
    partial void OnSearchTextChanged(string value) => Project();

    partial void OnShowHiddenChanged(bool value) => Project();

    /// <summary>
    /// Carries the result of the deferred first load from the IO call back to the awaiting context.
    /// </summary>
    private sealed record InitialSnapshot(
        IReadOnlyList<LocalShortcut> Shortcuts,
        string Directory,
        IReadOnlyList<LocalEntry> Entries);

    /// <summary>
    /// When Exists is false, Entries is an empty list.
    /// </summary>
    private sealed record NavigationSnapshot(
        bool Exists,
        IReadOnlyList<LocalEntry> Entries);
}
