/*
 * Formats Ppm values as text, choosing the number format by whether the value is below 10.
 */
namespace CyvoTro.Freedom.Extensions
{
    public static class Extensions 
    {
        private const string DecimalPpmFormat = "#0.00";
        private const string NonDecimalPpmFormat = "###,###";

        /// <summary>
        /// Values below 10, negatives included, get two decimals (9.5 gives "9.50"); 10 and above
        /// get group separators and no decimals (12345.6 gives "12,346" in a comma-grouping
        /// culture).
        /// </summary>
        public static string FormatPpm(this float ppm) => ppm.ToString(ppm < 10 ? DecimalPpmFormat : NonDecimalPpmFormat);
        public static string FormatPpm(this double ppm) => ppm.ToString(ppm < 10 ? DecimalPpmFormat : NonDecimalPpmFormat);
        public static string FormatPpm(this decimal ppm) => ppm.ToString(ppm < 10 ? DecimalPpmFormat : NonDecimalPpmFormat);
    }
}
