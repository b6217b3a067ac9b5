using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using BeldeVel.Models;

namespace BeldeVel
{
    public partial class ExportToRUM : IExternalCommand
    {
        /// <summary>
        /// Returns true only for curtain walls and walls whose estimated solid face count is over
        /// the preset's limit; elements that need real host, full family or full topography
        /// geometry always return false. Example: a wall with 45 faces passes under the default
        /// limit of 50 but is replaced under Fast, whose limit is 36.
        /// </summary>
        private static bool ShouldUsePlaceholderToAvoidTriangulationHang(
            Document doc,
            Element element,
            GeometryElement geo,
            RumGeometryExportPreset preset)
        {
            if (doc == null || element == null || geo == null)
                return false;
            if (RequiresRealHostGeometry(element) || RequiresFullDetailFamilyGeometry(element) || RequiresFullTopographyGeometry(element))
                return false;
            // A count of zero or below gives nothing to judge, so the element keeps its real
            // geometry.
            int faceCount = EstimateGeometrySolidFaceCount(geo);
            if (faceCount <= 0)
                return false;

            // The curtain wall test runs before the Wall type test, so an element that passes it
            // gets the curtain wall limits even if it is also a Wall.
            if (IsCurtainWallElement(doc, element))
            {
                // Any preset other than Fast or Fine uses the middle limit of 85.
                int maxFaces = preset switch
                {
                    RumGeometryExportPreset.Fast => 60,
                    RumGeometryExportPreset.Fine => 320,
                    _ => 85
                };
                return faceCount > maxFaces;
            }

            if (element is Wall)
            {
                int maxFaces = preset switch
                {
                    RumGeometryExportPreset.Fast => 36,
                    RumGeometryExportPreset.Fine => 400,
                    _ => 50
                };
                return faceCount > maxFaces;
            }

            if (IsPlumbingFixtureElement(element))
            {
                return false;
            }

            return false;
        }

        private void ProcessGeo(Document doc, GeometryElement geo, RumTypeGeom data, Transform transform, bool simplifyForTopography, bool simplifyForPlanting, bool simplifyForPlumbing, Element geometryHostElement)
        {
            // Each call through this overload gets a fresh vertex map, so vertex merging spans
            // only one geometry walk.
            ProcessGeo(doc, geo, data, new Dictionary<string, int>(), transform, simplifyForTopography, simplifyForPlanting, simplifyForPlumbing, geometryHostElement);
        }

        /// <summary>
        /// Teselado de cada cara para export; con <see cref="RumTypeGeom.FaceTriangulationDetail"/> &lt; 1
        /// usa un nivel de detalle explícito más grueso en <c>Face.Triangulate</c>.
        /// </summary>
        private static Mesh TriangulateFaceForExport(RumTypeGeom data, Face f)
        {
            if (f == null)
                return null;
            // A null accumulator counts as full detail (1.0).
            double detail = data?.FaceTriangulationDetail ?? 1.0;
            // Values at or above 0.999 use the parameterless overload; lower values are clamped to
            // 0..1, so 0.5 gives Triangulate(0.5) and -0.2 gives Triangulate(0).
            if (detail >= 0.999)
                return f.Triangulate();
            return f.Triangulate(Math.Clamp(detail, 0d, 1d));
        }

        /// <summary>
        /// Any <see cref="ArgumentException"/> or tessellation bug would otherwise abort the entire walk
        /// and lose every solid face processed for the element.
        /// </summary>
        private static Mesh SafeTriangulateFaceForExport(RumTypeGeom data, Face f)
        {
            try
            {
                return TriangulateFaceForExport(data, f);
            }
            catch (Exception ex)
            {
                // Only the failing face is dropped; the caller sees null and moves to the next
                // face.
                Trace.WriteLine("[RUM][Export] Triangulate omitida: " + (ex?.Message ?? string.Empty));
                return null;
            }
        }

        /// <summary>
        /// Sets both flags when the current UTC time has reached the deadline; the triangle cap
        /// sets only AbortGeometry, so AbortedDueToTimeBudget tells a time abort apart from a cap
        /// abort. No deadline means no limit.
        /// </summary>
        private static void CheckGeometryTimeBudget(RumTypeGeom data)
        {
            if (data == null || !data.GeometryDeadlineUtcTicks.HasValue)
                return;
            if (DateTime.UtcNow.Ticks < data.GeometryDeadlineUtcTicks.Value)
                return;
            data.AbortedDueToTimeBudget = true;
            data.AbortGeometry = true;
        }

