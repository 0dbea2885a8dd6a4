using System;

namespace Cyvotro.Common.Extensions.Numeric
{
    public static class NumericExtensions
    {
        /// <summary>True when the two values differ by less than <paramref name="precision"/>.</summary>
        public static bool DoubleEquals(this double a, double b, double precision = double.Epsilon)
        {
            return Math.Abs(a - b) < precision;
        }

        /// <summary>The number with its English ordinal suffix: 1st, 2nd, 3rd, 4th, 11th, 21st.</summary>
        public static string ToStringWithOrdinal(this int number)
        {
            var lastTwo = Math.Abs(number) % 100;
            var suffix = lastTwo >= 11 && lastTwo <= 13
                ? "th"
                : (lastTwo % 10) switch
                {
                    1 => "st",
                    2 => "nd",
                    3 => "rd",
                    _ => "th"
                };
            return number + suffix;
        }
    }
}
