using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace NeroMod
{
    /// <summary>
    /// The plug-in's start: binds the config, installs the Projectile.OnHit patch and, once the
    /// game's prefabs exist, registers the balls and the creature Nero.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class NeroPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "nero.neroball";
        public const string PluginName = "Neroball";
        public const string PluginVersion = "1.0.0";

        internal static string PluginDir;
        internal static ConfigEntry<float> BallHeldX;
        internal static ConfigEntry<float> BallHeldY;
        internal static ConfigEntry<float> BallHeldZ;

        private void Awake()
        {
            PluginDir = Path.GetDirectoryName(typeof(NeroPlugin).Assembly.Location);
            BallHeldX = Config.Bind("Ball", "BallHeldX", 0f, "Offset of the held ball along X");
            BallHeldY = Config.Bind("Ball", "BallHeldY", 0f, "Offset of the held ball along Y");
            BallHeldZ = Config.Bind("Ball", "BallHeldZ", 0f, "Offset of the held ball along Z");
            Neroball.InstallPatch(new Harmony(PluginGuid));
            PrefabManager.OnVanillaPrefabsAvailable += Neroball.AddItems;
            PrefabManager.OnVanillaPrefabsAvailable += AddNero;
        }

        internal static bool IsNero(Character c)
            => c != null && c.gameObject.name.StartsWith("Nero");

        /// <summary>A null thrower, an unrecorded owner (0) or the owner himself may use the ball.</summary>
        internal static bool IsBallUser(Player thrower, long ownerId)
            => thrower == null || ownerId == 0L || thrower.GetPlayerID() == ownerId;

        /// <summary>Registers the prefab "Nero", a clone of the game's Wolf, with his body from nero_mesh.bin when it is there.</summary>
        private static void AddNero()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddNero;
            try
            {
                var nero = PrefabManager.Instance.CreateClonedPrefab("Nero", PrefabManager.Instance.GetPrefab("Wolf"));
                ApplyNeroBody(nero);
                PrefabManager.Instance.AddPrefab(nero);
                UnityEngine.Debug.Log("[Nero] creature registered");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[Nero] creature setup failed: {e}");
            }
        }

        /// <summary>Makes nero_mesh.bin the mesh of the clone's SkinnedMeshRenderer; any fault leaves the Wolf body.</summary>
        private static void ApplyNeroBody(GameObject nero)
        {
            string path = Path.Combine(PluginDir, "nero_mesh.bin");
            if (!File.Exists(path))
            {
                UnityEngine.Debug.Log("[Nero] nero_mesh.bin missing — Nero keeps the Wolf body");
                return;
            }
            try
            {
                var data = NeroMeshData.Load(path);
                var smr = nero.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
                var bones = smr.bones;
                var boneIndex = new int[data.BoneNames.Length];
                for (int i = 0; i < boneIndex.Length; i++)
                {
                    boneIndex[i] = Array.FindIndex(bones, b => b != null && b.name == data.BoneNames[i]);
                    if (boneIndex[i] < 0) throw new IOException("bone " + data.BoneNames[i] + " not in the skeleton");
                }
                var weights = new BoneWeight[data.VertexCount];
                for (int v = 0; v < weights.Length; v++)
                {
                    // The four largest weights, normalised to sum to 1.
                    var top = data.Weights[v].OrderByDescending(w => w.Value).Take(4).ToArray();
                    float sum = top.Sum(w => w.Value);
                    for (int k = 0; k < top.Length; k++)
                    {
                        int bi = boneIndex[top[k].Key];
                        float w = top[k].Value / sum;
                        switch (k)
                        {
                            case 0: weights[v].boneIndex0 = bi; weights[v].weight0 = w; break;
                            case 1: weights[v].boneIndex1 = bi; weights[v].weight1 = w; break;
                            case 2: weights[v].boneIndex2 = bi; weights[v].weight2 = w; break;
                            default: weights[v].boneIndex3 = bi; weights[v].weight3 = w; break;
                        }
                    }
                }
                var mesh = new Mesh();
                mesh.name = "NeroMesh";
                mesh.vertices = data.Vertices;
                mesh.normals = data.Normals;
                mesh.uv = data.UVs;
                mesh.triangles = data.Triangles;
                mesh.boneWeights = weights;
                mesh.bindposes = smr.sharedMesh.bindposes;
                mesh.RecalculateBounds();
                smr.sharedMesh = mesh;
                UnityEngine.Debug.Log($"[Nero] loaded nero_mesh.bin ({data.VertexCount} verts, {data.Triangles.Length / 3} tris, {bones.Length} bones)");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning($"[Nero] nero_mesh.bin not used ({e.Message}) — Nero keeps the Wolf body");
            }
        }
    }
}
