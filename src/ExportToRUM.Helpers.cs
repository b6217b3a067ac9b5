/*
 * The export command's remaining helpers: element classification (topography, site terrain,
 * structural profiles), the extra mesh budgets, simple placeholder shapes (box, octahedron,
 * cylinder) built from bounding boxes and MEP connectors, the document-level metadata (project
 * information, georeferencing, materials) and the gzip JSON writing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel
{
    public partial class ExportToRUM : IExternalCommand
    {
        private static bool IsTopographyElement(Element element)
        {
            // A null element or a null category gives false. Otherwise the element counts as
            // topography either by its built-in category or by an English or Spanish keyword in
            // its category name, so renamed or localized categories can still match.
            if (element?.Category == null)
                return false;
            return GetBuiltInCategory(element.Category) == BuiltInCategory.OST_Topography
                || ContainsAny(element.Category.Name ?? string.Empty, "Topography", "Topografía", "Topografia", "Toposolid");
        }

        /// <summary>
        /// Terrain surfaces modelled with other elements (site floors, imported terrain meshes):
        /// matched by category, element or type name.
        /// </summary>
        private static bool IsSiteTerrainSurfaceElement(Element element, Document doc)
        {
            if (element == null)
                return false;
            if (IsTopographyElement(element))
                return true;
            // A null document or an unresolved type gives an empty type name, and the test then
            // runs on the category and element names alone.
            string typeName = doc?.GetElement(element.GetTypeId())?.Name ?? string.Empty;
            // The three names are joined with spaces, so a keyword can match in any of them. The
            // short keyword "Topo" also covers names such as Topography and Toposolid.
            string haystack = $"{element.Category?.Name} {element.Name} {typeName}";
            return ContainsAny(haystack, "Terrain", "Terreno", "Topo", "Site Surface", "Superficie de emplazamiento");
        }

        private static bool IsStructuralProfileElement(Element element)
        {
            BuiltInCategory? bic = GetBuiltInCategory(element?.Category);
            // OST_Columns, the architectural column category, counts here as well as the three
            // structural categories.
            return bic == BuiltInCategory.OST_StructuralFraming
                || bic == BuiltInCategory.OST_StructuralColumns
                || bic == BuiltInCategory.OST_StructuralTruss
                || bic == BuiltInCategory.OST_Columns;
        }

        /// <summary>Structural profiles, door, MEP and furniture families: raised to 12000 faces and 200000 triangles.</summary>
        private static void ApplyStructuralProfileMeshBudgets(ref int maxFacesPerSolid, ref int maxTrianglesPerElement)
        {
            // Math.Max only raises the limits. An incoming 5000 faces becomes 12000, while 20000
            // stays at 20000.
            maxFacesPerSolid = Math.Max(maxFacesPerSolid, 12000);
            maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 200000);
        }

        /// <summary>MEP fittings, generic families and MEP curves: raised to 8000 faces and 150000 triangles.</summary>
        private static void ApplyMepFittingMeshBudgets(ref int maxFacesPerSolid, ref int maxTrianglesPerElement)
        {
            maxFacesPerSolid = Math.Max(maxFacesPerSolid, 8000);
            maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 150000);
        }

        /// <summary>Lighting fixtures are light families: capped at 1500 faces and 40000 triangles.</summary>
        private static void ApplyLightingFixtureMeshBudgets(ref int maxFacesPerSolid, ref int maxTrianglesPerElement)
        {
            // Math.Min only lowers the limits, so lighting fixtures can end below their other
            // budgets: 3000 faces become 1500, while 1000 stays at 1000.
            maxFacesPerSolid = Math.Min(maxFacesPerSolid, 1500);
            maxTrianglesPerElement = Math.Min(maxTrianglesPerElement, 40000);
        }

        /// <summary>
        /// The shape builders read data.VertexCoordinateDecimals for every vertex they append, so
        /// this must run before any geometry is added.
        /// </summary>
        private void ApplyExportVertexPrecision(RumTypeGeom data)
        {
            data.VertexCoordinateDecimals = _exportVertexCoordDecimals;
            data.VertexNormalDecimals = _exportVertexNormalDecimals;
        }

        /// <summary>
        /// A box over the element's bounding box (for wall-like elements without one, the box
        /// around their location line), or a small octahedron at its location point.
        /// </summary>
        private List<RumMesh> BuildPlaceholderMeshes(Element element)
        {
            var data = new RumTypeGeom();
            ApplyExportVertexPrecision(data);
            // The wall-like fallback runs only when the element has no bounds. Each successful
            // call overwrites min and max.
            if (TryGetElementBounds(element, out XYZ min, out XYZ max) || TryGetWallLikePlaceholderAabb(element, out min, out max))
            {
                // Each size is floored at 0.01 ft, so a flat or zero-extent bounding box still
                // yields a closed box. For example, min.Z equal to max.Z gives a box 0.01 ft tall.
                AddBoxMesh(
                    data,
                    (min + max) * 0.5,
                    Math.Max(max.X - min.X, 0.01),
                    Math.Max(max.Y - min.Y, 0.01),
                    Math.Max(max.Z - min.Z, 0.01));
            }
            else if (element?.Location is LocationPoint p && p.Point != null)
            {
                // With a radius of 0.5 along each axis, the marker measures 1 ft from tip to tip.
                AddOctahedronMesh(data, p.Point, 0.5, 0.5, 0.5);
            }

            return data.BuildMeshes();
        }

        private static void AddTriangle(RumTypeGeom data, int a, int b, int c)
        {
            // Indices are stored as flat triples, three entries per triangle, and they refer to
            // vertex positions in data.vertices.
            data.indices.Add(a);
            data.indices.Add(b);
            data.indices.Add(c);
        }

        /// <summary>Axis-aligned box centred on <paramref name="center"/>, sizes in feet, outward winding.</summary>
        private static void AddBoxMesh(RumTypeGeom data, XYZ center, double sizeX, double sizeY, double sizeZ)
        {
            int[] v = new int[8];
            // Bits 0, 1 and 2 of i choose the X, Y and Z side. For example, i = 5 (binary 101) is
            // the corner at +X, -Y, +Z.
            for (int i = 0; i < 8; i++)
            {
                XYZ corner = new XYZ(
                    center.X + ((i & 1) == 0 ? -0.5 : 0.5) * sizeX,
                    center.Y + ((i & 2) == 0 ? -0.5 : 0.5) * sizeY,
                    center.Z + ((i & 4) == 0 ? -0.5 : 0.5) * sizeZ);
                // AppendVertexQuantized never merges vertices, so each box adds eight new vertices
                // even when it touches an earlier box.
                v[i] = AppendVertexQuantized(data, corner, data.VertexCoordinateDecimals);
            }

            // Each quad lists its corners counter-clockwise when seen from outside. {0,2,3,1} is
            // the -Z face, and its triangle normal comes out as -Z. The Z-up to Y-up swap is a
            // rotation, so this winding survives the conversion.
            int[][] quads =
            {
                new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 },
                new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }
            };
            foreach (int[] q in quads)
            {
                // Each quad is split into a fan around q[0], so the six faces give 12 triangles.
                AddTriangle(data, v[q[0]], v[q[1]], v[q[2]]);
                AddTriangle(data, v[q[0]], v[q[2]], v[q[3]]);
            }
        }

        /// <summary>Octahedron with the given radius along each axis.</summary>
        private static void AddOctahedronMesh(RumTypeGeom data, XYZ center, double radiusX, double radiusY, double radiusZ)
        {
            int dec = data.VertexCoordinateDecimals;
            int xp = AppendVertexQuantized(data, new XYZ(center.X + radiusX, center.Y, center.Z), dec);
            int xn = AppendVertexQuantized(data, new XYZ(center.X - radiusX, center.Y, center.Z), dec);
            int yp = AppendVertexQuantized(data, new XYZ(center.X, center.Y + radiusY, center.Z), dec);
            int yn = AppendVertexQuantized(data, new XYZ(center.X, center.Y - radiusY, center.Z), dec);
            int zp = AppendVertexQuantized(data, new XYZ(center.X, center.Y, center.Z + radiusZ), dec);
            int zn = AppendVertexQuantized(data, new XYZ(center.X, center.Y, center.Z - radiusZ), dec);
            // The four upper faces meet at zp and the four lower ones at zn. The first triangle,
            // xp, yp, zp, has the outward normal (1,1,1).
            AddTriangle(data, xp, yp, zp);
            AddTriangle(data, yp, xn, zp);
            AddTriangle(data, xn, yn, zp);
            AddTriangle(data, yn, xp, zp);
            AddTriangle(data, yp, xp, zn);
            AddTriangle(data, xn, yp, zn);
            AddTriangle(data, yn, xn, zn);
            AddTriangle(data, xp, yn, zn);
        }

        /// <summary>Closed cylinder from <paramref name="start"/> to <paramref name="end"/> with the given number of sides.</summary>
        private static void AddCylinderMesh(RumTypeGeom data, XYZ start, XYZ end, double radius, int sides)
        {
            XYZ axis = end - start;
            // A zero-length axis or fewer than three sides returns without adding any vertices or
            // triangles.
            if (axis.GetLength() < 1e-9 || sides < 3)
                return;

            axis = axis.Normalize();
            // The helper axis is BasisZ unless the cylinder axis is nearly vertical (|Z| of 0.9 or
            // more). In that case BasisX is used, which keeps the cross product from coming out
            // near zero.
            XYZ u = axis.CrossProduct(Math.Abs(axis.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).Normalize();
            // Axis and u are orthonormal, so w is already a unit vector and needs no Normalize.
            XYZ w = axis.CrossProduct(u);
            int dec = data.VertexCoordinateDecimals;
            int startCenter = AppendVertexQuantized(data, start, dec);
            int endCenter = AppendVertexQuantized(data, end, dec);
            // The ring starts after the two cap centres, because each append adds exactly one
            // triple.
            int first = data.vertices.Count / 3;
            for (int i = 0; i < sides; i++)
            {
                double angle = 2 * Math.PI * i / sides;
                XYZ offset = u * (Math.Cos(angle) * radius) + w * (Math.Sin(angle) * radius);
                // Ring vertices are interleaved: the start-end pair for step i sits at first + 2i
                // and first + 2i + 1.
                AppendVertexQuantized(data, start + offset, dec);
                AppendVertexQuantized(data, end + offset, dec);
            }

            for (int i = 0; i < sides; i++)
            {
                // j wraps to 0 on the last step, which closes the ring. With 8 sides, i = 7 pairs
                // with j = 0.
                int j = (i + 1) % sides;
                int s0 = first + 2 * i, e0 = s0 + 1, s1 = first + 2 * j, e1 = s1 + 1;
                // Each step adds two side triangles and one cap triangle at each end. Twelve sides
                // therefore give 26 vertices and 48 triangles.
                AddTriangle(data, s0, s1, e1);
                AddTriangle(data, s0, e1, e0);
                AddTriangle(data, startCenter, s1, s0);
                AddTriangle(data, endCenter, e0, e1);
            }
        }

        private static List<Connector> GetElementConnectors(Element element)
        {
            // An MEP curve has its own ConnectorManager, and a family instance reaches one through
            // its MEPModel. For any other element the manager is null and an empty list is
            // returned.
            ConnectorManager manager = element is MEPCurve curve
                ? curve.ConnectorManager
                : (element as FamilyInstance)?.MEPModel?.ConnectorManager;
            return manager?.Connectors?.Cast<Connector>().Where(c => c != null).ToList() ?? new List<Connector>();
        }

        /// <summary>The connector's radius, or 0.0525 ft (as for MEP curves) when it has none.</summary>
        private static double GetConnectorFallbackRadius(Connector connector)
        {
            try
            {
                // A radius at or below 1e-9 also falls back to the default.
                if (connector != null && connector.Radius > 1e-9)
                    return connector.Radius;
            }
            catch
            {
                // Rectangular connectors have no radius.
            }

            return 0.0525;
        }

        /// <summary>
        /// This is null when the connector or its coordinate system is null, so callers must check
        /// the result.
        /// </summary>
        private static XYZ GetConnectorAxis(Connector connector) => connector?.CoordinateSystem?.BasisZ;

        /// <summary>The fitting's location point, else the mean of its connector origins.</summary>
        private static XYZ GetPipeFittingFallbackCenter(Element element, List<Connector> connectors)
        {
            if (element?.Location is LocationPoint p && p.Point != null)
                return p.Point;
            // Connectors with no origin are ignored. If none remain the result is null, and the
            // caller then has no centre.
            List<XYZ> origins = connectors.Where(c => c?.Origin != null).Select(c => c.Origin).ToList();
            if (origins.Count == 0)
                return null;
            // This is a plain average. Origins (0,0,0) and (2,4,0) give (1,2,0).
            return new XYZ(origins.Average(o => o.X), origins.Average(o => o.Y), origins.Average(o => o.Z));
        }

        /// <summary>Material ids are read for non-Fast presets, except on curtain-wall hosts.</summary>
        private static bool ShouldQueryMaterialIdsForHostExport(Element element, RumGeometryExportPreset preset, bool isCurtainWallHost)
        {
            return element != null && !isCurtainWallHost && preset != RumGeometryExportPreset.Fast;
        }

        /// <summary>Adds "RUM_MaterialIds": the element's material ids, which key materials_by_id.</summary>
        private static void TryAddMaterialGraphicsParams(Element element, Document doc, Dictionary<string, string> parameters)
        {
            try
            {
                // Passing false leaves out paint materials.
                ICollection<ElementId> ids = element.GetMaterialIds(false);
                // Ids are joined with commas and no spaces, for example "123,456", in the same
                // invariant text format used for the materials_by_id keys. An empty set leaves any
                // existing entry untouched.
                if (ids != null && ids.Count > 0)
                    parameters["RUM_MaterialIds"] = string.Join(",", ids.Select(id => id.Value.ToString(CultureInfo.InvariantCulture)));
            }
            catch
            {
                // Metadata never stops the export.
            }
        }

        private static void RemoveEmptyParameterValues(Dictionary<string, string> parameters)
        {
            // ToList takes the keys first, because removing entries from a Dictionary while
            // enumerating it throws.
            foreach (string key in parameters.Where(kv => string.IsNullOrWhiteSpace(kv.Value)).Select(kv => kv.Key).ToList())
                parameters.Remove(key);
        }

        private static Dictionary<string, RumMaterialAppearance> TryExtractMaterialAppearances(Document doc)
        {
            var result = new Dictionary<string, RumMaterialAppearance>();
            // A failure keeps the materials already read and returns a partial map rather than
            // throwing.
            try
            {
                foreach (Material material in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>())
                {
                    Color c = material.Color;
                    // Colour channels become two-digit uppercase hex: red 255, green 128, blue 0
                    // gives "#FF8000". A null colour is stored as null.
                    result[material.Id.Value.ToString(CultureInfo.InvariantCulture)] = new RumMaterialAppearance
                    {
                        name = material.Name,
                        color = c != null ? $"#{c.Red:X2}{c.Green:X2}{c.Blue:X2}" : null,
                        transparency = material.Transparency,
                        shininess = material.Shininess,
                        smoothness = material.Smoothness
                    };
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>Project base point and survey point in feet, and the site's latitude and longitude in degrees.</summary>
        private static RumGeorefExportV1 BuildGeorefFromDocument(Document doc)
        {
            var georef = new RumGeorefExportV1 { source = "revit" };
            try
            {
                // If more than one point of a kind is returned, the last one read overwrites the
                // earlier values.
                foreach (BasePoint point in new FilteredElementCollector(doc).OfClass(typeof(BasePoint)).Cast<BasePoint>())
                {
                    XYZ p = point.Position;
                    if (p == null)
                        continue;
                    // Invariant culture keeps a dot as the decimal separator whatever the user's
                    // locale.
                    string x = p.X.ToString(CultureInfo.InvariantCulture), y = p.Y.ToString(CultureInfo.InvariantCulture), z = p.Z.ToString(CultureInfo.InvariantCulture);
                    // A shared base point is written as the survey point, and any other as the
                    // project base point.
                    if (point.IsShared)
                    {
                        (georef.survey_point_x, georef.survey_point_y, georef.survey_point_z) = (x, y, z);
                    }
                    else
                    {
                        (georef.base_point_x, georef.base_point_y, georef.base_point_z) = (x, y, z);
                    }
                }

                SiteLocation site = doc.SiteLocation;
                if (site != null)
                {
                    // SiteLocation angles are in radians and are converted to degrees here. π/4
                    // becomes 45.
                    georef.site_latitude_deg = (site.Latitude * 180 / Math.PI).ToString(CultureInfo.InvariantCulture);
                    georef.site_longitude_deg = (site.Longitude * 180 / Math.PI).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            return georef;
        }

        /// <summary>The Project Information parameters that the setup writes, keyed by their English names.</summary>
        private static void TryPopulateProjectInformationMetadata(Document doc, RumMetadataV1 meta)
        {
            // A missing document or project information returns without touching
            // meta.project_information.
            ProjectInfo info = doc?.ProjectInformation;
            if (info == null)
                return;
            // Parameters with blank values are dropped. ToDictionary needs the pair names to be
            // distinct, because a repeated name throws.
            meta.project_information = RumProjectSetupService.BuiltinProjectInformationPairs
                .Select(pair => (pair.Name, Value: RumProjectSetupService.ResolveProjectInformationParameter(info, pair.Bip, pair.Name)?.AsString()))
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Value))
                .ToDictionary(entry => entry.Name, entry => entry.Value);
        }

        private static void WriteJsonGzip<T>(string path, T value, JsonSerializerOptions options, CompressionLevel level)
        {
            // File.Create replaces any existing file. The inner using disposes the gzip stream
            // first, which writes the gzip trailer before the file is closed.
            using (var file = File.Create(path))
            using (var gzip = new GZipStream(file, level))
            {
                // The JSON is serialized straight into the compression stream, with no
                // intermediate string.
                JsonSerializer.Serialize(gzip, value, options);
            }
        }

        private static void TryDeleteFileQuiet(string path)
        {
            try
            {
                // A null or empty path or a missing file does nothing, and a failed delete is
                // swallowed.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }
}
