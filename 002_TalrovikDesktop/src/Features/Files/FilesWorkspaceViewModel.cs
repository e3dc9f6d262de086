/*
 * Coordinates four file panes, each a FilesViewModel built up front, and tracks the layout that
 * decides how many are shown, which pane is active and whether each pane's detail sidebar is
 * expanded. The constructor reads the layout and the single-pane sidebar flag from SettingsStore,
 * and both are written back when they change. The split-pane sidebar flags live only in memory. A
 * Layout change moves ActivePane back into range and resets the split flags, then raises
 * notifications so bound views re-read PaneCount and DetailSidebarExpandedPanes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Files;

public sealed class FilesWorkspaceViewModel : ObservableObject, IDisposable
{
    internal const string LayoutSettingKey = "allFilesPaneLayout";
    internal const string DetailSidebarSettingKey = "allFilesDetailSidebar";

    private readonly SettingsStore _settings;
    private FilesPaneLayout _layout;
    private int _activePane;
    // 1-pane and 2+-pane combos are independent, like system Finder /
    // Files.app: Finder's single-pane sidebar is still visible while
    // split mode hides it in every pane. The single-pane choice is
    // persisted; the split panes keep one flag per pane.
    private bool _singlePaneDetailSidebar;
    private readonly bool[] _multiPaneDetailSidebar;

    public FilesWorkspaceViewModel(FilesEnvironment env, Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(env);
        _settings = env.Settings;

        // All four panes exist whatever the layout, so switching layouts only changes how many are
        // shown; only the first gets true for the last two constructor flags.
        Models = new[]
        {
            new FilesViewModel(env, false, null, null, dispatch, true, true),
            new FilesViewModel(env, false, null, null, dispatch, false, false),
            new FilesViewModel(env, false, null, null, dispatch, false, false),
            new FilesViewModel(env, false, null, null, dispatch, false, false),
        };
        var savedLayout = _settings.GetString(LayoutSettingKey, nameof(FilesPaneLayout.OnePane));
        // A stored value that fails to parse, or a numeric string that parses outside the enum,
        // falls back to OnePane.
        _layout = Enum.TryParse<FilesPaneLayout>(savedLayout, ignoreCase: true, out var parsed)
               && Enum.IsDefined(parsed) ? parsed : FilesPaneLayout.OnePane;
        _singlePaneDetailSidebar = _settings.GetBool(DetailSidebarSettingKey, false);
        _multiPaneDetailSidebar = new bool[Models.Count];
    }

    public IReadOnlyList<FilesViewModel> Models { get; }

    public FilesViewModel PrimaryModel => Models[0];

    public FilesViewModel ActiveModel => Models[Math.Clamp(ActivePane, 0, Models.Count - 1)];

    public FilesPaneLayout Layout
    {
        get => _layout;
        set
        {
            if (!SetProperty(ref _layout, value)) return;
            _settings.SetString(LayoutSettingKey, value.ToString());
            // Moves focus to the first pane when the active one is no longer shown by the new
            // layout.
            if (ActivePane >= FilesPaneLayouts.PaneCount(value))
                ActivePane = 0;
            OnPropertyChanged(nameof(PaneCount));
            // The combos are independent, so a layout change must not reveal
            // a stale split-pane preference; every split pane starts collapsed.
            Array.Fill(_multiPaneDetailSidebar, false);
            OnPropertyChanged(nameof(DetailSidebarExpandedPanes));
        }
    }

    public IReadOnlyList<bool> DetailSidebarExpandedPanes =>
        Enumerable.Range(0, Models.Count).Select(IsDetailSidebarExpanded).ToList();

    public bool IsDetailSidebarExpanded(int pane)
        => pane >= 0 && pane < _multiPaneDetailSidebar.Length &&
           (PaneCount == 1 ? _singlePaneDetailSidebar : _multiPaneDetailSidebar[pane]);

    public void SetDetailSidebarExpanded(int pane, bool expanded)
    {
        if (pane < 0 || pane >= _multiPaneDetailSidebar.Length) return;
        // Returning early when nothing changes avoids a redundant settings write and notification.
        if (IsDetailSidebarExpanded(pane) == expanded) return;
        if (PaneCount == 1)
        {
            _singlePaneDetailSidebar = expanded;
            _settings.SetBool(DetailSidebarSettingKey, expanded);
        }
        else
        {
            _multiPaneDetailSidebar[pane] = expanded;
        }
        OnPropertyChanged(nameof(DetailSidebarExpandedPanes));
    }

    public int ActivePane
    {
        get => _activePane;
        set
        {
            var clamped = Math.Clamp(value, 0, Math.Min(Models.Count, FilesPaneLayouts.PaneCount(Layout)) - 1);
            if (!SetProperty(ref _activePane, clamped)) return;
            OnPropertyChanged(nameof(ActiveModel));
        }
    }

    public int PaneCount => FilesPaneLayouts.PaneCount(Layout);

    public bool CycleActivePane(int direction)
    {
        var visiblePanes = Math.Min(PaneCount, Models.Count);
        if (visiblePanes <= 1) return false;

        // The double modulo keeps the result non-negative for a negative direction: with 3 visible
        // panes, pane 0 and direction -1 give ((-1 % 3) + 3) % 3 = 2.
        ActivePane = ((ActivePane + direction) % visiblePanes + visiblePanes) % visiblePanes;
        return true;
    }

    /// <summary>
    /// Reloads every pane, including those hidden by the current layout, and completes only when
    /// all reloads finish.
    /// </summary>
    public Task ReloadAllAsync(CancellationToken ct = default)
        => Task.WhenAll(Models.Select(model => model.ReloadAsync(ct)));

    // Foreground refresh when the Files page reappears (switching between
    // 文件 and 文件管理): refreshes only the panes that are currently visible
    // (PaneCount tracks the layout) and are Stale.
    public Task RefreshIfStaleAsync(CancellationToken ct = default)
        => Task.WhenAll(Models.Take(PaneCount).Select(model => model.RefreshIfStaleAsync(ct)));

    public void Dispose()
    {
        foreach (var model in Models)
            model.Dispose();
    }
}
