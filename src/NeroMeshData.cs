/*
 * Reads a skinned mesh from a little-endian binary file into plain arrays: bone names, per-vertex
 * positions, normals, UVs, bone weights and triangle indices. Load fills every field by reading
 * each section strictly in file order, so the layout is positional, with no offsets or section
 * tags.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;

namespace NeroMod
{
    internal class NeroMeshData
    {
        public string[] BoneNames;
        public Vector3[] Vertices;
        public Vector3[] Normals;
        public Vector2[] UVs;
        public List<KeyValuePair<int, float>>[] Weights; // per-vertex (boneIndex -> weight)
        public int[] Triangles;                          // flat: a,b,c, a,b,c, ...

        /// <summary>
        /// Only valid after Load; normals, UVs and weights share this length.
        /// </summary>
        public int VertexCount
        {
            get { return Vertices.Length; }
        }

        public static NeroMeshData Load(string path)
        {
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                // ReadBytes returns fewer bytes on a short file instead of throwing, so a
                // truncated header fails this check.
                string magic = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
                if (magic != "NERO") throw new IOException("bad nero_mesh.bin magic");
                int format = r.ReadInt32();
                NeroMeshData d = new NeroMeshData();

                int boneCount = r.ReadInt32();
                d.BoneNames = new string[boneCount];
                for (int i = 0; i < boneCount; i++)
                {
                    // The prefix is a byte length, not a character count.
                    int len = r.ReadInt32();
                    d.BoneNames[i] = System.Text.Encoding.UTF8.GetString(r.ReadBytes(len));
                }

                // Positions, normals and UVs are three separate blocks of vc entries each, not
                // interleaved per vertex.
                int vc = r.ReadInt32();
                d.Vertices = new Vector3[vc];
                for (int i = 0; i < vc; i++) d.Vertices[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                d.Normals = new Vector3[vc];
                for (int i = 0; i < vc; i++) d.Normals[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                d.UVs = new Vector2[vc];
                for (int i = 0; i < vc; i++) d.UVs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());

                d.Weights = new List<KeyValuePair<int, float>>[vc];
                for (int i = 0; i < vc; i++)
                {
                    // Each influence is an int index into BoneNames followed by a float weight.
                    int n = r.ReadSByte();
                    var list = new List<KeyValuePair<int, float>>(n);
                    for (int j = 0; j < n; j++)
                    {
                        int bi = r.ReadInt32();
                        float w = r.ReadSingle();
                        list.Add(new KeyValuePair<int, float>(bi, w));
                    }
                    d.Weights[i] = list;
                }

                // tc counts triangles, so tc = 2 reads 6 indices.
                int tc = r.ReadInt32();
                d.Triangles = new int[tc * 3];
                for (int i = 0; i < tc * 3; i++) d.Triangles[i] = r.ReadInt32();
                return d;
            }
        }
    }
}
