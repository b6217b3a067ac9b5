/*
 * Plain containers for the metadata exported next to the mesh: a schema tag, project information,
 * name, category and parameters per element, materials, and georeferencing. Property names are
 * written in lower snake case, and with Newtonsoft.Json's default settings they become the JSON
 * keys exactly as written. Every dictionary maps text to text or to a nested record, so callers
 * must turn numbers into strings themselves.
 */
using System.Collections.Generic;

namespace BeldeVel
{
    /// <summary>Exportación de aspecto + proyecto + parámetros por IdInt junto a la malla.</summary>
    public class RumMetadataV1
    {
        public string schema { get; set; }
        public Dictionary<string, string> project_information { get; set; }
        /// <summary>
        /// Keys are element ids as strings. They should match the ids used in RumElementGeom.id so
        /// that each mesh can be joined to its metadata.
        /// </summary>
        public Dictionary<string, RumElementMeta> by_element_id { get; set; }

        /// <summary>Materiales usados por los sólidos exportados (clave = id de Autodesk.Revit.DB.ElementId como texto).</summary>
        public Dictionary<string, RumMaterialAppearance> materials_by_id { get; set; }

        public RumGeorefExportV1 georeferencing { get; set; }
    }

    /// <summary>
    /// Every coordinate, angle and code is held as a string, so the number format and units depend
    /// entirely on whoever fills the record. use_shared_coordinates is the only typed flag.
    /// </summary>
    public class RumGeorefExportV1
    {
        public string project_north { get; set; }
        public string true_north { get; set; }
        public string base_point_x { get; set; }
        public string base_point_y { get; set; }
        public string base_point_z { get; set; }
        public string survey_point_x { get; set; }
        public string survey_point_y { get; set; }
        public string survey_point_z { get; set; }
        public string site_latitude_deg { get; set; }
        public string site_longitude_deg { get; set; }
        public string survey_easting_m { get; set; }
        public string survey_northing_m { get; set; }
        public string survey_elevation_m { get; set; }
        public string epsg_crs { get; set; }
        public bool use_shared_coordinates { get; set; }
        public string source { get; set; }
    }

    /// <summary>
    /// color is text, while transparency, shininess and smoothness are integers. The code here sets
    /// no range for them, so the writer decides the scale.
    /// </summary>
    public class RumMaterialAppearance
    {
        public string name { get; set; }
        public string color { get; set; }
        public int transparency { get; set; }
        public int shininess { get; set; }
        public int smoothness { get; set; }
        public string appearance_asset_id { get; set; }
        public string appearance_asset_name { get; set; }
    }

    public class RumElementMeta
    {
        public string name { get; set; }
        public string category { get; set; }
        /// <summary>
        /// A flat map from text to text: each parameter value must already be converted to a
        /// string.
        /// </summary>
        public Dictionary<string, string> parameters { get; set; }
    }
}
