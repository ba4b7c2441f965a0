/*
 * Covers the Masterball, which releases and recalls a tamed Dragon called the Moder. The ball
 * stays in the inventory while the Moder is out and carries its state in custom data:
 * "moder_released" while it is out and "moder_level" while it is inside.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace NeroMod.Tests
{
    public class MasterballTests
    {
        [Fact]
        public void ReleaseAndCatchKeepsModersLevel()
        {
            using var world = new TestWorld();
            world.Run("give Masterball", "throw Masterball 0 0 20");
            var moder = world.Living("Dragon").Single();
            // The Moder is placed 3 units above the landing point (0, 0, 20).
            Assert.Equal(new Vector3(0f, 3f, 20f), moder.transform.position);
            Assert.True(moder.IsTamed());
            Assert.True(moder.GetComponent<ZNetView>().GetZDO().GetBool("tamed"));
            // Ownership is recorded on the ZDO as the throwing player's id, which is 1 here.
            Assert.Equal(1L, moder.GetComponent<ZNetView>().GetZDO().GetLong("nero_owner"));
            Assert.Equal("1", Assert.Single(world.Inventory).m_customData["moder_released"]);
            Assert.Contains("MODER! GO!", world.Output);

            moder.SetLevel(4);
            // Thrown near the released Moder, the ball catches it back and swaps the released flag
            // for its level.
            world.Run("throw Masterball 0 0 24");
            Assert.Empty(world.Living("Dragon"));
            var ball = Assert.Single(world.Inventory);
            Assert.Equal("4", ball.m_customData["moder_level"]);
            Assert.False(ball.m_customData.ContainsKey("moder_released"));
            Assert.Contains("Moder returned to the Masterball!", world.Output);

            world.Run("throw Masterball 0 0 40");
            // A later release spawns the Moder at the stored level 4 rather than a fresh one.
            Assert.Equal(4, world.Living("Dragon").Single().GetLevel());
        }

        [Fact]
        public void TamedModerBlocksReleaseAndWildOneDoesNot()
        {
            using var world = new TestWorld();
            // The wild Dragon at z = 50 does not block the first release, so two Dragons exist
            // afterwards.
            world.Run("spawn Dragon 0 0 50", "give Masterball 2", "throw Masterball 0 0 10");
            Assert.Equal(2, world.Living("Dragon").Length);
            // This gives the ball that was not marked as released a stored level. The tamed Moder
            // from the first throw then blocks its release.
            world.Inventory[0].m_customData["moder_level"] = "3";
            world.Run("throw Masterball 0 0 30");
            Assert.Contains("Moder is already out!", world.Output);
            Assert.Equal(2, world.Living("Dragon").Length);
            // The blocked ball keeps its stored level unchanged.
            Assert.Equal("3", world.Inventory.Single(i => !i.m_customData.ContainsKey("moder_released")).m_customData["moder_level"]);
        }

        [Fact]
        public void MarkedBallThatMissesLiesWhereItLandedUnchanged()
        {
            using var world = new TestWorld();
            // The second throw lands away from the Moder released at z = 10, so nothing is caught.
            world.Run("give Masterball", "throw Masterball 0 0 10", "throw Masterball 0 0 16.5");
            Assert.Single(world.Living("Dragon"));
            var drop = Assert.Single(world.Drops);
            Assert.Equal(new Vector3(0f, 0f, 16.5f), drop.transform.position);
            // The dropped ball lies on the ground at its landing point. Its only custom data entry
            // is still the released flag.
            Assert.Equal("1", Assert.Single(drop.m_itemData.m_customData).Value);
        }
    }
}
