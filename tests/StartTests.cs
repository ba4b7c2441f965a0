/*
 * Checks what loading the plugin sets up. It registers the three ball items, their two projectiles
 * and the Nero creature, and links each ball's attack to its projectile. It also writes a default
 * config file and puts a Harmony prefix on Projectile.OnHit.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace NeroMod.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadingThePluginRegistersItemsProjectilesAndNeroWithConfigAndPatch()
        {
            using var world = new TestWorld();
            foreach (var name in new[] { "Neroball", "NeroballFull", "Masterball", "neroball_projectile", "masterball_projectile", "Nero" })
                Assert.NotNull(world.Prefab(name));
            var attack = world.Prefab("NeroballFull").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            Assert.Same(world.Prefab("neroball_projectile"), attack.m_attackProjectile);
            // NeroballFull throws neroball_projectile and Masterball throws masterball_projectile,
            // both checked by reference.
            Assert.Same(world.Prefab("masterball_projectile"),
                world.Prefab("Masterball").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile);
            Assert.NotNull(world.Prefab("Nero").GetComponent<Character>());
            Assert.Contains("[Neroball] items registered", world.Output);

            // PluginDir is a private static field read by reflection. The config is looked for in
            // a sibling "config" folder of the plugin directory.
            string config = File.ReadAllText(Path.Combine((string)world.Plugin.GetType("NeroMod.NeroPlugin")
                .GetField("PluginDir", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null), "..", "config", "nero.neroball.cfg"));
            // With no config present at start, the file is written out holding the zero defaults
            // for the held offset.
            Assert.Contains("BallHeldX = 0", config);
            Assert.Contains("BallHeldZ = 0", config);

            var onHit = AccessTools.Method(typeof(Projectile), "OnHit");
            // The patch is matched by its owner id, so the prefix must be registered under
            // NeroPlugin.PluginGuid.
            Assert.Contains(Harmony.GetPatchInfo(onHit).Prefixes, p => p.owner == NeroPlugin.PluginGuid);
        }
    }
}
