/*
 * Checks that a type's mesh, with binary output switched on, is carried only as a base64 block
 * with no plain vertex list. That block must decode back to the same vertices and indices, along
 * with per-vertex normals. The square is flat and wound counter-clockwise, so every normal comes
 * out as +Z.
 */
using Xunit;

namespace BeldeVel.Tests
{
    public class MeshBinaryTests
    {
        [Fact]
        public void A_type_mesh_survives_binary_encoding_with_smooth_normals()
        {
            // Two triangles of a unit square in the XY plane, wound counter-clockwise.
            var geom = new RumTypeGeom
            {
                EmitRumBinaryV1 = true,
                vertices = { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 },
                indices = { 0, 1, 2, 0, 2, 3 }
            };

            var mesh = Assert.Single(geom.BuildMeshes());
            Assert.Null(mesh.vertices);
            Assert.True(RumMeshBinaryV1.TryDecodeBase64(mesh.rumBinaryV1, out var vertices, out var indices, out var normals));
            Assert.Equal(geom.vertices, vertices);
            Assert.Equal(geom.indices, indices);
            Assert.Equal(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 }, normals);

            // Removing the first eight characters makes decoding fail. An index of 9, past the
            // square's four vertices, makes ComputeSmoothNormals return null.
            Assert.False(RumMeshBinaryV1.TryDecodeBase64(mesh.rumBinaryV1.Substring(8), out _, out _, out _));
            Assert.Null(RumMeshBinaryV1.ComputeSmoothNormals(geom.vertices, new List<int> { 0, 1, 9 }));
        }
    }
}
