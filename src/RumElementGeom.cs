/*
 * Data shapes for exported geometry. An element id is paired with its meshes, and each mesh
 * carries either plain vertex, index and normal lists or a single rumBinaryV1 string.
 */
using System.Collections.Generic;

namespace BeldeVel
{
    public class RumMesh
    {
        public List<float> vertices { get; set; }
        public List<int> indices { get; set; }
        public List<float> normals { get; set; }
        /// <summary>
        /// Cuando está definido, el JSON exportado usa este formato en lugar de vertices/indices/normals en claro.
        /// </summary>
        public string rumBinaryV1 { get; set; }
    }

    public class RumElementGeom
    {
        public long id { get; set; }
        public List<RumMesh> meshes { get; set; }
    }
}