        /// <summary>
        /// The recursive walk behind both overloads; nested instance geometry re-enters here with
        /// the same accumulator and vertex map, so caps, dedup and abort state carry across every
        /// level.
        /// </summary>
        private void ProcessGeo(Document doc, GeometryElement geo, RumTypeGeom data, Dictionary<string, int> vertexMap, Transform transform, bool simplifyForTopography, bool simplifyForPlanting, bool simplifyForPlumbing, Element geometryHostElement)
        {
            if (data == null || geo == null)
                return;

            CheckGeometryTimeBudget(data);
            if (data.AbortGeometry)
                return;

            // Triangles are counted as indices divided by three; with a cap of 1000 and 3000
            // indices already stored, the walk stops before looking at any object.
            if (data.MaxTrianglesPerElement > 0 && (data.indices.Count / 3) >= data.MaxTrianglesPerElement)
            {
                data.AbortGeometry = true;
                return;
            }

            // A null transform is treated as identity, so callers may pass null for world-space
            // geometry.
            Transform effectiveTransform = transform ?? Transform.Identity;

            foreach (GeometryObject obj in geo)
            {
                if (data.AbortGeometry)
                    return;
                // Objects filtered by ShouldSkipGeometryObject are dropped before any type test.
                if (ShouldSkipGeometryObject(doc, obj, geometryHostElement))
                    continue;

                // Points, curves and polylines have no area and would yield no triangles.
                if (obj is Autodesk.Revit.DB.Point || obj is Autodesk.Revit.DB.Curve || obj is Autodesk.Revit.DB.PolyLine)
                    continue;

                if (obj is Solid solid)
                {
                    if (solid.Faces == null || solid.Faces.Size == 0)
                        continue;

                    // Near-zero-volume solids are skipped, except for topography hosts, whose
                    // solids are kept whatever their volume.
                    if (!IsTopographyElement(geometryHostElement) && solid.Volume <= 1e-9)
                        continue;

                    // A cap of zero or less means no face limit; facesProcessed also counts faces
                    // whose triangulation later fails.
                    int faceCap = data.MaxFacesPerSolid;
                    int facesProcessed = 0;
                    foreach (Face f in solid.Faces)
                    {
                        if (data.AbortGeometry)
                            return;
                        if (faceCap > 0 && facesProcessed >= faceCap)
                            break;
                        facesProcessed++;
                        // Reaching the triangle cap here only ends this solid's faces without
                        // setting AbortGeometry; later objects are still visited, but
                        // AppendMeshGeometry returns at its own cap check.
                        if (data.MaxTrianglesPerElement > 0 && (data.indices.Count / 3) >= data.MaxTrianglesPerElement)
                            break;
                        // A null result means triangulation failed or the face was null, and the
                        // face is skipped.
                        Mesh faceMesh = SafeTriangulateFaceForExport(data, f);
                        if (faceMesh == null)
                            continue;
                        AppendMeshGeometry(data, vertexMap, effectiveTransform, faceMesh, simplifyForTopography, simplifyForPlanting, simplifyForPlumbing);
                    }
                    continue;
                }

                if (obj is Mesh mesh)
                {
                    // Meshes can be large, so the deadline is checked again before each one.
                    CheckGeometryTimeBudget(data);
                    if (data.AbortGeometry)
                        return;
                    // Ribbon-thin meshes are dropped unless the host is on the thin-solid
                    // whitelist and is not a family-embedded line host.
                    if (IsRibbonThinMesh(mesh, effectiveTransform, geometryHostElement))
                    {
                        if (!IsFamilyEmbeddedLineGeometryHost(geometryHostElement) && IsThinSolidExportWhitelist(geometryHostElement))
                            AppendMeshGeometry(data, vertexMap, effectiveTransform, mesh, simplifyForTopography, simplifyForPlanting, simplifyForPlumbing);
                        continue;
                    }
                    AppendMeshGeometry(data, vertexMap, effectiveTransform, mesh, simplifyForTopography, simplifyForPlanting, simplifyForPlumbing);
                    continue;
                }

                if (obj is GeometryInstance instance)
                {
                    // The composed transform is used only for the symbol geometry branch below.
                    Transform instanceTransform = effectiveTransform.Multiply(instance.Transform);

                    GeometryElement instanceGeom = instance.GetInstanceGeometry();
                    if (instanceGeom != null)
                    {
                        // Instance geometry already includes inherited transforms; keep parent-only transform.
                        ProcessGeo(
                            doc,
                            instanceGeom,
                            data,
                            vertexMap,
                            effectiveTransform,
                            simplifyForTopography,
                            simplifyForPlanting,
                            simplifyForPlumbing,
                            geometryHostElement
                        );
                        continue;
                    }

                    // Reached only when instance geometry is null; symbol geometry is in the
                    // family's own coordinates, so the parent transform combined with the instance
                    // transform is applied.
                    GeometryElement symbolGeom = instance.GetSymbolGeometry();
                    if (symbolGeom != null)
                    {
                        ProcessGeo(
                            doc,
                            symbolGeom,
                            data,
                            vertexMap,
                            instanceTransform,
                            simplifyForTopography,
                            simplifyForPlanting,
                            simplifyForPlumbing,
                            geometryHostElement
                        );
                    }
                }
            }
        }

