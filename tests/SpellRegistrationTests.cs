/*
 * Checks, for each of the seven spells, that reading the content database yields its blueprint and
 * its unit base under the shared first id part. The blueprint must have the expected name and
 * custom cost, point at that exact body, and have a body whose spell kind matches. It must also be
 * recognised as a spell, have a sprite icon, and build a ready placement preview with parts.
 */
using DM;
using Landfall.TABS;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>Each spell registers as a unit base and blueprint when the content database is read, and builds its placement preview.</summary>
    [Collection("host")]
    public sealed class SpellRegistrationTests
    {
        private readonly HostFixture host;
        public SpellRegistrationTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// Each row gives the unit base id, the blueprint id, the spell kind, the display name and
        /// the custom cost. Base and blueprint ids come in consecutive pairs, and the kinds run
        /// from 0 to 6.
        /// </summary>
        [Theory]
        [InlineData(109, 110, 0, "R. Whirlpool", 300)]
        [InlineData(111, 112, 1, "R. Boulder", 400)]
        [InlineData(121, 122, 2, "A Bomb!", 200)]
        [InlineData(123, 124, 3, "Lightning Ball", 500)]
        [InlineData(125, 126, 4, "Radioactive Zone", 500)]
        [InlineData(131, 132, 5, "Solar Maelstrom", 500)]
        [InlineData(137, 138, 6, "Orbital Cannon", 600)]
        public void SpellRegistersThroughTheContentDatabaseAndShowsItsPreview(int baseId, int templateId, int kind, string name, int cost)
        {
            ContentDatabase database = ContentDatabase.Instance();
            UnitBlueprint spell = database.GetUnitBlueprint(new DatabaseID(1739210401, templateId));
            GameObject body = database.LandfallContentDatabase.GetUnitBase(new DatabaseID(1739210401, baseId));
            Assert.Equal(name, spell.name);
            Assert.Equal(cost, spell.customCost);
            Assert.Same(body, spell.UnitBase);
            Assert.Equal(kind, body.GetComponent<ArenaSpellBody>().Kind);
            Assert.True(ArenaSpellUnits.Is(spell));
            Assert.NotNull(spell.Entity.GetSpriteIcon());
            // The preview is disposed when the block ends, so its parts do not outlive the test.
            using (ArenaPlacementModel preview = ArenaSpellPlacement.Preview(spell))
            {
                Assert.True(preview.Ready);
                Assert.NotEmpty(preview.Parts);
            }
        }
    }
}
