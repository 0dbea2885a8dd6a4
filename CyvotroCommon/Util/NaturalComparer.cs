/*
 * Orders strings by walking both in runs of digits and non-digits. Digit runs compare by numeric
 * value without parsing, text runs compare case-ignoring, and the first run that differs decides.
 * Ties fall back to the remaining length and then to an exact ordinal compare, so only identical
 * strings return 0.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cyvotro.Common.Util
{
    /// <summary>
    /// Compares strings so that embedded numbers order by value ("A2" before "A10").
    /// Text runs compare ignoring case; null orders first.
    /// </summary>
    public class NaturalComparer : IComparer<string>, IComparer
    {
        public NaturalComparer()
            : this(NaturalComparerOptions.Default)
        {
        }

        public NaturalComparer(NaturalComparerOptions options)
        {
            Options = options;
        }

        public NaturalComparerOptions Options { get; }

        public int Compare(object x, object y)
        {
            // Non-string values go through ToString, so the integers 9 and 10 compare as "9" and
            // "10", with 9 first.
            return Compare(x?.ToString(), y?.ToString());
        }

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                bool xDigit = char.IsDigit(x[i]), yDigit = char.IsDigit(y[j]);
                int xEnd = RunEnd(x, i, xDigit), yEnd = RunEnd(y, j, yDigit);
                int result;
                if (xDigit && yDigit)
                {
                    result = CompareNumbers(x.Substring(i, xEnd - i), y.Substring(j, yEnd - j));
                }
                else
                {
                    // Text runs compare up to the shorter run, and then the shorter run comes
                    // first, so "ab" sorts before "abc" and "ab1" before "abc".
                    result = string.Compare(x, i, y, j, Math.Min(xEnd - i, yEnd - j), StringComparison.OrdinalIgnoreCase);
                    if (result == 0)
                    {
                        result = (xEnd - i).CompareTo(yEnd - j);
                    }
                }
                if (result != 0)
                {
                    return result;
                }
                i = xEnd;
                j = yEnd;
            }

            // Reached when one string runs out; the one with less left comes first. When
            // everything else ties, CompareOrdinal decides, so "ABC" sorts before "abc".
            int lengthResult = (x.Length - i).CompareTo(y.Length - j);
            return lengthResult != 0 ? lengthResult : string.CompareOrdinal(x, y);
        }

        private static int RunEnd(string s, int start, bool digits)
        {
            var end = start;
            while (end < s.Length && char.IsDigit(s[end]) == digits)
            {
                end++;
            }
            return end;
        }

        private static int CompareNumbers(string a, string b)
        {
            // Leading zeros are dropped so a longer run means a larger number: "10" beats "9" by
            // length, and "12" against "19" is decided by digits, with no overflow on long runs.
            var trimmedA = a.TrimStart('0');
            var trimmedB = b.TrimStart('0');
            var result = trimmedA.Length.CompareTo(trimmedB.Length);
            if (result == 0)
            {
                result = string.CompareOrdinal(trimmedA, trimmedB);
            }
            // Equal values fall back to raw length, so "7" sorts before "007".
            return result != 0 ? result : a.Length.CompareTo(b.Length);
        }
    }
}
