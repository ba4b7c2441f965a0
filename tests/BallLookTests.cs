/*
 * Checks how the balls look and sound when the plugin loads its bundled files. Each test builds a
 * TestWorld over hand-written binary files: a ball mesh, a summon WAV and the config file. It then
 * reads icons, meshes, materials and audio sources back from the prefabs and the scene. The Bytes
 * and Wav helpers write those files in little-endian order, as BinaryWriter always does.
 */
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace NeroMod.Tests
{
    public class BallLookTests
    {
        /// <summary>
        /// Writes the magic as raw ASCII, then each value by its runtime type: int as 4 bytes,
        /// short as 2, float as 4. Anything else is cast to string and written as ASCII with no
        /// length prefix, so a string's length must be known to the reader.
        /// </summary>
        private static byte[] Bytes(string magic, params object[] values)
        {
            // Neither stream is disposed, but ToArray still returns the whole buffer.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes(magic));
            foreach (var v in values)
                if (v is int i) w.Write(i); else if (v is short s) w.Write(s); else if (v is float f) w.Write(f); else w.Write(Encoding.ASCII.GetBytes((string)v));
            return ms.ToArray();
        }

        // A stereo 16-bit PCM WAV at 8000 Hz with an odd-length LIST chunk (padded) before its data.
        private static byte[] Wav(short format)
            => Bytes("RIFF", 56, "WAVEfmt ", 16, format, (short)2, 8000, 32000, (short)4, (short)16,
                "LIST", 3, "ab\0\0", "data", 8, (short)16384, (short)-16384, (short)8192, (short)0);

        /// <summary>
        /// Icons are Sprites, so pixels are read from their backing texture in texture coordinates.
        /// </summary>
        private static Color Pixel(Sprite icon, int x, int y) => icon.texture.GetPixel(x, y);

        [Fact]
        public void BallsGetIconsMeshAndTexture()
        {
            // Builds a valid ball mesh file. The expected results below come from this exact byte
            // sequence, so changing it changes the asserts.
            var nbal = Bytes("NBAL", 1, 3, 0f, 1f, 0f, 1f, 0f, 0f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f, 0f, 0f, 1f,
                0f, 0f, 1f, 0f, 0f, 1f, 1, 0, 1, 2);
            using var world = new TestWorld(("neroball_mesh.bin", nbal));
            var red = new Color(0.85f, 0.12f, 0.12f);
            // All three items must have a single icon with a transparent corner. The Masterball is
            // purple at (32, 50) where the other two are red.
            foreach (var name in new[] { "Neroball", "NeroballFull", "Masterball" })
            {
                var icon = world.Prefab(name).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons.Single();
                Assert.Equal(0f, Pixel(icon, 0, 0).a);
                Assert.Equal(name == "Masterball" ? new Color(0.5f, 0.2f, 0.72f) : red, Pixel(icon, 32, 50));
            }
            // Only the Masterball is checked for a pink pixel at (44, 47).
            Assert.Equal(new Color(0.95f, 0.45f, 0.7f), Pixel(world.Prefab("Masterball").GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0], 44, 47));

            foreach (var name in new[] { "Neroball", "masterball_projectile" })
            {
                var prefab = world.Prefab(name);
                // The Single calls assert that each prefab has exactly one MeshFilter and one
                // MeshRenderer, inactive children included.
                var mesh = prefab.GetComponentsInChildren<MeshFilter>(true).Single().sharedMesh;
                // Three input vertices come out as six, and the second triangle runs 3, 5, 4. The
                // mesh is expected at (0, 0.08, 0) at index 3 and with a normal along -z at index
                // 4.
                Assert.Equal(6, mesh.vertices.Length);
                Assert.Equal(new Vector3(0f, 0.08f, 0f), mesh.vertices[3]);
                Assert.Equal(new Vector3(0f, 0f, -1f), mesh.normals[4]);
                Assert.Equal(new[] { 0, 1, 2, 3, 5, 4 }, mesh.triangles);
                var mat = prefab.GetComponentsInChildren<MeshRenderer>(true).Single().sharedMaterial;
                var tex = (Texture2D)mat.GetTexture("_MainTex");
                // Each texture is sampled at (128, 250) to tell the red Neroball from the purple
                // Masterball projectile.
                Assert.Equal(name == "Neroball" ? new Color(0.78f, 0.08f, 0.08f) : new Color(0.44f, 0.16f, 0.66f), tex.GetPixel(128, 250));
                // The material must show the texture untinted, with no glow and no normal map.
                Assert.Equal(Color.white, mat.color);
                Assert.Equal(Color.black, mat.GetColor("_EmissionColor"));
                Assert.Null(mat.GetTexture("_BumpMap"));
            }
            var item = world.Prefab("Neroball");
            // The Neroball item prefab keeps its ParticleSystem and Light components, but both
            // must be switched off.
            Assert.False(item.GetComponent<ParticleSystem>().emission.enabled);
            Assert.False(item.GetComponent<Light>().enabled);
            // With no config file the held offset is zero, so the model sits exactly on its attach
            // point.
            Assert.Equal(Vector3.zero, item.transform.Find("attach").Find("model").localPosition);
        }

        [Fact]
        public void HeldOffsetComesFromTheConfigFile()
        {
            // The config path is relative to the plugin folder. BallHeldZ is left out, so it stays
            // at its default of 0.
            using var world = new TestWorld(("../config/nero.neroball.cfg", Encoding.UTF8.GetBytes("[Ball]\nBallHeldX = 0.1\nBallHeldY = -0.2\n")));
            Assert.Equal(new Vector3(0.1f, -0.2f, 0f), world.Prefab("Masterball").transform.Find("attach").Find("model").localPosition);

            // An "attach" that holds the mesh itself gets a "ballPivot" child at the offset instead.
            var ball = new GameObject("ball");
            var attach = new GameObject("attach");
            attach.transform.SetParent(ball.transform);
            // The chained assignment leaves mesh holding the new Mesh, which is later compared by
            // reference against the moved filter.
            var mesh = attach.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            attach.AddComponent<MeshRenderer>();
            // OffsetHeldVisual is private, so it is called by reflection through world.Call with
            // the root object and the offset.
            world.Call("NeroMod.Neroball", "OffsetHeldVisual", ball, new Vector3(0f, 0f, 0.3f));
            var pivot = attach.transform.Find("ballPivot");
            Assert.Equal(new Vector3(0f, 0f, 0.3f), pivot.localPosition);
            // The mesh must move to the pivot as the same instance. The checks on attach confirm
            // that both components left it rather than being copied.
            Assert.Same(mesh, pivot.GetComponent<MeshFilter>().sharedMesh);
            Assert.NotNull(pivot.GetComponent<MeshRenderer>());
            Assert.Null(attach.GetComponent<MeshFilter>());
            Assert.Null(attach.GetComponent<MeshRenderer>());
        }

        [Fact]
        public void ReleasePlaysTheSummonWav()
        {
            using var world = new TestWorld(("nero_summon.wav", Wav(1)));
            // The throw releases Nero, and the release should start one AudioSource playing the
            // summon clip.
            world.Run("give NeroballFull", "throw NeroballFull 0 0 4");
            var source = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Single();
            Assert.Equal(2, source.clip.channels);
            // Four 16-bit samples over two channels make two frames, and two frames at 8000 Hz
            // last 2/8000 s.
            Assert.Equal(2f / 8000f, source.clip.length);
            // Samples are scaled by 1/32768: 16384 becomes 0.5, -16384 becomes -0.5 and 8192
            // becomes 0.25. The LIST chunk's padding byte must be skipped for the data to line up.
            Assert.Equal(new[] { 0.5f, -0.5f, 0.25f, 0f }, source.played);
        }

        [Fact]
        public void BadBallMeshFallsBackToTheSphereAndNonPcmWavStaysSilent()
        {
            // The mesh file has a wrong magic, and Wav(3) declares format code 3 (IEEE float)
            // instead of 1 (PCM).
            using var world = new TestWorld(("neroball_mesh.bin", Bytes("NBAX", 1, 0, 0)), ("nero_summon.wav", Wav(3)));
            // The fallback sphere is expected to have 19 × 29 = 551 vertices.
            Assert.Equal(19 * 29, world.Prefab("Neroball").GetComponentsInChildren<MeshFilter>(true).Single().sharedMesh.vertices.Length);
            Assert.Contains("bad neroball_mesh.bin magic", world.Output);
            world.Run("give NeroballFull", "throw NeroballFull 0 0 4");
            // A WAV that cannot be read must not stop the release: Nero still appears, just
            // silently.
            Assert.Single(world.Living("Nero"));
            Assert.Empty(Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None));
            Assert.Contains("need 16-bit PCM wav", world.Output);
        }
    }
}
