/*
 * Covers crafting balls from inventory resources through the test console. The inventory keeps one
 * entry per unit given, so its length counts units.
 */
using System.Linq;
using Xunit;

namespace NeroMod.Tests
{
    public class CraftTests
    {
        [Fact]
        public void EachBallIsCraftedFromItsRecipe()
        {
            using var world = new TestWorld();
            // The two crafts together take 6 Stone, all 6 LeatherScraps and both Coal, leaving one
            // Stone.
            world.Run("give Stone 7", "give LeatherScraps 6", "give Coal 2", "craft Neroball", "craft Masterball");
            var names = world.Inventory.Select(i => i.m_dropPrefab.name).ToArray();
            Assert.Equal(new[] { "Stone", "Neroball", "Masterball" }, names);
        }

        [Fact]
        public void ShortResourcesTakeNothingAndNeroballFullHasNoRecipe()
        {
            using var world = new TestWorld();
            // 5 + 5 + 1 units make 11 entries. Length 11 afterwards shows that the failed
            // Masterball craft consumed nothing. It needs 2 Coal and only 1 is held.
            world.Run("give Stone 5", "give LeatherScraps 5", "give Coal 1", "craft Masterball", "craft NeroballFull");
            Assert.Equal(11, world.Inventory.Length);
            Assert.Contains("missing Coal 1/2", world.Output);
            Assert.Contains("NeroballFull has no recipe", world.Output);
        }
    }
}
