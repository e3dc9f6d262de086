using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Talrovik.Desktop.Features.Files;

/// <summary>Process-wide shortcut-folder list.
/// Optimistic updates for snappy toggles; the backend is the source of truth and any
/// mutation failure triggers a reload.</summary>
public sealed partial class ShortcutStore : ObservableObject
{
    private readonly Action<Action> _dispatch;
    private FileService? _fileService;

    /// <summary>Threading seam; defaults to posting on the UI thread.</summary>
    public ShortcutStore(Action<Action>? dispatch = null)
    {
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
    }

    /// <summary>Shortcut folders in the order the backend returned them.</summary>
    [ObservableProperty]
    private IReadOnlyList<ShortcutFolder> _items = Array.Empty<ShortcutFolder>();

    /// <summary>The in-flight confirm/reload of the latest mutation — test seam.</summary>
    internal Task? LastMutationTask { get; private set; }

    /// <summary>Mutation failure callback (post via the dispatcher): (added, error).</summary>
    public Action<bool, Exception>? MutationFailed { get; set; }

    /// <summary>Wires the backend once the session is ready and reloads the list.
    /// Idempotent — a second call with an existing backend is ignored.</summary>
    public void Configure(FileService fileService)
    {
        ArgumentNullException.ThrowIfNull(fileService);
        if (_fileService is not null)
        {
            return;
        }

        _fileService = fileService;
        LastMutationTask = ReloadAsync();
    }

    /// <summary>Reloads the shortcut folders from the backend.</summary>
    public async Task ReloadAsync(CancellationToken ct = default)
    {
        // Take one read of the field so the null check and the call use the same service.
        var fileService = _fileService;
        if (fileService is null)
        {
            return;
        }

        IReadOnlyList<ShortcutFolder> mapped;
        try
        {
            var entries = await fileService.ShortcutListAsync(ct).ConfigureAwait(false);
            mapped = entries
                .Select(entry => new ShortcutFolder(entry.FileId, entry.FileName))
                .ToList();
        }
        catch
        {
            // Keep the local list; the backend stays the source of truth on a later load.
            return;
        }

        // After ConfigureAwait(false) this may run off the UI thread, so the assignment that
        // raises change notifications goes through the dispatcher.
        _dispatch(() => Items = mapped);
    }

    /// <summary>Whether the store currently holds a folder with this id.</summary>
    public bool Contains(string id)
    {
        return Items.Any(f => f.Id == id);
    }

    /// <summary>Optimistically appends a folder at the end, then confirms with the
    /// backend. No-op when already shortcut-ed.</summary>
    public void Add(string id, string name)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(name);
        var fileService = _fileService;
        if (Contains(id) || fileService is null)
        {
            return;
        }

        // The lambda reads Items when it runs, not now, so it builds on any update already queued
        // instead of overwriting it.
        _dispatch(() => Items = [.. Items, new ShortcutFolder(id, name)]);
        LastMutationTask = ConfirmAsync(fileService, id, true);
    }

    /// <summary>Optimistically removes a folder, then confirms with the backend.</summary>
    public void Remove(string id)
    {
        ArgumentNullException.ThrowIfNull(id);
        var fileService = _fileService;
        if (fileService is null)
        {
            return;
        }

        // There is no Contains check here, so removing an id that is not listed still calls the
        // service.
        _dispatch(() => Items = [.. Items.Where(f => f.Id != id)]);
        LastMutationTask = ConfirmAsync(fileService, id, false);
    }

    private async Task ConfirmAsync(FileService fileService, string id, bool on)
    {
        try
        {
            await fileService.SetShortcutAsync(id, on).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            // Reload before reporting so the list already shows the service's state when the
            // failure callback runs. ReloadAsync swallows its own errors, so the report is still
            // made if the reload fails too.
            await ReloadAsync().ConfigureAwait(false);
            // A true first argument means a failed add, and false means a failed remove.
            _dispatch(() => MutationFailed?.Invoke(on, error));
        }
    }
}