        /// <summary>
        /// Appends one mesh's triangles as transformed, rounded and deduplicated vertices, and
        /// stops at the triangle cap, the deadline or AbortGeometry.
        /// </summary>
        private static void AppendMeshGeometry(
            RumTypeGeom data,
            Dictionary<string, int> vertexMap,
            Transform transform,
            Mesh mesh,
            bool simplifyForTopography,
            bool simplifyForPlanting,
            bool simplifyForPlumbing)
        {
            if (data == null || vertexMap == null || mesh == null || mesh.NumTriangles == 0)
                return;

            CheckGeometryTimeBudget(data);
            if (data.AbortGeometry)
                return;

            // The loop range is clipped to the remaining capacity: with a cap of 500, 480
            // triangles stored and a 100-triangle mesh, only indices 0..19 are visited.
            int triCount = mesh.NumTriangles;
            if (data.MaxTrianglesPerElement > 0)
            {
                int currentTriangles = data.indices.Count / 3;
                if (currentTriangles >= data.MaxTrianglesPerElement)
                    return;

                int remaining = data.MaxTrianglesPerElement - currentTriangles;
                triCount = Math.Min(triCount, remaining);
            }

            // A stride above 1 samples every Nth source triangle; stride 3 visits triangles 0, 3,
            // 6 and so on within the clipped range.
            int localStride = data?.TopographySourceTriangleStride ?? 1;
            if (localStride <= 1)
                localStride = 1;

            Transform effectiveTransform = transform ?? Transform.Identity;

            for (int t = 0; t < triCount; t += localStride)
            {
                // The bit test is zero at t = 0, 2048, 4096 and so on; with a stride above 1 only
                // the visited t values are tested.
                if ((t & MaxFederatedLinkSlots) == 0)
                {
                    CheckGeometryTimeBudget(data);
                    if (data.AbortGeometry)
                        return;
                }

                MeshTriangle tri = mesh.get_Triangle(t);

                XYZ p1 = effectiveTransform.OfPoint(mesh.Vertices[(int)tri.get_Index(0)]);
                XYZ p2 = effectiveTransform.OfPoint(mesh.Vertices[(int)tri.get_Index(1)]);
                XYZ p3 = effectiveTransform.OfPoint(mesh.Vertices[(int)tri.get_Index(2)]);

                // The skip decision receives the mesh's total triangle count and the current
                // index, so it can thin triangles by position in the list.
                if (ShouldSkipTriangle(
                    simplifyForTopography,
                    simplifyForPlanting,
                    simplifyForPlumbing,
                    data?.PlumbingAggressiveTriangleSkip ?? false,
                    mesh.NumTriangles,
                    t
                ))
                    continue;
            {
                int index1;
                int index2;
                int index3;

                // The topography path rounds coordinates to 2 decimals by default and omits
                // normals when VertexNormalDecimals is zero or below, so vertices are keyed only
                // by rounded position.
                if (simplifyForTopography)
                {
                    int coordDec = data.VertexCoordinateDecimals > 0 ? data.VertexCoordinateDecimals : 2;
                    int normDec = data.VertexNormalDecimals;
                    if (normDec <= 0)
                    {
                        index1 = GetOrAddVertex(data, vertexMap, p1, null, coordDec, 0);
                        index2 = GetOrAddVertex(data, vertexMap, p2, null, coordDec, 0);
                        index3 = GetOrAddVertex(data, vertexMap, p3, null, coordDec, 0);
                    }
                    else
                    {
                        // One flat normal per triangle is passed for all three corners.
                        XYZ triNormal = ComputeFaceNormal(p1, p2, p3);
                        index1 = GetOrAddVertex(data, vertexMap, p1, triNormal, coordDec, normDec);
                        index2 = GetOrAddVertex(data, vertexMap, p2, triNormal, coordDec, normDec);
                        index3 = GetOrAddVertex(data, vertexMap, p3, triNormal, coordDec, normDec);
                    }
                }
                else
                {
                    // Other geometry defaults to 3 coordinate decimals; a negative normal setting
                    // becomes 1, while 0 is passed on unchanged.
                    int coordDec = data.VertexCoordinateDecimals > 0 ? data.VertexCoordinateDecimals : 3;
                    int normDec = data.VertexNormalDecimals >= 0 ? data.VertexNormalDecimals : 1;
                    XYZ triNormal = ComputeFaceNormal(p1, p2, p3);
                    index1 = GetOrAddVertex(data, vertexMap, p1, triNormal, coordDec, normDec);
                    index2 = GetOrAddVertex(data, vertexMap, p2, triNormal, coordDec, normDec);
                    index3 = GetOrAddVertex(data, vertexMap, p3, triNormal, coordDec, normDec);
                }

                // Rounding can merge corners: with 3 decimals, two points 0.0004 apart can map to
                // the same vertex, and the collapsed triangle is dropped.
                if (index1 == index2 || index2 == index3 || index1 == index3)
                    continue;

                data.indices.Add(index1);
                data.indices.Add(index2);
                data.indices.Add(index3);
            }
            }
        }

