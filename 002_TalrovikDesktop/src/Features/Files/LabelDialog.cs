/*
 * Backs a dialog that adds labels to one or more files and removes labels from a single file. It
 * filters the host's full label list by the typed name and hides labels already on the file. It
 * tracks picked ids and checks a per-file limit before sending requests. Every property change
 * goes through the dispatch delegate, which by default posts to the Avalonia UI thread. Removes
 * and submits run asynchronously and the latest one is exposed in PendingTask. Dispose must be
 * called to release the subscription to the host's property changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using Avalonia.Threading;
using Zalbelor.Net.Files;
using CommunityToolkit.Mvvm.ComponentModel;
using Talrovik.Desktop.Localization;

namespace Talrovik.Desktop.Features.Files;

public static class LabelPalette
{
    public static readonly IReadOnlyList<string> Colors =
        ["#FFFFFF", "#FF3B30", "#FF9500", "#FFCC00", "#34C759", "#007AFF", "#AF52DE", "#8E8E93"];
}

public sealed partial class LabelDialogViewModel : ObservableObject, IDisposable
{
    private readonly ILabelDialogHost _host;
    private readonly Action<Action> _dispatch;
    private readonly Action _onClose;

    /// <summary>
    /// The limit counts labels already on the file plus picked ones, and it is checked both when
    /// picking and when submitting a typed name.
    /// </summary>
    public const int MaxLabelsPerFile = 15; // 115 业务上限

    /// File(s) the dialog acts on.
    public IReadOnlyList<FileItem> Targets { get; }
    public FileItem? SingleTarget => Targets.Count == 1 ? Targets[0] : null;
    public bool IsBatch => Targets.Count > 1;
    public string HeaderText => IsBatch
        ? L.F("批量添加标签（已选 {0} 项）", Targets.Count)
        : L.T("添加标签");

    /// The latest remove or submit still in flight.
    internal Task? PendingTask { get; private set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PickedCount))]
    [NotifyPropertyChangedFor(nameof(TotalLabelCount))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private IReadOnlySet<string> _picked = new HashSet<string>(StringComparer.Ordinal);
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Selectable))]
    [NotifyPropertyChangedFor(nameof(SelectableSectionTitle))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private string _newName = "";
    [ObservableProperty]
    private string _newColor = LabelPalette.Colors[1];
    /// True while a submit is in flight.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private bool _submitting;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Selectable))]
    [NotifyPropertyChangedFor(nameof(ExistingIds))]
    [NotifyPropertyChangedFor(nameof(TotalLabelCount))]
    private IReadOnlyList<FileLabel> _currentLabels = [];
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    private bool _didRemove;
    public LabelDialogViewModel(
        ILabelDialogHost host,
        IReadOnlyList<FileItem> targets,
        Action? onClose = null,
        Action<Action>? dispatch = null)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(targets);
        _host = host;
        Targets = targets;
        _onClose = onClose ?? (() => { });
        // A caller can pass a delegate that runs the action immediately instead of posting it.
        _dispatch = dispatch ?? (action => Dispatcher.UIThread.Post(action));
        _host.PropertyChanged += OnHostPropertyChanged;
    }

    public void Appear()
    {
        // A batch has no single file, so it starts with no current labels and the dialog can only
        // add.
        var labels = SingleTarget?.Labels ?? [];
        _dispatch(() => CurrentLabels = labels);
    }
    public Task LoadAsync() => _host.LoadLabelsAsync();

    private void OnHostPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A new host label list only changes which labels are selectable, so just Selectable is
        // re-announced.
        if (e.PropertyName is "AllLabels")
            _dispatch(() => OnPropertyChanged(nameof(Selectable)));
    }

    public void Dispose()
    {
        _host.PropertyChanged -= OnHostPropertyChanged;
    }

    public IReadOnlySet<string> ExistingIds
    {
        // A new set is built on each access.
        get { return CurrentLabels.Select(label => label.Id).ToHashSet(StringComparer.Ordinal); }
    }
    public IReadOnlyList<FileLabel> Selectable
    {
        get
        {
            var keyword = NewName.Trim();
            var existing = ExistingIds;
            // An empty keyword keeps every label not already on the file; otherwise the match is a
            // case-insensitive substring of the name.
            return [.. _host.AllLabels
                .Where(label => !existing.Contains(label.Id)
                    && (keyword.Length == 0
                        || label.Name.Contains(keyword, StringComparison.CurrentCultureIgnoreCase)))];
        }
    }
    public string SelectableSectionTitle => NewName.Trim().Length == 0 ? L.T("选择标签") : L.T("相关标签");
    public int PickedCount => Picked.Count;
    public int TotalLabelCount => CurrentLabels.Count + Picked.Count;
    public bool CanConfirm => !Submitting && (DidRemove || Picked.Count > 0 || NewName.Trim().Length > 0);

    public void TogglePick(string labelId)
    {
        var next = new HashSet<string>(Picked, StringComparer.Ordinal);
        if (!next.Remove(labelId))
        {
            // Unpicking is always allowed; only adding is checked, e.g. 10 current plus 5 picked
            // equals 15 and is refused with a toast.
            if (TotalLabelCount >= MaxLabelsPerFile)
            {
                _host.ShowToast(L.F("最多添加{0}个标签", MaxLabelsPerFile), isError: true);
                return;
            }
            next.Add(labelId);
        }
        // Assigning a new set instead of mutating the old one lets the generated setter see a
        // change and notify.
        _dispatch(() => Picked = next);
    }

    public void ClearNewName() => _dispatch(() => NewName = "");

    public void RemoveLabel(string labelId)
    {
        var single = SingleTarget;
        // Removal applies only to a single target and does nothing in batch mode.
        if (single is null) return;
        // Optimistic removal, restored only if the request below fails.
        var nextLabels = CurrentLabels.Where(label => label.Id != labelId).ToList();
        var nextPicked = new HashSet<string>(Picked, StringComparer.Ordinal);
        nextPicked.Remove(labelId);
        _dispatch(() =>
        {
            CurrentLabels = nextLabels;
            Picked = nextPicked;
            DidRemove = true;
        });
        // A later remove or submit replaces this task reference.
        PendingTask = RemoveLabelAsync(labelId, single);
    }

    private async Task RemoveLabelAsync(string labelId, FileItem single)
    {
        if (!await _host.RemoveLabelAsync(labelId, single).ConfigureAwait(false))
        {
            // On failure the list is reloaded from the file's own Labels, unless the label is
            // already back in the current list.
            if (!CurrentLabels.Any(label => label.Id == labelId))
                _dispatch(() => CurrentLabels = single.Labels);
        }
    }

    public void Submit()
    {
        if (Submitting) return;
        var typedName = NewName.Trim();
        var pickedIds = Picked.ToList();
        // With nothing picked or typed, the dialog just closes, and this also happens when the
        // only change was a removal.
        if (pickedIds.Count == 0 && typedName.Length == 0) { _dispatch(_onClose); return; }
        // Picks were already limited in TogglePick, so only a typed name needs a check here.
        if (typedName.Length > 0 && TotalLabelCount >= MaxLabelsPerFile)
        {
            _host.ShowToast(L.F("最多添加{0}个标签", MaxLabelsPerFile), isError: true);
            return;
        }

        _dispatch(() => Submitting = true);
        PendingTask = SubmitAsync(typedName, pickedIds);
    }

    private async Task SubmitAsync(string name, List<string> pickedIds)
    {
        // Picked labels are added before the new one is created, one call after the other; an
        // exception in either leaves the dialog open and ends PendingTask faulted.
        if (pickedIds.Count > 0) await _host.AddLabelsAsync(pickedIds, Targets).ConfigureAwait(false);
        if (name.Length > 0) await _host.CreateLabelAndAssignAsync(name, NewColor, Targets).ConfigureAwait(false);
        _dispatch(_onClose);
    }
}
