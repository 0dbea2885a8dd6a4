/*
 * Turns the one-line location text back into a LocationDescription. TryParse splits the text on
 * every ';', and each section must name a known key, used only once, followed by a non-empty body.
 * That body goes to the regex-based reader for its key. Any failing section fails the whole parse,
 * so a result is either complete or absent.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Cyvotro.Common.Extensions.Numeric;

namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// Reads the text <see cref="LocationDescription.ToString"/> gives (keywords and names ignoring case).
    /// </summary>
    public static class LocationDescriptionParser
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// The lazy value stops before a trailing bracketed group that has no nested brackets, so
        /// "P-101 (10ft N)" splits into value "P-101" and inner "10ft N". Brackets anywhere but at
        /// the end stay part of the value.
        /// </summary>
        private static readonly Regex EquipmentPattern =
            new Regex(@"^(?<value>.*?)\s*(?:\((?<inner>[^()]*)\))?$", Options);

        /// <summary>
        /// Signed whole feet with "ft", then a word of letters, each optional, so "10ft N", "N" and
        /// "-5ft" all match.
        /// </summary>
        private static readonly Regex RelationalPattern =
            new Regex(@"^(?:(?<feet>[+-]?\d+)ft)?\s*(?<relation>[a-z]+)?$", Options);

        private static readonly Regex ElevationPattern =
            new Regex(@"^(?:Level\s+(?<level>\S+))?\s*(?:Boots\s+(?<boots>[+-]?\d+)ft)?$", Options);

        /// <summary>
        /// "3rd From Top" gives from 3, suffix "rd" and type "Top"; the suffix spelling is checked
        /// later, not here.
        /// </summary>
        private static readonly Regex UniquifierPattern =
            new Regex(@"^(?:(?<from>\d+)(?<suffix>st|nd|rd|th)\s+From)?\s*(?<type>[a-z]+)?$", Options);

        /// <summary>
        /// Gives the description the text stands for; blank text is an empty description.
        /// False (and null) when the text is null or not a location description.
        /// </summary>
        public static bool TryParse(string text, out LocationDescription result)
        {
            result = null;
            // Null fails, while blank or whitespace-only text succeeds with every part left null.
            if (text == null)
            {
                return false;
            }

            var description = new LocationDescription();
            if (text.Trim().Length > 0)
            {
                // There is no escaping, so a ';' inside an equipment name cuts that section short.
                // A trailing ";" leaves a piece with no colon, which fails.
                foreach (var section in text.Split(';'))
                {
                    if (!TryParseSection(section, description))
                    {
                        return false;
                    }
                }
            }
            result = description;
            return true;
        }

        private static bool TryParseSection(string section, LocationDescription description)
        {
            // Only the first colon splits key from body, so any later colons stay in the body.
            var colon = section.IndexOf(':');
            if (colon < 0)
            {
                return false;
            }
            var key = section.Substring(0, colon).Trim();
            var body = section.Substring(colon + 1).Trim();
            if (body.Length == 0)
            {
                return false;
            }

            // A key is taken only while its part is still null. A repeated key falls through the
            // other checks to the final false, so duplicates fail the whole parse, while sections
            // may come in any order.
            if (IsKey(key, LocationDescription.RenKey) && description.Ren == null)
            {
                description.Ren = ParseEquipment(body);
                return description.Ren != null;
            }
            if (IsKey(key, LocationDescription.SubRenKey) && description.SubRen == null)
            {
                description.SubRen = ParseEquipment(body);
                return description.SubRen != null;
            }
            if (IsKey(key, LocationDescription.ElevationKey) && description.ElevationCode == null)
            {
                description.ElevationCode = ParseElevation(body);
                return description.ElevationCode != null;
            }
            if (IsKey(key, LocationDescription.UniquifierKey) && description.Uniquifier == null)
            {
                description.Uniquifier = ParseUniquifier(body);
                return description.Uniquifier != null;
            }
            return false;
        }

        private static bool IsKey(string key, string expected)
        {
            return string.Equals(key, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static ReferenceEquipment ParseEquipment(string body)
        {
            var match = EquipmentPattern.Match(body);
            if (!match.Success)
            {
                return null;
            }
            var equipment = new ReferenceEquipment();
            var value = match.Groups["value"].Value;
            // An empty value, as in "(10ft N)", is stored as null, matching how the formatter
            // writes a missing value.
            equipment.Value = value.Length == 0 ? null : value;
            if (!match.Groups["inner"].Success)
            {
                return equipment;
            }

            var relational = RelationalPattern.Match(match.Groups["inner"].Value.Trim());
            // Empty brackets match the pattern with neither group set, so they are refused.
            if (!relational.Success || (!relational.Groups["feet"].Success && !relational.Groups["relation"].Success))
            {
                return null;
            }
            equipment.Relational = new Relational();
            if (relational.Groups["feet"].Success)
            {
                // Digits too large for an int still match the pattern but fail ParseInt, so
                // "99999999999ft" rejects the section.
                equipment.Relational.FeetFrom = ParseInt(relational.Groups["feet"].Value);
                if (equipment.Relational.FeetFrom == null)
                {
                    return null;
                }
            }
            if (relational.Groups["relation"].Success)
            {
                // Case is ignored, so "n" and "N" give the same Relation; an unknown word fails
                // the section.
                if (!Enum.TryParse(relational.Groups["relation"].Value, true, out Relation relation))
                {
                    return null;
                }
                equipment.Relational.Relation = relation;
            }
            return equipment;
        }

        private static ElevationCode ParseElevation(string body)
        {
            var match = ElevationPattern.Match(body);
            if (!match.Success || (!match.Groups["level"].Success && !match.Groups["boots"].Success))
            {
                return null;
            }
            var elevation = new ElevationCode();
            if (match.Groups["level"].Success)
            {
                // A level that Level.TryParse refuses fails the whole section instead of leaving
                // the level unset.
                if (!Level.TryParse(match.Groups["level"].Value, out var level))
                {
                    return null;
                }
                elevation.Level = level;
            }
            if (match.Groups["boots"].Success)
            {
                elevation.FeetAboveBoots = ParseInt(match.Groups["boots"].Value);
                if (elevation.FeetAboveBoots == null)
                {
                    return null;
                }
            }
            return elevation;
        }

        private static Uniquifier ParseUniquifier(string body)
        {
            var match = UniquifierPattern.Match(body);
            if (!match.Success || (!match.Groups["from"].Success && !match.Groups["type"].Success))
            {
                return null;
            }
            var uniquifier = new Uniquifier();
            if (match.Groups["from"].Success)
            {
                var from = ParseInt(match.Groups["from"].Value);
                // The number is written back with its ordinal suffix and compared with the text.
                // Where 3 is written as "3rd", "3rd" passes while "3th" or "03rd" fails.
                if (from == null || !string.Equals(from.Value.ToStringWithOrdinal(), match.Groups["from"].Value + match.Groups["suffix"].Value, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                uniquifier.From = from;
            }
            if (match.Groups["type"].Success)
            {
                if (!Enum.TryParse(match.Groups["type"].Value, true, out UniquifierType type))
                {
                    return null;
                }
                uniquifier.Type = type;
            }
            return uniquifier;
        }

        private static int? ParseInt(string text)
        {
            // Only an optional sign and digits are allowed, read with invariant culture; overflow
            // gives null instead of throwing.
            return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }
    }
}
