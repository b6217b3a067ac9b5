/*
 * Builds one SVG floor plan per level from its rooms and walls, with data attributes that describe
 * each zone. ExportAllLevels sorts the levels by elevation and calls ExportLevel for each one,
 * turning any exception into a result that carries only a warning. ExportLevel collects the
 * level's rooms and walls and computes a shared padded bounding box in Revit feet. It then writes
 * walls and rooms as paths through CurveToSvgPath and BoundaryLoopsToSvgPath, which map each point
 * into metres with the Y axis flipped. The box must be complete before any path is written,
 * because minX and maxY are the origin for every coordinate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace BeldeVel.Services
{
    /// <summary>
    /// Genera un SVG por nivel: muros y zonas (Rooms) con atributos data-* del esquema RÜM.
    /// </summary>
    internal static class RumFloorPlanSvgExporter
    {
        // Pies Revit → Metros
        private const double FeetToM = 0.3048;

        // Padding del bounding box en metros (se convierte a pies internamente)
        private const double SvgPaddingM = 2.0;

        public sealed class LevelSvgResult
        {
            public string LevelName    { get; set; }
            public double ElevationM   { get; set; }
            /// <summary>
            /// SvgContent and FileName stay null when a level is skipped or fails; only the name,
            /// elevation and Warning are set then.
            /// </summary>
            public string SvgContent   { get; set; }
            public string FileName     { get; set; }
            public int    RoomCount    { get; set; }
            public int    WallCount    { get; set; }
            /// <summary>
            /// Null on success unless rooms existed but none of them produced a path.
            /// </summary>
            public string Warning      { get; set; }
        }

        /// <summary>
        /// Recorre todos los niveles del modelo y genera un SVG por cada uno.
        /// </summary>
        public static List<LevelSvgResult> ExportAllLevels(Document doc)
        {
            var results = new List<LevelSvgResult>();
            if (doc == null) return results;

            // ✅ Ordenar niveles de menor a mayor elevación (basement → floor → roof)
            var levels = new FilteredElementCollector(doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .ToList();

            // Each level gets its own try, so a failure on one level still leaves entries for the
            // others, and the list keeps elevation order.
            foreach (var level in levels)
            {
                LevelSvgResult r;
                try
                {
                    r = ExportLevel(doc, level);
                }
                catch (Exception ex)
                {
                    r = new LevelSvgResult
                    {
                        LevelName  = level.Name,
                        ElevationM = level.Elevation * FeetToM,
                        Warning    = "Error al exportar nivel: " + ex.Message
                    };
                }
                if (r != null) results.Add(r);
            }

            return results;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Exportar un nivel concreto
        // ─────────────────────────────────────────────────────────────────────
        private static LevelSvgResult ExportLevel(Document doc, Level level)
        {
            // Finish boundaries follow the finished face of the bounding walls rather than their
            // centre line.
            var segOpts = new SpatialElementBoundaryOptions
            {
                // Finish: cara de acabado del muro
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };

            // Recopilar Rooms
            var rooms = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .OfType<Autodesk.Revit.DB.Architecture.Room>()
                .Where(r => r.LevelId == level.Id && r.Area > 0.01)
                .ToList();

            // Recopilar Muros
            var walls = new FilteredElementCollector(doc)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType()
                .Cast<Wall>()
                .Where(w => w.LevelId == level.Id)
                .ToList();

            // Rooms of 0.01 square feet or less were already filtered out, so a level that has
            // only such rooms and no walls also lands here.
            if (rooms.Count == 0 && walls.Count == 0)
            {
                // Nivel sin cuartos ni muros: omitir pero avisar
                return new LevelSvgResult
                {
                    LevelName  = level.Name,
                    ElevationM = level.Elevation * FeetToM,
                    Warning    = $"Nivel '{level.Name}': sin cuartos ni muros para exportar."
                };
            }

            // ── Calcular Bounding Box de todo el contenido ──────────────────
            double minX = double.MaxValue, minY = double.MaxValue;
            // These starting values make sure the first expanded point sets all four limits.
            double maxX = double.MinValue, maxY = double.MinValue;
            bool hasGeom = false;

            // This local function closes over the four limits; hasGeom records that at least one
            // point arrived.
            void ExpandBB(XYZ pt)
            {
                if (pt.X < minX) minX = pt.X;
                if (pt.Y < minY) minY = pt.Y;
                if (pt.X > maxX) maxX = pt.X;
                if (pt.Y > maxY) maxY = pt.Y;
                hasGeom = true;
            }

            // BB desde los boundaries de Rooms
            foreach (var room in rooms)
            {
                try
                {
                    // Boundaries are tessellated into points for the extents, so arcs widen the
                    // box by their sampled points and not only by their end points.
                    var loops = room.GetBoundarySegments(segOpts);
                    if (loops == null) continue;
                    foreach (var loop in loops)
                        foreach (var seg in loop)
                        {
                            var curve = seg?.GetCurve();
                            if (curve == null) continue;
                            foreach (var pt in curve.Tessellate())
                                ExpandBB(pt);
                        }
                }
                catch { /* ignorar rooms sin geometría válida */ }
            }

            // BB desde los ejes de muros
            foreach (var wall in walls)
            {
                try
                {
                    // Walls without a location curve are skipped here and again when they are
                    // drawn.
                    if (!(wall.Location is LocationCurve lc) || lc.Curve == null) continue;
                    foreach (var pt in lc.Curve.Tessellate())
                        ExpandBB(pt);
                }
                catch { }
            }

            // Reached when every room and wall failed or gave no curves.
            if (!hasGeom)
            {
                return new LevelSvgResult
                {
                    LevelName  = level.Name,
                    ElevationM = level.Elevation * FeetToM,
                    Warning    = $"Nivel '{level.Name}': sin geometria valida."
                };
            }

            // Padding en metros → pies
            double pad = SvgPaddingM / FeetToM;
            // The 2 m padding is converted to feet first (about 6.56 ft) because the limits are
            // still in feet; e.g. content 10 m wide gives a canvas 14 m wide.
            minX -= pad; minY -= pad; maxX += pad; maxY += pad;

            // Width and height are in metres, so one SVG user unit is one metre; the 0.4px label
            // font and 0.05 stroke in the style are therefore in metres too.
            double svgW = (maxX - minX) * FeetToM;
            double svgH = (maxY - minY) * FeetToM;

            // ── Construir SVG ───────────────────────────────────────────────
            var sb = new StringBuilder(16 * 1024);

            // Example: a level named "Nivel 1" gives "level_nivel_1"; the wall and room group ids
            // reuse this id.
            string levelId = ToSvgId("level_" + level.Name);

            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\"");
            sb.AppendLine($"     viewBox=\"0 0 {F(svgW)} {F(svgH)}\"");
            sb.AppendLine($"     data-rum-schema=\"rum_floor_plan_v1\"");
            sb.AppendLine($"     data-level=\"{EscXml(level.Name)}\"");
            sb.AppendLine($"     data-elevation-m=\"{F(level.Elevation * FeetToM)}\">");
            sb.AppendLine("<defs><style>");
            sb.AppendLine("  .rum-room { fill:#ddeef5; stroke:#5a9cb0; stroke-width:0.05; cursor:pointer; transition:fill 0.25s; }");
            sb.AppendLine("  .rum-room:hover { fill:#a8d4e8; }");
            sb.AppendLine("  .rum-label { font-family:sans-serif; font-size:0.4px; fill:#1a3a4a; text-anchor:middle; dominant-baseline:middle; pointer-events:none; }");
            sb.AppendLine("  .rum-wall { stroke:#2c2c2c; fill:none; stroke-linecap:square; stroke-linejoin:miter; }");
            sb.AppendLine("</style></defs>");

            // This group repeats the level name and elevation already set on the root element.
            sb.AppendLine($"<g id=\"{levelId}\" class=\"rum-level\" data-level=\"{EscXml(level.Name)}\" data-elevation-m=\"{F(level.Elevation * FeetToM)}\">");

            // ── Muros ──────────────────────────────────────────────────────
            int wallCount = 0;
            // Walls are written before rooms, so rooms paint over the walls where they overlap.
            sb.AppendLine($"  <g id=\"walls_{levelId}\" class=\"rum-walls-layer\">");
            foreach (var wall in walls)
            {
                try
                {
                    if (!(wall.Location is LocationCurve lc) || lc.Curve == null)
                        continue;

                    // minX and maxY act as the origin: x grows to the right from the padded left
                    // edge and y grows downward from the padded top edge.
                    string path = CurveToSvgPath(lc.Curve, minX, maxY, FeetToM);
                    if (string.IsNullOrEmpty(path)) continue;

                    // Wall.Width is in feet, so the stroke is the wall thickness in metres with a
                    // 0.06 m minimum; e.g. a 0.5 ft wall gives 0.1524.
                    double sw = Math.Max(0.06, wall.Width * FeetToM);
                    sb.AppendLine($"    <path class=\"rum-wall\" stroke-width=\"{F(sw)}\" d=\"{path}\"/>");
                    wallCount++;
                }
                catch { }
            }
            sb.AppendLine("  </g>");

            // ── Zonas (Rooms) ──────────────────────────────────────────────
            int roomCount = 0;
            sb.AppendLine($"  <g id=\"rooms_{levelId}\" class=\"rum-rooms-layer\">");
            foreach (var room in rooms)
            {
                try
                {
                    IList<IList<BoundarySegment>> loops = room.GetBoundarySegments(segOpts);
                    // Boundaries are read again with the same options used for the extents, so the
                    // paths fall inside the box.
                    if (loops == null || loops.Count == 0) continue;

                    string path = BoundaryLoopsToSvgPath(loops, minX, maxY, FeetToM);
                    if (string.IsNullOrEmpty(path)) continue;

                    // The id is built from the raw room name, before the "Sin Nombre" fallback
                    // below.
                    string zoneId   = ToSvgId("rm_" + room.Name + "_" + level.Name);
                    // A null name becomes "Sin Nombre" and a null number becomes an empty string;
                    // both are trimmed.
                    string roomName = (room.Name ?? "Sin Nombre").Trim();
                    string roomNum  = (room.Number ?? string.Empty).Trim();

                    // Room.Area is in square feet; multiplying by 0.3048 twice converts it to m²,
                    // e.g. 100 sq ft gives 9.2903 m².
                    double areaM2 = room.Area * FeetToM * FeetToM;

                    // Etiqueta centrada en el bounding box del room
                    string labelText = string.Empty;
                    // The label sits at the centre of the room's bounding box, mapped with the
                    // same origin and flip as the paths; a room without a box is drawn with no
                    // label.
                    BoundingBoxXYZ rBB = room.get_BoundingBox(null);
                    if (rBB != null)
                    {
                        double lx = ((rBB.Min.X + rBB.Max.X) / 2.0 - minX) * FeetToM;
                        double ly = (maxY - (rBB.Min.Y + rBB.Max.Y) / 2.0) * FeetToM;
                        // The label starts with a newline and is appended after the path, so it
                        // stays inside the same zone group.
                        labelText = $"\n      <text class=\"rum-label\" x=\"{F(lx)}\" y=\"{F(ly)}\">{EscXml(roomName)}</text>";
                    }

                    sb.AppendLine($"    <g id=\"{zoneId}\" class=\"rum-zone rum-room\"");
                    sb.AppendLine($"       data-room-name=\"{EscXml(roomName)}\"");
                    sb.AppendLine($"       data-room-number=\"{EscXml(roomNum)}\"");
                    sb.AppendLine($"       data-level=\"{EscXml(level.Name)}\"");
                    sb.AppendLine($"       data-area-m2=\"{F(areaM2)}\">");
                    // ✅ evenodd renderiza rooms con huecos (islas/patios) como anillos, no como relleno sólido
                    sb.AppendLine($"      <path fill-rule=\"evenodd\" d=\"{path}\"/>{labelText}");
                    sb.AppendLine("    </g>");
                    roomCount++;
                }
                catch { }
            }
            sb.AppendLine("  </g>");

            sb.AppendLine("</g>");
            sb.AppendLine("</svg>");

            // Keeps ASCII letters, digits, underscore and hyphen and replaces everything else,
            // e.g. "Nivel 1" gives "RUM_FloorPlan_Nivel_1.svg"; a name made only of replaced
            // characters falls back to "Nivel".
            string safeBase = Regex.Replace(level.Name, @"[^a-zA-Z0-9_\-]", "_").Trim('_');
            if (string.IsNullOrEmpty(safeBase)) safeBase = "Nivel";

            string warning = null;
            // This warning appears only when rooms existed but none produced a path; the wall
            // count does not affect it.
            if (roomCount == 0 && rooms.Count > 0)
                warning = $"Nivel '{level.Name}': {rooms.Count} cuarto(s) sin boundary cerrado (verifica Room Separation Lines).";

            return new LevelSvgResult
            {
                LevelName  = level.Name,
                ElevationM = level.Elevation * FeetToM,
                SvgContent = sb.ToString(),
                FileName   = $"RUM_FloorPlan_{safeBase}.svg",
                RoomCount  = roomCount,
                WallCount  = wallCount,
                Warning    = warning
            };
        }

        // ─────────────────────────────────────────────────────────────────────
        // Helpers de geometría → SVG path
        // ─────────────────────────────────────────────────────────────────────
        private static string BoundaryLoopsToSvgPath(
            IList<IList<BoundarySegment>> loops,
            double minX, double maxY, double scale)
        {
            // Each loop becomes its own subpath that starts with M and ends with Z; with the
            // evenodd fill, inner loops render as holes.
            var sb = new StringBuilder();
            foreach (var loop in loops)
            {
                if (loop == null || loop.Count == 0) continue;
                bool first = true;
                foreach (var seg in loop)
                {
                    var curve = seg?.GetCurve();
                    if (curve == null) continue;
                    var pts = curve.Tessellate();
                    if (pts == null || pts.Count == 0) continue;
                    // After the first segment, each segment skips its first point because it
                    // repeats the previous segment's end point.
                    int start = first ? 0 : 1;
                    for (int i = start; i < pts.Count; i++)
                    {
                        double px = (pts[i].X - minX) * scale;
                        double py = (maxY - pts[i].Y) * scale;
                        if (first) { sb.Append("M "); first = false; }
                        else        sb.Append("L ");
                        sb.Append(F(px)); sb.Append(','); sb.Append(F(py));
                        sb.Append(' ');
                    }
                }
                sb.Append("Z ");
            }
            return sb.ToString().Trim();
        }

        private static string CurveToSvgPath(
            Curve curve, double minX, double maxY, double scale)
        {
            var pts = curve.Tessellate();
            // A curve must give at least two points to form a line; null tells the caller to skip
            // the wall.
            if (pts == null || pts.Count < 2) return null;
            var sb = new StringBuilder();
            sb.Append("M " + F((pts[0].X - minX) * scale) + "," + F((maxY - pts[0].Y) * scale));
            for (int i = 1; i < pts.Count; i++)
                sb.Append(" L " + F((pts[i].X - minX) * scale) + "," + F((maxY - pts[i].Y) * scale));
            return sb.ToString();
        }

        // ─────────────────────────────────────────────────────────────────────
        // Helpers de texto
        // ─────────────────────────────────────────────────────────────────────
        private static string ToSvgId(string name)
        {
            // Blank names fall back to "rum_zone".
            if (string.IsNullOrWhiteSpace(name)) return "rum_zone";
            // FormD splits accented letters into a base letter plus a mark, and dropping non-ASCII
            // keeps only the base, e.g. "Baño" becomes "Bano".
            string normalized = name.Normalize(NormalizationForm.FormD);
            var ascii = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
                if (c < 128) ascii.Append(c);
            string s = ascii.ToString().ToLowerInvariant();
            s = Regex.Replace(s, @"[^a-z0-9_\-]", "_");
            // Runs of underscores collapse to one and underscores at the ends are removed, e.g. "a
            // b" becomes "a__b" and then "a_b".
            s = Regex.Replace(s, @"_+", "_").Trim('_');
            // Ids that start with a digit or hyphen get "z_" in front, e.g. "1a" becomes "z_1a";
            // the result is then cut to 80 characters.
            if (s.Length == 0 || !char.IsLetter(s[0])) s = "z_" + s;
            return s.Length > 80 ? s.Substring(0, 80) : s;
        }

        private static string EscXml(string v)
        {
            if (string.IsNullOrEmpty(v)) return string.Empty;
            // The ampersand is replaced first, so the entities added after it are not escaped a
            // second time.
            return v
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;")
                .Replace("'", "&apos;");
        }

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator whatever the machine locale; up
        /// to four decimals, with trailing zeros dropped, e.g. 1.23456 gives "1.2346" and 2.0 gives
        /// "2".
        /// </summary>
        private static string F(double v) =>
            v.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
