/*
 * Orders strings by walking both in matching chunks, either a run of digits or a run of other
 * characters, and returns the result of the first chunk pair that differs. Digit runs compare by
 * numeric value without parsing, so long runs cannot overflow.
 */
using System;
using System.Collections.Generic;

namespace Galsanex.Storage.Extensions;

/// <summary>
/// Compares text the way people sort it: runs of digits compare by their number ("item 2" before
/// "item 10"), everything else by <see cref="StringComparison"/>. Null sorts first.
/// </summary>
public class NaturalSortComparer : IComparer<string?>
{
    private readonly StringComparison _comparison;

    public NaturalSortComparer(StringComparison comparison)
    {
        _comparison = comparison;
    }

    public int Compare(string? x, string? y)
    {
        // Two nulls are equal, and a lone null is the smaller value.
        if (x == null || y == null)
            return x == null ? (y == null ? 0 : -1) : 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int startX = i, startY = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // Leading zeros are dropped, so "007" equals "7". A longer trimmed run is the
                // larger number, and runs of equal length compare digit by digit: "10" against "9"
                // gives length 2 against 1, so "10" sorts after.
                var numberX = x[startX..i].TrimStart('0');
                var numberY = y[startY..j].TrimStart('0');
                int result = numberX.Length != numberY.Length
                    ? numberX.Length.CompareTo(numberY.Length)
                    : string.CompareOrdinal(numberX, numberY);
                if (result != 0)
                    return result;
            }
            else
            {
                int startX = i, startY = j;
                while (i < x.Length && !char.IsDigit(x[i])) i++;
                while (j < y.Length && !char.IsDigit(y[j])) j++;
                // When only x[i] is a digit, the run taken from x is empty, so text that starts
                // with digits sorts before text that starts with letters.
                int result = string.Compare(x[startX..i], y[startY..j], _comparison);
                if (result != 0)
                    return result;
            }
        }

        // When one string runs out first, the one with more characters left sorts later, so "a1"
        // comes before "a1b".
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
