/*
 * Orders strings by walking both at once: matching digit runs compare by numeric value, and
 * everything else compares one character at a time, ignoring case under the current culture.
 */
namespace Zalbelor.Net.Files;

/// <summary>Compares names the way people read them: runs of digits by value ("a2" before "a10"),
/// the rest case-insensitively.</summary>
public sealed class NaturalStringComparer : IComparer<string>
{
    public static NaturalStringComparer Default { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        // A null sorts before any string.
        if (x is null) return -1;
        if (y is null) return 1;
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int si = i, sj = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                var a = x.AsSpan(si, i - si).TrimStart('0');
                var b = y.AsSpan(sj, j - sj).TrimStart('0');
                // Leading zeros are dropped, so the longer run is the larger number. For "10"
                // against "2" the lengths are 2 and 1, which puts "a2" first; equal lengths
                // compare digit by digit.
                int c = a.Length != b.Length ? a.Length.CompareTo(b.Length) : a.SequenceCompareTo(b);
                if (c != 0) return c;
            }
            else
            {
                int c = string.Compare(x, i, y, j, 1, StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one side runs out, the shorter remainder sorts first; a full tie such as "a01" and
        // "a1" is broken ordinally.
        int rest = (x.Length - i).CompareTo(y.Length - j);
        return rest != 0 ? rest : string.CompareOrdinal(x, y);
    }
}
