// Stand-in for the Revit API: the host-object, family, MEP, material and site types that the export
// command reads. Only what the add-in calls; geometry is whatever code or tests put in.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType { Invalid, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, ViewBased, WorkPlaneBased, CurveBased, CurveBasedDetail, CurveDrivenStructural, Adaptive }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => Transform;
        public MEPModel MEPModel { get; set; }
    }

    /// <summary>Elements hosting inserts (doors, windows, openings) that name them through Host.</summary>
    public class HostObject : Element
    {
        public ICollection<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
            Document.Elements.Where(e => e.Host == this).Select(e => e.Id).ToList();
    }

    public partial class Element
    {
        /// <summary>The element an insert is cut into; code or tests set it.</summary>
        public Element Host { get; set; }
        /// <summary>The materials painted or assigned on the element; code or tests set them.</summary>
        public List<ElementId> MaterialIds { get; set; } = new List<ElementId>();
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => MaterialIds;

        public IList<Parameter> Parameters =>
            (Document?.ParameterBindings.Entries.Select(e => LookupParameter(e.Definition.Name)) ?? Enumerable.Empty<Parameter>())
                .Concat(_parameters.Values.Where(p => p.Definition is InternalDefinition)).Where(p => p != null).Distinct().ToList();
    }

    public class Floor : HostObject { }
    public class Ceiling : HostObject { }
    public class RoofBase : HostObject { }
    public class Opening : Element { }
    public class CurveElement : Element { }
    public class ReferencePlane : Element { }
    public class Material : Element
    {
        public Color Color { get; set; }
        public int Transparency { get; set; }
        public int Shininess { get; set; }
        public int Smoothness { get; set; }
    }

    /// <summary>The project base point, or the survey point when IsShared.</summary>
    public class BasePoint : Element
    {
        public bool IsShared { get; set; }
        public XYZ Position { get; set; }
    }

    /// <summary>Latitude and longitude in radians.</summary>
    public class SiteLocation : Element
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public partial class Document
    {
        public SiteLocation SiteLocation { get; set; }
    }
    public class Area : Element { }

    public enum WallKind { Unknown, Basic, Curtain, Stacked }

    public class WallType : ElementType
    {
        public WallKind Kind { get; set; } = WallKind.Basic;
    }

    public class LocationPoint : Location
    {
        public XYZ Point { get; set; }
    }

    public class Point : GeometryObject
    {
        public XYZ Coord { get; set; }
    }

    public class PolyLine : GeometryObject
    {
        public IList<XYZ> Coordinates { get; set; } = new List<XYZ>();
        public IList<XYZ> GetCoordinates() => Coordinates;
    }

    public class GraphicsStyle : Element
    {
        public Category GraphicsStyleCategory { get; set; }
    }

    public class Connector
    {
        public XYZ Origin { get; set; }
        public double Radius { get; set; }
        public Transform CoordinateSystem { get; set; } = Transform.Identity;
    }

    public class ConnectorSet : List<Connector> { }

    public class ConnectorManager
    {
        public ConnectorSet Connectors { get; } = new ConnectorSet();
    }

    public class MEPModel
    {
        public ConnectorManager ConnectorManager { get; set; }
    }

    public class MEPCurve : Element
    {
        public ConnectorManager ConnectorManager { get; set; } = new ConnectorManager();
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : Element
    {
        /// <summary>The space's closed volume; code or tests set it.</summary>
        public GeometryElement ClosedShell { get; set; }
    }
}
