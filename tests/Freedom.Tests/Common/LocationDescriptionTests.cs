/*
 * Tests the location description model and LocationDescriptionParser as a pair. ToString writes
 * the canonical sectioned text (REN, SUBREN, ELEV, UNIQ, joined by semicolons), and TryParse reads
 * it back. Any text the parser accepts must print unchanged, and any object must survive printing
 * and parsing. The last test pins how Level counts up from Ground and how it stops at Top.
 */
using Cyvotro.Common.Ldar.LocationDescription;
using Xunit;

namespace Freedom.Tests.Common
{
    public class LocationDescriptionTests
    {
        [Fact]
        public void TextOfAFullDescriptionParsesBackToAnEqualObject()
        {
            var description = new LocationDescription
            {
                Ren = new ReferenceEquipment { Value = "P-101", Relational = new Relational { Relation = Relation.NESD, FeetFrom = 10 } },
                SubRen = new ReferenceEquipment { Value = "Valve 3", Relational = new Relational { Relation = Relation.Above } },
                ElevationCode = new ElevationCode { Level = Level.Ground + 2, FeetAboveBoots = 4 },
                Uniquifier = new Uniquifier { From = 3, Type = UniquifierType.Top }
            };

            var text = description.ToString();

            // Level.Ground + 2 prints as Level 3, so Ground itself prints as 1; From = 3 gains its
            // ordinal suffix, and a relation with no distance prints only its name.
            Assert.Equal("REN: P-101 (10ft NESD); SUBREN: Valve 3 (Above); ELEV: Level 3 Boots 4ft; UNIQ: 3rd From Top", text);
            Assert.True(LocationDescriptionParser.TryParse(text, out var parsed));
            // Equality is by value across the whole tree; the asserts after it check single
            // fields, so a loose Equals cannot hide a lost value.
            Assert.Equal(description, parsed);
            Assert.Equal(10, parsed.Ren.Relational.FeetFrom);
            Assert.Equal(Relation.Above, parsed.SubRen.Relational.Relation);
            Assert.Equal((Level)3, parsed.ElevationCode.Level);
            Assert.Equal(UniquifierType.Top, parsed.Uniquifier.Type);
        }

        [Theory]
        [InlineData("")]
        [InlineData("REN: P-101")]
        [InlineData("REN: (5ft)")]
        [InlineData("SUBREN: V-2 (SW)")]
        [InlineData("ELEV: Level Top")]
        [InlineData("ELEV: Boots -2ft")]
        [InlineData("UNIQ: 12th From")]
        [InlineData("UNIQ: 22nd From L")]
        public void CanonicalTextRoundTrips(string text)
        {
            Assert.True(LocationDescriptionParser.TryParse(text, out var parsed));
            // Each case leaves out some optional part (distance, section, uniquifier type or
            // level) and must print back exactly, the empty string included.
            Assert.Equal(text, parsed.ToString());
        }

        [Fact]
        public void ParserAcceptsAnyCaseAndSectionOrder()
        {
            Assert.True(LocationDescriptionParser.TryParse(" uniq: 1st from top ;ren: P-1 (2FT nw) ", out var parsed));
            // Output uses the fixed section order and canonical casing, whatever order and casing
            // the input had.
            Assert.Equal("REN: P-1 (2ft NW); UNIQ: 1st From Top", parsed.ToString());
        }

        [Theory]
        [InlineData(null)]
        [InlineData("P-101")]
        [InlineData("REN P-101")]
        [InlineData("REN:")]
        [InlineData("REN: P-101;")]
        [InlineData("REN: P-101 (10ft Up)")]
        [InlineData("REN: P-101 ()")]
        [InlineData("REN: A; REN: B")]
        [InlineData("FOO: bar")]
        [InlineData("ELEV: Level basement")]
        [InlineData("ELEV: Boots 4")]
        [InlineData("UNIQ: 3st From Top")]
        [InlineData("UNIQ: 3rd From Sideways")]
        public void ParserRefusesBadText(string text)
        {
            // The refused cases include a missing colon, an empty value, a trailing semicolon, an
            // unknown relation or section, a repeated section, feet without a unit and a wrong
            // ordinal suffix; on failure parsed must be null.
            Assert.False(LocationDescriptionParser.TryParse(text, out var parsed));
            Assert.Null(parsed);
        }

        [Fact]
        public void LevelStepsFromGroundAndStaysAtTop()
        {
            Assert.Equal("2", (Level.Ground + 1).ToString());
            // Stepping below Ground gives a level that prints as an empty string.
            Assert.Equal(string.Empty, (Level.Ground + -1).ToString());
            // Top saturates, so adding to it stays Top; Parse ignores case for top and throws
            // FormatException on a word it does not know.
            Assert.Equal(Level.Top, Level.Top + 1);
            Assert.Equal(Level.Top, Level.Parse("top"));
            Assert.Throws<System.FormatException>(() => Level.Parse("roof"));
        }
    }
}
