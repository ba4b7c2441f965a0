/*
 * Registers three throwable ball items, Neroball, NeroballFull and Masterball, and intercepts
 * their projectile hits to capture or release the Nero creature and the Dragon called Moder.
 * AddItems builds the items and their shared projectile prefabs, and InstallPatch hooks
 * Projectile.OnHit so that OnHitPrefix sees every hit first. A filled ball is the ordinary item
 * carrying string keys in m_customData. Capture writes those keys, Summon reads them back, and
 * GiveOrDrop puts the resulting ball in the thrower's inventory. Consume renames a handled
 * projectile and then destroys it. Visuals (mesh, material, texture, icon) and sounds are
 * generated or loaded lazily and cached in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace NeroMod
{
    /// <summary>
    /// Throwable Nero-catching object.
    /// - Neroball: empty, throw at Nero → ball + Nero into inventory (level/health/pet name preserved);
    ///   throw a filled one off the ground to let him out; an empty Neroball comes back.
    /// - Masterball: craftable. Throw it off the ground anywhere to unleash Moder (the Dragon), tamed.
    ///   Throw it at Moder to put her back in.
    /// The projectiles respawn their item on hit; a handled hit consumes the projectile and hands
    /// the thrower exactly one replacement ball carrying the new state.
    /// </summary>
    internal static class Neroball
    {
        /// <summary>
        /// Serves as both prefab name and display name; a caught Nero lives in this same item, told
        /// apart only by keys in its custom data.
        /// </summary>
        internal const string BallItemName = "Neroball";
        /// <summary>
        /// Registered without an ItemConfig, so it has no recipe; OnHitPrefix treats any thrown
        /// item of this prefab as holding Nero, even with no keys.
        /// </summary>
        internal const string FullItemName = "NeroballFull";
        /// <summary>
        /// Projectile prefab names; OnHitPrefix matches them by prefix, because spawned instances
        /// carry the prefab name followed by a suffix.
        /// </summary>
        private const string ProjEmpty = "neroball_projectile";
        private const string ProjFull = "neroball_full_projectile";
        /// <summary>
        /// Keys written into ItemData.m_customData, all stored as strings and parsed back in
        /// Summon; the presence of KeyHasNero or KeyLevel alone is what marks a ball as filled.
        /// </summary>
        private const string KeyHasNero = "nero_inside";
        private const string KeyLevel = "nero_level";
        private const string KeyHealth = "nero_health";
        private const string KeyPetName = "nero_petname";
        private const string KeyOwner = "nero_ball_owner";
        private const string KeyFollow = "nero_follow";

        internal const string MasterItemName = "Masterball";
        private const string ProjMaster = "masterball_projectile";
        /// <summary>
        /// Presence of this key means Moder is out and the next throw tries to recapture her;
        /// absence means she is inside.
        /// </summary>
        private const string KeyModerOut = "moder_released";
        private const string KeyModerLevel = "moder_level";
        /// <summary>
        /// Radius in metres of the sphere searched around the hit point for Nero; Moder's search
        /// uses a fixed 6 m in FindModer.
        /// </summary>
        private const float CaptureRadius = 2f;
        /// <summary>
        /// Prefix that Consume puts on a handled projectile's name so that any later OnHit call on
        /// it is swallowed.
        /// </summary>
        private const string DoneMarker = "nbdone_";

        // Radius the ball mesh is scaled to.
        private const float BallRadius = 0.08f;

        /// <summary>
        /// Reflection handles to private Projectile fields; every read goes through ?. so an absent
        /// field yields a null thrower or spawn item instead of an exception.
        /// </summary>
        private static readonly FieldInfo OwnerField = AccessTools.Field(typeof(Projectile), "m_owner");
        private static readonly FieldInfo SpawnItemField = AccessTools.Field(typeof(Projectile), "m_spawnItem");
        /// <summary>
        /// File name to loaded clip; a null entry records a file that is missing or failed to load,
        /// so that lookup is not retried.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();

        /// <summary>
        /// One mesh shared by every ball prefab and projectile, built on first use by GetBallMesh.
        /// </summary>
        private static Mesh _ballMesh;

        /// <summary>
        /// Runs as the OnVanillaPrefabsAvailable handler and unsubscribes itself first, so a later
        /// raise of that event does not register the items twice.
        /// </summary>
        internal static void AddItems()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddItems;
            try
            {
                // Requirements: Stone + LeatherScraps at the workbench.
                ItemConfig emptyConfig = new ItemConfig
                {
                    CraftingStation = "piece_workbench",
                    Amount = 1,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = "Stone", Amount = 1 },
                        new RequirementConfig { Item = "LeatherScraps", Amount = 1 },
                    },
                };

                // All three items are cloned from BombOoze, so they inherit its throw attack and
                // its projectile, which FinishBall then replaces.
                var empty = new CustomItem(BallItemName, "BombOoze", emptyConfig);
                SetupBall(empty, false);

                // No config means no crafting recipe for this variant.
                var full = new CustomItem(FullItemName, "BombOoze");
                SetupBall(full, true);

                ItemConfig masterConfig = new ItemConfig
                {
                    CraftingStation = "piece_workbench",
                    Amount = 1,
                    Requirements = new RequirementConfig[]
                    {
                        new RequirementConfig { Item = "Stone", Amount = 5 },
                        new RequirementConfig { Item = "LeatherScraps", Amount = 5 },
                        new RequirementConfig { Item = "Coal", Amount = 2 },
                    },
                };
                var master = new CustomItem(MasterItemName, "BombOoze", masterConfig);
                SetupMasterball(master);

                UnityEngine.Debug.Log("[Neroball] items registered (craft a Neroball or a Masterball at the workbench)");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[Neroball] item setup failed: {e}");
            }
        }

        private static void SetupBall(CustomItem item, bool full)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = full ? "Neroball (old)" : BallItemName;
            shared.m_description = full
                ? "An old-style filled ball. Throw it to let Nero out — it becomes a normal Neroball."
                : "Throw it at Nero to catch him; throw it again to let him out.\nA missed throw drops the ball — walk over and pick it back up.";
            // Both variants pass master=false and ProjEmpty; the first call creates that
            // projectile prefab and the second finds and reuses it.
            FinishBall(item, false, ProjEmpty);
        }

        private static void SetupMasterball(CustomItem item)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = MasterItemName;
            shared.m_description =
                "Moder sleeps inside. Throw it anywhere to unleash her — tamed, and loyal to you.\nThrow it at her to put her back in.";
            FinishBall(item, true, ProjMaster);
        }

        /// <summary>
        /// Shared tail of item setup: combat stats, icon, visual swap, held offset, projectile,
        /// then registration; AddItem comes last so every change is already on the prefab.
        /// </summary>
        private static void FinishBall(CustomItem item, bool master, string projName)
        {
            var shared = item.ItemDrop.m_itemData.m_shared;
            // A stack size of 1 keeps each ball a separate inventory entry with its own custom
            // data.
            shared.m_maxStackSize = 1;
            shared.m_weight = 0.5f;
            // default(DamageTypes) zeroes every damage type.
            shared.m_damages = default; // zero damage
            shared.m_attack.m_attackStamina = 2f;
            // Setting minimum and maximum accuracy to 1 removes throw spread.
            shared.m_attack.m_projectileAccuracy = 1f;
            shared.m_attack.m_projectileAccuracyMin = 1f;
            shared.m_attack.m_attackHitNoise = 5f;

            // Procedurally drawn inventory sprite.
            Sprite icon = BuildIcon(master);
            // On a null icon the cloned BombOoze icons stay.
            if (icon != null) shared.m_icons = new[] { icon };

            // Body swap before AddItem.
            ApplyBallVisual(item.ItemPrefab, master);

            // Held offset from config; fails soft.
            OffsetHeldVisual(item.ItemPrefab, new Vector3(
                NeroPlugin.BallHeldX.Value, NeroPlugin.BallHeldY.Value, NeroPlugin.BallHeldZ.Value));

            // Looked up first because the empty and full Neroballs share one projectile name; only
            // the first call clones it.
            var projPrefab = PrefabManager.Instance.GetPrefab(projName);
            if (projPrefab == null)
            {
                // Clone of BombOoze's projectile: no area damage, nothing spawned on hit, and
                // m_respawnItemOnHit set, so a hit that OnHitPrefix leaves to the original OnHit
                // puts the thrown item back into the world.
                projPrefab = PrefabManager.Instance.CreateClonedPrefab(projName, shared.m_attack.m_attackProjectile);
                var p = projPrefab.GetComponent<Projectile>();
                p.m_aoe = 0f;
                p.m_spawnOnHit = null;
                p.m_spawnOnHitChance = -1f;
                p.m_respawnItemOnHit = true;
                p.m_rotateVisual = 300f;
                ApplyBallVisual(projPrefab, master);
                PrefabManager.Instance.AddPrefab(projPrefab);
            }
            shared.m_attack.m_attackProjectile = projPrefab;
            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// Scans Projectile methods for the first OnHit whose first two parameters are Collider and
        /// Vector3, rather than naming an exact overload. If none matches, or patching throws, it
        /// logs and returns, and balls then behave as ordinary thrown items.
        /// </summary>
        internal static void InstallPatch(Harmony harmony)
        {
            try
            {
                MethodInfo target = null;
                foreach (var m in typeof(Projectile).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    var ps = m.GetParameters();
                    if (m.Name == "OnHit" && ps.Length >= 2
                        && ps[0].ParameterType == typeof(Collider)
                        && ps[1].ParameterType == typeof(Vector3))
                    {
                        target = m;
                        break;
                    }
                }
                if (target == null)
                {
                    UnityEngine.Debug.LogError("[Neroball] Projectile.OnHit(Collider, Vector3, ...) not found — capture disabled");
                    return;
                }
                harmony.Patch(target,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(Neroball), nameof(OnHitPrefix))));
                UnityEngine.Debug.Log("[Neroball] Projectile.OnHit patch installed");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[Neroball] patch failed: {e}");
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original OnHit, including its item respawn;
        /// returning true lets it run. __0 and __1 are Harmony's positional bindings for the hit
        /// collider and the hit point.
        /// </summary>
        [HarmonyPrefix]
        public static bool OnHitPrefix(Projectile __instance, ref Collider __0, Vector3 __1)
        {
            try
            {
                string name = __instance.name;
                // A consumed projectile may still be hit before destruction finishes; returning
                // false here stops the original OnHit from respawning a second ball.
                if (name.StartsWith(DoneMarker)) return false;
                bool master = name.StartsWith(ProjMaster);
                // Every other projectile in the game passes straight to the original method.
                if (!master && !name.StartsWith(ProjEmpty) && !name.StartsWith(ProjFull)) return true;

                // The thrower is null when the owner is not a Player or the field was not found;
                // the downstream methods then skip messages and leave balls on the ground.
                var thrower = OwnerField?.GetValue(__instance) as Player;

                if (master)
                {
                    if (MasterHit(__instance, thrower, __0, __1)) { Consume(__instance); return false; }
                    return true;
                }
                var spawn = SpawnItemField?.GetValue(__instance) as ItemDrop.ItemData;
                // The old-style full item counts as filled by its prefab name alone, even with
                // empty custom data.
                bool hasData = HasNeroData(spawn) ||
                               (spawn != null && spawn.m_dropPrefab != null && spawn.m_dropPrefab.name == FullItemName);

                if (hasData)
                {
                    // A filled ball is consumed on every outcome, since each path in Summon hands
                    // a ball back through GiveOrDrop.
                    Summon(__instance, thrower, __1);
                    Consume(__instance);
                    return false;
                }

                // An empty ball is consumed only on a successful capture; a miss or refusal
                // returns true so the original OnHit puts the ball back.
                var nero = FindNero(__0, __1);
                if (nero != null && Capture(thrower, nero)) { Consume(__instance); return false; }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[Neroball] OnHit error: {e}");
            }
            // Also reached after an exception, so vanilla handling still runs when this code
            // fails.
            return true;
        }

        private static bool HasNeroData(ItemDrop.ItemData item)
            => item?.m_customData != null &&
               (item.m_customData.ContainsKey(KeyHasNero) || item.m_customData.ContainsKey(KeyLevel));

        /// <summary>
        /// Looks in the local player's inventory first and reports the player's position when any
        /// item holds Nero data. Otherwise it scans every ItemDrop in the scene and reports the
        /// first match. Any exception gives false.
        /// </summary>
        internal static bool TryGetBallPosition(out Vector3 pos)
        {
            pos = default;
            try
            {
                var p = Player.m_localPlayer;
                var inv = p?.GetInventory();
                if (inv != null)
                    foreach (var it in inv.GetAllItems())
                        if (HasNeroData(it)) { pos = p.transform.position; return true; }
                foreach (var item in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                    if (item != null && HasNeroData(item.m_itemData)) { pos = item.transform.position; return true; }
            }
            catch { }
            return false;
        }

        /// <summary>Marks the projectile as handled, then destroys it.</summary>
        private static void Consume(Projectile ball)
        {
            try
            {
                // Renamed before destroying, so OnHitPrefix ignores the object even if destruction
                // fails or is deferred.
                ball.name = DoneMarker + ball.name;
                var zn = ball.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid())
                {
                    // Ownership is claimed before ZNetScene.Destroy, the same order Capture and
                    // CaptureModer use for creatures.
                    zn.ClaimOwnership();
                    ZNetScene.instance.Destroy(ball.gameObject);
                }
                else UnityEngine.Object.Destroy(ball.gameObject);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Neroball] projectile cleanup failed: " + e.Message);
            }
        }

        // ------------------------------------------------------------------ Moder

        private static bool IsModer(Character c)
            => c != null && !c.IsDead() && c.gameObject.name.StartsWith("Dragon");

        /// <summary>Direct hit, else any living Dragon within 6 m of the hit point.</summary>
        private static Character FindModer(Collider direct, Vector3 hitPoint)
        {
            // The directly hit collider's Character wins; otherwise the first living Dragon in
            // overlap order is taken.
            Character c = direct != null ? direct.GetComponentInParent<Character>() : null;
            if (IsModer(c)) return c;
            foreach (var col in Physics.OverlapSphere(hitPoint, 6f))
            {
                c = col != null ? col.GetComponentInParent<Character>() : null;
                if (IsModer(c)) return c;
            }
            return null;
        }

        /// <summary>A ball without the released marker lets Moder out; a marked one recaptures her.</summary>
        private static bool MasterHit(Projectile ball, Player thrower, Collider direct, Vector3 hitPoint)
        {
            // A crafted Masterball has no custom data, so it counts as holding Moder and is
            // released. Returning true means the hit was handled and the projectile is consumed.
            var item = SpawnItemField?.GetValue(ball) as ItemDrop.ItemData;
            bool empty = item?.m_customData == null || !item.m_customData.ContainsKey(KeyModerOut);
            if (empty)
            {
                ReleaseModer(thrower, hitPoint, item);
                return true;
            }
            var moder = FindModer(direct, hitPoint);
            // False when no Moder is found or the capture is refused, so the original OnHit puts
            // the marked ball back.
            return moder != null && CaptureModer(thrower, moder);
        }

        /// <summary>Spawns a tamed Moder at the stored level, unless a tamed one is already out.</summary>
        private static void ReleaseModer(Player thrower, Vector3 hitPoint, ItemDrop.ItemData item)
        {
            // Checked with owner id 0. Each refusal path hands back a ball with the same custom
            // data, so whatever the ball held is kept.
            if (!NeroPlugin.IsBallUser(thrower, 0L))
            {
                if (thrower != null)
                    thrower.Message(MessageHud.MessageType.Center, "The Masterball won't open for you.");
                GiveOrDrop(thrower, MasterItemName, hitPoint, item?.m_customData);
                return;
            }
            // Only a tamed Dragon blocks a release; wild ones in the world do not count.
            foreach (var c in Character.GetAllCharacters())
            {
                if (IsModer(c) && c.IsTamed())
                {
                    if (thrower != null)
                        thrower.Message(MessageHud.MessageType.Center, "Moder is already out!");
                    GiveOrDrop(thrower, MasterItemName, hitPoint, item?.m_customData);
                    return;
                }
            }
            // Moder comes from the game's own Dragon prefab in ZNetScene, while Nero comes from
            // PrefabManager.
            var templ = ZNetScene.instance?.GetPrefab("Dragon");
            if (templ == null)
            {
                UnityEngine.Debug.LogError("[Masterball] Dragon prefab missing — cannot summon Moder");
                GiveOrDrop(thrower, MasterItemName, hitPoint, item?.m_customData);
                return;
            }
            // Defaults to 1. An unparsable value makes TryParse write 0, which the level > 1 test
            // then skips; for example "3" gives SetLevel(3).
            int level = 1;
            if (item?.m_customData != null && item.m_customData.TryGetValue(KeyModerLevel, out var ls))
                int.TryParse(ls, out level);
            // Spawned 3 m above the hit point, higher than Nero's 0.4 m.
            var go = UnityEngine.Object.Instantiate(templ, hitPoint + Vector3.up * 3f, Quaternion.identity);
            var ch = go.GetComponent<Character>();
            if (ch != null)
            {
                if (level > 1) ch.SetLevel(level);
                // Tamed is set twice: on the private m_tamed field of the live Character and as
                // "tamed" in its ZDO.
                var tf = AccessTools.Field(typeof(Character), "m_tamed");
                if (tf != null) tf.SetValue(ch, true);
                var zn = go.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid())
                {
                    var z = zn.GetZDO();
                    z.Set("tamed", true);
                    // Stored under the same ZDO key that Capture reads for Nero's owner.
                    if (thrower != null) z.Set("nero_owner", thrower.GetPlayerID());
                }
            }
            Poof(hitPoint);
            PlaySummonSound(hitPoint);
            // The returned ball holds only the released marker; Moder's level is not kept while
            // she is out and is written fresh by CaptureModer.
            var outData = new Dictionary<string, string> { { KeyModerOut, "1" } };
            GiveOrDrop(thrower, MasterItemName, hitPoint, outData); // released-marked Masterball back to the thrower
            if (thrower != null)
                thrower.Message(MessageHud.MessageType.Center, "MODER! GO!");
            UnityEngine.Debug.Log("[Masterball] Moder unleashed");
        }

        /// <summary>Puts Moder back into the Masterball, storing her level.</summary>
        private static bool CaptureModer(Player thrower, Character moder)
        {
            // Needs a valid ZNetView to claim and destroy her; the user check uses owner id 0, as
            // ReleaseModer does.
            var zn = moder.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;
            if (!NeroPlugin.IsBallUser(thrower, 0L))
            {
                if (thrower != null)
                    thrower.Message(MessageHud.MessageType.Center, "The Masterball ignores your throw.");
                return false;
            }
            // The data holds only the level and no KeyModerOut, so the next throw of this ball
            // releases her again.
            var data = new Dictionary<string, string> { { KeyModerLevel, moder.GetLevel().ToString() } };
            Vector3 pos = moder.transform.position;
            Poof(pos);
            PlayCaptureSound(pos);
            zn.ClaimOwnership();
            ZNetScene.instance.Destroy(moder.gameObject);
            GiveOrDrop(thrower, MasterItemName, pos, data);
            if (thrower != null)
                thrower.Message(MessageHud.MessageType.Center, "Moder returned to the Masterball!");
            UnityEngine.Debug.Log("[Masterball] Moder captured");
            return true;
        }

        /// <summary>
        /// The direct collider is tried first, then the first Nero found in overlap order within
        /// CaptureRadius.
        /// </summary>
        private static Character FindNero(Collider direct, Vector3 hitPoint)
        {
            var c = NeroFrom(direct);
            if (c != null) return c;
            foreach (var col in Physics.OverlapSphere(hitPoint, CaptureRadius))
            {
                c = NeroFrom(col);
                if (c != null) return c;
            }
            return null;
        }

        private static Character NeroFrom(Collider col)
        {
            if (col == null) return null;
            // The parent lookup finds the Character even when the collider sits on a child object.
            var c = col.GetComponentInParent<Character>();
            if (c == null || !NeroPlugin.IsNero(c) || c.IsDead()) return null;
            return c;
        }

        private static bool Capture(Player thrower, Character nero)
        {
            // Capture refuses without a valid network view, before any message is shown or state
            // is touched.
            var zn = nero.GetComponent<ZNetView>();
            if (zn == null || !zn.IsValid()) return false;
            // Owner id 0 when the ZDO never had one written; IsBallUser decides what 0 allows.
            long ownerId = zn.GetZDO().GetLong("nero_owner", 0L);
            if (!NeroPlugin.IsBallUser(thrower, ownerId))
            {
                if (thrower != null)
                    thrower.Message(MessageHud.MessageType.Center, "The ball bounces off — Nero only answers to his owner.");
                return false;
            }
            var tame = nero.GetComponent<Tameable>();
            var ai = nero.GetComponent<MonsterAI>();
            // Whether Nero was following someone is saved so Summon can make him follow the
            // thrower again.
            bool following = ai != null && ai.GetFollowTarget() != null;

            var data = new Dictionary<string, string>
            {
                { KeyHasNero, "1" },
                { KeyLevel, nero.GetLevel().ToString() },
                { KeyHealth, Mathf.CeilToInt(nero.GetHealth()).ToString() },
                { KeyPetName, tame != null ? (tame.GetText() ?? "") : "" },
                { KeyOwner, ownerId.ToString() },
                { KeyFollow, following ? "1" : "0" },
            };
            Vector3 pos = nero.transform.position;
            Poof(pos);
            PlayCaptureSound(pos);
            zn.ClaimOwnership(); // claim before destroy
            ZNetScene.instance.Destroy(nero.gameObject);
            // The returned ball is the plain Neroball item carrying the data, not the NeroballFull
            // prefab.
            GiveOrDrop(thrower, BallItemName, pos, data);
            if (thrower != null)
                thrower.Message(MessageHud.MessageType.Center, "Nero returned to his Neroball!");
            UnityEngine.Debug.Log("[Neroball] Nero captured");
            return true;
        }

        // ------------------------------------------------------------------ release

        private static void Summon(Projectile ball, Player thrower, Vector3 hitPoint)
        {
            var data = (SpawnItemField?.GetValue(ball) as ItemDrop.ItemData)?.m_customData;
            // Defaults apply when a key is absent. A failed parse writes 0, which the later level
            // > 1 and healthHint > 0 guards treat as absent too.
            int level = 1, healthHint = -1;
            string petName = "";
            long ownerId = 0L;
            bool follow = false;
            if (data != null)
            {
                if (data.TryGetValue(KeyLevel, out var s)) int.TryParse(s, out level);
                if (data.TryGetValue(KeyHealth, out s)) int.TryParse(s, out healthHint);
                if (data.TryGetValue(KeyPetName, out s)) petName = s;
                if (data.TryGetValue(KeyOwner, out s)) long.TryParse(s, out ownerId);
                if (data.TryGetValue(KeyFollow, out s)) follow = s == "1";
            }

            // Checked against the owner saved at capture time, which is 0 when the ball has no
            // owner key.
            if (!NeroPlugin.IsBallUser(thrower, ownerId))
            {
                if (thrower != null)
                    thrower.Message(MessageHud.MessageType.Center, "The ball won't open — Nero only comes out for his owner.");
                // The same data goes back, so Nero stays inside the returned ball.
                GiveOrDrop(thrower, BallItemName, hitPoint, data);
                return;
            }

            // Any living Nero blocks the release, tamed or not.
            foreach (var c in Character.GetAllCharacters())
                if (NeroPlugin.IsNero(c) && !c.IsDead())
                {
                    if (thrower != null)
                        thrower.Message(MessageHud.MessageType.Center, "Nero is already out!");
                    GiveOrDrop(thrower, BallItemName, hitPoint, data);
                    return;
                }

            var templ = PrefabManager.Instance.GetPrefab("Nero");
            if (templ == null)
            {
                UnityEngine.Debug.LogError("[Neroball] Nero prefab missing — cannot summon");
                GiveOrDrop(thrower, BallItemName, hitPoint, data);
                return;
            }
            // Spawned 0.4 m above the hit point.
            var go = UnityEngine.Object.Instantiate(templ, hitPoint + Vector3.up * 0.4f, Quaternion.identity);
            var ch = go.GetComponent<Character>();
            if (ch != null)
            {
                if (level > 1) ch.SetLevel(level);
                // Stored health is applied only when positive; otherwise the prefab's starting
                // health stays.
                if (healthHint > 0) ch.SetHealth(healthHint);
                var tame = go.GetComponent<Tameable>();
                if (tame != null && petName.Length > 0) tame.SetText(petName);
                var tf = AccessTools.Field(typeof(Character), "m_tamed");
                if (tf != null) tf.SetValue(ch, true);
                // The thrower becomes the new owner. The stored owner survives only when there is
                // no thrower, and an id of 0 is never written.
                if (thrower != null) ownerId = thrower.GetPlayerID();
                var zn = go.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid())
                {
                    var z = zn.GetZDO();
                    z.Set("tamed", true);
                    if (ownerId != 0L) z.Set("nero_owner", ownerId);
                    // Follow state is written both as the player name in the ZDO and directly as
                    // the AI follow target.
                    if (follow && thrower != null) z.Set("follow", thrower.GetPlayerName());
                }
                if (follow && thrower != null)
                {
                    var ai = go.GetComponent<MonsterAI>();
                    if (ai != null) ai.SetFollowTarget(thrower.gameObject);
                }
            }
            Poof(hitPoint);
            PlaySummonSound(hitPoint);

            // Empty Neroball back to the thrower.
            GiveOrDrop(thrower, BallItemName, hitPoint, null);
            if (thrower != null)
                thrower.Message(MessageHud.MessageType.Center, "Nero! Go!");
            UnityEngine.Debug.Log("[Neroball] Nero summoned");
        }

        /// <summary>
        /// Spawns the item with the given custom data and lets the player pick it up;
        /// without a player, or if pickup fails, it stays on the ground.
        /// </summary>
        private static void GiveOrDrop(Player player, string prefabName, Vector3 pos, Dictionary<string, string> data)
        {
            var prefab = PrefabManager.Instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                UnityEngine.Debug.LogError($"[Neroball] prefab {prefabName} missing");
                return;
            }
            // Spawned 0.7 m above the given point.
            var go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.7f, Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            if (drop == null) return;
            if (data != null)
                foreach (var kv in data)
                    drop.m_itemData.m_customData[kv.Key] = kv.Value;

            if (player != null)
            {
                // If Pickup throws, the item stays where it spawned.
                try { player.Pickup(go, false, false); }
                catch (Exception e) { UnityEngine.Debug.LogWarning("[Neroball] pickup failed, item dropped: " + e.Message); }
            }
        }

        /// <summary>
        /// Shifts the ball's visual under the prefab's "attach" child by the configured offset.
        /// Without an "attach" child it logs and leaves the prefab as it was.
        /// </summary>
        private static void OffsetHeldVisual(GameObject prefab, Vector3 offset)
        {
            // A zero offset leaves the prefab untouched.
            if (offset == Vector3.zero) return;
            try
            {
                var attach = prefab.transform.Find("attach");
                if (attach == null)
                {
                    UnityEngine.Debug.LogWarning("[Neroball] no 'attach' child — held offset skipped");
                    return;
                }
                bool moved = false;
                // Every direct child of attach is shifted by the same offset.
                foreach (Transform child in attach)
                {
                    child.localPosition += offset;
                    moved = true;
                }
                // With no children, attach itself holds the mesh. The mesh and materials move to a
                // new "ballPivot" child at the offset, and the originals are removed so the ball
                // is not drawn twice.
                if (!moved)
                {
                    // attach itself holds the mesh: wrap its contents in a pivot object instead
                    var filter = attach.GetComponent<MeshFilter>();
                    if (filter == null) return;
                    var renderer = attach.GetComponent<MeshRenderer>();
                    var pivot = new GameObject("ballPivot");
                    pivot.transform.SetParent(attach, false);
                    pivot.transform.localPosition = offset;
                    var pf = pivot.AddComponent<MeshFilter>();
                    pf.sharedMesh = filter.sharedMesh;
                    if (renderer != null)
                    {
                        var pr = pivot.AddComponent<MeshRenderer>();
                        pr.sharedMaterials = renderer.sharedMaterials;
                        // DestroyImmediate removes the components from the prefab at once; the
                        // pivot's copies replace them.
                        UnityEngine.Object.DestroyImmediate(renderer);
                    }
                    UnityEngine.Object.DestroyImmediate(filter);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Neroball] held offset failed: " + e.Message);
            }
        }

        private static void Poof(Vector3 pos)
        {
            try
            {
                // vfx_odin_despawn is preferred and vfx_spawn is used when it is absent; with
                // neither, no effect plays and nothing fails.
                var pp = ZNetScene.instance?.GetPrefab("vfx_odin_despawn") ?? ZNetScene.instance?.GetPrefab("vfx_spawn");
                if (pp != null) UnityEngine.Object.Instantiate(pp, pos + Vector3.up * 0.5f, Quaternion.identity);
            }
            catch { }
        }

        private static void PlaySummonSound(Vector3 pos)
        {
            PlayBallSound("nero_summon.wav", pos);
        }

        private static void PlayCaptureSound(Vector3 pos)
        {
            PlayBallSound("nero_capture.wav", pos);
        }

        private static void PlayBallSound(string file, Vector3 pos)
        {
            try
            {
                // The first request per file name loads from the plugin folder; the result, even
                // null, is cached for later calls.
                if (!_clips.TryGetValue(file, out var clip))
                {
                    string path = Path.Combine(NeroPlugin.PluginDir, file);
                    clip = File.Exists(path) ? LoadWav(path) : null;
                    if (clip == null) UnityEngine.Debug.Log("[Neroball] " + file + " missing — staying silent");
                    _clips[file] = clip;
                }
                if (clip != null)
                {
                    // A temporary object carries a fully 3D AudioSource with linear falloff from 6
                    // m to 80 m.
                    var go = new GameObject("LNC_ballSound") { transform = { position = pos + Vector3.up * 0.5f } };
                    var src = go.AddComponent<AudioSource>();
                    src.clip = clip;
                    src.volume = 1f;
                    src.spatialBlend = 1f;
                    src.minDistance = 6f;
                    src.maxDistance = 80f;
                    src.rolloffMode = AudioRolloffMode.Linear;
                    src.Play();
                    // Destroyed half a second after the clip ends.
                    UnityEngine.Object.Destroy(go, clip.length + 0.5f);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Neroball] " + file + " failed: " + e.Message);
            }
        }

        /// <summary>Minimal RIFF/WAV reader (16-bit PCM) feeding an AudioClip through a PCM reader callback.</summary>
        private static AudioClip LoadWav(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // Needs at least a 44-byte canonical header, with "RIFF" at offset 0 and "WAVE" at
            // offset 8.
            if (bytes.Length < 44 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF"
                || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                throw new IOException("not a RIFF WAVE file");
            // Chunks start after the 12-byte RIFF header. Mono at 44100 Hz is assumed until a "fmt
            // " chunk says otherwise.
            int pos = 12, channels = 1, rate = 44100, dataOff = -1, dataLen = 0;
            while (pos + 8 <= bytes.Length)
            {
                string tag = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
                int len = BitConverter.ToInt32(bytes, pos + 4);
                if (tag == "fmt ")
                {
                    // Format code 1 (PCM) is read at chunk offset 8 and bits per sample at offset
                    // 22; channels and sample rate are read next, from offsets 10 and 12.
                    if (BitConverter.ToInt16(bytes, pos + 8) != 1 || BitConverter.ToInt16(bytes, pos + 22) != 16)
                        throw new IOException("need 16-bit PCM wav");
                    channels = BitConverter.ToInt16(bytes, pos + 10);
                    rate = BitConverter.ToInt32(bytes, pos + 12);
                }
                else if (tag == "data") { dataOff = pos + 8; dataLen = len; }
                // Chunks are padded to even length; for example a 17-byte chunk advances pos by 8
                // + 17 + 1 = 26.
                pos += 8 + len + (len & 1);
            }
            if (dataOff < 0) throw new IOException("wav has no data chunk");
            // A data length larger than the bytes actually present is clamped to what remains in
            // the file.
            dataLen = Math.Min(dataLen, bytes.Length - dataOff);
            int samples = dataLen / 2;
            var floats = new float[samples];
            // Interleaved 16-bit samples scaled into [-1, 1); for example -32768 becomes -1.0 and
            // 16384 becomes 0.5.
            for (int i = 0; i < samples; i++) floats[i] = BitConverter.ToInt16(bytes, dataOff + i * 2) / 32768f;
            int cursor = 0;
            // Length is given in frames per channel; 88200 stereo values give 44100 frames. Both
            // sounds use the same clip name.
            return AudioClip.Create("NeroballSummon", samples / channels, channels, rate, false,
                new AudioClip.PCMReaderCallback(chunk =>
                {
                    // The callback copies decoded samples in order through a captured cursor and
                    // fills with silence once they run out.
                    for (int i = 0; i < chunk.Length; i++)
                        chunk[i] = cursor < samples ? floats[cursor++] : 0f;
                }));
        }

        // ------------------------------------------------------------------ NBAL model
        // neroball_mesh.bin: "NBAL", version, vertex count, positions, normals, UVs,
        // triangle count, indices.

        /// <summary>Ball mesh from neroball_mesh.bin in the plugin folder, made double-sided; procedural sphere as fallback.</summary>
        private static Mesh GetBallMesh()
        {
            // The mesh is cached after the first call, including the procedural fallback, so the
            // file is read at most once.
            if (_ballMesh != null) return _ballMesh;
            try
            {
                string path = Path.Combine(NeroPlugin.PluginDir, "neroball_mesh.bin");
                if (File.Exists(path))
                {
                    // BinaryReader reads little-endian ints and floats in the order given in the
                    // format comment above.
                    using (var br = new BinaryReader(File.OpenRead(path)))
                    {
                        if (System.Text.Encoding.ASCII.GetString(br.ReadBytes(4)) != "NBAL")
                            throw new IOException("bad neroball_mesh.bin magic");
                        br.ReadInt32(); // version
                        int vc = br.ReadInt32();
                        var sv = new Vector3[vc];
                        var sn = new Vector3[vc];
                        var su = new Vector2[vc];
                        for (int i = 0; i < vc; i++)
                            sv[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle()) * BallRadius;
                        for (int i = 0; i < vc; i++)
                            sn[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        for (int i = 0; i < vc; i++)
                            su[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                        int tc = br.ReadInt32();
                        var sf = new int[tc * 3];
                        for (int i = 0; i < sf.Length; i++) sf[i] = br.ReadInt32();

                        // Each vertex is duplicated with an inverted normal, so the back copy
                        // occupies indices vc through 2·vc-1.
                        var verts = new Vector3[vc * 2];
                        var normals = new Vector3[vc * 2];
                        var uvs = new Vector2[vc * 2];
                        for (int i = 0; i < vc; i++)
                        {
                            verts[i] = sv[i];
                            verts[i + vc] = sv[i];
                            normals[i] = sn[i];
                            normals[i + vc] = -sn[i];
                            uvs[i] = su[i];
                            uvs[i + vc] = su[i];
                        }
                        // Back-face triangles point at the duplicated vertices, with the winding
                        // reversed by swapping the second and third index.
                        var tris = new int[sf.Length * 2];
                        Array.Copy(sf, tris, sf.Length);
                        for (int i = 0; i < sf.Length; i += 3)
                        {
                            tris[sf.Length + i] = sf[i] + vc;
                            // For example, with vc = 100, front triangle (0, 1, 2) becomes back
                            // triangle (100, 102, 101).
                            tris[sf.Length + i + 1] = sf[i + 2] + vc;
                            tris[sf.Length + i + 2] = sf[i + 1] + vc;
                        }
                        var mesh = new Mesh();
                        mesh.name = "NeroballMesh";
                        // 32-bit indices are needed because the doubled vertex count can exceed
                        // the 65535 limit of 16-bit indices.
                        mesh.indexFormat = IndexFormat.UInt32;
                        mesh.vertices = verts;
                        mesh.normals = normals;
                        mesh.uv = uvs;
                        mesh.triangles = tris;
                        mesh.RecalculateBounds();
                        _ballMesh = mesh;
                        UnityEngine.Debug.Log($"[Neroball] loaded neroball_mesh.bin ({vc} verts, {tc} tris, double-sided)");
                        return _ballMesh;
                    }
                }
                UnityEngine.Debug.LogWarning("[Neroball] neroball_mesh.bin missing — using procedural sphere");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Neroball] mesh load failed ({e.Message}) — using procedural sphere");
            }
            // Reached when the file is missing or any read fails; a partly read file never
            // replaces the sphere.
            _ballMesh = BuildSphere(BallRadius);
            return _ballMesh;
        }

        /// <summary>Swap body mesh and material to the ball look and switch off the ooze's particles and lights. Applied to the item prefab and the thrown projectile.</summary>
        private static void ApplyBallVisual(GameObject prefab, bool master)
        {
            // Every MeshFilter gets the shared ball mesh with scale and rotation reset. Every
            // MeshRenderer gets one material built from the first renderer's material. Particle
            // emission and lights are turned off.
            try
            {
                var mesh = GetBallMesh();
                foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    mf.sharedMesh = mesh;
                    mf.transform.localScale = Vector3.one;
                    mf.transform.localRotation = Quaternion.identity; // strip ooze rotation so ball sits horizontal
                }
                var mrs = prefab.GetComponentsInChildren<MeshRenderer>(true);
                if (mrs.Length > 0)
                {
                    // One material instance is shared by all renderers of this prefab.
                    var mat = MakeBallMaterial(mrs[0].sharedMaterial, master);
                    foreach (var mr in mrs)
                        mr.sharedMaterials = new[] { mat };
                }
                foreach (var ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var em = ps.emission;
                    em.enabled = false;
                }
                foreach (var lt in prefab.GetComponentsInChildren<Light>(true))
                    lt.enabled = false;
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[Neroball] visual swap failed (ball stays ooze-shaped): " + e.Message);
            }
        }

        private static Material MakeBallMaterial(Material template, bool master)
        {
            // Copying the template keeps the original shader; without a template the Standard
            // shader is used.
            var mat = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
            mat.name = master ? "MasterballMat" : "NeroballMat";
            var tex = BuildBallTexture(master);
            // Each property is set only if the shader has it, so shaders without a texture, tint,
            // emission or normal map slot are skipped.
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_Color")) mat.color = Color.white;
            if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.black);
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            return mat;
        }

        /// <summary>UV sphere of latSeg × lonSeg quads.</summary>
        private static Mesh BuildSphere(float radius, int latSeg = 18, int lonSeg = 28)
        {
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Builds (latSeg + 1) × (lonSeg + 1) vertices, 19 × 29 = 551 by default, and two
            // triangles per quad, 1008 by default.
            for (int i = 0; i <= latSeg; i++)
            {
                float v = (float)i / latSeg;
                float phi = Mathf.PI * v;
                for (int j = 0; j <= lonSeg; j++)
                {
                    float u = (float)j / lonSeg;
                    float th = 2f * Mathf.PI * u;
                    var dir = new Vector3(Mathf.Sin(phi) * Mathf.Cos(th), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(th));
                    verts.Add(dir * radius);
                    normals.Add(dir);
                    uvs.Add(new Vector2(u, 1f - v));
                }
            }
            // Each row holds lonSeg + 1 vertices because the seam column is duplicated, giving it
            // both u = 0 and u = 1.
            int stride = lonSeg + 1;
            for (int i = 0; i < latSeg; i++)
                for (int j = 0; j < lonSeg; j++)
                {
                    int a = i * stride + j;
                    tris.Add(a);
                    tris.Add(a + 1);
                    tris.Add(a + stride);
                    tris.Add(a + 1);
                    tris.Add(a + stride + 1);
                    tris.Add(a + stride);
                }
            // Flip the winding if the faces point inward.
            int ti = tris.Count / 6 * 3; // a triangle from the middle
            var v0 = verts[tris[ti]];
            var v1 = verts[tris[ti + 1]];
            var v2 = verts[tris[ti + 2]];
            // For a sphere centred on the origin, an outward face has a normal pointing the same
            // way as its centroid, so a negative dot product means every triangle is reversed.
            if (Vector3.Dot(Vector3.Cross(v1 - v0, v2 - v0), v0 + v1 + v2) < 0f)
                for (int i = 0; i < tris.Count; i += 3)
                {
                    int t = tris[i + 1];
                    tris[i + 1] = tris[i + 2];
                    tris[i + 2] = t;
                }
            var mesh = new Mesh();
            mesh.name = "NeroballMesh";
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>256×256 ball texture: coloured top, white bottom, dark band and button; pink spots on the Masterball.</summary>
        private static Texture2D BuildBallTexture(bool master)
        {
            var body = master ? new Color(0.44f, 0.16f, 0.66f) : new Color(0.78f, 0.08f, 0.08f);
            var stripe = new Color(0.95f, 0.45f, 0.7f);
            var white = new Color(0.92f, 0.92f, 0.92f);
            var dark = new Color(0.05f, 0.05f, 0.05f);
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            for (int y = 0; y < 256; y++)
            {
                float v = y / 255f;
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 255f;
                    // Rows with v above 0.53 get the body colour, rows below 0.47 get white, and
                    // the band between is dark.
                    var c = v > 0.53f ? body : (v < 0.47f ? white : dark);
                    if (master && v > 0.56f)
                    {
                        // The spot centres sit at u 0.3 and 0.7 and v 0.66. The axes are stretched
                        // by 2.2 and 4.5 to match the sphere's UV mapping, and distances under
                        // 0.14 are coloured.
                        float du = Mathf.Min(Mathf.Abs(u - 0.3f), Mathf.Abs(u - 0.7f)) * 2.2f;
                        float dv = (v - 0.66f) * 4.5f;
                        if (Mathf.Sqrt(du * du + dv * dv) < 0.14f) c = stripe;
                    }
                    // The button is an ellipse centred at u 0.5, v 0.5: a dark ring where er <
                    // 0.24 and white where er < 0.15. For example u 0.5, v 0.52 gives er 0.09,
                    // which is white.
                    float eu = (u - 0.5f) * 2.2f, ev = (v - 0.5f) * 4.5f;
                    float er = Mathf.Sqrt(eu * eu + ev * ev);
                    if (er < 0.24f) c = dark;
                    if (er < 0.15f) c = white;
                    tex.SetPixel(x, y, c);
                }
            }
            // Apply(true) regenerates mipmaps, since the texture was created with them.
            tex.Apply(true);
            // Repeat wrapping lets the u seam of the sphere join cleanly.
            tex.wrapMode = TextureWrapMode.Repeat;
            return tex;
        }

        private static Sprite BuildIcon(bool master)
        {
            try
            {
                var body = master ? new Color(0.5f, 0.2f, 0.72f) : new Color(0.85f, 0.12f, 0.12f);
                var stripe = new Color(0.95f, 0.45f, 0.7f);
                var white = new Color(0.95f, 0.95f, 0.95f);
                var dark = new Color(0.05f, 0.05f, 0.05f);
                var clear = new Color(0, 0, 0, 0);
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // A centre of 31.5 places the circle symmetrically over the 64 pixel
                        // centres.
                        float dx = x - 31.5f, dy = y - 31.5f;
                        float r = Mathf.Sqrt(dx * dx + dy * dy);
                        Color c;
                        // Layers from the outside in: transparent beyond radius 28, a dark rim to
                        // 25.5, a dark band where |dy| < 3, and otherwise the body colour above
                        // the band and white below it.
                        if (r > 28f) c = clear;
                        else if (r > 25.5f) c = dark;
                        else if (Mathf.Abs(dy) < 3f) c = dark;
                        else c = dy > 0f ? body : white;
                        // The Masterball spots are centred at dx ±12 and dy 15 with radius 5,
                        // inside the rim only.
                        if (master && dy > 8f && r <= 25.5f)
                        {
                            float eu = Mathf.Min(Mathf.Abs(dx - 12f), Mathf.Abs(dx + 12f));
                            if (Mathf.Sqrt(eu * eu + (dy - 15f) * (dy - 15f)) < 5f) c = stripe;
                        }
                        // The button is drawn last, so it covers the band: a dark ring under
                        // radius 9 and white under 5.5.
                        if (r < 9f) c = dark;
                        if (r < 5.5f) c = white;
                        tex.SetPixel(x, y, c);
                    }
                tex.Apply(false);
                tex.wrapMode = TextureWrapMode.Clamp;
                // 64 pixels per unit makes the sprite one unit across, pivoted at its centre.
                return Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            }
            catch { return null; }
        }
    }
}