        private List<RumMesh> BuildSimplePlantingMeshes(Element element)
        {
            List<RumMesh> meshes = new List<RumMesh>();
            if (element == null)
                return meshes;

            XYZ localPoint = null;
            if (element.Location is LocationPoint point && point.Point != null)
                localPoint = point.Point;

            double width = 0;
            double depth = 0;
            // Without a usable bounding box the shape falls back to a 14-unit tall default.
            double height = 14;
            double minZ = localPoint?.Z ?? 0;

            BoundingBoxXYZ box = TryGetBoundingBox(element, null);
            if (box?.Min != null && box?.Max != null)
            {
                width = Math.Abs(box.Max.X - box.Min.X);
                depth = Math.Abs(box.Max.Y - box.Min.Y);
                height = Math.Abs(box.Max.Z - box.Min.Z);
                // With no location point, the bottom centre of the bounding box is used as the
                // base.
                localPoint ??= new XYZ(
                    (box.Min.X + box.Max.X) * 0.5,
                    (box.Min.Y + box.Max.Y) * 0.5,
                    box.Min.Z);
                minZ = localPoint.Z;
            }

            // Neither a location point nor a bounding box gives no mesh.
            if (localPoint == null)
                return meshes;

            // Solo usar el bounding box si el AABB es acotado (no gigante). Si no, usar dimensiones por defecto.
            bool boundsUsable = width > 0.05
                && depth > 0.05
                && height > 0.05
                && width <= 22
                && depth <= 22
                && height <= 28;

            // If the location point sits too far from the box centre, the box is ignored. Example:
            // width 10 and depth 8 give a footprint of 8 × 0.75 threshold... the larger side 10
            // gives a limit of 7.5, so an offset of 9 switches to defaults.
            if (box?.Min != null && box?.Max != null && localPoint != null)
            {
                double centerX = (box.Min.X + box.Max.X) * 0.5;
                double centerY = (box.Min.Y + box.Max.Y) * 0.5;
                double offset = Math.Sqrt(Math.Pow(localPoint.X - centerX, 2) + Math.Pow(localPoint.Y - centerY, 2));
                double footprint = Math.Max(width, depth);
                if (footprint > 1e-3 && offset > footprint * TopographyFaceTriangulationLodFine)
                    boundsUsable = false;
            }

            double footW;
            double canopyH;
            if (boundsUsable)
            {
                // Usable bounds are still clamped: footprint at most 22, canopy height between 5
                // and 28.
                footW = Math.Min(Math.Max(width, depth), 22);
                canopyH = Math.Min(Math.Max(height, 5), 28);
            }
            else
            {
                footW = 12;
                canopyH = 14;
            }

            // With canopyH 14 and footW 12: trunk height 5.88 (42%, within 1.5 and 13), trunk
            // half-width 0.72, canopy radius 3.84.
            double trunkH = Math.Max(canopyH * 0.42, 1.5);
            trunkH = Math.Min(trunkH, canopyH - 1.0);
            double trunkHalf = Math.Max(footW * 0.06, 0.35);
            trunkHalf = Math.Min(trunkHalf, 1.2);
            double canopyRadius = Math.Max(footW * 0.32, 2.5);
            canopyRadius = Math.Min(canopyRadius, 9.9);

            var data = new RumTypeGeom();
            ApplyExportVertexPrecision(data);

            XYZ trunkCenter = new XYZ(localPoint.X, localPoint.Y, minZ + trunkH * 0.5);
            AddBoxMesh(data, trunkCenter, trunkHalf * 2, trunkHalf * 2, trunkH);

            // Continuing that example with minZ 0: centre 5.88 + 2.112 = 7.992, below the limit 14
            // - 0.96 = 13.04, so it is kept.
            double canopyCenterZ = minZ + trunkH + canopyRadius * 0.55;
            canopyCenterZ = Math.Min(canopyCenterZ, minZ + canopyH - canopyRadius * 0.25);
            XYZ canopyCenter = new XYZ(localPoint.X, localPoint.Y, canopyCenterZ);
            AddOctahedronMesh(data, canopyCenter, canopyRadius, canopyRadius, canopyRadius * 1.05);

            return data.BuildMeshes();
        }

