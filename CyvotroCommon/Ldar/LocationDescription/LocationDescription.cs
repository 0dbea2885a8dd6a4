/*
 * Models a component's location as up to four optional parts and renders them as one line of text,
 * which the parser in the same namespace reads back using the shared key and word constants. Each
 * part has its own formatter, which returns null or empty text when there is nothing to show, and
 * ToString keeps only the sections that have text. Equality and hashing both go through that text.
 */
using System.Collections.Generic;
using System.Globalization;
using Cyvotro.Common.Extensions.Numeric;

namespace Cyvotro.Common.Ldar.LocationDescription
{
    /// <summary>
    /// Where a component is: near a reference equipment (and a sub one), on which level, and which of
    /// several like ones. The text form is sections joined by "; ", each shown only when it holds
    /// something, e.g. "REN: P-101 (10ft N); SUBREN: V-3 (Above); ELEV: Level 2 Boots 4ft; UNIQ: 3rd From Top".
    /// <see cref="LocationDescriptionParser"/> reads it back. Two descriptions are equal when their texts are.
    /// </summary>
    public class LocationDescription
    {
        /// <summary>
        /// These are internal so the parser matches exactly the keys and words written here;
        /// changing one changes both reading and writing.
        /// </summary>
        internal const string RenKey = "REN";
        internal const string SubRenKey = "SUBREN";
        internal const string ElevationKey = "ELEV";
        internal const string UniquifierKey = "UNIQ";
        internal const string LevelWord = "Level";
        internal const string BootsWord = "Boots";
        internal const string FromWord = "From";
        internal const string FeetUnit = "ft";

        public ReferenceEquipment Ren { get; set; }

        public ReferenceEquipment SubRen { get; set; }

        public ElevationCode ElevationCode { get; set; }

        public Uniquifier Uniquifier { get; set; }

        /// <summary>
        /// Sections always come out in REN, SUBREN, ELEV, UNIQ order, whatever order the text was
        /// parsed from. When every part is missing, no section is written.
        /// </summary>
        public override string ToString()
        {
            var sections = new List<string>();
            AddSection(sections, RenKey, FormatReferenceEquipment(Ren));
            AddSection(sections, SubRenKey, FormatReferenceEquipment(SubRen));
            AddSection(sections, ElevationKey, FormatElevation(ElevationCode));
            AddSection(sections, UniquifierKey, FormatUniquifier(Uniquifier));
            return string.Join("; ", sections);
        }

        public override bool Equals(object obj)
        {
            // Descriptions whose parts differ but render alike are equal. For example, a null Ren
            // and a Ren with no value and no relation both write no REN section.
            return obj is LocationDescription other && ToString() == other.ToString();
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        private static void AddSection(List<string> sections, string key, string body)
        {
            if (!string.IsNullOrEmpty(body))
            {
                sections.Add($"{key}: {body}");
            }
        }

        private static string FormatReferenceEquipment(ReferenceEquipment equipment)
        {
            if (equipment == null)
            {
                return null;
            }
            var parts = new List<string>();
            if (equipment.Relational?.FeetFrom != null)
            {
                parts.Add(Feet(equipment.Relational.FeetFrom.Value));
            }
            if (equipment.Relational?.Relation != null)
            {
                parts.Add(equipment.Relational.Relation.Value.ToString());
            }
            var value = equipment.Value?.Trim() ?? string.Empty;
            // Feet come before the relation, so FeetFrom 10 and Relation N on P-101 give "P-101
            // (10ft N)". With no value the leading space is trimmed, giving "(10ft N)".
            return parts.Count == 0 ? value : $"{value} ({string.Join(" ", parts)})".TrimStart();
        }

        private static string FormatElevation(ElevationCode elevation)
        {
            if (elevation == null)
            {
                return null;
            }
            var parts = new List<string>();
            // A Level equal to its type's default is not written, so such a level is lost on a
            // round trip through the text.
            if (elevation.Level != default)
            {
                parts.Add($"{LevelWord} {elevation.Level}");
            }
            if (elevation.FeetAboveBoots != null)
            {
                // For example, FeetAboveBoots 4 adds "Boots 4ft", and with level 2 the body
                // becomes "Level 2 Boots 4ft".
                parts.Add($"{BootsWord} {Feet(elevation.FeetAboveBoots.Value)}");
            }
            return string.Join(" ", parts);
        }

        private static string FormatUniquifier(Uniquifier uniquifier)
        {
            if (uniquifier == null)
            {
                return null;
            }
            var parts = new List<string>();
            if (uniquifier.From != null)
            {
                parts.Add($"{uniquifier.From.Value.ToStringWithOrdinal()} {FromWord}");
            }
            if (uniquifier.Type != null)
            {
                parts.Add(uniquifier.Type.Value.ToString());
            }
            return string.Join(" ", parts);
        }

        private static string Feet(int feet)
        {
            // Invariant culture writes the digits and minus sign the same way on every machine, so
            // -3 becomes "-3ft" and the parser reads it back.
            return feet.ToString(CultureInfo.InvariantCulture) + FeetUnit;
        }
    }
}
