/*
 * Declares the JSON shape of a hybrid geometry overlay: a schema string and a list of per-element
 * geometry records, serialized under these lowercase property names.
 */
using System.Collections.Generic;

namespace BeldeVel
{
    /// <summary>Top-level same-source geometry overlay; not a second viewer runtime.</summary>
    public class RumGeometryHybridV1
    {
        public string schema { get; set; }
        public List<RumElementGeom> elements { get; set; }
    }

}
