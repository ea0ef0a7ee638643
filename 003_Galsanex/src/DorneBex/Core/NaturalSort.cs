/*
 * Orders strings by walking both in matching runs of digits or non-digits and comparing run by run
 * until the first difference. Digit runs compare as whole numbers without being parsed. Non-digit
 * runs compare by the current culture, ignoring case. A single stateless comparer instance serves
 * both the property and the static Compare.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DorneBex.Core
{
    /// <summary>
    /// Natural sort order: runs of digits compare by their number, so "Plot 2" comes before
    /// "Plot 10"; text compares by the current culture, ignoring case.
    /// </summary>
    public static class NaturalSort
    {
        public static IComparer<string> NaturalCultureCaseInsensitiveComparer { get; } = new NaturalComparer();

        /// <summary>
        /// Null sorts first.
        /// </summary>
        public static int Compare(string x, string y) => NaturalCultureCaseInsensitiveComparer.Compare(x, y);

        private sealed class NaturalComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                // The same reference, including both being null, is equal before any character is
                // read.
                if (ReferenceEquals(x, y))
                    return 0;
                if (x == null)
                    return -1;
                if (y == null)
                    return 1;

                int i = 0, j = 0;
                while (i < x.Length && j < y.Length)
                {
                    int result;
                    // A digit run is taken only when both strings have a digit at this point.
                    // Otherwise both take non-digit runs, and a side that starts with a digit gets
                    // a run of length zero.
                    if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                    {
                        int startX = i, startY = j;
                        while (i < x.Length && char.IsDigit(x[i])) i++;
                        while (j < y.Length && char.IsDigit(y[j])) j++;
                        result = CompareNumbers(x.AsSpan(startX, i - startX), y.AsSpan(startY, j - startY));
                    }
                    else
                    {
                        int startX = i, startY = j;
                        while (i < x.Length && !char.IsDigit(x[i])) i++;
                        while (j < y.Length && !char.IsDigit(y[j])) j++;
                        // The length is the longer of the two runs, so the comparison can reach
                        // past the shorter run into the characters after it. string.Compare stops
                        // at each string's end.
                        result = string.Compare(x, startX, y, startY, Math.Max(i - startX, j - startY), CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
                        // A culture compare can report equal for runs of different length. The
                        // shorter run then sorts first, so distinct runs still get an order.
                        if (result == 0 && i - startX != j - startY)
                            result = (i - startX).CompareTo(j - startY);
                    }
                    if (result != 0)
                        return result;
                }
                // The shorter string (a prefix of the other) comes first.
                return (x.Length - i).CompareTo(y.Length - j);
            }

            private static int CompareNumbers(ReadOnlySpan<char> a, ReadOnlySpan<char> b)
            {
                // Leading zeros are dropped, so "007" and "7" compare equal. If nothing else
                // differs, the two whole strings then compare as 0.
                a = a.TrimStart('0');
                b = b.TrimStart('0');
                // Without leading zeros, a longer run is a larger number, so length decides first.
                // For example, "a10" against "a9" gives 2 against 1, which is positive. This works
                // for runs of any length with no overflow.
                if (a.Length != b.Length)
                    return a.Length.CompareTo(b.Length);
                // For runs of equal length, ordinal character order matches numeric order for
                // ASCII digits.
                return a.SequenceCompareTo(b);
            }
        }
    }
}