        /// <summary>
        /// Builds a single octahedron covering the bounding box, or a small one at the location
        /// point, and returns an empty list if neither exists.
        /// </summary>
        private List<RumMesh> BuildSimpleGenericModelFallbackMeshes(Element element)
        {
            List<RumMesh> meshes = new List<RumMesh>();
            if (element == null)
                return meshes;

            // Esta malla simple se usa solo cuando la geometría real no exporta.
            // Debe representar aproximadamente el elemento y no una estructura vertical alta por categoría.
            var data = new RumTypeGeom();
            ApplyExportVertexPrecision(data);
            var box = TryGetBoundingBox(element, null);
            if (box?.Min != null && box?.Max != null)
            {
                double width = Math.Abs(box.Max.X - box.Min.X);
                double depth = Math.Abs(box.Max.Y - box.Min.Y);
                double height = Math.Abs(box.Max.Z - box.Min.Z);

                if (width > 1e-6 && depth > 1e-6 && height > 1e-6)
                {
                    XYZ center = (box.Min + box.Max) * 0.5;
                    // The radius is half the largest extent, at least 0.15; a 2 by 1 by 4 box
                    // gives radius 2 centred on the box.
                    double radius = Math.Max(Math.Max(width, depth), height) * 0.5;
                    radius = Math.Max(radius, 0.15);
                    AddOctahedronMesh(data, center, radius, radius, radius);
                    return data.BuildMeshes();
                }
            }

            // Reached when the box is missing or flat in any axis; a fixed 0.5 octahedron marks
            // the point.
            if (element.Location is LocationPoint p && p.Point != null)
            {
                AddOctahedronMesh(data, p.Point, 0.5, 0.5, 0.5);
                return data.BuildMeshes();
            }

            return meshes;
        }

