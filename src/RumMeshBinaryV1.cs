/*
 * The rumBinaryV1 mesh layout carried as base64 inside the geometry JSON: the ASCII tag "RUM1",
 * the vertex count and the index count (uint32), then the vertices (x, y, z float32 each), the
 * triangle indices (uint32) and one normal per vertex (x, y, z float32), all little-endian.
 * ComputeSmoothNormals gives those per-vertex normals: each triangle's normal, weighted by its
 * area, summed over the triangles that share the vertex and normalised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BeldeVel
{
    public static class RumMeshBinaryV1
    {
        private static readonly byte[] Tag = Encoding.ASCII.GetBytes("RUM1");

        /// <summary>Null when the lists do not form whole triangles over existing vertices.</summary>
        public static List<float> ComputeSmoothNormals(List<float> vertices, List<int> indices)
        {
            if (vertices == null || indices == null || vertices.Count % 3 != 0 || indices.Count % 3 != 0)
                return null;
            var vertexCount = vertices.Count / 3;
            var sums = new double[vertices.Count];
            for (int t = 0; t < indices.Count; t += 3)
            {
                int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount)
                    return null;
                double ux = vertices[b * 3] - vertices[a * 3], uy = vertices[b * 3 + 1] - vertices[a * 3 + 1], uz = vertices[b * 3 + 2] - vertices[a * 3 + 2];
                double vx = vertices[c * 3] - vertices[a * 3], vy = vertices[c * 3 + 1] - vertices[a * 3 + 1], vz = vertices[c * 3 + 2] - vertices[a * 3 + 2];
                // The cross product's length is twice the triangle's area, which gives the weighting.
                double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
                foreach (var v in new[] { a, b, c })
                {
                    sums[v * 3] += nx;
                    sums[v * 3 + 1] += ny;
                    sums[v * 3 + 2] += nz;
                }
            }

            var normals = new List<float>(vertices.Count);
            for (int v = 0; v < vertexCount; v++)
            {
                double x = sums[v * 3], y = sums[v * 3 + 1], z = sums[v * 3 + 2];
                double len = Math.Sqrt(x * x + y * y + z * z);
                // A vertex on no (or only degenerate) triangles gets an up normal.
                if (len < 1e-12) { x = 0; y = 0; z = 1; len = 1; }
                normals.Add((float)(x / len));
                normals.Add((float)(y / len));
                normals.Add((float)(z / len));
            }
            return normals;
        }

        /// <summary>Null when the normals do not match the vertices.</summary>
        public static string EncodeBase64(List<float> vertices, List<int> indices, List<float> normals)
        {
            if (vertices == null || indices == null || normals == null || vertices.Count % 3 != 0 || normals.Count != vertices.Count)
                return null;
            using var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(Tag);
                w.Write((uint)(vertices.Count / 3));
                w.Write((uint)indices.Count);
                vertices.ForEach(w.Write);
                indices.ForEach(i => w.Write((uint)i));
                normals.ForEach(w.Write);
            }
            return Convert.ToBase64String(ms.ToArray());
        }

        /// <summary>Reads what EncodeBase64 writes; false for anything else (bad base64, tag or length).</summary>
        public static bool TryDecodeBase64(string base64, out List<float> vertices, out List<int> indices, out List<float> normals)
        {
            vertices = null;
            indices = null;
            normals = null;
            byte[] data;
            try
            {
                data = Convert.FromBase64String(base64 ?? string.Empty);
            }
            catch (FormatException)
            {
                return false;
            }

            if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 4) != "RUM1")
                return false;
            long vertexCount = BitConverter.ToUInt32(data, 4), indexCount = BitConverter.ToUInt32(data, 8);
            if (data.Length != 12 + vertexCount * 24 + indexCount * 4)
                return false;

            using var r = new BinaryReader(new MemoryStream(data, 12, data.Length - 12));
            vertices = new List<float>();
            for (long i = 0; i < vertexCount * 3; i++) vertices.Add(r.ReadSingle());
            indices = new List<int>();
            for (long i = 0; i < indexCount; i++) indices.Add((int)r.ReadUInt32());
            normals = new List<float>();
            for (long i = 0; i < vertexCount * 3; i++) normals.Add(r.ReadSingle());
            return true;
        }
    }
}
