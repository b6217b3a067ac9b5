// Stand-in for the Revit API: levels, walls, rooms with their boundaries, and PDF export of sheets
// (a small text file per sheet stands in for the printed PDF).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        /// <summary>Feet above the project base.</summary>
        public double Elevation { get; set; }
    }

    public class Location { }

    public class LocationCurve : Location
    {
        public Curve Curve { get; set; }
    }

    public partial class Element
    {
        public ElementId LevelId { get; set; } = ElementId.InvalidElementId;
        public Location Location { get; set; }

        /// <summary>The box around the element's outline points, or null when it has none.</summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBoxXYZ.Around(OutlinePoints());

        /// <summary>The category every element of this class has (rooms, walls), given on Add.</summary>
        internal virtual BuiltInCategory? BuiltInCategoryOfClass => null;

        internal virtual IEnumerable<XYZ> OutlinePoints() =>
            ((Location as LocationCurve)?.Curve?.Tessellate() ?? Enumerable.Empty<XYZ>()).Concat(GeometryPoints(Geometry));

        private static IEnumerable<XYZ> GeometryPoints(IEnumerable<GeometryObject> geometry) =>
            geometry?.SelectMany(g => g switch
            {
                Mesh mesh => mesh.Vertices,
                Solid solid => solid.Points,
                GeometryInstance instance => GeometryPoints(instance.Geometry).Select(instance.Transform.OfPoint),
                _ => Enumerable.Empty<XYZ>()
            }) ?? Enumerable.Empty<XYZ>();
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }

        internal static BoundingBoxXYZ Around(IEnumerable<XYZ> points)
        {
            var p = points.ToList();
            return p.Count == 0 ? null : new BoundingBoxXYZ
            {
                Min = new XYZ(p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z)),
                Max = new XYZ(p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z))
            };
        }
    }

    public class Wall : HostObject
    {
        /// <summary>Thickness in feet.</summary>
        public double Width { get; set; }
        internal override BuiltInCategory? BuiltInCategoryOfClass => BuiltInCategory.OST_Walls;
    }

    public class BoundarySegment
    {
        public BoundarySegment(Curve curve) { Curve = curve; }
        private Curve Curve { get; }
        public Curve GetCurve() => Curve;
    }

    public enum SpatialElementBoundaryLocation { Finish, Center, CoreBoundary, CoreCenter }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }

    public class PDFExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; } = "";
        public bool AlwaysUseRaster { get; set; }
        public bool HideCropBoundaries { get; set; }
        public bool HideScopeBoxes { get; set; }
    }

    public partial class Document
    {
        /// <summary>
        /// Writes the sheets as PDFs into the folder: one file named after options.FileName when
        /// combined, else one per sheet named by its number. Only sheets can be printed.
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var sheets = viewIds.Select(GetElement).OfType<ViewSheet>().ToList();
            if (sheets.Count == 0 || sheets.Count != viewIds.Count)
                throw new ArgumentException("Only sheets can be exported to PDF.");
            Directory.CreateDirectory(folder);
            var files = options.Combine ? new[] { (options.FileName, sheets) } : sheets.Select(s => (s.SheetNumber, new List<ViewSheet> { s })).ToArray();
            foreach (var (name, part) in files)
                File.WriteAllLines(Path.Combine(folder, name + ".pdf"), new[] { "%PDF-1.7" }.Concat(part.Select(s => s.SheetNumber + " - " + s.Name)));
            return true;
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element
    {
        public string Number { get; set; } = "";
        /// <summary>Square feet.</summary>
        public double Area { get; set; }
        /// <summary>The closed loops around the room; code or tests set them.</summary>
        public IList<IList<BoundarySegment>> Boundary { get; set; } = new List<IList<BoundarySegment>>();
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) => Boundary;
        /// <summary>The room's closed volume; code or tests set it.</summary>
        public GeometryElement ClosedShell { get; set; }
        internal override BuiltInCategory? BuiltInCategoryOfClass => BuiltInCategory.OST_Rooms;
        internal override IEnumerable<XYZ> OutlinePoints() => Boundary.SelectMany(loop => loop).SelectMany(seg => seg.GetCurve().Tessellate());
    }
}
