/*
 * Computes world-space extents of Revit geometry, writes an optional tab-separated progress trace,
 * and builds compact triangle meshes for family instances through a cache keyed by family type, so
 * repeated loadable-family instances share one triangulation. On a cache miss, the type's
 * prototype geometry is triangulated once in its own coordinates, a deep copy is stored, and each
 * instance gets a fresh copy moved by its total transform. Stored meshes are Y-up while Revit is
 * Z-up, so moving a mesh converts each triplet to Revit axes, applies the transform, and converts
 * back with rounding. The decimal fields feed both the cache keys and the mesh settings, so a
 * cached entry only matches the decimals it was built with.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel
{
    public partial class ExportToRUM : IExternalCommand
    {
        /// <summary>
        /// Walks a geometry tree and grows min/max to enclose it in the coordinates given by
        /// transform, returning true if at least one point was added. Solids add their transformed
        /// box corners, meshes add every vertex, and polylines and curve end points count only when
        /// includeCurveLikeGeometry is set. min and max may start as null; the first point seeds
        /// both.
        /// </summary>
        private static bool TryCollectBoundsFromGeometry(
            GeometryElement geometry,
            Transform transform,
            ref XYZ min,
            ref XYZ max,
            bool includeCurveLikeGeometry)
        {
            if (geometry == null)
            {
                return false;
            }

            bool any = false;
            foreach (GeometryObject obj in geometry)
            {
                if (obj is GeometryInstance instance)
                {
                    GeometryElement instanceGeom = instance.GetInstanceGeometry();
                    if (instanceGeom != null)
                    {
                        // Instance geometry already carries the instance placement, so the outer
                        // transform is passed through unchanged.
                        if (TryCollectBoundsFromGeometry(instanceGeom, transform, ref min, ref max, includeCurveLikeGeometry))
                        {
                            any = true;
                        }
                    }
                    else
                    {
                        GeometryElement symbolGeom = instance.GetSymbolGeometry();
                        if (symbolGeom != null)
                        {
                            // Symbol geometry is in family coordinates, so the instance placement
                            // is composed after the outer transform; with an outer translation of
                            // (10,0,0) and an instance translation of (0,5,0), the symbol origin
                            // lands at (10,5,0).
                            Transform nested = transform.Multiply(instance.Transform);
                            if (TryCollectBoundsFromGeometry(symbolGeom, nested, ref min, ref max, includeCurveLikeGeometry))
                            {
                                any = true;
                            }
                        }
                    }

                    continue;
                }

                // A solid with no faces matches none of the later checks either, so it adds
                // nothing.
                if (obj is Solid solid && solid.Faces.Size > 0)
                {
                    if (TryExtendBoundsFromSolid(solid, transform, ref min, ref max))
                    {
                        any = true;
                    }

                    continue;
                }

                if (obj is Mesh mesh && mesh.Vertices != null)
                {
                    int count = mesh.Vertices.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // Every vertex is transformed on its own, which gives exact extents rather
                        // than a transformed box.
                        ExtendBounds(transform.OfPoint(mesh.Vertices[i]), ref min, ref max);
                        any = true;
                    }

                    continue;
                }

                if (includeCurveLikeGeometry && obj is PolyLine polyLine)
                {
                    IList<XYZ> pts = polyLine.GetCoordinates();
                    if (pts == null)
                    {
                        continue;
                    }

                    foreach (XYZ p in pts)
                    {
                        ExtendBounds(transform.OfPoint(p), ref min, ref max);
                        any = true;
                    }

                    continue;
                }

                if (includeCurveLikeGeometry && obj is Curve curve)
                {
                    // Only the two end points are added, so the box spans the chord of a curved
                    // segment.
                    XYZ p0 = transform.OfPoint(curve.GetEndPoint(0));
                    XYZ p1 = transform.OfPoint(curve.GetEndPoint(1));
                    ExtendBounds(p0, ref min, ref max);
                    ExtendBounds(p1, ref min, ref max);
                    any = true;
                }
            }

            return any;
        }

        /// <summary>
        /// Uses the solid's own axis-aligned box and transforms all eight corners, so the result
        /// still encloses the solid after a rotation, though it may be looser. A null transform is
        /// treated as identity, and any exception returns false.
        /// </summary>
        private static bool TryExtendBoundsFromSolid(Solid solid, Transform transform, ref XYZ min, ref XYZ max)
        {
            if (solid == null || solid.Faces.Size == 0)
            {
                return false;
            }

            try
            {
                BoundingBoxXYZ bb = solid.GetBoundingBox();
                if (bb?.Min == null || bb?.Max == null)
                {
                    return false;
                }

                double minX = bb.Min.X, minY = bb.Min.Y, minZ = bb.Min.Z;
                double maxX = bb.Max.X, maxY = bb.Max.Y, maxZ = bb.Max.Z;
                // All eight combinations are needed because a rotation can move any corner to an
                // extreme.
                XYZ[] corners = new[]
                {
                    new XYZ(minX, minY, minZ), new XYZ(maxX, minY, minZ), new XYZ(minX, maxY, minZ), new XYZ(maxX, maxY, minZ),
                    new XYZ(minX, minY, maxZ), new XYZ(maxX, minY, maxZ), new XYZ(minX, maxY, maxZ), new XYZ(maxX, maxY, maxZ)
                };

                Transform tr = transform ?? Transform.Identity;
                for (int i = 0; i < corners.Length; i++)
                {
                    ExtendBounds(tr.OfPoint(corners[i]), ref min, ref max);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores a null point. If either bound is null, both become the point; otherwise min and
        /// max are updated per axis. Example: min (0,0,0), max (1,1,1) and point (2,-1,0.5) give
        /// min (0,-1,0) and max (2,1,1).
        /// </summary>
        private static void ExtendBounds(XYZ point, ref XYZ min, ref XYZ max)
        {
            if (point == null)
            {
                return;
            }

            if (min == null || max == null)
            {
                min = point;
                max = point;
                return;
            }

            min = new XYZ(Math.Min(min.X, point.X), Math.Min(min.Y, point.Y), Math.Min(min.Z, point.Z));
            max = new XYZ(Math.Max(max.X, point.X), Math.Max(max.Y, point.Y), Math.Max(max.Z, point.Z));
        }

        /// <summary>
        /// Counts model and detail group instances. Both stay 0 for a null document, and if the
        /// second query throws, detailGroups keeps 0 while modelGroups keeps its count.
        /// </summary>
        private static void TryGetRevitGroupInstanceCounts(Document doc, out int modelGroups, out int detailGroups)
        {
            modelGroups = 0;
            detailGroups = 0;
            if (doc == null)
            {
                return;
            }
            try
            {
                modelGroups = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_IOSModelGroups)
                    .WhereElementIsNotElementType()
                    .ToElementIds()
                    .Count;
                detailGroups = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_IOSDetailGroups)
                    .WhereElementIsNotElementType()
                    .ToElementIds()
                    .Count;
            }
            catch
            {
                // Diagnostic-only: never fail export if Groups category enumeration misbehaves.
            }
        }

        /// <summary>Optional tab-separated trace when env RUM_GEOMETRY_TRACE is set or RUM_GEOMETRY_TRACE.txt exists in the export folder; helps map hangs during mesh collection/triangulation.</summary>
        private static bool IsGeometryTraceFileEnabled(string exportDir)
        {
            string fromEnv = Environment.GetEnvironmentVariable("RUM_GEOMETRY_TRACE");
            if (!string.IsNullOrWhiteSpace(fromEnv))
            {
                // The "1" check trims whitespace first, but "true" and "yes" must match exactly
                // apart from case.
                if (string.Equals(fromEnv.Trim(), "1", StringComparison.Ordinal) ||
                    fromEnv.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                    fromEnv.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (string.IsNullOrWhiteSpace(exportDir))
            {
                return false;
            }

            // Only the file's existence matters; its contents are never read, and any IO error
            // counts as disabled.
            try
            {
                return File.Exists(Path.Combine(exportDir, "RUM_GEOMETRY_TRACE.txt"));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>One line per element geometry step when diagnostics are enabled.</summary>
        private static void AppendExportGeometryTrace(
            TextWriter writer,
            string phase,
            int current,
            int total,
            long elementId,
            string categoryLabel,
            string elementLabel,
            double? elapsedSeconds)
        {
            // Writes one tab-separated line: local timestamp, phase, current/total, element id,
            // category, element label, and optionally the elapsed time, such as "12/340" and
            // "1.25s". A null writer is ignored.
            if (writer == null)
            {
                return;
            }

            try
            {
                // Labels are flattened so embedded tabs or line breaks cannot shift the columns;
                // phase is written as given.
                string c = SanitizeExportTraceField(categoryLabel);
                string e = SanitizeExportTraceField(elementLabel);
                // The "O" format with the invariant culture gives a round-trip timestamp that does
                // not depend on the user's locale.
                writer.Write(DateTime.Now.ToString("O", CultureInfo.InvariantCulture));
                writer.Write('\t');
                writer.Write(phase);
                writer.Write('\t');
                writer.Write(current);
                writer.Write('/');
                writer.Write(total);
                writer.Write('\t');
                writer.Write(elementId);
                writer.Write('\t');
                writer.Write(c);
                writer.Write('\t');
                writer.Write(e);
                if (elapsedSeconds.HasValue)
                {
                    writer.Write('\t');
                    // The invariant F2 format always uses a dot, so 3.14159 becomes "3.14s"
                    // whatever the locale.
                    writer.Write(elapsedSeconds.Value.ToString("F2", CultureInfo.InvariantCulture));
                    writer.Write('s');
                }

                writer.WriteLine();
            }
            catch
            {
                /* never fail export for diagnostics */
            }
        }

        /// <summary>
        /// Maps each tab, CR and LF to a single space, so the length is unchanged; null or empty
        /// input gives an empty string.
        /// </summary>
        private static string SanitizeExportTraceField(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }

            return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Instances of loadable (not in-place) families can reuse cached symbol geometry.
        /// </summary>
        private static bool IsLoadableFamilyInstanceForSymbolCache(Document doc, FamilyInstance fi)
        {
            if (doc == null || fi == null)
            {
                return false;
            }

            // False when the type id does not resolve to a FamilySymbol or the family is null.
            if (!(doc.GetElement(fi.GetTypeId()) is FamilySymbol symbol))
            {
                return false;
            }

            Family family = symbol.Family;
            return family != null && !family.IsInPlace;
        }

        /// <summary>
        /// Instance <see cref="Element.get_Geometry"/> already applies transform for FamilyInstance; fetch symbol prototype geometry for cache.
        /// </summary>
        private static GeometryElement TryGetFamilySymbolGeometry(Document doc, FamilyInstance fi, Options options)
        {
            // Returns null for null inputs or a non-FamilySymbol type. Only exceptions matching
            // IsSpecificViewException are swallowed; any other exception reaches the caller.
            if (doc == null || fi == null || options == null)
            {
                return null;
            }

            try
            {
                if (doc.GetElement(fi.GetTypeId()) is FamilySymbol symbol)
                {
                    return symbol.get_Geometry(options);
                }
            }
            catch (Exception ex) when (IsSpecificViewException(ex))
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Copies the list contents so that later changes to meshes handed out elsewhere cannot
        /// reach cached entries. Null entries are dropped. A mesh with binary data and no vertices
        /// is copied as the string alone, while one with both keeps both. Normals stay null when
        /// the source has none.
        /// </summary>
        private static List<RumMesh> DeepCloneRumMeshes(IReadOnlyList<RumMesh> source)
        {
            if (source == null || source.Count == 0)
            {
                return new List<RumMesh>();
            }

            var list = new List<RumMesh>(source.Count);
            foreach (RumMesh m in source)
            {
                if (m == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(m.rumBinaryV1))
                {
                    if (m.vertices == null || m.vertices.Count == 0)
                    {
                        list.Add(new RumMesh { rumBinaryV1 = m.rumBinaryV1 });
                        continue;
                    }
                }

                var verts = m.vertices != null ? new List<float>(m.vertices) : new List<float>();
                var tris = m.indices != null ? new List<int>(m.indices) : new List<int>();
                var norms = m.normals != null ? new List<float>(m.normals) : null;
                list.Add(new RumMesh
                {
                    vertices = verts,
                    indices = tris,
                    normals = norms,
                    rumBinaryV1 = m.rumBinaryV1,
                });
            }

            return list;
        }

        /// <summary>RUM mesh coordinates (Y-up) to Revit model coordinates (Z-up).</summary>
        private static XYZ RumMeshTripletToRevitXyz(float rumX, float rumY, float rumZ)
        {
            return new XYZ(rumX, -rumZ, rumY);
        }

        /// <summary>
        /// Appends X, Z and -Y in that order, each rounded by QuantizeCoordinate to coordDecimals.
        /// </summary>
        private static void RevitXyzToRumMeshTriplet(XYZ p, List<float> dest, int coordDecimals)
        {
            dest.Add(QuantizeCoordinate((float)p.X, coordDecimals));
            dest.Add(QuantizeCoordinate((float)p.Z, coordDecimals));
            dest.Add(QuantizeCoordinate((float)(-p.Y), coordDecimals));
        }

        /// <summary>
        /// Returns new meshes moved by transform and leaves the source untouched. Meshes without
        /// usable plain vertices are decoded from their binary form, and meshes that still lack
        /// three floats or indices are skipped. The output is binary-encoded when encoding gives a
        /// non-empty string, otherwise plain lists. Null or empty input, or a null transform, gives
        /// an empty list.
        /// </summary>
        private static List<RumMesh> TransformRumMeshesClone(IReadOnlyList<RumMesh> source, Transform transform, int coordDecimals)
        {
            if (source == null || source.Count == 0 || transform == null)
            {
                return new List<RumMesh>();
            }

            var list = new List<RumMesh>(source.Count);
            foreach (RumMesh m in source)
            {
                if (m == null)
                {
                    continue;
                }

                List<float> verts = m.vertices;
                List<int> tris = m.indices;
                List<float> norms = m.normals;
                // Decoding happens only when plain vertices are missing or shorter than one
                // triplet and a binary string is present.
                if ((verts == null || verts.Count < 3)
                    && !string.IsNullOrEmpty(m.rumBinaryV1)
                    && !RumMeshBinaryV1.TryDecodeBase64(m.rumBinaryV1, out verts, out tris, out norms))
                {
                    continue;
                }

                if (verts == null || tris == null || verts.Count < 3)
                {
                    continue;
                }

                var transVerts = new List<float>(verts.Count);
                int n = verts.Count;
                // Only whole triplets are read, so one or two trailing floats are dropped.
                for (int i = 0; i + 2 < n; i += 3)
                {
                    XYZ pLocal = RumMeshTripletToRevitXyz(verts[i], verts[i + 1], verts[i + 2]);
                    XYZ pWorld = transform.OfPoint(pLocal);
                    RevitXyzToRumMeshTriplet(pWorld, transVerts, coordDecimals);
                }

                // Indices are copied unchanged because the order of vertices is preserved.
                var transTris = new List<int>(tris);
                List<float> transNorm;
                if (norms != null && norms.Count == n)
                {
                    transNorm = new List<float>(n);
                    for (int i = 0; i + 2 < n; i += 3)
                    {
                        XYZ nLocal = RumMeshTripletToRevitXyz(norms[i], norms[i + 1], norms[i + 2]);
                        // OfVector applies rotation and scale but not translation. Renormalizing
                        // restores unit length under scaling, and a length at or below 1e-12 is
                        // left as is to avoid dividing by zero.
                        XYZ nRev = transform.OfVector(nLocal);
                        double len = nRev.GetLength();
                        if (len > 1e-12)
                        {
                            nRev = nRev * (1.0 / len);
                        }

                        RevitXyzToRumMeshTriplet(nRev, transNorm, coordDecimals);
                    }
                }
                else
                {
                    // When normals are missing or do not match the vertices one to one, they are
                    // recomputed from the moved vertices and the indices.
                    transNorm = RumMeshBinaryV1.ComputeSmoothNormals(transVerts, transTris);
                }

                string rumBinaryOut = transNorm != null
                    ? RumMeshBinaryV1.EncodeBase64(transVerts, transTris, transNorm)
                    : null;
                if (!string.IsNullOrEmpty(rumBinaryOut))
                {
                    list.Add(new RumMesh
                    {
                        rumBinaryV1 = rumBinaryOut,
                    });
                }
                else
                {
                    list.Add(new RumMesh
                    {
                        vertices = transVerts,
                        indices = transTris,
                        normals = transNorm
                    });
                }
            }

            return list;
        }

        /// <summary>
        /// Gathers per-element triangulation settings. Topography (non-plumbing) uses the preset's
        /// level of detail; host-heavy ordinary elements use 0.48. Lightweight plumbing multiplies
        /// by 0.34 and 0.78 with a floor of 0.07, and light families multiply by 0.48 with a floor
        /// of 0.1. The caller's face and triangle caps are only ever lowered. Decimal places and an
        /// optional deadline follow the topography flags and the budget flag.
        /// </summary>
        private RumTypeGeom CreateRumTypeGeomForElementExport(
            bool plumbingFixture,
            bool lightFamilyMesh,
            RumExportOptions exportOptions,
            int maxFacesPerSolid,
            int maxTrianglesPerElement,
            bool isFloorLikeHost,
            bool isTopographyMesh = false,
            bool useHostHeavyLodMesh = false,
            bool useProcessGeoTimeBudget = false,
            bool isRevitTopographyElement = false)
        {
            bool plumbingLite = plumbingFixture && exportOptions != null && exportOptions.PlumbingLightweightMesh;
            var preset = exportOptions?.GeometryPreset ?? RumGeometryExportPreset.Balanced;
            bool isUrbanMeshBlock = isTopographyMesh && !isRevitTopographyElement;
            double faceLod = isTopographyMesh && !plumbingFixture
                ? GetTopographyFaceTriangulationLod(preset, _exportBalancedLargeModelSpeedMode)
                : 1.0;

            // Host-heavy detail excludes plumbing, light families and topography, so it never
            // stacks with the multipliers below.
            if (useHostHeavyLodMesh
                && !plumbingFixture
                && !lightFamilyMesh
                && !isTopographyMesh)
            {
                faceLod = HostHeavyFaceTriangulationLod;
            }
            int effMaxFaces = maxFacesPerSolid;
            int effMaxTris = maxTrianglesPerElement;
            // Here faceLod is always 1.0 on entry, because plumbing skips the topography detail
            // and the host-heavy case, so the result is 1.0 × 0.34 × 0.78 = 0.2652 and the 0.07
            // floor is not reached.
            if (plumbingLite)
            {
                double baseLod = 0.34;
                faceLod *= baseLod;
                faceLod *= 0.78;
                if (faceLod < 0.07)
                {
                    faceLod = 0.07;
                }

                // 55.68 rounds to 56 and stays 56 after the max with 40; 8800 stays 8800, so the
                // effective caps are at most 56 faces and 8800 triangles.
                int liteMaxFaces = (int)Math.Round(55.68);
                int liteMaxTris = (int)Math.Round(8800d);
                liteMaxFaces = Math.Max(liteMaxFaces, 40);
                liteMaxTris = Math.Max(liteMaxTris, 6000);
                effMaxFaces = Math.Min(effMaxFaces, liteMaxFaces);
                effMaxTris = Math.Min(effMaxTris, liteMaxTris);
            }
            else if (lightFamilyMesh)
            {
                // Heavy families can emit hundreds of thousands of triangles; cap to keep viewer and export time stable.
                double lightFamilyLod = HostHeavyFaceTriangulationLod;
                // On entry this is 1.0, or the topography detail when the element is also
                // topography, so it becomes 0.48 or 0.48 times that value, floored at 0.1.
                faceLod *= lightFamilyLod;
                if (faceLod < 0.1)
                {
                    faceLod = 0.1;
                }

                int lightMaxFaces = 4800;
                int lightMaxTris = 70000;
                effMaxFaces = Math.Min(effMaxFaces, lightMaxFaces);
                effMaxTris = Math.Min(effMaxTris, lightMaxTris);
            }

            bool simplifyPlacementBlocks = plumbingLite || lightFamilyMesh;
            // Revit topography and other topography meshes (called urban blocks here) use 2
            // coordinate decimals; normals use 0 for Revit topography, 1 for urban blocks, and the
            // instance fields otherwise.
            int geomCoord = isRevitTopographyElement || isUrbanMeshBlock ? 2 : _exportVertexCoordDecimals;
            int geomNormal = isRevitTopographyElement ? 0 : (isUrbanMeshBlock ? 1 : _exportVertexNormalDecimals);
            var geom = new RumTypeGeom
            {
                MaxTrianglesPerElement = effMaxTris,
                MaxFacesPerSolid = effMaxFaces,
                FaceTriangulationDetail = faceLod,
                VertexCoordinateDecimals = geomCoord,
                VertexNormalDecimals = geomNormal,
                PlumbingAggressiveTriangleSkip = simplifyPlacementBlocks,
                EmitRumBinaryV1 = true,
            };
            if (useProcessGeoTimeBudget)
            {
                // The deadline is stored as an absolute UTC tick count: 90000 ms for Revit
                // topography, 60000 ms for anything else.
                int budgetMs = isRevitTopographyElement
                    ? RevitTopographyProcessGeoTimeBudgetMs
                    : 60000;
                geom.GeometryDeadlineUtcTicks = DateTime.UtcNow.AddMilliseconds(budgetMs).Ticks;
            }

            return geom;
        }

        /// <summary>
        /// Memoizes ProbeLightingFamilySymbolCacheEligible per key. The mesh variant is fixed at 0,
        /// and preset and decimals are part of the key, so one type is probed again for each
        /// distinct preset or decimal setting. Null inputs or a negative type id give false.
        /// </summary>
        private bool IsLightingSymbolCacheEligible(
            Document doc,
            FamilyInstance referenceFi,
            RumExportOptions exportOptions,
            Dictionary<FamilySymbolMeshCacheKey, bool> eligibility,
            int linkSlot)
        {
            if (doc == null || referenceFi == null || exportOptions == null || eligibility == null)
            {
                return false;
            }

            int symbolTypeId = ElementIdCompat.GetValue(referenceFi.GetTypeId());
            if (symbolTypeId < 0)
            {
                return false;
            }

            var key = new FamilySymbolMeshCacheKey(linkSlot, symbolTypeId, exportOptions.GeometryPreset, _exportVertexCoordDecimals, _exportVertexNormalDecimals, 0);
            if (eligibility.TryGetValue(key, out bool cached))
            {
                return cached;
            }

            bool ok = ProbeLightingFamilySymbolCacheEligible(doc, referenceFi);
            // Both outcomes are stored, so a failing type is not probed again for the same key.
            eligibility[key] = ok;
            return ok;
        }

        /// <summary>
        /// Compares the extents of up to three lighting instances of the same type. Filtering by
        /// type happens inside the loop, so each probe walks the document's family instances until
        /// three usable diagonals are found. Fewer than two diagonals gives true, since there is
        /// nothing to compare.
        /// </summary>
        private static bool ProbeLightingFamilySymbolCacheEligible(Document doc, FamilyInstance referenceFi)
        {
            if (doc == null || referenceFi == null)
            {
                return false;
            }

            ElementId typeId = referenceFi.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                return false;
            }

            var diagonals = new List<double>(3);
            foreach (FamilyInstance fi in new FilteredElementCollector(doc)
                         .OfClass(typeof(FamilyInstance))
                         .Cast<FamilyInstance>())
            {
                if (fi.GetTypeId() != typeId)
                {
                    continue;
                }

                if (!IsLightingFixtureHostElement(fi))
                {
                    continue;
                }

                BoundingBoxXYZ bb = TryGetBoundingBox(fi, null);
                if (bb == null)
                {
                    continue;
                }

                double d = GetBoundingBoxDiagonal(bb);
                // Degenerate boxes (diagonal at most 1e-9) are skipped so they cannot become the
                // baseline.
                if (d > 1e-9)
                {
                    diagonals.Add(d);
                }

                if (diagonals.Count >= 3)
                {
                    break;
                }
            }

            if (diagonals.Count < 2)
            {
                return true;
            }

            double baseline = diagonals[0];
            for (int i = 1; i < diagonals.Count; i++)
            {
                // Relative difference from the first diagonal: a baseline of 2.0 with 2.1 gives
                // 0.05 and passes, while 2.2 gives 0.1, which exceeds 0.08 and rejects the type.
                if (Math.Abs(diagonals[i] - baseline) / Math.Max(baseline, 1e-6) > 0.08)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the length of the box diagonal, or 0 for a null box.
        /// </summary>
        private static double GetBoundingBoxDiagonal(BoundingBoxXYZ bb)
        {
            if (bb == null)
            {
                return 0;
            }

            return (bb.Max - bb.Min).GetLength();
        }

        /// <summary>
        /// Null means the cached path does not apply: null inputs, no symbol geometry, the
        /// placeholder check returning true, a negative type id, or no meshes after building. On a
        /// hit, the cached meshes are copied and moved by the instance's total transform. On a
        /// miss, the symbol is triangulated once in its own coordinates, a deep copy is cached, and
        /// the built meshes are moved for this instance, so callers never hold lists that live in
        /// the cache.
        /// </summary>
        private List<RumMesh> TryBuildMeshesFromLoadableFamilySymbolCache(
            Element e,
            Document doc,
            FamilyInstance fi,
            RumExportOptions exportOptions,
            Dictionary<FamilySymbolMeshCacheKey, List<RumMesh>> cache,
            Options resolveOpt,
            int maxFacesPerSolid,
            int maxTrianglesPerElement,
            int linkSlot = 0)
        {
            if (e == null || doc == null || fi == null || cache == null || resolveOpt == null)
            {
                return null;
            }

            GeometryElement symbolGeom = TryGetFamilySymbolGeometry(doc, fi, resolveOpt);
            if (symbolGeom == null)
            {
                return null;
            }

            if (ShouldUsePlaceholderToAvoidTriangulationHang(doc, e, symbolGeom, exportOptions.GeometryPreset))
            {
                return null;
            }

            int symbolTypeId = ElementIdCompat.GetValue(fi.GetTypeId());
            if (symbolTypeId < 0)
            {
                return null;
            }

            // Variant 0 is other elements, 1 a plumbing fixture, 2 a lightweight plumbing fixture,
            // and 3 MEP equipment, so meshes built with different settings never share an entry.
            // The plumbing check wins when both apply.
            byte plumbingVar = 0;
            if (IsPlumbingFixtureElement(e))
            {
                plumbingVar = (byte)(exportOptions.PlumbingLightweightMesh ? 2 : 1);
            }
            else if (IsMechanicalElectricalPlumbingEquipmentElement(e))
            {
                plumbingVar = 3;
            }

            var key = new FamilySymbolMeshCacheKey(linkSlot, symbolTypeId, exportOptions.GeometryPreset, _exportVertexCoordDecimals, _exportVertexNormalDecimals, plumbingVar);
            if (cache.TryGetValue(key, out List<RumMesh> cached))
            {
                // GetTotalTransform takes the symbol-space mesh to model coordinates for this
                // particular instance.
                return TransformRumMeshesClone(cached, fi.GetTotalTransform(), _exportVertexCoordDecimals);
            }

            bool plumbingFixture = IsPlumbingFixtureElement(e);
            bool lightFamilyMesh = IsMechanicalElectricalPlumbingEquipmentElement(e) || IsElectricalFixtureLightMeshElement(e) || IsLightingFixtureHostElement(e);
            bool isTopography = IsTopographyElement(e);
            // No host-heavy detail and no time budget are used here, so the cached mesh does not
            // depend on per-instance conditions. The topography flag is passed as both the
            // topography mesh and the Revit topography element.
            var symbolTypeGeom = CreateRumTypeGeomForElementExport(
                plumbingFixture,
                lightFamilyMesh,
                exportOptions,
                maxFacesPerSolid,
                maxTrianglesPerElement,
                isFloorLikeHost: false,
                isTopographyMesh: isTopography,
                useHostHeavyLodMesh: false,
                useProcessGeoTimeBudget: false,
                isRevitTopographyElement: isTopography);
            bool isPlanting = IsPlantingElement(e);
            // The identity transform keeps the result in symbol coordinates, so one mesh can be
            // placed for every instance.
            ProcessGeo(doc, symbolGeom, symbolTypeGeom, Transform.Identity, isTopography, isPlanting, (plumbingFixture && exportOptions.PlumbingLightweightMesh) || lightFamilyMesh, e);
            var meshes = FilterFamilyDecorativeLineMeshes(e, symbolTypeGeom.BuildMeshes());
            if (meshes == null || meshes.Count == 0)
            {
                return null;
            }

            // The cache keeps its own copy, so later use of meshes cannot change the stored entry.
            cache[key] = DeepCloneRumMeshes(meshes);
            return TransformRumMeshesClone(meshes, fi.GetTotalTransform(), _exportVertexCoordDecimals);
        }

        /// <summary>
        /// Default rounding for vertex coordinates; it is part of every cache key.
        /// </summary>
        private int _exportVertexCoordDecimals = 3;

        /// <summary>
        /// Default rounding for normals; it is also part of every cache key.
        /// </summary>
        private int _exportVertexNormalDecimals = 1;

        /// <summary>
        /// Equality over all six fields. The link slot keeps equal type ids from different slots in
        /// separate entries, and preset, decimals and variant keep meshes built with different
        /// settings apart.
        /// </summary>
        private readonly struct FamilySymbolMeshCacheKey : IEquatable<FamilySymbolMeshCacheKey>
        {
            public FamilySymbolMeshCacheKey(int linkSlot, int symbolTypeId, RumGeometryExportPreset preset, int coordDecimals, int normalDecimals, byte plumbingMeshVariant)
            {
                LinkSlot = linkSlot;
                SymbolTypeId = symbolTypeId;
                Preset = preset;
                CoordDecimals = coordDecimals;
                NormalDecimals = normalDecimals;
                PlumbingMeshVariant = plumbingMeshVariant;
            }

            public int LinkSlot { get; }

            public int SymbolTypeId { get; }

            public RumGeometryExportPreset Preset { get; }

            public int CoordDecimals { get; }

            public int NormalDecimals { get; }

            public byte PlumbingMeshVariant { get; }

            public bool Equals(FamilySymbolMeshCacheKey other)
            {
                return LinkSlot == other.LinkSlot &&
                       SymbolTypeId == other.SymbolTypeId &&
                       Preset == other.Preset &&
                       CoordDecimals == other.CoordDecimals &&
                       NormalDecimals == other.NormalDecimals &&
                       PlumbingMeshVariant == other.PlumbingMeshVariant;
            }

            public override bool Equals(object obj)
            {
                return obj is FamilySymbolMeshCacheKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Hashes the same six fields that Equals compares, with the preset cast to int.
                return HashCode.Combine(LinkSlot, SymbolTypeId, (int)Preset, CoordDecimals, NormalDecimals, PlumbingMeshVariant);
            }
        }

        private static readonly string[] BoundingBoxHostIdentityParamNames =
        {
            "Mark",
            "Comments",
            "Workset",
            "Family and Type",
            "Family",
            "Type",
        };

        private static readonly string[] BoundingBoxHostRumParamNames =
        {
            "RUM_SourceFile",
            "RUM_Level",
            "RUM_ProjectCode",
            "RUM_ProjectTypology",
            "RUM_Publish",
            "RUM_WBS",
            "RUM_System",
            "RUM_Discipline",
            "RUM_SequenceID",
            "RUM_ConstructionPhase",
            "RUM_Status",
            "RUM_ActivityDuration",
            "RUM_ConstraintStatus",
            "RUM_CostCode",
        };

        /// <summary>Single &quot;Opening&quot; / &quot;Openings&quot; token — not Openfloor / House_Openings.</summary>
        private static readonly Regex ExportVoidOpeningWordRegex =
            new Regex(@"\bopenings?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches any listed word as a substring without word boundaries, ignoring case, so "wall"
        /// also matches inside "drywall". "vac[ií]o" accepts the word with or without the accent.
        /// </summary>
        private static readonly Regex ExportVoidOpeningContextRegex =
            new Regex(
                @"(rectangular|straight|arc|wall|muro|floor|piso|slab|losa|roof|techo|ceiling|plaf|shaft|eje|toposolid|column|structural|mass|dormer|analytical|gbxml|ifc|hueco|vac[ií]o|void|penetration|cutout|recess|subtract|notch|apertura)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Pairs an element with its document, its transform into the host, a source label, a link
        /// slot and a federated id. A null link transform becomes identity and a null label becomes
        /// empty, so readers need no null checks for those two.
        /// </summary>
        private sealed class ExportGeometryWorkItem
        {
            public ExportGeometryWorkItem(Element element, Document document, Transform linkToHost, string sourceFileLabel, int linkSlot, long federatedElementId)
            {
                Element = element;
                Document = document;
                LinkToHost = linkToHost ?? Transform.Identity;
                SourceFileLabel = sourceFileLabel ?? string.Empty;
                LinkSlot = linkSlot;
                FederatedElementId = federatedElementId;
            }

            public Element Element { get; }

            public Document Document { get; }

            public Transform LinkToHost { get; }

            public string SourceFileLabel { get; }

            public int LinkSlot { get; }

            public long FederatedElementId { get; }
        }
    }
}
