using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CyvoTro.Freedom.Util
{
    /// <summary>
    /// Expands a range of tags such as "A-008" to "A-012" into every tag between them.
    /// </summary>
    public static class TagSequenceGenerator
    {
        private static readonly Regex TagPattern = new Regex(@"^(.*?)(\d+)(\D*)$");

        /// <summary>
        /// The two tags must differ only in their last run of digits, and the last must not be
        /// lower than the first; each tag keeps the first tag's count of digits (zero padded).
        /// A blank last tag gives the first tag alone; a blank first tag, or a range that breaks
        /// these rules, gives an empty list (a last tag equal to the first gives that one tag).
        /// </summary>
        public static List<string> Generate(string firstTag, string lastTag)
        {
            var tags = new List<string>();
            if (string.IsNullOrWhiteSpace(firstTag))
            {
                return tags;
            }

            firstTag = firstTag.Trim();
            lastTag = lastTag?.Trim();
            if (string.IsNullOrEmpty(lastTag) || lastTag == firstTag)
            {
                tags.Add(firstTag);
                return tags;
            }

            var first = TagPattern.Match(firstTag);
            var last = TagPattern.Match(lastTag);
            if (!first.Success || !last.Success
                || first.Groups[1].Value != last.Groups[1].Value
                || first.Groups[3].Value != last.Groups[3].Value
                || !long.TryParse(first.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var from)
                || !long.TryParse(last.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var to)
                || to < from)
            {
                return tags;
            }

            var prefix = first.Groups[1].Value;
            var suffix = first.Groups[3].Value;
            var format = new string('0', first.Groups[2].Value.Length);
            for (var number = from; number <= to; number++)
            {
                tags.Add(prefix + number.ToString(format, CultureInfo.InvariantCulture) + suffix);
            }

            return tags;
        }
    }
}
