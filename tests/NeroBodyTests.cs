/*
 * Covers loading nero_mesh.bin as Nero's skinned body. It checks that the file's bones are matched
 * by name to the creature's skeleton and that its bone weights become Unity's four-weight
 * BoneWeights. A file with a wrong magic or an unknown bone must leave the original body in place
 * and still register the creature.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace NeroMod.Tests
{
    public class NeroBodyTests
    {
        // nero_mesh.bin: three vertices, one triangle; the last vertex has five weights.
        private static byte[] NeroMesh(string magic, string[] bones)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes(magic));
            w.Write(1);
            w.Write(bones.Length);
            // The length is the string's char count, which equals the UTF-8 byte count only for
            // ASCII names such as these.
            foreach (var b in bones) { w.Write(b.Length); w.Write(Encoding.UTF8.GetBytes(b)); }
            w.Write(3);
            foreach (var f in new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }) w.Write(f);
            foreach (var f in new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }) w.Write(f);
            foreach (var f in new float[] { 0, 0, 1, 0, 0, 1 }) w.Write(f);
            var weights = new[] { new[] { (0, 1f) }, new[] { (1, 0.5f), (0, 0.5f) },
                new[] { (1, 0.05f), (0, 0.5f), (1, 0.2f), (0, 0.1f), (1, 0.15f) } };
            foreach (var vertex in weights)
            {
                w.Write((sbyte)vertex.Length);
                foreach (var (bone, weight) in vertex) { w.Write(bone); w.Write(weight); }
            }
            w.Write(1);
            foreach (var i in new[] { 0, 1, 2 }) w.Write(i);
            return ms.ToArray();
        }

        [Fact]
        public void NeroMeshBinBecomesTheBodyOfSpawnedNero()
        {
            using var world = new TestWorld(("nero_mesh.bin", NeroMesh("NERO", new[] { "Head", "Spine" })));
            world.Run("spawn Nero 0 0 3");
            var smr = world.Living("Nero").Single().gameObject.GetComponentsInChildren<SkinnedMeshRenderer>()[0];
            var mesh = smr.sharedMesh;
            Assert.Equal(3, mesh.vertices.Length);
            Assert.Equal(new[] { 0, 1, 2 }, mesh.triangles);
            // Two named bones give three bindposes, so the skin is expected to carry one entry
            // beyond the file's bones.
            Assert.Equal(3, mesh.bindposes.Length);
            // Bone indices refer to smr.bones, so names are checked through that array rather than
            // the file's order.
            Assert.Equal("Head", smr.bones[mesh.boneWeights[0].boneIndex0].name);
            Assert.Equal(1f, mesh.boneWeights[0].weight0);
            var bw = mesh.boneWeights[2];
            // Of five weights, the four largest are kept in descending order: 0.5 Head, 0.2 Spine,
            // 0.15 Spine, 0.1 Head. The 0.05 is dropped, and repeated bones stay as separate
            // slots.
            Assert.Equal(new[] { "Head", "Spine", "Spine", "Head" },
                new[] { bw.boneIndex0, bw.boneIndex1, bw.boneIndex2, bw.boneIndex3 }.Select(i => smr.bones[i].name));
            // The kept weights sum to 0.95 and are each divided by it, so 0.5 becomes about 0.526.
            // They are compared within 1e-5 because of float rounding.
            Assert.Equal(new[] { 0.5f, 0.2f, 0.15f, 0.1f }.Select(x => x / 0.95f),
                new[] { bw.weight0, bw.weight1, bw.weight2, bw.weight3 }, (a, b) => Math.Abs(a - b) < 1e-5f);
        }

        [Theory]
        [InlineData("NERX", "Head")]
        [InlineData("NERO", "Tail")]
        public void BadNeroMeshBinLeavesTheWolfBody(string magic, string bone)
        {
            using var world = new TestWorld(("nero_mesh.bin", NeroMesh(magic, new[] { bone })));
            world.Run("spawn Nero 0 0 3");
            Assert.Equal("wolf", world.Living("Nero").Single().gameObject.GetComponentsInChildren<SkinnedMeshRenderer>()[0].sharedMesh.name);
            Assert.Contains("[Nero] nero_mesh.bin not used", world.Output);
            // Rejecting the mesh must not stop the creature from being registered.
            Assert.Contains("[Nero] creature registered", world.Output);
        }
    }
}
