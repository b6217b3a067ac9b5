/*
 * Measures how dense a family document's geometry is and turns that into upload warnings.
 * AnalyzeFamilyDocumentGeometry triangulates the fine-detail geometry of each nested family type
 * and of the family's own elements, and keeps the largest total in a GeometryStats.
 * BuildRumConflictMessages then checks that total and a file size against fixed limits, using
 * FormatTriangleLabel for the count it shows. The class keeps no state, so the methods can be
 * called in any order.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BeldeVel.Services
{
    /// <summary>
    /// Heurísticas de exportación / guardado de familias.
    /// </summary>
    public static class RumFamilyExportScanHelper
    {
        public sealed class GeometryStats
        {
            /// <summary>
            /// Holds the triangle total of the single densest type, not a sum over all types, and
            /// stays 0 when nothing could be counted.
            /// </summary>
            public int MaxTrianglesInAnyType { get; set; }
        }

        /// <summary>
        /// Máximo de triángulos entre tipos de familia.
        /// </summary>
        public static GeometryStats AnalyzeFamilyDocumentGeometry(Document famDoc)
        {
            var stats = new GeometryStats();
            // A null document or a project document gives zero stats instead of an exception.
            if (famDoc == null || !famDoc.IsFamilyDocument)
                return stats;

            int max = 0;
            // Fine detail asks for the most detailed representation, so the count reflects the
            // heaviest version of each type; references and hidden objects are left out.
            var geoOpts = new Options
            {
                DetailLevel = ViewDetailLevel.Fine,
                ComputeReferences = false,
                IncludeNonVisibleObjects = false
            };

            foreach (Element e in new FilteredElementCollector(famDoc).OfClass(typeof(FamilySymbol)))
            {
                if (!(e is FamilySymbol fs)) continue;
                // Errors are caught for each type separately, so one failing type does not stop
                // the scan of the others.
                try
                {
                    var ge = fs.get_Geometry(geoOpts);
                    int c = CountTriangles(ge);
                    if (c > max)
                        max = c;
                }
                catch
                {
                    // Algunas familias sin geometría en vista: ignorar.
                }
            }

            // The family's own elements make up the geometry of its current type; the symbols
            // above are those of nested families only.
            int own = 0;
            foreach (Element e in new FilteredElementCollector(famDoc).WhereElementIsNotElementType())
            {
                try
                {
                    own += CountTriangles(e.get_Geometry(geoOpts));
                }
                catch
                {
                }
            }
            if (own > max)
                max = own;

            stats.MaxTrianglesInAnyType = max;
            return stats;
        }

        public static string FormatTriangleLabel(int triangleCount)
        {
            // Zero or negative counts show a dash instead of a number.
            if (triangleCount <= 0)
                return "—";
            double d = triangleCount;
            if (d < 1000)
                return "~" + triangleCount + " Δ";
            // Thousands and millions keep one optional decimal in invariant culture, e.g. 1500
            // gives "~1.5k Δ" and 2345678 gives "~2.3M Δ".
            if (d < 1000000)
                return "~" + (d / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "k Δ";
            return "~" + (d / 1000000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "M Δ";
        }

        /// <summary>
        /// Mensajes de advertencia.
        /// </summary>
        public static List<string> BuildRumConflictMessages(
            GeometryStats stats,
            Document projectDoc,
            Family fam,
            long sizeBytes)
        {
            var msgs = new List<string>();
            if (stats == null)
                return msgs;

            // The limit applies to the densest single type; the appended label formats that same
            // count.
            if (stats.MaxTrianglesInAnyType > 500000)
            {
                msgs.Add(
                    "Geometría muy densa en un tipo de familia (>" +
                    FormatTriangleLabel(stats.MaxTrianglesInAnyType) +
                    "); la exportación RÜM puede simplificar o tardar.");
            }

            // 50 MB here is 50 × 1024 × 1024 = 52,428,800 bytes; a file of exactly that size does
            // not trigger the warning.
            if (sizeBytes > 50L * 1024L * 1024L)
            {
                msgs.Add("Archivo .rfa temporal grande (>50 MB) al guardar la familia en edición.");
            }

            return msgs;
        }

        private static int CountTriangles(GeometryElement geo)
        {
            if (geo == null) return 0;
            int n = 0;
            foreach (GeometryObject obj in geo)
            {
                n += CountTriangles(obj);
            }

            return n;
        }

        /// <summary>
        /// Nested instances recurse through their symbol geometry, so triangles in nested families
        /// add to the parent's total; curves, points and any other object types count 0.
        /// </summary>
        private static int CountTriangles(GeometryObject obj)
        {
            switch (obj)
            {
                case Solid s:
                    return CountTriangles(s);
                case GeometryInstance gi:
                    return CountTriangles(gi.GetSymbolGeometry());
                case Mesh m:
                    return m.NumTriangles;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Each face is triangulated on its own and the triangle counts are summed; a face whose
        /// triangulation returns null adds nothing.
        /// </summary>
        private static int CountTriangles(Solid solid)
        {
            if (solid == null || solid.Faces.Size == 0)
                return 0;
            int t = 0;
            foreach (Face f in solid.Faces)
            {
                Mesh m = f.Triangulate();

                if (m != null)
                    t += m.NumTriangles;
            }

            return t;
        }
    }
}