        /// <summary>
        /// Returns true only when none of the exclusions match, so any element that needs real
        /// geometry, is an opening, void, shaft, line, 2D, OBJ-based or property line never gets a
        /// placeholder.
        /// </summary>
        private bool ShouldUsePlaceholderFallback(Element element)
        {
            if (element == null)
                return false;

            // No cortar por volumen/watertightness los grupos que deben exportarse aunque no sean "solid" puros
            if (RequiresRealHostGeometry(element) || RequiresFullDetailFamilyGeometry(element) || RequiresFullTopographyGeometry(element))
                return false;

            if (IsOpeningVoidOrShaftElement(element))
                return false;

            if (IsAnyLineElement(element))
                return false;

            // Family.rfa embebido que además es sistema de muebles debe seguir intentando malla real.
            if (IsFamilyEmbeddedLineGeometryHost(element) && !IsFurnitureSystemsElement(element))
                return false;

            if (element is Opening)
                return false;

            if (IsTwoDimensionalElement(element))
                return false;

            if (IsObjImportInstance(element) || IsObjBasedFamilyElement(element))
                return false;

            if (IsPropertyLineCategoryByName(element.Category?.Name ?? string.Empty))
                return false;

            return true;
        }

        /// <summary>
        /// Tries the MEP fallbacks in order and returns the first non-empty result; openings,
        /// voids, shafts and lines get no mesh at all.
        /// </summary>
        private List<RumMesh> BuildFallbackMeshes(Element element)
        {
            if (element == null)
                return new List<RumMesh>();
            if (IsOpeningVoidOrShaftElement(element))
                return new List<RumMesh>();
            if (IsAnyLineElement(element))
                return new List<RumMesh>();

            List<RumMesh> mepCurveMeshes = BuildMepCurveConnectorFallbackMeshes(element);
            if (mepCurveMeshes.Count > 0)
                return mepCurveMeshes;

            List<RumMesh> connectorMeshes = BuildMepFittingConnectorFallbackMeshes(element);
            if (connectorMeshes.Count > 0)
                return connectorMeshes;

            return BuildPlaceholderMeshes(element);
        }

        /// <summary>
        /// For MEP curves with two or more connectors, joins neighbouring connectors, ordered along
        /// the curve, with cylinders; otherwise it follows the location curve.
        /// </summary>
        private List<RumMesh> BuildMepCurveConnectorFallbackMeshes(Element element)
        {
            var meshes = new List<RumMesh>();
            if (!(element is MEPCurve mepCurve))
                return meshes;

            List<Connector> connectors = GetElementConnectors(element);
            if (connectors.Count >= 2)
            {
                List<Connector> ordered = OrderMepCurveConnectorsAlongLocation(mepCurve, connectors);
                if (ordered != null && ordered.Count >= 2)
                {
                    var cylinderData = new RumTypeGeom();
                    ApplyExportVertexPrecision(cylinderData);

                    // One cylinder per consecutive pair, using the larger of the two connector
                    // radii with a 0.02 floor and 14 passed as the final argument.
                    for (int i = 0; i + 1 < ordered.Count; i++)
                    {
                        Connector left = ordered[i];
                        Connector right = ordered[i + 1];
                        if (left?.Origin == null || right?.Origin == null)
                            continue;

                        double radius = Math.Max(GetConnectorFallbackRadius(left), GetConnectorFallbackRadius(right));
                        AddCylinderMesh(cylinderData, left.Origin, right.Origin, Math.Max(radius, 0.02), 14);
                    }

                    if (cylinderData.indices != null && cylinderData.indices.Count > 0)
                        return cylinderData.BuildMeshes();
                }
            }

            // Also reached when every pair was skipped for null origins and no indices were added.
            return BuildMepCurveMeshesAlongLocationCurve(mepCurve);
        }

        private List<RumMesh> BuildMepCurveMeshesAlongLocationCurve(MEPCurve mep)
        {
            var meshes = new List<RumMesh>();
            if (!(mep?.Location is LocationCurve curveLocation) || curveLocation.Curve == null)
                return meshes;

            Curve curve = curveLocation.Curve;
            double radius = GetMepCurveFallbackRadiusFeet(mep);
            var data = new RumTypeGeom();
            ApplyExportVertexPrecision(data);

            double length;
            try
            {
                length = curve.Length;
            }
            catch
            {
                // When reading Length throws, the straight distance between the end points is used
                // instead.
                length = curve.GetEndPoint(0).DistanceTo(curve.GetEndPoint(1));
            }

            // Zero-length curves give no mesh.
            if (length < 1e-6)
                return meshes;

            // Polyline approximation: several short cylinders follow tapered / curved pipe better than one end-to-end chord.
            int segments = Math.Max(2, (int)Math.Ceiling(length / Math.Max(radius * 4.0, 0.25)));
            // Segment count is length over max(4 × radius, 0.25), rounded up and clamped to 2..48;
            // length 10 with radius 0.1 gives 25 segments.
            segments = Math.Min(Math.Max(segments, 2), 48);

            for (int i = 0; i < segments; i++)
            {
                double t0 = (double)i / segments;
                double t1 = (double)(i + 1) / segments;
                // Normalized parameters run from 0 at the start to 1 at the end, whatever the
                // curve type.
                XYZ p0 = curve.Evaluate(t0, true);
                XYZ p1 = curve.Evaluate(t1, true);
                if (p0 == null || p1 == null)
                    continue;
                if (p0.DistanceTo(p1) <= 1e-8)
                    continue;
                AddCylinderMesh(data, p0, p1, Math.Max(radius, 0.02), 12);
            }

            if (data.indices == null || data.indices.Count == 0)
                return meshes;

            return data.BuildMeshes();
        }

