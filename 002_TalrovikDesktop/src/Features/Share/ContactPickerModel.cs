/*
 * Holds the contact picker's state: loaded contacts, recent contacts, groups, the chosen category
 * and keyword, and a selection capped at MaxSelect. Apply loads the data and prunes groups.
 * CategoryContacts narrows the contacts by category, and Filtered narrows them further by keyword.
 * Select-all and AllFilteredSelected work on Filtered. The selection lives in a dictionary for
 * lookup and a list for insertion order, and each mutator updates both, so OrderedSelection can
 * return contacts in the order they were picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zalbelor.Net.Contacts;

namespace Talrovik.Desktop.Features.Share;

/// <summary>UI/pure model of the contact picker, kept separate from the view for testability.</summary>
public sealed class ContactPickerModel
{
    /// <summary>
    /// Toggle and ToggleSelectAll skip additions once this many are selected.
    /// </summary>
    public const int MaxSelect = 115;

    /// <summary>Selection under this id shows the recently-used pseudo group.</summary>
    public const string RecentCategoryId = "__recent__";

    /// <summary>
    /// Keyed ordinally by contact Id and answers membership, while _selectionOrder keeps the order.
    /// </summary>
    private readonly Dictionary<string, Contact> _selected = new(StringComparer.Ordinal);
    private readonly List<string> _selectionOrder = [];

    public IReadOnlyList<Contact> Contacts { get; private set; } = Array.Empty<Contact>();
    public IReadOnlyList<Contact> RecentContacts { get; private set; } = Array.Empty<Contact>();
    public IReadOnlyList<FriendGroup> Groups { get; private set; } = Array.Empty<FriendGroup>();
    public string? SelectedCategory { get; set; } = RecentCategoryId;
    public string Keyword { get; set; } = "";
    public bool LoadFailed { get; set; }
    public bool Loading { get; set; } = true;
    public bool ShowSafety { get; set; } = true;
    public int SelectedCount => _selected.Count;

    public void SetInitialSelection(IReadOnlyList<Contact> initial)
    {
        _selected.Clear();
        _selectionOrder.Clear();
        // A null list counts as empty, and TryAdd drops repeated Ids so the first one wins.
        foreach (var c in initial ?? Array.Empty<Contact>())
            if (_selected.TryAdd(c.Id, c)) _selectionOrder.Add(c.Id);
    }

    public void Apply(IReadOnlyList<Contact> contacts, IReadOnlyList<Contact> recent, IReadOnlyList<FriendGroup> groups)
    {
        Contacts = contacts;
        RecentContacts = recent;
        // With no recent contacts the recent view would be empty, so null switches to all
        // contacts.
        if (RecentContacts.Count == 0 && SelectedCategory == RecentCategoryId) SelectedCategory = null; // fall back to everyone
        // Only groups whose Id is some contact's Gid survive, so a group with no contacts
        // disappears.
        var usedGids = new HashSet<string>(contacts.Select(c => c.Gid), StringComparer.Ordinal);
        Groups = [.. groups.Where(g => usedGids.Contains(g.Id))];
    }

    public IReadOnlyList<Contact> CategoryContacts => SelectedCategory switch
    {
        RecentCategoryId => RecentContacts,
        null => Contacts,
        var gid => [.. Contacts.Where(c => c.Gid == gid)],
    };

    public IReadOnlyList<Contact> Filtered
    {
        get
        {
            var k = (Keyword ?? "").Trim();
            return k.Length == 0
                ? CategoryContacts
                : [.. CategoryContacts.Where(c => c.Name.Contains(k, StringComparison.CurrentCultureIgnoreCase) || c.Id.Contains(k, StringComparison.Ordinal))];
        }
    }

    public bool AllFilteredSelected
    {
        // An empty list counts as not all selected, so ToggleSelectAll adds instead.
        get { var f = Filtered; return f.Count > 0 && f.All(c => _selected.ContainsKey(c.Id)); }
    }

    public bool IsSelected(string id) => _selected.ContainsKey(id);

    public void Toggle(Contact c)
    {
        if (_selected.ContainsKey(c.Id)) Deselect(c.Id);
        else if (_selected.Count < MaxSelect) { _selected[c.Id] = c; _selectionOrder.Add(c.Id); }
    }

    public void Deselect(string id)
    {
        _selected.Remove(id);
        _selectionOrder.RemoveAll(x => string.Equals(x, id, StringComparison.Ordinal));
    }

    public void ClearSelection()
    {
        _selected.Clear();
        _selectionOrder.Clear();
    }

    public void ToggleSelectAll()
    {
        var f = Filtered;
        if (AllFilteredSelected)
            foreach (var c in f) Deselect(c.Id);
        else
            foreach (var c in f)
                if (!_selected.ContainsKey(c.Id) && _selected.Count < MaxSelect) { _selected[c.Id] = c; _selectionOrder.Add(c.Id); }
    }

    public IReadOnlyList<Contact> OrderedSelection() =>
        [.. _selectionOrder.Select(id => _selected.TryGetValue(id, out var c) ? c : null).OfType<Contact>()];
}
