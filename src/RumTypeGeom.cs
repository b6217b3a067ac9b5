/*
 * Collects one geometry's triangle data as flat vertex and index lists, together with export
 * tuning settings, and turns it into RumMesh records. Callers fill vertices and indices and set
 * the options, then call BuildMeshes. BuildMeshes always gets normals from RumMeshBinaryV1. It
 * returns either one mesh that holds only the rumBinaryV1 string or one mesh that holds the plain
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldeVel
{
    public class RumTypeGeom
    {
        public List<float> vertices { get; set; }
        public List<int> indices { get; set; }

        public int MaxTrianglesPerElement { get; set; }

        public double FaceTriangulationDetail { get; set; } = 1.0;

        public int VertexCoordinateDecimals { get; set; } = 3;

        public int VertexNormalDecimals { get; set; } = 1;

        public int TopographySourceTriangleStride { get; set; } = 1;

        public int MaxFacesPerSolid { get; set; }

        public bool EmitRumBinaryV1 { get; set; }

        public bool PlumbingAggressiveTriangleSkip { get; set; }

        // Anti-bloqueo por proyecto complejo: exportación parcial si se supera tiempo máximo.
        public bool AbortGeometry { get; set; }
        public long? GeometryDeadlineUtcTicks { get; set; }
        public bool AbortedDueToTimeBudget { get; set; }

        /// <summary>
        /// Starts with empty lists rather than null, so callers can append at once.
        /// </summary>
        public RumTypeGeom()
        {
            this.vertices = new List<float>();
            this.indices = new List<int>();
        }

        /// <summary>
        /// Returns an empty list when either list is null or empty, and otherwise exactly one mesh.
        /// </summary>
        public List<RumMesh> BuildMeshes()
        {
            if (vertices == null || vertices.Count <= 0 || indices == null || indices.Count <= 0)
                return new List<RumMesh>(); // Devolver lista vacía si no hay datos válidos

            List<float> normals = RumMeshBinaryV1.ComputeSmoothNormals(vertices, indices);
            string b64 = null;
            // The binary form is tried only when EmitRumBinaryV1 is set and normals came back
            // non-null. A null or empty encoding falls through to the plain mesh.
            if (EmitRumBinaryV1 && normals != null)
                b64 = RumMeshBinaryV1.EncodeBase64(vertices, indices, normals);

            // In binary mode, vertices, indices and normals are left null on the mesh, so the
            // exported record carries only the encoded string.
            if (!string.IsNullOrEmpty(b64))
                return new List<RumMesh>
                {
                    new RumMesh
                    {
                        rumBinaryV1 = b64
                    }
                };

            return new List<RumMesh>
            {
                new RumMesh
                {
                    // The mesh refers to this object's own list instances, so any later change to
                    // vertices or indices also shows in the returned mesh.
                    vertices = vertices,
                    indices = indices,
                    normals = normals,
                    rumBinaryV1 = null
                }
            };
        }
    }
}