        /// <summary>
        /// Tries pipe diameter, curve diameter, outer diameter, rectangular width and height
        /// (smaller side), then cable tray width, returning half the first positive value, floored
        /// at 0.01 (0.02 for trays). A 0.5 diameter gives 0.25; nothing found or any exception
        /// gives 0.0525.
        /// </summary>
        private static double GetMepCurveFallbackRadiusFeet(MEPCurve mep)
        {
            if (mep == null)
                return 0.0525;

            try
            {
                Parameter pd = mep.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (pd != null && pd.HasValue && pd.StorageType == StorageType.Double)
                {
                    double pipeDia = pd.AsDouble();
                    if (pipeDia > 1e-9)
                        return Math.Max(pipeDia * 0.5, 0.01);
                }

                Parameter cd = mep.get_Parameter(BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);
                if (cd != null && cd.HasValue && cd.StorageType == StorageType.Double)
                {
                    double dia = cd.AsDouble();
                    if (dia > 1e-9)
                        return Math.Max(dia * 0.5, 0.01);
                }

                Parameter od = mep.get_Parameter(BuiltInParameter.RBS_PIPE_OUTER_DIAMETER);
                if (od != null && od.HasValue && od.StorageType == StorageType.Double)
                {
                    double outer = od.AsDouble();
                    if (outer > 1e-9)
                        return Math.Max(outer * 0.5, 0.01);
                }

                Parameter w = mep.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                Parameter h = mep.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);
                if (w != null && h != null && w.HasValue && h.HasValue
                    && w.StorageType == StorageType.Double && h.StorageType == StorageType.Double)
                {
                    double dw = w.AsDouble();
                    double dh = h.AsDouble();
                    if (dw > 1e-9 && dh > 1e-9)
                        return Math.Max(Math.Min(dw, dh) * 0.5, 0.01);
                }

                Parameter cw = mep.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
                if (cw != null && cw.HasValue && cw.StorageType == StorageType.Double)
                {
                    double cwv = cw.AsDouble();
                    if (cwv > 1e-9)
                        return Math.Max(cwv * 0.5, 0.02);
                }
            }
            catch
            {
                // ignore
            }

            return 0.0525;
        }

        /// <summary>
        /// Sorts connectors by distance from the curve's start point and drops those without an
        /// origin; without a location curve, or if sorting throws, the input list is returned
        /// unchanged.
        /// </summary>
        private static List<Connector> OrderMepCurveConnectorsAlongLocation(MEPCurve curve, List<Connector> connectors)
        {
            if (connectors == null || connectors.Count < 2)
                return connectors;

            if (!(curve?.Location is LocationCurve lc) || lc.Curve == null)
                return connectors;

            try
            {
                XYZ start = lc.Curve.GetEndPoint(0);
                return connectors.Where(cn => cn?.Origin != null).OrderBy(cn => cn.Origin.DistanceTo(start)).ToList();
            }
            catch
            {
                return connectors;
            }
        }

