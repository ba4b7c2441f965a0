/*
 * Covers catching Nero into a Neroball and releasing him again. The state he carries travels in
 * the ball's custom data under "nero_*" keys. It also covers refusing another player, blocking a
 * second release while Nero is alive, missed throws, legacy NeroballFull items and locating a
 * filled ball.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace NeroMod.Tests
{
    public class NeroballTests
    {
        [Fact]
        public void CatchAndReleaseKeepsLevelHealthPetNameOwnerAndFollow()
        {
            using var world = new TestWorld();
            world.Run("spawn Nero 5 0 0", "give Neroball");
            var nero = world.Living("Nero").Single();
            nero.SetLevel(3);
            nero.SetHealth(100.2f);
            nero.GetComponent<Tameable>().SetText("Rex");
            nero.GetComponent<MonsterAI>().SetFollowTarget(world.Player.gameObject);

            // Landing 1.5 units from Nero catches him. The ball goes back into the inventory
            // instead of lying on the ground.
            world.Run("throw Neroball 6.5 0 0");
            Assert.Empty(world.Living("Nero"));
            Assert.Empty(world.Drops);
            var ball = Assert.Single(world.Inventory);
            Assert.Equal("Neroball", ball.m_dropPrefab.name);
            Assert.Equal("1", ball.m_customData["nero_inside"]);
            Assert.Equal("3", ball.m_customData["nero_level"]);
            // A health of 100.2 is stored as "101", so fractional health is rounded up.
            Assert.Equal("101", ball.m_customData["nero_health"]);
            Assert.Equal("Rex", ball.m_customData["nero_petname"]);
            // A Nero spawned by command has no owner yet, so the ball records 0.
            Assert.Equal("0", ball.m_customData["nero_ball_owner"]);
            Assert.Equal("1", ball.m_customData["nero_follow"]);
            Assert.Contains("Nero returned to his Neroball!", world.Output);

            world.Run("throw Neroball 20 0 0");
            nero = world.Living("Nero").Single();
            // Released Nero stands 0.4 above the landing point.
            Assert.Equal(new Vector3(20f, 0.4f, 0f), nero.transform.position);
            Assert.Equal(3, nero.GetLevel());
            Assert.Equal(101f, nero.GetHealth());
            Assert.True(nero.IsTamed());
            Assert.Equal("Rex", nero.GetComponent<Tameable>().GetText());
            var zdo = nero.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(1L, zdo.GetLong("nero_owner"));
            Assert.Equal("Player", zdo.GetString("follow"));
            Assert.Same(world.Player.gameObject, nero.GetComponent<MonsterAI>().GetFollowTarget());
            // After release, every custom data key is removed rather than reset.
            Assert.Empty(Assert.Single(world.Inventory).m_customData);
            Assert.Contains("Nero! Go!", world.Output);

            // Caught again, the ball records his owner.
            world.Run("give Neroball", "throw Neroball 20 0 0");
            Assert.Equal("1", world.Inventory.Single(i => i.m_customData.Count > 0).m_customData["nero_ball_owner"]);
        }

        [Fact]
        public void AnotherPlayerIsRefusedByOwnedNeroAndOwnedBall()
        {
            using var world = new TestWorld();
            // "player Bob 2" switches to a player with id 2. Bob's empty ball bounces off Nero,
            // who is owned by player 1, and lands as a drop at its target.
            world.Run("give NeroballFull", "throw NeroballFull 0 0 5", "player Bob 2", "give Neroball", "throw Neroball 0 0 5");
            Assert.Single(world.Living("Nero"));
            Assert.Contains("The ball bounces off", world.Output);
            Assert.Equal(new Vector3(0f, 0f, 5f), Assert.Single(world.Drops).transform.position);

            // A filled ball owned by player 1 stays shut for Bob even with Nero dead, and comes
            // back to Bob's inventory unchanged.
            world.Give("Neroball", ("nero_inside", "1"), ("nero_level", "2"), ("nero_ball_owner", "1"));
            world.Living("Nero").Single().SetHealth(0f);
            world.Run("throw Neroball 9 0 9");
            Assert.Contains("The ball won't open", world.Output);
            var back = Assert.Single(world.Inventory);
            Assert.Equal("2", back.m_customData["nero_level"]);
            Assert.Equal("1", back.m_customData["nero_ball_owner"]);
            Assert.Empty(world.Living("Nero"));
        }

        [Fact]
        public void LivingNeroBlocksReleaseAndDeadNeroDoesNot()
        {
            using var world = new TestWorld();
            world.Run("spawn Nero 3 0 3");
            world.Give("Neroball", ("nero_inside", "1"), ("nero_level", "2"));
            // A living Nero blocks the release, and the full ball returns to the inventory with
            // its data intact.
            world.Run("throw Neroball 9 0 9");
            Assert.Contains("Nero is already out!", world.Output);
            Assert.Equal("2", Assert.Single(world.Inventory).m_customData["nero_level"]);

            // Living only lists Nero while his health is above zero, so setting it to 0 frees the
            // ball to release.
            world.Living("Nero").Single().SetHealth(0f);
            world.Run("throw Neroball 9 0 9");
            Assert.Equal(2, world.Living("Nero").Single().GetLevel());
        }

        [Fact]
        public void MissDropsTheEmptyBallWhereItLandedToBePickedUp()
        {
            using var world = new TestWorld();
            // Landing 2.5 units from Nero misses. "look" then lists the drop with its position and
            // its empty custom data.
            world.Run("spawn Nero 7.5 0 0", "give Neroball", "throw Neroball 5 0 0", "look");
            Assert.Single(world.Living("Nero"));
            Assert.Empty(world.Inventory);
            Assert.Contains("drop Neroball at (5, 0, 0) {}", world.Output);
            world.Run("pickup Neroball");
            Assert.Equal("Neroball", Assert.Single(world.Inventory).m_dropPrefab.name);
            Assert.Empty(world.Drops);
        }

        [Fact]
        public void OldNeroballFullWithoutDataLetsNeroOutAndComesBackEmpty()
        {
            using var world = new TestWorld();
            // A NeroballFull with no custom data still releases a default Nero. It is swapped for
            // an empty Neroball, not kept as NeroballFull.
            world.Run("give NeroballFull", "throw NeroballFull 2 0 2");
            Assert.Equal(new Vector3(2f, 0.4f, 2f), world.Living("Nero").Single().transform.position);
            var ball = Assert.Single(world.Inventory);
            Assert.Equal("Neroball", ball.m_dropPrefab.name);
            Assert.Empty(ball.m_customData);
        }

        [Fact]
        public void TryGetBallPositionFindsTheFilledBallInTheInventoryThenInTheWorld()
        {
            using var world = new TestWorld();
            // This is the argument array for the method's out parameter. Reflection writes the
            // found position back into args[0].
            object[] args = { null };
            world.Run("give Neroball");
            // A Neroball with no custom data does not count as filled.
            Assert.False((bool)world.Call("NeroMod.Neroball", "TryGetBallPosition", args));

            // A "nero_level" entry alone, without "nero_inside", is enough for the ball to count
            // as filled. Inside the inventory, its position is the player's.
            var ball = world.Give("Neroball", ("nero_level", "2"));
            world.Player.transform.position = new Vector3(1f, 0f, 2f);
            Assert.True((bool)world.Call("NeroMod.Neroball", "TryGetBallPosition", args));
            Assert.Equal(new Vector3(1f, 0f, 2f), (Vector3)args[0]);

            world.Player.GetInventory().RemoveItem(ball);
            // Once the ball is dropped, the search finds it in the world and returns the drop's
            // position.
            ItemDrop.DropItem(ball, 1, new Vector3(7f, 0f, 7f), Quaternion.identity);
            Assert.True((bool)world.Call("NeroMod.Neroball", "TryGetBallPosition", args));
            Assert.Equal(new Vector3(7f, 0f, 7f), (Vector3)args[0]);
        }
    }
}
