using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrovik.Desktop.Features.Share;

/// <summary>
/// Pure state machine for the 4-slot custom share code input (no Avalonia).
/// </summary>
public sealed class CustomCodeSlots
{
    public const int SlotCount = 4;

    private readonly char?[] _slots = new char?[4];

    public int Caret { get; private set; }

    public IReadOnlyList<char?> Slots => _slots;

    /// <summary>
    /// Empty slots are skipped, so a gap in the middle closes up: slots a, null, c, d give "acd".
    /// </summary>
    public string Value => new(_slots.Where(c => c.HasValue).Select(c => c!.Value).ToArray());

    public bool IsComplete => _slots.All(c => c.HasValue);

    public void Reset(string? initial)
    {
        var clean = Clean(initial);
        for (var i = 0; i < SlotCount; i++)
            _slots[i] = i < clean.Length ? clean[i] : null;
        Caret = 0;
    }

    public bool Input(char raw)
    {
        // Lowercasing first keeps uppercase keys usable, since Clean also stores only lowercase.
        var c = char.ToLowerInvariant(raw);
        if (!IsAllowed(c)) return false;
        _slots[Caret] = c;
        // The caret stops on the last slot, so further typing overwrites slot 3 instead of running
        // past the array.
        if (Caret < SlotCount - 1) Caret++;
        return true;
    }

    public void Backspace()
    {
        // Backspace clears the caret's own slot first and only steps left when it is already
        // empty, so an entry with all four slots filled and the caret on slot 3 deletes slot 3 and
        // stays put.
        if (_slots[Caret].HasValue)
        {
            _slots[Caret] = null;
            return;
        }

        if (Caret > 0)
        {
            Caret--;
            _slots[Caret] = null;
        }
    }

    public void MoveLeft() => Caret = Math.Max(0, Caret - 1);

    public void MoveRight() => Caret = Math.Min(SlotCount - 1, Caret + 1);

    public void SetCaret(int index) => Caret = Math.Min(Math.Max(0, index), SlotCount - 1);

    /// <summary>
    /// Caret position from a horizontal offset within the slot row:
    /// each slot box has width <paramref name="boxWidth"/> with
    /// <paramref name="spacing"/> between boxes. (Index = floor(x / pitch),
    /// clamped to [0, SlotCount-1].)
    /// </summary>
    public void SetCaretFromOffset(double x, double boxWidth, double spacing)
    {
        var pitch = boxWidth + spacing;
        // A zero or negative pitch would divide badly, so it maps to slot 0; e.g. x 95, width 40,
        // spacing 8 gives pitch 48 and slot 1.
        SetCaret(pitch <= 0 ? 0 : (int)(x / pitch));
    }

    public static string Clean(string? s) =>
        new((s ?? "").ToLowerInvariant().Where(IsAllowed).Take(SlotCount).ToArray());

    private static bool IsAllowed(char c) => char.IsAscii(c) && (char.IsLetter(c) || char.IsDigit(c));
}
