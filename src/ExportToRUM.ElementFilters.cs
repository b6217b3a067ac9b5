/*
 * Sorts Revit elements and exported mesh pieces into kept and left-out for the export command.
 * ShouldSkipElement runs an ordered chain of type, category and name tests, and the first test
 * that fires settles the element. Many of those tests scan one space-joined text "haystack" for
 * English and Spanish keywords; the haystack is built from the category, runtime type, family,
 * type and selected parameter text. Geometry is judged apart from this: extents taken from solids,
 * Revit meshes or flat RumMesh vertex lists go to IsThinLineLikeDimensions, which uses looser
 * thresholds when the host is flagged as a family carrying embedded line geometry. Every member
 * except ShouldSkipElement is static, and none keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace BeldeVel
{
    public partial class ExportToRUM : IExternalCommand
    {
        /// <summary>Axis-aligned bounds of a solid, taken from the end points of its edges.</summary>
        private static bool TryGetSolidAxisAlignedBounds(Solid solid, out XYZ min, out XYZ max)
        {
            // The out values stay null whenever the method returns false, so callers must check
            // the result before using min or max.
            min = null;
            max = null;

            if (solid?.Edges == null || solid.Edges.IsEmpty)
            {
                return false;
            }

            // The running extremes start at the opposite limits, so the first recorded point sets
            // all six. any stays false until a non-null point arrives, which tells an edge list
            // with no usable points apart from real bounds.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double minZ = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double maxZ = double.MinValue;
            bool any = false;

            // This local function widens the six running extremes to include p. Null points are
            // ignored and do not set any.
            void expand(XYZ p)
            {
                if (p == null)
                {
                    return;
                }

                any = true;
                if (p.X < minX) { minX = p.X; }
                if (p.Y < minY) { minY = p.Y; }
                if (p.Z < minZ) { minZ = p.Z; }
                if (p.X > maxX) { maxX = p.X; }
                if (p.Y > maxY) { maxY = p.Y; }
                if (p.Z > maxZ) { maxZ = p.Z; }
            }

            // Only the two end points of each edge's curve are sampled, so a curved edge adds its
            // ends and not the span between them. Items that are not an Edge, or that yield no
            // curve, are skipped.
            foreach (var edgeObj in solid.Edges)
            {
                var edge = edgeObj as Edge;
                var curve = edge?.AsCurve();
                if (curve == null)
                {
                    continue;
                }

                expand(curve.GetEndPoint(0));
                expand(curve.GetEndPoint(1));
            }

            if (!any)
            {
                return false;
            }

            min = new XYZ(minX, minY, minZ);
            max = new XYZ(maxX, maxY, maxZ);
            return true;
        }

        /// <summary>True when a bounding box looks like a 3D line/edge or a very thin extrusion (export exclusion).</summary>
        private static bool IsThinLineLikeDimensions(
            XYZ min,
            XYZ max,
            bool aggressiveFamilyDecor = false)
        {
            // If either corner is missing there is no box to judge, so the shape counts as not
            // thin.
            if (min == null || max == null)
            {
                return false;
            }

            // Abs makes the extents independent of which corner holds the larger coordinate, so
            // swapped min and max give the same answer.
            var dx = Math.Abs(max.X - min.X);
            var dy = Math.Abs(max.Y - min.Y);
            var dz = Math.Abs(max.Z - min.Z);
            return IsThinLineLikeDimensions(dx, dy, dz, aggressiveFamilyDecor);
        }

        private static bool IsThinLineLikeDimensions(
            double dx,
            double dy,
            double dz,
            bool aggressiveFamilyDecor = false)
        {
            // The three extents are ordered into smallest, largest and middle, with the middle
            // found as the sum minus the other two. For example, extents 3, 0.02 and 0.05 give
            // minDim 0.02, maxDim 3 and midDim 3.07 - 0.02 - 3 = 0.05.
            var minDim = Math.Min(dx, Math.Min(dy, dz));
            var maxDim = Math.Max(dx, Math.Max(dy, dz));
            var midDim = dx + dy + dz - minDim - maxDim;
            // Aggressive mode, chosen when callers pass the family-host flag, accepts chunkier
            // slivers. A box whose largest side is under 0.04, or whose smallest side is over 0.2,
            // is never thin; otherwise a length-to-thickness ratio of 12 or more, or a middle side
            // no more than 1.0, is enough. For extents 2, 0.1 and 0.5 the ratio is 2 / 0.1 = 20,
            // so that box is thin.
            if (aggressiveFamilyDecor)
            {
                if (maxDim < 0.04)
                {
                    return false;
                }

                if (minDim > 0.2)
                {
                    return false;
                }

                // Math.Max with 1e-9 keeps the ratio finite when the smallest side is zero, as it
                // is for a flat or perfectly straight shape.
                if (maxDim / Math.Max(minDim, 1e-9) >= 12)
                {
                    return true;
                }

                return minDim <= 0.2 && midDim <= 1.0;
            }

            // In default mode, anything whose longest side is under 0.1 is too small to read as a
            // line, so it is kept.
            if (maxDim < 0.1)
            {
                return false;
            }

            // A smallest side above 0.035 means the piece has real thickness, so it is kept.
            if (minDim > 0.035)
            {
                return false;
            }

            // Reject true sliver extrusions even when they are not perfectly axis-aligned lines.
            if (midDim > 0.14)
            {
                return false;
            }

            // Reaching this line means minDim is at most 0.035 and midDim at most 0.14; the box is
            // thin only when the middle side is also at most 0.0875. Extents 3, 0.02 and 0.05 pass
            // every step and return true, while 3, 0.02 and 0.1 fail this last test because 0.1 >
            // 0.0875.
            return minDim <= 0.035 && midDim <= 0.08750000000000001;
        }

        private static bool IsRibbonThinMesh(Mesh mesh, Transform transform, Element geometryHostElement = null)
        {
            // Empty meshes, and meshes with no vertices, are never thin, so they are left to other
            // checks.
            if (mesh == null || mesh.NumTriangles == 0 || mesh.Vertices == null || mesh.Vertices.Count == 0)
            {
                return false;
            }

            // A null transform means the mesh is measured in its own frame. Otherwise each vertex
            // is moved by the transform first, so the box is taken where the mesh actually sits.
            var t = transform ?? Transform.Identity;
            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;
            var vertexCount = mesh.Vertices.Count;

            for (var i = 0; i < vertexCount; i++)
            {
                var p = t.OfPoint(mesh.Vertices[i]);
                if (p.X < minX) { minX = p.X; }
                if (p.Y < minY) { minY = p.Y; }
                if (p.Z < minZ) { minZ = p.Z; }
                if (p.X > maxX) { maxX = p.X; }
                if (p.Y > maxY) { maxY = p.Y; }
                if (p.Z > maxZ) { maxZ = p.Z; }
            }

            // The host element only picks between the default and aggressive thresholds; a null
            // host is passed to IsFamilyEmbeddedLineGeometryHost as it is.
            var dx = Math.Abs(maxX - minX);
            var dy = Math.Abs(maxY - minY);
            var dz = Math.Abs(maxZ - minZ);
            return IsThinLineLikeDimensions(
                dx, dy, dz, IsFamilyEmbeddedLineGeometryHost(geometryHostElement));
        }

        /// <summary>
        /// Tests an exported RumMesh, whose vertices are a flat x,y,z number list, for the shape of
        /// an extruded line. When relaxedFamilyDecor is true, four looser rules are tried before
        /// the strict ones, and the final box test runs in aggressive mode.
        /// </summary>
        private static bool RumMeshLooksLikeExtrudedLineSolid(RumMesh mesh, bool relaxedFamilyDecor)
        {
            if (mesh == null)
            {
                return false;
            }

            // Fewer than nine numbers cannot hold three points, so in that case the packed
            // rumBinaryV1 copy is decoded instead when it is present. A failed decode makes the
            // mesh not line-like, while a blank packed field leaves the short list in place.
            var verts = mesh.vertices;
            if (verts == null || verts.Count < 9)
            {
                if (!string.IsNullOrWhiteSpace(mesh.rumBinaryV1)
                    && !RumMeshBinaryV1.TryDecodeBase64(
                        mesh.rumBinaryV1,
                        out verts,
                        out _,
                        out _))
                {
                    return false;
                }
            }

            // Exactly six numbers are two points, a bare segment, which counts as a line. A null
            // list returns false here.
            if (verts == null || verts.Count == 6)
            {
                return verts != null && verts.Count == 6;
            }

            if (verts == null || verts.Count < 9)
            {
                return false;
            }

            var minX = double.MaxValue;
            var minY = double.MaxValue;
            var minZ = double.MaxValue;
            var maxX = double.MinValue;
            var maxY = double.MinValue;
            var maxZ = double.MinValue;
            // The loop steps by three through x,y,z triples; the i + 2 guard drops a trailing
            // partial triple.
            for (var i = 0; i + 2 < verts.Count; i += 3)
            {
                var x = verts[i];
                var y = verts[i + 1];
                var z = verts[i + 2];
                if (x < minX) { minX = x; }
                if (y < minY) { minY = y; }
                if (z < minZ) { minZ = z; }
                if (x > maxX) { maxX = x; }
                if (y > maxY) { maxY = y; }
                if (z > maxZ) { maxZ = z; }
            }

            var dx = Math.Abs(maxX - minX);
            var dy = Math.Abs(maxY - minY);
            var dz = Math.Abs(maxZ - minZ);
            // Sorting the extents gives the smallest and the largest side directly.
            var sorted = new[] { dx, dy, dz };
            System.Array.Sort(sorted);
            var minDim = sorted[0];
            var maxDim = sorted[2];
            // A box with no extent, meaning every vertex sits at one point, is not treated as a
            // line.
            if (maxDim < 1e-6)
            {
                return false;
            }

            // elongation compares the longest side to the thinnest. Extents 1.0, 0.01 and 0.2 give
            // 1.0 / 0.01 = 100. triCount is the number of x,y,z triples, so 72 numbers give 24.
            var elongation = maxDim / Math.Max(minDim, 1e-9);
            var triCount = verts.Count / 3;

            // The relaxed rules can only add positives, and a mesh that fails all four still goes
            // through the strict rules below. For extents 1.0, 0.05 and 0.3 the elongation is 20:
            // the first rule misses because 0.05 > 0.02, but the second matches because 0.05 ≤
            // 0.06 and 20 ≥ 18.
            if (relaxedFamilyDecor)
            {
                if (minDim <= 0.02 && elongation >= 10)
                {
                    return true;
                }

                if (minDim <= 0.06 && elongation >= 18)
                {
                    return true;
                }

                if (minDim <= 0.12 && elongation >= 28)
                {
                    return true;
                }

                if (triCount <= 48 && elongation >= 20 && minDim <= 0.15)
                {
                    return true;
                }
            }

            // The strict rules pair thinner sections with lower elongation limits. The example
            // 1.0, 0.01, 0.2 fails the first rule (0.01 > 0.006) but meets the second, since 0.01
            // ≤ 0.015 and 100 ≥ 55.
            if (minDim <= 0.006 && elongation >= 25)
            {
                return true;
            }

            if (minDim <= 0.015 && elongation >= 55)
            {
                return true;
            }

            if (minDim <= 0.03 && elongation >= 90)
            {
                return true;
            }

            // Meshes with 28 triples or fewer are judged by a looser elongation limit of 35, with
            // thickness up to 0.05.
            if (triCount <= 28 && elongation >= 35 && minDim <= 0.05)
            {
                return true;
            }

            // When no ratio rule fires, the shared box test decides, in aggressive mode when
            // relaxedFamilyDecor is set.
            return IsThinLineLikeDimensions(dx, dy, dz, relaxedFamilyDecor);
        }

        private static bool RumMeshLooksLikeDecorativeFamilyLine(RumMesh mesh)
        {
            return RumMeshLooksLikeExtrudedLineSolid(mesh, true);
        }

        private static List<RumMesh> FilterFamilyDecorativeLineMeshes(Element host, List<RumMesh> meshes)
        {
            // A null list comes back as a new empty list and an empty list as the same instance,
            // so callers always get a non-null list.
            if (meshes == null || meshes.Count == 0)
            {
                return meshes ?? new List<RumMesh>();
            }

            // Only hosts flagged by IsFamilyEmbeddedLineGeometryHost are filtered; for every other
            // host the same list instance is returned unchanged.
            if (!IsFamilyEmbeddedLineGeometryHost(host))
            {
                return meshes;
            }

            // A single mesh that is not line-like skips the copy. A single line-like mesh falls
            // through and yields an empty list, which drops the host's only geometry.
            if (meshes.Count == 1
                && !RumMeshLooksLikeDecorativeFamilyLine(meshes[0]))
            {
                return meshes;
            }

            // The kept meshes stay in their original order in a new list; the input list is not
            // modified.
            var kept = new List<RumMesh>(meshes.Count);
            foreach (var m in meshes)
            {
                if (RumMeshLooksLikeDecorativeFamilyLine(m))
                {
                    continue;
                }

                kept.Add(m);
            }

            return kept;
        }

        private static bool IsOpeningVoidOrShaftElement(Element e)
        {
            if (e == null)
            {
                return false;
            }

            // Revit Opening elements are voids by their type, so they need no text checks.
            if (e is Opening)
            {
                return true;
            }

            // The haystack is built once here and reused for both the void-word test and the
            // door/window test.
            var haystack = BuildExportElementHaystack(e);
            if (IsExportVoidOrHoleHaystack(haystack))
            {
                return true;
            }

            // Doors and windows return false before the category id and name checks below, so
            // those checks never see them.
            if (IsDoorOrWindowHostedElement(e, haystack))
            {
                return false;
            }

            // The raw category id check does not depend on any display text.
            var builtInCategory = GetBuiltInCategory(e.Category);
            if (builtInCategory.HasValue && IsVoidOpeningBuiltInCategory(builtInCategory.Value))
            {
                return true;
            }

            // The name tokens cover English and Spanish opening categories. An element with no
            // category has an empty name and ends at false.
            var categoryName = e.Category?.Name ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(categoryName)
                && !IsDoorOrWindowHostedElement(e, haystack)
                && ContainsAny(
                    categoryName,
                    "Opening",
                    "Openings",
                    "Apertura",
                    "Aperturas",
                    "Hueco",
                    "Huecos",
                    "Shaft Opening",
                    "Wall Opening",
                    "Floor Opening",
                    "Roof Opening",
                    "Ceiling Opening",
                    "Toposolid Opening",
                    "Penetration",
                    "Cutout"))
            {
                return true;
            }

            return false;
        }

        private static bool IsOpeningOrVoidGraphicsStyle(GraphicsStyle style)
        {
            if (style == null)
            {
                return false;
            }

            // A graphics style is judged by its style category first: a void category id or an
            // opening-like category name is enough.
            var category = style.GraphicsStyleCategory;
            if (category != null)
            {
                var builtInCategory = GetBuiltInCategory(category);
                if (builtInCategory.HasValue && IsVoidOpeningBuiltInCategory(builtInCategory.Value))
                {
                    return true;
                }

                if (IsOpeningGraphicsStyleCategoryName(category.Name ?? string.Empty))
                {
                    return true;
                }
            }

            // Otherwise the category name and the style name are joined, with blanks dropped. For
            // example, a null category with a style named "Void Cut" gives "Void Cut", which the
            // void word scan accepts.
            var haystack = string.Join(
                " ",
                new[] { category?.Name, style.Name }
                    .Where(s => !string.IsNullOrWhiteSpace(s)));
            return IsVoidOpeningCategoryHaystack(haystack) || IsExportVoidOrHoleHaystack(haystack);
        }

        private static bool IsOpeningGraphicsStyleCategoryName(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return false;
            }

            // Line-like style names are rejected first, so a name that is both line-like and
            // opening-like counts as a line, not an opening.
            if (IsLineLikeGraphicsStyleCategoryName(categoryName))
            {
                return false;
            }

            // A name must carry an opening or void word to qualify.
            if (!ContainsAny(
                    categoryName,
                    "Opening",
                    "Openings",
                    "Apertura",
                    "Hueco",
                    "Void",
                    "Penetration",
                    "Cutout",
                    "Shaft",
                    "Subtractive",
                    "Recess"))
            {
                return false;
            }

            // Door and window names pass only when they also name an opening, cut, projection or
            // void. For example, "Window Recess" is rejected here, while "Window Opening"
            // qualifies.
            if (ContainsAny(categoryName, "Door", "Window", "Puerta", "Ventana")
                && !ContainsAny(
                    categoryName,
                    "Opening",
                    "Cut",
                    "Projection",
                    "Void",
                    "Hueco",
                    "Apertura"))
            {
                return false;
            }

            return true;
        }

        private static string BuildExportElementHaystack(Element e)
        {
            if (e == null)
            {
                return string.Empty;
            }

            // Starts with the category name, the runtime type name and the element name. The
            // capacity of 12 is only a starting size, since parameters can add more entries.
            var parts = new List<string>(12)
            {
                e.Category?.Name,
                e.GetType().Name,
                e.Name
            };

            // Family instances also add their family and type names; a null Symbol adds nulls,
            // which the final filter drops.
            if (e is FamilyInstance familyInstance)
            {
                parts.Add(familyInstance.Symbol?.FamilyName);
                parts.Add(familyInstance.Symbol?.Name);
            }

            var builtInCategory = GetBuiltInCategory(e.Category);
            if (builtInCategory.HasValue)
            {
                // The enum name, such as OST_Doors, lets the token checks match category ids as
                // text. A raw id with no declared enum name prints as a number instead.
                parts.Add(builtInCategory.Value.ToString());
            }

            AppendExportVoidHintParameters(e, parts);

            // Null and blank parts are dropped and the rest are joined with single spaces.
            return string.Join(" ", parts.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        private static void AppendExportVoidHintParameters(Element e, List<string> parts)
        {
            // An element without a parameter set adds nothing.
            if (e?.Parameters == null)
            {
                return;
            }

            foreach (Parameter param in e.Parameters)
            {
                var name = param?.Definition?.Name;
                if (name == null || string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Only parameters whose names hint at IFC, ODB, export, class, type, opening or
                // void data are read. Free text in other parameters never reaches the void and
                // line word scans.
                if (name.IndexOf("IFC", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Ifc", StringComparison.Ordinal) < 0
                    && name.IndexOf("ODB", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Export", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Class", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Tipo", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Hueco", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Opening", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Apertura", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Void", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                // Both the parameter name and its value are added. For example, a parameter
                // "Export Class" valued "IfcOpeningElement" adds both, and the value alone is
                // enough for the void scan. The formatted value string is preferred, with the raw
                // string as the fallback.
                parts.Add(name);
                var value = param.AsValueString() ?? param.AsString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    parts.Add(value);
                }
            }
        }

        /// <summary>True when haystack describes a void/hole family member (ODB, IfcOpening, Hueco de eje, etc.).</summary>
        private static bool IsExportVoidOrHoleHaystack(string haystack)
        {
            if (string.IsNullOrWhiteSpace(haystack))
            {
                return false;
            }

            // "Avoid…" / "Voided…" tokens must not trip void detection on normal walls.
            if (ContainsAny(haystack, "Avoid", "Voided", "Avoidance"))
            {
                return false;
            }

            // Non-void IfcDoor / IfcWindow / room-separation misc with "opening" in geometry hints
            if (ContainsAny(haystack, "IfcDoor", "IfcWindow", "IFCDOOR", "IFCWINDOW")
                && !ContainsAny(
                    haystack,
                    "Void",
                    "Opening",
                    "Hueco",
                    "Apertura",
                    "ODB-VOID",
                    "IfcOpening",
                    "Opening Element",
                    "Opening Void")
                && !ExportVoidOpeningWordRegex.IsMatch(haystack))
            {
                return false;
            }

            // These are explicit void and opening markers in English, Spanish and Revit category
            // enum names; a match reports a void. The "Avoid" and IfcDoor exits above run before
            // this list, so they take priority over it.
            if (ContainsAny(
                haystack,
                "ODB-VOID",
                "ODB_VOID",
                "ODB VOID",
                "ODB-OPENING",
                "ODB_OPENING",
                "-VOID-",
                "_VOID_",
                "IfcVoid",
                "IFCVOID",
                "Ifc Opening",
                "IfcOpening",
                "IfcOpeningElement",
                "IFCOPENING",
                "IfcExtrusionVoid",
                "Opening Element",
                "Opening Void",
                "Opening Cut",
                "Opening Projection",
                "Empty Opening",
                "Shaft Opening",
                "Shaft Openings",
                "Wall Opening",
                "Floor Opening",
                "Roof Opening",
                "Ceiling Opening",
                "Column Opening",
                "Toposolid Opening",
                "Rectangular Straight Wall Opening",
                "Straight Wall Opening",
                "Arc Wall Rect Opening",
                "Penetration",
                "Cutout",
                "Recess",
                "Subtractive",
                "Notch",
                "Hueco",
                "Huecos",
                "Hueco de eje",
                "Huecos de eje",
                "Apertura de eje",
                "Aperturas de eje",
                "Apertura de muro",
                "Aperturas de muro",
                "Vacío",
                "Vacio",
                "Vacios",
                "OST_ShaftOpening",
                "OST_SWallRectOpening",
                "OST_ArcWallRectOpening",
                "OST_RoofOpening",
                "OST_FloorOpening",
                "OST_CeilingOpening",
                "OST_ToposolidOpening"))
            {
                return true;
            }

            // Any remaining "void" text, in any letter case, counts as a void, for example
            // "Generic Void". The "Avoid" exit above has already run by this point.
            if (haystack.IndexOf("void", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // A match of ExportVoidOpeningWordRegex alone is not enough.
            // ExportVoidOpeningContextRegex must also match, or an explicit opening marker must be
            // present.
            if (ExportVoidOpeningWordRegex.IsMatch(haystack))
            {
                if (ExportVoidOpeningContextRegex.IsMatch(haystack)
                    || ContainsAny(haystack, "Opening Element", "Opening Void", "IfcOpening"))
                {
                    return true;
                }
            }

            // The last rule needs "Opening" with a space on one side plus a host word. For
            // example, "Structural Opening Frame" has "Opening " and "Structural".
            if (ContainsAny(haystack, " Opening", "Opening ")
                && ContainsAny(
                    haystack,
                    "Wall",
                    "Muro",
                    "Floor",
                    "Piso",
                    "Slab",
                    "Losa",
                    "Roof",
                    "Techo",
                    "Ceiling",
                    "Plaf",
                    "Shaft",
                    "Eje",
                    "Column",
                    "Toposolid",
                    "Structural",
                    "Mass",
                    "Analytical"))
            {
                return true;
            }

            return false;
        }

        private static bool IsDoorOrWindowHostedElement(Element e, string haystack)
        {
            // A haystack that reads as a void is never a door or window, so void markers override
            // door wording.
            if (IsExportVoidOrHoleHaystack(haystack))
            {
                return false;
            }

            // Door and window category ids decide first, then their enum names in the haystack,
            // then the door and window words.
            var builtInCategory = GetBuiltInCategory(e.Category);
            if (builtInCategory == BuiltInCategory.OST_Doors
                || builtInCategory == BuiltInCategory.OST_Windows)
            {
                return true;
            }

            if (ContainsAny(haystack, "OST_Doors", "OST_Windows"))
            {
                return true;
            }

            return ContainsAny(haystack, "Door", "Puerta", "Window", "Ventana", "IfcDoor", "IfcWindow")
                   && !ContainsAny(haystack, "Opening Cut", "Opening Projection", "Apertura de corte");
        }

        private static bool IsVoidOpeningBuiltInCategory(BuiltInCategory builtInCategory)
        {
            // Compares against a fixed set of 21 raw category ids written as integer casts. A cast
            // works whether or not the enum declares a name for the value, and adding a category
            // means adding one more comparison.
            return builtInCategory == (BuiltInCategory)(-2000996)
                   || builtInCategory == (BuiltInCategory)(-2000997)
                   || builtInCategory == (BuiltInCategory)(-2000999)
                   || builtInCategory == (BuiltInCategory)(-2000897)
                   || builtInCategory == (BuiltInCategory)(-2000898)
                   || builtInCategory == (BuiltInCategory)(-2000899)
                   || builtInCategory == (BuiltInCategory)(-2000994)
                   || builtInCategory == (BuiltInCategory)(-2000995)
                   || builtInCategory == (BuiltInCategory)(-2000810)
                   || builtInCategory == (BuiltInCategory)(-2003417)
                   || builtInCategory == (BuiltInCategory)(-2000998)
                   || builtInCategory == (BuiltInCategory)(-2009665)
                   || builtInCategory == (BuiltInCategory)(-2000958)
                   || builtInCategory == (BuiltInCategory)(-2008095)
                   || builtInCategory == (BuiltInCategory)(-2008184)
                   || builtInCategory == (BuiltInCategory)(-2009513)
                   || builtInCategory == (BuiltInCategory)(-2000021)
                   || builtInCategory == (BuiltInCategory)(-2000022)
                   || builtInCategory == (BuiltInCategory)(-2000026)
                   || builtInCategory == (BuiltInCategory)(-2000027)
                   || builtInCategory == (BuiltInCategory)(-2001095);
        }

        private static bool IsVoidOpeningCategoryHaystack(string haystack)
        {
            // Applies the same rule set as IsExportVoidOrHoleHaystack, so graphics style names and
            // element haystacks are judged alike.
            return IsExportVoidOrHoleHaystack(haystack);
        }

        private static bool IsAreaExportElement(Element element)
        {
            if (element == null)
            {
                return false;
            }

            // Areas are matched by type first, then by category id, then by category name.
            if (element is Area)
            {
                return true;
            }

            var builtInCategory = GetBuiltInCategory(element.Category);
            if (builtInCategory.HasValue && IsAreaRelatedBuiltInCategory(builtInCategory.Value))
            {
                return true;
            }

            return IsAreaRelatedCategoryName(element.Category?.Name);
        }

        private static bool IsAreaRelatedBuiltInCategory(BuiltInCategory builtInCategory)
        {
            return builtInCategory == BuiltInCategory.OST_Areas
                   || builtInCategory == BuiltInCategory.OST_AreaTags
                   || builtInCategory == (BuiltInCategory)(-2000165)
                   || builtInCategory == (BuiltInCategory)(-2000079);
        }

        private static bool IsAreaRelatedCategoryName(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return false;
            }

            // Bare names must match exactly, ignoring case, so "Area" matches but a name that
            // merely starts with "Area" does not. Longer phrases are then matched as tokens.
            if (string.Equals(categoryName, "Areas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryName, "Áreas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryName, "Area", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryName, "Área", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return ContainsAny(
                categoryName,
                "Area Tag",
                "Area Tags",
                "Etiqueta de área",
                "Etiquetas de área",
                "Area Scheme",
                "Area Schemes",
                "Esquema de áreas",
                "Esquema de areas",
                "Area Color Fill",
                "Relleno de color de área",
                "Relleno de color de area",
                "Area Boundary",
                "Area Boundaries",
                "Límite de área",
                "Límites de área",
                "Gross Building Area",
                "Área bruta",
                "Area Based Load",
                "Carga basada en área");
        }

        private bool ShouldSkipElement(Element e)
        {
            // Plantings are kept before any other rule runs, so no later exclusion can drop them.
            // A true result leaves the element out of the export; false exports it.
            if (IsPlantingElement(e))
            {
                return false;
            }

            if (IsAreaExportElement(e))
            {
                return true;
            }

            if (e is Material)
            {
                return true;
            }

            // This is computed before the skip chain so that both import rules below can keep
            // OBJ-backed family instances.
            bool isObjBacked = IsObjBasedFamilyElement(e);

            if (IsOpeningVoidOrShaftElement(e))
            {
                return true;
            }

            // Line elements are skipped here. IsAnyLineElement also treats every annotation
            // category as a line.
            if (IsAnyLineElement(e))
            {
                return true;
            }

            if (e is Family)
            {
                return true;
            }

            if (e is ProjectInfo)
            {
                return true;
            }

            if (e is BasePoint)
            {
                return true;
            }

            if (IsTwoDimensionalElement(e))
            {
                return true;
            }

            if (e is ReferencePlane)
            {
                return true;
            }

            if (e.Category != null
                && e.Category.CategoryType == Autodesk.Revit.DB.CategoryType.Annotation)
            {
                return true;
            }

            // Light types are matched by their full type name string rather than by a type test.
            var fullName = e.GetType().FullName ?? e.GetType().Name;
            if (string.Equals(fullName, "Autodesk.Revit.DB.Light", StringComparison.Ordinal)
                || string.Equals(fullName, "Autodesk.Revit.DB.LightSource", StringComparison.Ordinal))
            {
                return true;
            }

            // Past this point e.Category is non-null, which the category-type, parent and name
            // checks below rely on.
            if (e.Category == null)
            {
                return true;
            }

            var builtInCategory = GetBuiltInCategory(e.Category);
            var isPlanting = IsPlantingElement(e);
            var isPipeNetwork = IsPipeNetworkElementCategory(builtInCategory);
            // Non-model categories are skipped unless they are pipe network parts or
            // ShouldForceExportNonModelCategory allows them by id or name.
            if (!isPlanting && e.Category.CategoryType != Autodesk.Revit.DB.CategoryType.Model
                && !isPipeNetwork)
            {
                if (!ShouldForceExportNonModelCategory(builtInCategory, e.Category?.Name))
                {
                    return true;
                }
            }

            // Subcategories under a non-model parent are skipped too, again with the exception of
            // pipe network parts.
            if (!isPlanting && !isPipeNetwork && e.Category.Parent != null
                && e.Category.Parent.CategoryType != Autodesk.Revit.DB.CategoryType.Model)
            {
                return true;
            }

            if (e is RevitLinkInstance)
            {
                return true;
            }

            // Imports are skipped unless they are OBJ content. isObjBacked is only true for a
            // FamilyInstance, so an ImportInstance is kept only through IsObjImportInstance.
            if (e is ImportInstance
                && !IsObjImportInstance(e)
                && !isObjBacked)
            {
                return true;
            }

            // Two categories are excluded by raw id here, ahead of the broader ShouldSkipCategory
            // list.
            if (builtInCategory == (BuiltInCategory)(-2001370))
            {
                return true;
            }

            if (builtInCategory == (BuiltInCategory)(-2000500))
            {
                return true;
            }

            if (builtInCategory.HasValue && ShouldSkipCategory(builtInCategory.Value))
            {
                return true;
            }

            // From here on, the checks run on the category display name and catch English and
            // Spanish categories that no id rule above matched.
            var categoryName = e.Category?.Name ?? string.Empty;
            if (ContainsAny(
                categoryName,
                "Model Lines",
                "Model Line",
                "Matchline",
                "Matchlines",
                "Path of Travel",
                "Linework",
                "Contour Lines",
                "Contour Line"))
            {
                return true;
            }

            if (ContainsAny(categoryName, "Reference Plane", "Reference Planes", "Plano de referencia", "Planos de referencia"))
            {
                return true;
            }

            if (ContainsAny(categoryName, "Internal Origin", "Origen interno"))
            {
                return true;
            }

            if (IsPropertyLineCategoryByName(categoryName))
            {
                return true;
            }

            // Any category name containing "DWG" is skipped, with no OBJ exception.
            if (categoryName.IndexOf("DWG", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Import categories are kept only as 3D object categories or OBJ content. For example,
            // a category named "Imports in Families" is skipped unless the element's names mention
            // ".obj".
            if (categoryName.IndexOf("Import", StringComparison.OrdinalIgnoreCase) >= 0
                && !ContainsAny(categoryName, "3D Object", "3D Objects", "Objeto 3D", "Objetos 3D")
                && !IsObjImportInstance(e)
                && !isObjBacked)
            {
                return true;
            }

            if (categoryName.IndexOf("Analytical", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            if (categoryName.IndexOf("Analítico", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Plain "Lines" must match exactly, ignoring case, so longer names that contain
            // "Lines" are left to the other rules.
            if (string.Equals(categoryName, "Lines", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryName, "Líneas", StringComparison.OrdinalIgnoreCase)
                || string.Equals(categoryName, "Lineas", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (categoryName.IndexOf("Legend", StringComparison.OrdinalIgnoreCase) >= 0
                || categoryName.IndexOf("Leyenda", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Explicit category exclusions are waived for vegetation, which is judged from the
            // element itself.
            if (IsExplicitlyExcludedCategoryName(categoryName) && !IsVegetationElementHaystack(e))
            {
                return true;
            }

            if (ContainsAny(categoryName, "Light Source", "Lighting Source", "Origen de luz", "Fuente de luz"))
            {
                return true;
            }

            if (ContainsAny(categoryName, "Camera", "Cámara", "Camaras"))
            {
                return true;
            }

            // An element that passes every rule is exported.
            return false;
        }

        private static bool IsPipeNetworkElementCategory(BuiltInCategory? builtInCategory)
        {
            // A null category compares unequal to every value, so a missing id never counts as
            // pipe network.
            return builtInCategory == BuiltInCategory.OST_PipeCurves
                   || builtInCategory == BuiltInCategory.OST_FlexPipeCurves
                   || builtInCategory == BuiltInCategory.OST_PipeFitting
                   || builtInCategory == BuiltInCategory.OST_PipeAccessory;
        }

        private static bool IsObjImportInstance(Element element)
        {
            if (!(element is ImportInstance importInstance))
            {
                return false;
            }

            // OBJ imports are recognised by a 3D object import category name. Otherwise the
            // instance, its type and several name or file parameters are searched for ".obj".
            var categoryName = importInstance.Category?.Name ?? string.Empty;
            if (ContainsAny(categoryName, "3D Object", "3D Objects", "Objeto 3D", "Objetos 3D"))
            {
                return true;
            }

            // A missing document, type or parameter yields null, which the loop skips.
            var typeElement = importInstance.Document?.GetElement(importInstance.GetTypeId());
            var candidates = new[]
            {
                importInstance.Name,
                typeElement?.Name,
                importInstance.LookupParameter("Name")?.AsString(),
                importInstance.LookupParameter("Type Name")?.AsString(),
                importInstance.LookupParameter("File Name")?.AsString(),
                importInstance.LookupParameter("Filename")?.AsString(),
                importInstance.LookupParameter("Source")?.AsString()
            };

            foreach (var candidate in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidate))
                {
                    continue;
                }

                // Leading and trailing spaces are trimmed, and ".obj" text anywhere counts, for
                // example "chair.obj" or "chair.obj (2)".
                var normalized = candidate.Trim();
                if (normalized.EndsWith(".obj", StringComparison.OrdinalIgnoreCase)
                    || normalized.IndexOf(".obj", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsObjBasedFamilyElement(Element element)
        {
            if (!(element is FamilyInstance familyInstance))
            {
                return false;
            }

            // Uses the same ".obj" text search as for imports, but over family and symbol names
            // and with no category shortcut.
            var typeElement = familyInstance.Document?.GetElement(familyInstance.GetTypeId());
            var candidates = new[]
            {
                familyInstance.Name,
                familyInstance.Symbol?.Name,
                familyInstance.Symbol?.FamilyName,
                typeElement?.Name,
                familyInstance.LookupParameter("Name")?.AsString(),
                familyInstance.LookupParameter("Type Name")?.AsString(),
                familyInstance.LookupParameter("File Name")?.AsString(),
                familyInstance.LookupParameter("Filename")?.AsString(),
                familyInstance.LookupParameter("Source")?.AsString()
            };

            return candidates.Any(v =>
                !string.IsNullOrWhiteSpace(v)
                && v.IndexOf(".obj", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool IsTwoDimensionalElement(Element element)
        {
            if (element == null)
            {
                return false;
            }

            // Curve elements count as 2D by their type alone.
            if (element is CurveElement)
            {
                return true;
            }

            if (element is FamilyInstance detailFamilyInstance)
            {
                // A missing symbol or family maps to Invalid, which is neither placement type, so
                // such an instance falls through to the name test.
                var placement = detailFamilyInstance.Symbol?.Family?.FamilyPlacementType
                                ?? FamilyPlacementType.Invalid;
                if (placement == FamilyPlacementType.ViewBased
                    || placement == FamilyPlacementType.CurveBasedDetail)
                {
                    return true;
                }
            }

            var categoryName = element.Category?.Name ?? string.Empty;
            // A category is treated as 2D when ContainsAny finds any of these tokens in its name,
            // including broad ones such as "Symbol" and "Detail".
            return ContainsAny(
                categoryName,
                "Detail",
                "Detail Items",
                "Detail Components",
                "Annotation",
                "Annotations",
                "Symbol",
                "Símbolo",
                "Símbolos",
                "Etiqueta",
                "Etiquetas");
        }

        private static bool IsModelOrAnnotationLineElement(Element element)
        {
            // This is a thin wrapper that gives the same result as IsAnyLineElement.
            return IsAnyLineElement(element);
        }

        private static bool IsLineLikeElement(Element element)
        {
            return IsAnyLineElement(element);
        }

        private static bool IsAnyLineElement(Element element)
        {
            if (element == null)
            {
                return false;
            }

            // Tests run from cheapest to costliest: element type, then category type and id, then
            // the haystack, whose build reads every parameter, then category and runtime type
            // names.
            if (element is CurveElement)
            {
                return true;
            }

            var category = element.Category;
            if (category != null)
            {
                // Every annotation category counts as a line here, so ShouldSkipElement drops tags
                // and text through this method.
                if (category.CategoryType == Autodesk.Revit.DB.CategoryType.Annotation)
                {
                    return true;
                }

                var bic = GetBuiltInCategory(category);
                if (bic.HasValue && IsLineBuiltInCategory(bic.Value))
                {
                    return true;
                }
            }

            var haystack = BuildExportElementHaystack(element);
            if (IsLineLikeElementHaystack(haystack))
            {
                return true;
            }

            var categoryName = element.Category?.Name ?? string.Empty;
            var typeName = element.GetType().Name ?? string.Empty;
            // Broad tokens such as "Line" and "Lines" sit beside grids, sketches, split faces,
            // insulation lining and travel paths in this category-name list.
            if (ContainsAny(
                categoryName,
                "Line",
                "Lines",
                "Línea",
                "Líneas",
                "Linea",
                "Lineas",
                "Detail Line",
                "Detail Lines",
                "Detail Items",
                "Detail Components",
                "Annotation",
                "Annotations",
                "Anotación",
                "Anotaciones",
                "Path of Travel",
                "Grids",
                "Rejillas",
                "Insulation Lining",
                "Sketch",
                "Split Face",
                "Linework",
                "Matchline",
                "Matchlines",
                "Contour Line",
                "Contour Lines"))
            {
                return true;
            }

            // Last, the runtime type name is checked, so line classes are caught even when the
            // element has no category.
            return ContainsAny(
                typeName,
                "ModelLine",
                "DetailLine",
                "SketchLine",
                "CurveElement",
                "SymbolicCurve",
                "LineElement",
                "PolyLine");
        }

    }
}