        /// <summary>
        /// For connector-based fittings, draws cylinders from a centre point to each connector and
        /// a hub octahedron at the centre; a single connector gets a stub along its axis instead.
        /// </summary>
        private List<RumMesh> BuildMepFittingConnectorFallbackMeshes(Element element)
        {
            var meshes = new List<RumMesh>();

            if (!IsMepConnectorBasedFittingElement(element))
                return meshes;

            List<Connector> connectors = GetElementConnectors(element);
            if (connectors.Count == 0)
                return meshes;

            XYZ center = GetPipeFittingFallbackCenter(element, connectors);
            if (center == null)
                return meshes;

            var data = new RumTypeGeom();
            ApplyExportVertexPrecision(data);
            if (connectors.Count == 1)
            {
                Connector single = connectors[0];
                double rs = GetConnectorFallbackRadius(single);
                XYZ end = single?.Origin ?? center;
                XYZ dir = GetConnectorAxis(single);
                if (dir != null && dir.GetLength() > 1e-6)
                {
                    // The stub length is 2.5 times the connector radius, at least 0.12.
                    double arm = Math.Max(rs * 2.5, 0.12);
                    XYZ stub = end + dir.Normalize().Multiply(arm);
                    AddCylinderMesh(data, end, stub, rs, 12);
                }
                AddOctahedronMesh(data, center, rs * 1.2, rs * 1.2, rs * 1.2);
                if (data.indices.Count == 0)
                    return meshes;
                return data.BuildMeshes();
            }

            foreach (Connector connector in connectors)
            {
                XYZ connectorPoint = connector?.Origin;
                if (connectorPoint == null)
                    continue;

                double joinDist = (connectorPoint - center).GetLength();
                double rc = GetConnectorFallbackRadius(connector);
                double tapMin = Math.Max(rc * 1.5, 0.08);
                // A connector at the centre would give a zero-length cylinder, so it is pushed out
                // along its axis by tapMin.
                if (joinDist < 1e-6)
                {
                    XYZ dir = GetConnectorAxis(connector);
                    if (dir == null || dir.GetLength() < 1e-6)
                        continue;
                    connectorPoint = center + dir.Normalize().Multiply(tapMin);
                }

                AddCylinderMesh(data, center, connectorPoint, rc, 12);
            }

            if (data.indices.Count == 0)
                return meshes;

            // The hub is 1.15 times the largest connector radius, at least 0.05, and is added only
            // after at least one cylinder exists.
            double maxR = Math.Max(connectors.Max(GetConnectorFallbackRadius) * 1.15, 0.05);
            AddOctahedronMesh(data, center, maxR, maxR, maxR);
            return data.BuildMeshes();
        }

        /// <summary>
        /// Matches by built-in category or by category name against English and Spanish labels.
        /// </summary>
        private static bool IsPipeFittingElement(Element element)
        {
            if (element?.Category == null)
                return false;
            if (GetBuiltInCategory(element.Category) == BuiltInCategory.OST_PipeFitting)
                return true;
            return ContainsAny(
                element.Category.Name ?? string.Empty,
                "Pipe Fitting", "Pipe Fittings", "Accesorio de tubería", "Accesorios de tubería");
        }

        /// <summary>
        /// Fittings / accesorios con <see cref="Connector"/> pero sin sólido exportable (tubería, ducto, conduit, bandeja).
        /// </summary>
        private static bool IsMepConnectorBasedFittingElement(Element element)
        {
            // Covers pipe fittings first, then pipe and duct accessories and duct, conduit and
            // cable tray fittings, by built-in category or localized name.
            if (IsPipeFittingElement(element))
                return true;
            if (element?.Category == null)
                return false;
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (bic == BuiltInCategory.OST_PipeAccessory ||
                bic == BuiltInCategory.OST_DuctAccessory ||
                bic == BuiltInCategory.OST_DuctFitting ||
                bic == BuiltInCategory.OST_ConduitFitting ||
                bic == BuiltInCategory.OST_CableTrayFitting)
            {
                return true;
            }
            return ContainsAny(
                element.Category.Name ?? string.Empty,
                "Pipe Accessory", "Pipe Accessories", "Accesorio de tuberías", "Accesorios de tuberías",
                "Complemento de tubería", "Complementos de tubería",
                "Duct Accessory", "Duct Accessories", "Accesorio de ducto", "Accesorios de ducto",
                "Duct Fitting", "Duct Fittings", "Accesorio de conducto", "Accesorios de conducto",
                "Conduit Fitting", "Conduit Fittings", "Accesorio de canalización", "Accesorios de canalización",
                "Cable Tray Fitting", "Cable Tray Fittings", "Accesorio de bandeja", "Accesorios de bandeja");
        }
    }
}
