/*
 * Decides which model elements and categories to leave out of the export, and fetches element
 * geometry so that one failing view-specific call does not abort the batch. Category and name
 * checks use substring tests in English and Spanish together with lists of BuiltInCategory values,
 * and ShouldSkipCategory builds on the line-category test. Geometry retrieval runs a fixed series
 * of attempts and falls back to room or space shells. Terrain meshing reads embedded meshes first
 * and triangulates solid faces only when those yield almost nothing; both passes fill one
 * RumTypeGeom. When geometry is missing, box helpers give walls and wall-like elements a thin
 * placeholder box, and other elements their model bounding box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel
{
    public partial class ExportToRUM : IExternalCommand
    {
        /// <summary>
        /// Classifies a free-text description, such as a category name, class name or IFC type, as
        /// line-like using three ordered substring tests, all case-insensitive. Order matters: a
        /// known line phrase wins even if the text also contains an excluded word. For example,
        /// "Pipeline Center Line" returns true at the first test before "Pipeline" is ever checked.
        /// </summary>
        private static bool IsLineLikeElementHaystack(string haystack)
        {
            // Null, empty or whitespace-only text is never treated as a line.
            if (string.IsNullOrWhiteSpace(haystack))
            {
                return false;
            }

            // Matching is substring-based, so any text containing one of these phrases matches.
            // For example, "Pipe Center Line Style" matches "Center Line".
            if (ContainsAny(
                haystack,
                "Model Lines",
                "Model Line",
                "Líneas de modelo",
                "Línea de modelo",
                "Lineas de modelo",
                "Linea de modelo",
                "Detail Lines",
                "Detail Line",
                "Líneas de detalle",
                "Línea de detalle",
                "Annotation Lines",
                "Annotation Line",
                "Líneas de anotación",
                "Línea de anotación",
                "Lineas de anotacion",
                "Linea de anotacion",
                "Symbolic Lines",
                "Líneas simbólicas",
                "Reference Lines",
                "Líneas de referencia",
                "Sketch Lines",
                "Líneas de boceto",
                "Room Separation",
                "Separación de habitaciones",
                "Area Scheme Lines",
                "Generic Lines",
                "Section Line",
                "Línea de sección",
                "Center Line",
                "Centerline",
                "Línea central",
                "Hidden Lines",
                "Overhead Lines",
                "Cloud Lines",
                "Nube de revisión",
                "Revision Cloud",
                "Linework",
                "Contour Lines",
                "Contour Line",
                "Matchline",
                "Matchlines",
                "Path of Travel",
                "Ruta de recorrido",
                "Grid Line",
                "Gridline",
                "Base Line",
                "Baseline",
                "Cut Line",
                "Leader Line",
                "Border Line",
                "Axis Line",
                "CurveElement",
                "IfcAnnotation",
                "IfcPolyline",
                "IfcGeometricCurveSet",
                "IfcTrimmedCurve",
                "IfcCompositeCurve",
                "IfcCurve",
                "IfcLine",
                "OST_Lines",
                "OST_SketchLines",
                "OST_GenericLines",
                "OST_ReferenceLines",
                "OST_RoomSeparationLines",
                "OST_Grids",
                "OST_CenterLines",
                "OST_HiddenLines",
                "OST_CloudLines",
                "OST_SectionLine",
                "OST_CurvesThinLines",
                "OST_CurvesMediumLines",
                "OST_CurvesWideLines",
                "OST_PipeCurvesCenterLine",
                "OST_DuctCurvesCenterLine",
                "OST_FlexPipeCurvesCenterLine",
                "OST_FlexDuctCurvesCenterLine",
                "OST_ConduitCenterLine",
                "OST_CableTrayCenterLine",
                "OST_MEPSpaceSeparationLines",
                "OST_StairsSketchPathLines",
                "OST_StairsSketchBoundaryLines",
                "OST_StairsSketchRiserLines",
                "OST_StairsSketchLandingCenterLines"))
            {
                return true;
            }

            // Cheap gate for the two later tests: "Lines", "Líneas" and "Lineas" also contain
            // these stems, so plural forms pass as well.
            bool mentionsLine =
                haystack.IndexOf("line", StringComparison.OrdinalIgnoreCase) >= 0 ||
                haystack.IndexOf("línea", StringComparison.OrdinalIgnoreCase) >= 0 ||
                haystack.IndexOf("linea", StringComparison.OrdinalIgnoreCase) >= 0;

            // Excludes words that merely contain "line". For example, "Pipeline Fittings" mentions
            // "line" but returns false here.
            if (mentionsLine &&
                ContainsAny(
                    haystack,
                    "Pipeline",
                    "Underline",
                    "Outline",
                    "Hairline"))
            {
                return false;
            }

            // The padded tokens require a word boundary on one side. For example, "Curb Lines"
            // matches " Lines" and returns true, while "Curb Line" at the end of the text has no
            // trailing space, fails every token and returns false.
            if (mentionsLine &&
                ContainsAny(
                    haystack,
                    " Lines",
                    " Line ",
                    "Lines ",
                    " Líneas",
                    " Línea ",
                    "Lineas ",
                    " Linea ",
                    "Linework",
                    "Line Element",
                    "LineElement",
                    "Centerline",
                    "Center Line",
                    "Model Line",
                    "Detail Line",
                    "Sketch Line",
                    "Grid Line",
                    "Gridline",
                    "Reference Line",
                    "Annotation Line",
                    "Symbolic Line",
                    "Section Line",
                    "Hidden Line",
                    "Invisible Line",
                    "CurveElement",
                    "PolyLine"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Membership test against a fixed set of line, sketch, grid and centerline categories.
        /// Some entries are written as raw integer casts and are compared exactly as given.
        /// </summary>
        private static bool IsLineBuiltInCategory(BuiltInCategory builtInCategory)
        {
            return builtInCategory == BuiltInCategory.OST_Lines ||
                builtInCategory == BuiltInCategory.OST_SketchLines ||
                builtInCategory == BuiltInCategory.OST_RoomSeparationLines ||
                builtInCategory == BuiltInCategory.OST_Grids ||
                builtInCategory == (BuiltInCategory)(-2000078) ||
                builtInCategory == BuiltInCategory.OST_CLines ||
                builtInCategory == (BuiltInCategory)(-2000079) ||
                builtInCategory == (BuiltInCategory)(-2000042) ||
                builtInCategory == (BuiltInCategory)(-2000043) ||
                builtInCategory == (BuiltInCategory)(-2000044) ||
                builtInCategory == (BuiltInCategory)(-2000064) ||
                builtInCategory == (BuiltInCategory)(-2000076) ||
                builtInCategory == (BuiltInCategory)(-2000077) ||
                builtInCategory == (BuiltInCategory)(-2000201) ||
                builtInCategory == (BuiltInCategory)(-2000202) ||
                builtInCategory == (BuiltInCategory)(-2000288) ||
                builtInCategory == (BuiltInCategory)(-2000286) ||
                builtInCategory == (BuiltInCategory)(-2000284) ||
                builtInCategory == (BuiltInCategory)(-2000285) ||
                builtInCategory == (BuiltInCategory)(-2000287) ||
                builtInCategory == (BuiltInCategory)(-2000289) ||
                builtInCategory == (BuiltInCategory)(-2000048) ||
                builtInCategory == (BuiltInCategory)(-2000050) ||
                builtInCategory == (BuiltInCategory)(-2000053) ||
                builtInCategory == (BuiltInCategory)(-2000092) ||
                builtInCategory == (BuiltInCategory)(-2000101) ||
                builtInCategory == (BuiltInCategory)(-2000281) ||
                builtInCategory == (BuiltInCategory)(-2000282) ||
                builtInCategory == (BuiltInCategory)(-2000283) ||
                builtInCategory == BuiltInCategory.OST_PipeCurvesCenterLine ||
                builtInCategory == BuiltInCategory.OST_DuctCurvesCenterLine ||
                builtInCategory == BuiltInCategory.OST_FlexPipeCurvesCenterLine ||
                builtInCategory == BuiltInCategory.OST_FlexDuctCurvesCenterLine ||
                builtInCategory == BuiltInCategory.OST_ConduitCenterLine ||
                builtInCategory == BuiltInCategory.OST_CableTrayCenterLine ||
                builtInCategory == (BuiltInCategory)(-2000831) ||
                builtInCategory == (BuiltInCategory)(-2000945) ||
                builtInCategory == (BuiltInCategory)(-2000067) ||
                builtInCategory == (BuiltInCategory)(-2000068) ||
                builtInCategory == (BuiltInCategory)(-2000070);
        }

        /// <summary>
        /// Delegates to IsLineBuiltInCategory, so both names accept exactly the same set of
        /// categories.
        /// </summary>
        private static bool IsReferenceOrAnnotationLineBuiltInCategory(BuiltInCategory builtInCategory)
        {
            return IsLineBuiltInCategory(builtInCategory);
        }

        /// <summary>
        /// Returns null for a null category or when ElementIdCompat cannot map the category to a
        /// BuiltInCategory, so callers must check HasValue.
        /// </summary>
        private static BuiltInCategory? GetBuiltInCategory(Category category)
        {
            if (category == null)
            {
                return null;
            }

            BuiltInCategory builtInCategory;
            // The ternary needs the explicit nullable cast because the two branches would
            // otherwise have no common type.
            return ElementIdCompat.TryGetBuiltInCategory(category, out builtInCategory)
                ? builtInCategory
                : (BuiltInCategory?)null;
        }

        /// <summary>
        /// Reads the numeric value of an ElementId by reflection. It works whether the type exposes
        /// a "Value" property or an "IntegerValue" property, holding either a long or an int, and
        /// returns -1 for a null id or when neither property yields a number.
        /// </summary>
        private static int GetElementIdValue(ElementId id)
        {
            if (id == null)
            {
                return -1;
            }

            Type type = id.GetType();
            // "Value" is tried first. "IntegerValue" is consulted only when "Value" is absent or
            // does not hold an int or long.
            PropertyInfo valueProperty = type.GetProperty("Value");
            if (valueProperty != null)
            {
                object value = valueProperty.GetValue(id, null);
                if (value is long)
                {
                    // The long is narrowed to int. In the default unchecked context, a value
                    // outside the int range wraps rather than throwing.
                    return (int)(long)value;
                }
                if (value is int)
                {
                    return (int)value;
                }
            }

            PropertyInfo integerValueProperty = type.GetProperty("IntegerValue");
            if (integerValueProperty != null)
            {
                object value = integerValueProperty.GetValue(id, null);
                if (value is int)
                {
                    return (int)value;
                }
                if (value is long)
                {
                    return (int)(long)value;
                }
            }

            return -1;
        }

        /// <summary>
        /// True for categories the export leaves out. Every line-like category from
        /// IsLineBuiltInCategory is dropped first, and then a second fixed set plus anything
        /// IsAreaRelatedBuiltInCategory accepts.
        /// </summary>
        private static bool ShouldSkipCategory(BuiltInCategory builtInCategory)
        {
            if (IsReferenceOrAnnotationLineBuiltInCategory(builtInCategory))
            {
                return true;
            }

            // The integer casts are compared as raw category values, exactly as written.
            return builtInCategory == (BuiltInCategory)(-2000575) ||
                   builtInCategory == BuiltInCategory.OST_Cameras ||
                   IsAreaRelatedBuiltInCategory(builtInCategory) ||
                   builtInCategory == BuiltInCategory.OST_Materials ||
                   builtInCategory == (BuiltInCategory)(-2000182) ||
                   builtInCategory == (BuiltInCategory)(-2003101) ||
                   builtInCategory == (BuiltInCategory)(-2006000) ||
                   builtInCategory == (BuiltInCategory)(-2008163) ||
                   builtInCategory == BuiltInCategory.OST_Grids;
        }

        /// <summary>
        /// A null name becomes empty, and ContainsAny returns false for empty text, so a missing
        /// name is never a property line.
        /// </summary>
        private static bool IsPropertyLineCategoryByName(string categoryName)
        {
            return ContainsAny(categoryName ?? string.Empty, "Property Line", "Property Lines", "Línea de propiedad", "Líneas de propiedad");
        }

        /// <summary>
        /// Case-insensitive ordinal substring search that stops at the first hit. It returns false
        /// for null or empty source text and ignores null or empty search values.
        /// </summary>
        private static bool ContainsAny(string source, params string[] values)
        {
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }

            foreach (string value in values)
            {
                // Skipping empty values matters because IndexOf with an empty string returns 0,
                // which would otherwise make every source match.
                if (!string.IsNullOrEmpty(value) && source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Name-based exclusion by substring. Any category name that contains a listed word is
        /// excluded: for example, "Pipe Center Line" contains "Center Line". A null name returns
        /// false through ContainsAny.
        /// </summary>
        private static bool IsExplicitlyExcludedCategoryName(string categoryName)
        {
            return ContainsAny(
                categoryName,
                "Sun Path",
                "Center Line",
                "Sheets",
                "Material Assets",
                "Materials",
                "Materiales",
                "Areas",
                "Áreas",
                "Area Based Load Type",
                "Point Clouds",
                "Property Line",
                "Property Lines",
                "Línea de propiedad",
                "Líneas de propiedad",
                "Reveals",
                "Revelados",
                "Entourage",
                "Pipe Segments",
                "Segmentos de tubería",
                "Duct Segments",
                "Segmentos de conducto");
        }

        /// <summary>
        /// Getting geometry or bounding boxes in some views (e.g. 2D/drafting) throws
        /// <see cref="ArgumentNullException"/> with message "specificView".
        /// Skip the element instead of aborting the whole batch export.
        /// </summary>
        private static bool IsSpecificViewException(Exception ex)
        {
            // Walks the whole InnerException chain, so a view error wrapped inside another
            // exception is still recognised.
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                // The exact parameter-name test applies only to ArgumentNullException.
                if (cur is ArgumentNullException anx
                    && string.Equals(anx.ParamName, "specificView", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // ArgumentNullException derives from ArgumentException, so this looser substring
                // test on the parameter name also applies to null-argument exceptions whose name
                // did not match exactly.
                if (cur is ArgumentException aex)
                {
                    string p = aex.ParamName ?? string.Empty;
                    if (p.IndexOf("specificView", StringComparison.OrdinalIgnoreCase) >= 0
                        || p.IndexOf("specific view", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }

                // The last test for each exception in the chain looks at its message text,
                // catching cases where the parameter name is absent.
                string msg = cur.Message ?? string.Empty;
                if (msg.IndexOf("specificView", StringComparison.OrdinalIgnoreCase) >= 0
                    || msg.IndexOf("specific view", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds terrain meshes in two passes that share one RumTypeGeom and one vertex map, so
        /// solid-face triangles are appended after whatever the direct-mesh pass produced. Returns
        /// an empty list when the document, element or geometry is null.
        /// </summary>
        private List<RumMesh> BuildRevitTopographyMeshes(
            Document doc,
            Element element,
            GeometryElement geo,
            RumExportOptions exportOptions)
        {
            if (doc == null || element == null || geo == null)
            {
                return new List<RumMesh>();
            }

            // A null options object or preset falls back to Balanced, which sets a cap of 175000
            // triangles and two coordinate decimals.
            RumGeometryExportPreset preset = exportOptions?.GeometryPreset ?? RumGeometryExportPreset.Balanced;
            int triCap = GetRevitTopographyTriangleCap(preset);
            // MaxFacesPerSolid is 0, and the later loops treat a cap of 0 or less as no limit. The
            // face level of detail adapts to the estimated face count.
            RumTypeGeom data = new RumTypeGeom
            {
                MaxTrianglesPerElement = triCap,
                MaxFacesPerSolid = 0,
                FaceTriangulationDetail = GetRevitTopographySolidFaceLod(preset, geo),
                VertexCoordinateDecimals = preset == RumGeometryExportPreset.Fine ? 3 : 2,
                VertexNormalDecimals = 1,
                EmitRumBinaryV1 = true
            };
            // Ordinal string keys: the vertex map is keyed by text, and this same map is passed to
            // both passes.
            Dictionary<string, int> vertexMap = new Dictionary<string, int>(StringComparer.Ordinal);

            // Terrain can expose its mesh as a direct mesh or a geometry instance mesh.
            // Try that first, then fall back to triangulating solid faces.
            ProcessRevitTopographyDirectMeshes(doc, geo, data, vertexMap, Transform.Identity, element);

            // The fallback runs only when the direct pass produced fewer than 48 triangles and did
            // not abort. For example, 100 indices give 33 triangles, so solid faces are then
            // triangulated as well.
            if (data.indices.Count / 3 < 48 && !data.AbortGeometry)
            {
                // The 90-second deadline is set only for the solid-face pass, which is the only
                // pass here that calls CheckGeometryTimeBudget.
                data.GeometryDeadlineUtcTicks = DateTime.UtcNow.AddMilliseconds(RevitTopographyProcessGeoTimeBudgetMs).Ticks;
                ProcessRevitTopographySolidFaces(doc, geo, data, vertexMap, Transform.Identity, element);
            }

            return data.BuildMeshes();
        }

        /// <summary>
        /// Per-preset triangle cap for terrain: Fine 320000, Fast 65000, and any other preset
        /// 175000.
        /// </summary>
        private static int GetRevitTopographyTriangleCap(RumGeometryExportPreset preset)
        {
            switch (preset)
            {
                case RumGeometryExportPreset.Fine:
                    return 320000;
                case RumGeometryExportPreset.Fast:
                    return 65000;
                default:
                    return 175000;
            }
        }

        /// <summary>
        /// Starts from a per-preset level of detail (Fast 0.12, Fine 0.32, others 0.22) and lowers
        /// it as the estimated solid-face count grows. For example, Fine with 50000 faces gives
        /// Math.Min(0.32, 0.14) = 0.14, while Fast with 50000 faces stays at 0.12 because its base
        /// is already lower.
        /// </summary>
        private static double GetRevitTopographySolidFaceLod(RumGeometryExportPreset preset, GeometryElement geo)
        {
            int estimatedFaces = EstimateGeometrySolidFaceCount(geo);
            double baseLod;
            switch (preset)
            {
                case RumGeometryExportPreset.Fast:
                    baseLod = 0.12;
                    break;
                case RumGeometryExportPreset.Fine:
                    baseLod = 0.32;
                    break;
                default:
                    baseLod = 0.22;
                    break;
            }

            // Thresholds are checked from largest to smallest, so only the first one exceeded
            // applies. Math.Min means a threshold can only lower the base value, never raise it.
            if (estimatedFaces > 100000)
            {
                return Math.Min(baseLod, 0.10);
            }
            if (estimatedFaces > 40000)
            {
                return Math.Min(baseLod, 0.14);
            }
            if (estimatedFaces > 12000)
            {
                return Math.Min(baseLod, 0.20);
            }

            return baseLod;
        }

        /// <summary>
        /// Recursively appends every Mesh found in the geometry, including meshes nested in
        /// geometry instances, to data. It stops adding objects once the triangle count (indices /
        /// 3) reaches the cap.
        /// </summary>
        private static void ProcessRevitTopographyDirectMeshes(
            Document doc,
            GeometryElement geo,
            RumTypeGeom data,
            Dictionary<string, int> vertexMap,
            Transform transform,
            Element host)
        {
            if (doc == null || geo == null || data == null || vertexMap == null)
            {
                return;
            }

            // A null transform is treated as identity. The same transform is passed unchanged into
            // nested instances, whose GetInstanceGeometry output is already placed by Revit.
            Transform effective = transform ?? Transform.Identity;
            foreach (GeometryObject obj in geo)
            {
                // The cap is checked only between objects, so a single large mesh can still push
                // the total past it.
                if (data.MaxTrianglesPerElement > 0 && data.indices.Count / 3 >= data.MaxTrianglesPerElement)
                {
                    break;
                }

                if (ShouldSkipGeometryObject(doc, obj, host))
                {
                    continue;
                }

                Mesh mesh = obj as Mesh;
                if (mesh != null && mesh.NumTriangles > 0)
                {
                    int triStride = 1;
                    if (data.MaxTrianglesPerElement > 0 && mesh.NumTriangles > data.MaxTrianglesPerElement)
                    {
                        // Thins an oversized mesh by taking every n-th source triangle. For
                        // example, 640000 triangles with a 175000 cap gives ceil(3.66) = 4, so
                        // roughly one triangle in four is kept.
                        triStride = Math.Max(1, (int)Math.Ceiling(mesh.NumTriangles / (double)data.MaxTrianglesPerElement));
                    }

                    // The stride is set on data only for this append and then restored, so later
                    // meshes and outer recursion levels keep their own stride.
                    int previousTriStride = data.TopographySourceTriangleStride;
                    data.TopographySourceTriangleStride = triStride;
                    AppendMeshGeometry(data, vertexMap, effective, mesh, true, false, false);
                    data.TopographySourceTriangleStride = previousTriStride;
                    continue;
                }

                GeometryInstance instance = obj as GeometryInstance;
                if (instance == null)
                {
                    continue;
                }

                GeometryElement instanceGeometry = instance.GetInstanceGeometry();
                if (instanceGeometry == null)
                {
                    continue;
                }

                // Nested instance geometry is processed recursively with the same buffers and cap.
                ProcessRevitTopographyDirectMeshes(doc, instanceGeometry, data, vertexMap, effective, host);
            }
        }

        /// <summary>
        /// Fallback pass that triangulates each face of every solid, recursing into geometry
        /// instances. It stops at the triangle cap and returns immediately once data.AbortGeometry
        /// is set, whether by a timeout or by the triangulation helpers.
        /// </summary>
        private static void ProcessRevitTopographySolidFaces(
            Document doc,
            GeometryElement geo,
            RumTypeGeom data,
            Dictionary<string, int> vertexMap,
            Transform transform,
            Element host)
        {
            if (doc == null || geo == null || data == null || vertexMap == null)
            {
                return;
            }

            Transform effective = transform ?? Transform.Identity;
            foreach (GeometryObject obj in geo)
            {
                // Checked before every object and every face, so an abort raised inside a nested
                // call also ends the outer loops.
                if (data.AbortGeometry)
                {
                    return;
                }

                if (data.MaxTrianglesPerElement > 0 && data.indices.Count / 3 >= data.MaxTrianglesPerElement)
                {
                    break;
                }

                if (ShouldSkipGeometryObject(doc, obj, host))
                {
                    continue;
                }

                Solid solid = obj as Solid;
                if (solid != null && solid.Faces != null && solid.Faces.Size > 0)
                {
                    foreach (Face face in solid.Faces)
                    {
                        if (data.AbortGeometry)
                        {
                            return;
                        }

                        // The cap is tested before each face as well as each object, which keeps
                        // the overshoot to at most one face's triangles.
                        if (data.MaxTrianglesPerElement > 0 && data.indices.Count / 3 >= data.MaxTrianglesPerElement)
                        {
                            break;
                        }

                        // Parsed as (indices.Count / 3) % 2048, so the time budget is checked when
                        // the triangle count is 0, 2048, 4096 and so on. While nothing has been
                        // emitted yet, this means it is checked before every face.
                        if (data.indices.Count / 3 % 2048 == 0)
                        {
                            CheckGeometryTimeBudget(data);
                        }

                        // Faces that yield no mesh or zero triangles are skipped rather than
                        // stopping the loop.
                        Mesh faceMesh = SafeTriangulateFaceForExport(data, face);
                        if (faceMesh == null || faceMesh.NumTriangles == 0)
                        {
                            continue;
                        }

                        AppendMeshGeometry(data, vertexMap, effective, faceMesh, true, false, false);
                    }

                    // A solid's faces have been handled, so the instance branch below is skipped
                    // for this object.
                    continue;
                }

                GeometryInstance instance = obj as GeometryInstance;
                if (instance != null)
                {
                    GeometryElement instanceGeometry = instance.GetInstanceGeometry();
                    if (instanceGeometry != null)
                    {
                        ProcessRevitTopographySolidFaces(doc, instanceGeometry, data, vertexMap, effective, host);
                    }
                }
            }
        }

        /// <summary>
        /// Tries a fixed series of geometry requests and returns the first non-null result: the
        /// caller's options; then Fine detail for selected categories; then, for presets other than
        /// Balanced and Fast, the same requests with hidden objects included. Rooms and spaces
        /// finally fall back to their closed shell. Returns null when every attempt fails.
        /// </summary>
        private static GeometryElement ResolveElementGeometryForExport(
            Element element,
            Options options,
            bool skipFineDetailRetries,
            RumGeometryExportPreset preset)
        {
            if (element == null)
            {
                return null;
            }

            // Terrain never gets the Fine-detail retries, whatever the caller passes.
            if (IsTopographyElement(element))
            {
                skipFineDetailRetries = true;
            }

            GeometryElement geo = TryGetGeometry(element, options);
            if (geo != null)
            {
                return geo;
            }

            // Avoids repeating an identical request when the caller's options already resolve to
            // Fine detail.
            bool optionsAlreadyFine = IsOptionsEffectivelyFineDetail(options);

            if (!skipFineDetailRetries && ShouldRetryGeometryInFineDetail(element, preset) && !optionsAlreadyFine)
            {
                // When the caller's options carry a view, CreateGeometryOptions keeps that view
                // and ignores the requested detail level, so this retry then runs at the view's
                // own detail level.
                Options fineDetailOptions = CreateGeometryOptions(false, ViewDetailLevel.Fine, options?.View);
                geo = TryGetGeometry(element, fineDetailOptions);
                if (geo != null)
                {
                    return geo;
                }
            }

            // Including non-visible objects is tried only for presets other than Balanced and
            // Fast, such as Fine, and never for plumbing fixtures. The caller's detail level is
            // kept, with Medium used when options is null.
            if (preset != RumGeometryExportPreset.Balanced && preset != RumGeometryExportPreset.Fast && !IsPlumbingFixtureElement(element))
            {
                Options includeOptions = CreateGeometryOptions(true, options?.DetailLevel ?? ViewDetailLevel.Medium, options?.View);
                geo = TryGetGeometry(element, includeOptions);
                if (geo != null)
                {
                    return geo;
                }

                // This step does not check optionsAlreadyFine, so with Fine options it still runs
                // as a separate request with hidden objects included.
                if (!skipFineDetailRetries && ShouldRetryGeometryInFineDetail(element, preset))
                {
                    Options includeFineOptions = CreateGeometryOptions(true, ViewDetailLevel.Fine, options?.View);
                    geo = TryGetGeometry(element, includeFineOptions);
                    if (geo != null)
                    {
                        return geo;
                    }
                }
            }

            // Closed shells are reached only after every geometry request returned null or raised
            // a view-specific exception.
            Room room = element as Room;
            if (room != null)
            {
                return TryGetClosedShell(room);
            }

            Autodesk.Revit.DB.Mechanical.Space space = element as Autodesk.Revit.DB.Mechanical.Space;
            if (space != null)
            {
                return TryGetClosedShell(space);
            }

            return null;
        }

        /// <summary>
        /// A null options object counts as not Fine, which leaves the Fine retry open.
        /// </summary>
        private static bool IsOptionsEffectivelyFineDetail(Options options)
        {
            if (options == null)
            {
                return false;
            }

            // When Options.View is set, the view's detail level applies instead of Options.DetailLevel.
            if (options.View != null)
            {
                return options.View.DetailLevel == ViewDetailLevel.Fine;
            }

            return options.DetailLevel == ViewDetailLevel.Fine;
        }

        /// <summary>
        /// Builds a geometry request without references. Either the view or the detail level is
        /// set, never both, so detailLevel has no effect whenever a view is given.
        /// </summary>
        private static Options CreateGeometryOptions(bool includeNonVisibleObjects, ViewDetailLevel detailLevel, View view = null)
        {
            Options options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = includeNonVisibleObjects,
            };

            if (view != null)
            {
                options.View = view;
            }
            else
            {
                options.DetailLevel = detailLevel;
            }

            return options;
        }

        /// <summary>
        /// Decides which categories get Fine-detail retries. Pipe, duct, fitting, terminal,
        /// mechanical and plumbing categories always qualify. Other presets, such as Fine, add
        /// framing, columns, doors, equipment, furniture, casework and device categories. Elements
        /// without a category, or whose category has no built-in value, never qualify.
        /// </summary>
        private static bool ShouldRetryGeometryInFineDetail(Element element, RumGeometryExportPreset preset)
        {
            if (element?.Category == null)
            {
                return false;
            }

            BuiltInCategory? builtInCategory = GetBuiltInCategory(element.Category);
            if (!builtInCategory.HasValue)
            {
                return false;
            }

            bool alwaysRetry =
                builtInCategory.Value == BuiltInCategory.OST_PipeCurves
                || builtInCategory.Value == BuiltInCategory.OST_FlexPipeCurves
                || builtInCategory.Value == BuiltInCategory.OST_PipeFitting
                || builtInCategory.Value == BuiltInCategory.OST_PipeAccessory
                || builtInCategory.Value == BuiltInCategory.OST_DuctCurves
                || builtInCategory.Value == BuiltInCategory.OST_DuctFitting
                || builtInCategory.Value == BuiltInCategory.OST_DuctAccessory
                || builtInCategory.Value == BuiltInCategory.OST_ConduitFitting
                || builtInCategory.Value == BuiltInCategory.OST_CableTrayFitting
                || builtInCategory.Value == BuiltInCategory.OST_DuctTerminal
                || builtInCategory.Value == BuiltInCategory.OST_MechanicalEquipment
                || builtInCategory.Value == BuiltInCategory.OST_PlumbingFixtures;

            // Balanced and Fast return only the base set, so a Fast-preset door is not retried
            // while a Fine-preset door is.
            if (preset == RumGeometryExportPreset.Balanced || preset == RumGeometryExportPreset.Fast)
            {
                return alwaysRetry;
            }

            bool fineRetryExtra =
                builtInCategory.Value == BuiltInCategory.OST_StructuralFraming
                || builtInCategory.Value == BuiltInCategory.OST_StructuralColumns
                || builtInCategory.Value == BuiltInCategory.OST_Columns
                || builtInCategory.Value == BuiltInCategory.OST_Doors
                || builtInCategory.Value == BuiltInCategory.OST_ElectricalEquipment
                || builtInCategory.Value == BuiltInCategory.OST_SpecialityEquipment
                || builtInCategory.Value == BuiltInCategory.OST_Furniture
                || builtInCategory.Value == BuiltInCategory.OST_FurnitureSystems
                || builtInCategory.Value == BuiltInCategory.OST_Casework
                || builtInCategory.Value == BuiltInCategory.OST_FireAlarmDevices
                || builtInCategory.Value == BuiltInCategory.OST_SecurityDevices
                || builtInCategory.Value == BuiltInCategory.OST_CommunicationDevices
                || builtInCategory.Value == BuiltInCategory.OST_DataDevices
                || builtInCategory.Value == BuiltInCategory.OST_TelephoneDevices
                || builtInCategory.Value == BuiltInCategory.OST_NurseCallDevices;

            return alwaysRetry || fineRetryExtra;
        }

        /// <summary>
        /// Returns the room's closed shell, or null for a null room or when reading it raises a
        /// view-specific exception. Any other exception propagates.
        /// </summary>
        private static GeometryElement TryGetClosedShell(Room room)
        {
            if (room == null)
            {
                return null;
            }

            try
            {
                return room.ClosedShell;
            }
            catch (Exception ex) when (IsSpecificViewException(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Same as the room overload, for MEP spaces.
        /// </summary>
        private static GeometryElement TryGetClosedShell(Autodesk.Revit.DB.Mechanical.Space space)
        {
            if (space == null)
            {
                return null;
            }

            try
            {
                return space.ClosedShell;
            }
            catch (Exception ex) when (IsSpecificViewException(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps get_Geometry so that view-specific failures become null and the caller moves on to
        /// the next attempt. Any other exception still propagates to the caller.
        /// </summary>
        private static GeometryElement TryGetGeometry(Element element, Options options)
        {
            if (element == null)
            {
                return null;
            }

            try
            {
                return element.get_Geometry(options);
            }
            catch (Exception ex) when (IsSpecificViewException(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Same pattern for bounding boxes. Passing a null view asks Revit for the model bounding
        /// box rather than a view-specific one.
        /// </summary>
        private static BoundingBoxXYZ TryGetBoundingBox(Element element, View view)
        {
            if (element == null)
            {
                return null;
            }

            try
            {
                return element.get_BoundingBox(view);
            }
            catch (Exception ex) when (IsSpecificViewException(ex))
            {
                return null;
            }
        }

        /// <summary>
        /// Small axis-aligned box when wall geometry is unavailable.
        /// Built around the wall location curve, offset to both sides.
        /// </summary>
        private static bool TryGetWallPlaceholderAabb(Wall wall, out XYZ min, out XYZ max)
        {
            // The out values are cleared first, so they are null on every false return. Worked
            // example: endpoints (0,0,0) and (10,0,0) give a perpendicular of (0,1,0) scaled by
            // 0.25, an X range of 0 to 10, a Y range of -0.25 to 0.25, and a flat Z range widened
            // to 0 to 10.
            min = null;
            max = null;
            if (wall == null)
            {
                return false;
            }

            LocationCurve locationCurve = wall.Location as LocationCurve;
            if (locationCurve == null || locationCurve.Curve == null)
            {
                return false;
            }

            // Only the two endpoints are used, so a curved location line does not contribute its
            // bulge to the box.
            XYZ p0 = locationCurve.Curve.GetEndPoint(0);
            XYZ p1 = locationCurve.Curve.GetEndPoint(1);
            double zLow = Math.Min(p0.Z, p1.Z);
            double zHigh = Math.Max(p0.Z, p1.Z);
            // A flat curve, where both ends have the same Z, would give a zero-height box, so a
            // height of 10 internal units (feet) is assumed.
            if (zHigh - zLow < 1e-3)
            {
                zHigh = zLow + 10.0;
            }

            const double half = 0.25;
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // The perpendicular is the unit XY direction rotated 90 degrees. A curve with zero
            // plan length falls back to the X axis, so its box is 0.5 wide in X and has zero width
            // in Y.
            XYZ perp = len > 1e-9
                ? new XYZ(-dy / len, dx / len, 0)
                : XYZ.BasisX;
            double px = perp.X * half;
            double py = perp.Y * half;

            double x0a = p0.X + px;
            double y0a = p0.Y + py;
            double x0b = p0.X - px;
            double y0b = p0.Y - py;
            double x1a = p1.X + px;
            double y1a = p1.Y + py;
            double x1b = p1.X - px;
            double y1b = p1.Y - py;

            // Taking min and max over all four offset corners keeps the box axis-aligned whatever
            // the wall's direction.
            double minX = Math.Min(Math.Min(x0a, x0b), Math.Min(x1a, x1b));
            double maxX = Math.Max(Math.Max(x0a, x0b), Math.Max(x1a, x1b));
            double minY = Math.Min(Math.Min(y0a, y0b), Math.Min(y1a, y1b));
            double maxY = Math.Max(Math.Max(y0a, y0b), Math.Max(y1a, y1b));

            min = new XYZ(minX, minY, zLow);
            max = new XYZ(maxX, maxY, zHigh);
            return true;
        }

        /// <summary>
        /// Placeholder box for anything IsWallLikeElement accepts. Actual Wall objects go to
        /// TryGetWallPlaceholderAabb. Other wall-like elements with a location curve get the same
        /// box computed from their own endpoints, and those without one return false with null
        /// outputs.
        /// </summary>
        private static bool TryGetWallLikePlaceholderAabb(Element element, out XYZ min, out XYZ max)
        {
            min = null;
            max = null;
            if (!IsWallLikeElement(element))
            {
                return false;
            }

            Wall wall = element as Wall;
            if (wall != null)
            {
                return TryGetWallPlaceholderAabb(wall, out min, out max);
            }

            LocationCurve locationCurve = element?.Location as LocationCurve;
            if (locationCurve == null || locationCurve.Curve == null)
            {
                return false;
            }

            XYZ p0 = locationCurve.Curve.GetEndPoint(0);
            XYZ p1 = locationCurve.Curve.GetEndPoint(1);
            double zLow = Math.Min(p0.Z, p1.Z);
            double zHigh = Math.Max(p0.Z, p1.Z);
            if (zHigh - zLow < 1e-3)
            {
                zHigh = zLow + 10.0;
            }

            const double half = 0.25;
            double dx = p1.X - p0.X;
            double dy = p1.Y - p0.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            XYZ perp = len > 1e-9
                ? new XYZ(-dy / len, dx / len, 0)
                : XYZ.BasisX;
            double px = perp.X * half;
            double py = perp.Y * half;

            double x0a = p0.X + px;
            double y0a = p0.Y + py;
            double x0b = p0.X - px;
            double y0b = p0.Y - py;
            double x1a = p1.X + px;
            double y1a = p1.Y + py;
            double x1b = p1.X - px;
            double y1b = p1.Y - py;

            double minX = Math.Min(Math.Min(x0a, x0b), Math.Min(x1a, x1b));
            double maxX = Math.Max(Math.Max(x0a, x0b), Math.Max(x1a, x1b));
            double minY = Math.Min(Math.Min(y0a, y0b), Math.Min(y1a, y1b));
            double maxY = Math.Max(Math.Max(y0a, y0b), Math.Max(y1a, y1b));

            min = new XYZ(minX, minY, zLow);
            max = new XYZ(maxX, maxY, zHigh);
            return true;
        }

        /// <summary>
        /// Accepts Wall objects, elements in the walls built-in category, or any category whose
        /// name contains "Wall" or "Muro". Because this is a substring test, a name such as
        /// "Curtain Wall Mullions" also qualifies.
        /// </summary>
        private static bool IsWallLikeElement(Element element)
        {
            if (element is Wall)
            {
                return true;
            }

            if (element?.Category == null)
            {
                return false;
            }

            BuiltInCategory? builtIn = GetBuiltInCategory(element.Category);
            if (builtIn.HasValue && builtIn.Value == BuiltInCategory.OST_Walls)
            {
                return true;
            }

            // A null category name is replaced with empty text, which ContainsAny treats as no
            // match.
            return ContainsAny(
                element.Category.Name ?? string.Empty,
                "Wall",
                "Walls",
                "Muro",
                "Muros");
        }

        /// <summary>
        /// Returns the model bounding box through TryGetBoundingBox with no view. It returns false,
        /// with null outputs, when the element is null, the box is missing or either corner is
        /// null, or when reading the box raised a view-specific exception.
        /// </summary>
        private static bool TryGetElementBounds(Element element, out XYZ min, out XYZ max)
        {
            min = null;
            max = null;

            if (element == null)
            {
                return false;
            }

            BoundingBoxXYZ bb = TryGetBoundingBox(element, null);
            if (bb != null && bb.Min != null && bb.Max != null)
            {
                min = bb.Min;
                max = bb.Max;
                return true;
            }

            return false;
        }
    }
}
