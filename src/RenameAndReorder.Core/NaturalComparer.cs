/*
 * Orders strings the way people read numbered names. Runs of ASCII digits compare by numeric
 * value, and other characters compare one at a time, ignoring case.
 */
namespace RenameAndReorder.Core;

public sealed class NaturalComparer : IComparer<string>
{
    public static NaturalComparer Instance { get; } = new();

    public int Compare(string? a, string? b)
    {
        if (a is null || b is null) return StringComparer.OrdinalIgnoreCase.Compare(a, b);
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int start = i, otherStart = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                // Leading zeros are dropped, so "007" and "7" tie. A longer remaining run is the
                // larger number, so "2" sorts before "10" without parsing, even for very long
                // runs.
                string left = a[start..i].TrimStart('0');
                string right = b[otherStart..j].TrimStart('0');
                int byLength = left.Length.CompareTo(right.Length);
                int result = byLength != 0 ? byLength : string.CompareOrdinal(left, right);
                if (result != 0) return result;
            }
            else
            {
                int result = char.ToUpperInvariant(a[i++]).CompareTo(char.ToUpperInvariant(b[j++]));
                if (result != 0) return result;
            }
        }
        // When one string runs out first, the one with fewer characters left sorts first, so "a1"
        // comes before "a1b".
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
