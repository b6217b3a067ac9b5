// Stand-in for the Revit API (Autodesk.Revit.DB): only the types and members the add-in calls,
// over an in-memory document that code or tests fill.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long value) { Value = value; }
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public long Value { get; }
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public partial class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 1;
        public string Title { get; set; } = "Document";
        public bool IsFamilyDocument { get; set; }
        public string PathName { get; set; } = "";
        public ProjectInfo ProjectInformation { get; set; }
        public View ActiveView { get; set; }
        public Settings Settings { get; } = new Settings();
        private BindingMap _bindings;
        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
        /// <summary>
        /// Does nothing in this stub, unlike Revit, which regenerates the model.
        /// </summary>
        public void Regenerate() { }
        /// <summary>True while a transaction is open; creating or deleting elements outside one throws, as in Revit.</summary>
        public bool IsModifiable { get; internal set; }
        public IEnumerable<Element> Elements => _elements.Values;

        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
            element.Category ??= element.BuiltInCategoryOfClass is BuiltInCategory bic ? Settings.Categories.get_Item(bic) : null;
            element.Id = new ElementId(_nextId++);
            _elements[element.Id.Value] = element;
            return element;
        }

        /// <summary>Opens a loaded family for editing: the stand-in hands back the family's own document.</summary>
        public Document EditFamily(Family family) => family.FamilyDocument;

        /// <summary>Writes the document's title and one line per element, so the file grows with the model.</summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (System.IO.File.Exists(filepath) && !options.OverwriteExistingFile)
                throw new InvalidOperationException("File exists: " + filepath);
            System.IO.File.WriteAllLines(filepath, new[] { Title }.Concat(Elements.Select(e => e.Id + "\t" + e.GetType().Name + "\t" + e.Name)));
            PathName = filepath;
        }

        /// <summary>
        /// Ignores saveModified and closes nothing, unlike Revit, which closes the document.
        /// </summary>
        public bool Close(bool saveModified) => true;

        /// <summary>A deleted element is no longer valid; deleting a view deletes its dependent views too.</summary>
        public ICollection<ElementId> Delete(ElementId elementId)
        {
            // Only dependent views are deleted along with an element. Elements owned by a deleted
            // view stay in this stub, whereas Revit deletes them with the view.
            RequireTransaction();
            if (!_elements.Remove(elementId.Value, out var element))
                throw new ArgumentException("The element does not exist in the document.");
            element.IsValidObject = false;
            var deleted = new List<ElementId> { elementId };
            foreach (var dependent in _elements.Values.OfType<View>().Where(v => v.PrimaryViewId == elementId).ToList())
                deleted.AddRange(Delete(dependent.Id));
            return deleted;
        }

        internal void RequireTransaction()
        {
            if (!IsModifiable)
                throw new InvalidOperationException("Modification of the document is forbidden outside a transaction.");
        }

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
    }

    public partial class Element
    {
        public Document Document { get; internal set; }
        private ElementId _id;
        /// <summary>Reading the id of a deleted element throws, as in Revit.</summary>
        public ElementId Id { get => IsValidObject ? _id : throw new InvalidOperationException("The element has been deleted."); internal set => _id = value; }
        public bool IsValidObject { get; internal set; } = true;
        public virtual string Name { get; set; } = "";
        public string UniqueId { get; set; } = Guid.NewGuid().ToString();
        public Category Category { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public ElementId GetTypeId() => TypeId;
        /// <summary>The view that owns a view-specific element, else InvalidElementId.</summary>
        public ElementId OwnerViewId { get; set; } = ElementId.InvalidElementId;
        public bool ViewSpecific => !OwnerViewId.Equals(ElementId.InvalidElementId);

        /// <summary>A copy with no id or document yet, for Document.Add.</summary>
        internal Element CloneUnplaced()
        {
            var copy = (Element)MemberwiseClone();
            copy.Document = null;
            copy.Id = null;
            copy.UniqueId = Guid.NewGuid().ToString();
            copy._parameters = _parameters.ToDictionary(kv => kv.Key, kv => kv.Value.CopyFor(copy));
            return copy;
        }
        /// <summary>What get_Geometry returns; code or tests set it.</summary>
        public GeometryElement Geometry { get; set; }
        /// <summary>
        /// The options are ignored in this stub, unlike Revit, where detail level, view and
        /// references change the returned geometry.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        public View View { get; set; }
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Mesh : GeometryObject
    {
        private int? _numTriangles;
        public IList<XYZ> Vertices { get; set; } = new List<XYZ>();
        /// <summary>Three vertex indices per triangle.</summary>
        public List<int> TriangleIndices { get; set; } = new List<int>();
        public int NumTriangles { get => _numTriangles ?? TriangleIndices.Count / 3; set => _numTriangles = value; }
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(TriangleIndices, index * 3);
    }

    public class MeshTriangle
    {
        private readonly List<int> _indices;
        private readonly int _start;
        internal MeshTriangle(List<int> indices, int start) { _indices = indices; _start = start; }
        public uint get_Index(int vertex) => (uint)_indices[_start + vertex];
    }

    public class GeometryObject
    {
        public ElementId GraphicsStyleId { get; set; } = ElementId.InvalidElementId;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        public List<GeometryObject> Objects { get; } = new List<GeometryObject>();
        public IEnumerator<GeometryObject> GetEnumerator() => Objects.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        /// <summary>The nested geometry; the stand-in applies no transform, so both views return it.</summary>
        public GeometryElement Geometry { get; set; }
        public Transform Transform { get; set; } = Transform.Identity;
        public GeometryElement GetInstanceGeometry() => Geometry;
        public GeometryElement GetSymbolGeometry() => Geometry;
    }

    public class Face : GeometryObject
    {
        public Reference Reference { get; set; }
        /// <summary>What Triangulate returns; code or tests set it.</summary>
        public Mesh Triangulation { get; set; }
        public Mesh Triangulate() => Triangulation;
        /// <summary>
        /// levelOfDetail is ignored in this stub, whereas Revit uses it to make the mesh coarser or
        /// finer.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Triangulation;
    }

    public class Curve : GeometryObject
    {
        public Reference Reference { get; set; }
        /// <summary>Points along the curve; a line gives its two ends.</summary>
        public virtual IList<XYZ> Tessellate() => new List<XYZ>();
        public XYZ GetEndPoint(int index) => index == 0 ? Tessellate().First() : Tessellate().Last();
        /// <summary>The stand-in measures and evaluates the straight chord between the two ends.</summary>
        public double Length => GetEndPoint(0).DistanceTo(GetEndPoint(1));
        public XYZ Evaluate(double parameter, bool normalized) =>
            GetEndPoint(0) + (GetEndPoint(1) - GetEndPoint(0)) * (normalized ? parameter : parameter / Length);
    }

    public class Edge
    {
        public Curve Curve { get; set; }
        public Curve AsCurve() => Curve;
    }

    public class EdgeArray : List<Edge>
    {
        public bool IsEmpty => Count == 0;
    }

    public class FaceArray : List<Face>
    {
        public int Size => Count;
    }

    public class Solid : GeometryObject
    {
        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();
        public double Volume { get; set; }
        /// <summary>The faces' triangulated vertices.</summary>
        internal IEnumerable<XYZ> Points => Faces.Where(f => f.Triangulation != null).SelectMany(f => f.Triangulation.Vertices);
        public BoundingBoxXYZ GetBoundingBox() => BoundingBoxXYZ.Around(Points);
    }

    /// <summary>A reference to an element; a link reference also names the link instance it goes through.</summary>
    public class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        public ElementId ElementId { get; private set; }
        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;

        public Reference CreateLinkReference(RevitLinkInstance linkInstance) =>
            new Reference(linkInstance) { LinkedElementId = ElementId };
    }

    public class RevitLinkInstance : Element
    {
        /// <summary>The linked document, or null when the link is not loaded.</summary>
        public Document LinkDocument { get; set; }
        public Document GetLinkDocument() => LinkDocument;
        public Transform Transform { get; set; } = Transform.Identity;
        public Transform GetTotalTransform() => Transform;
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;
        public FilteredElementCollector(Document document) { _items = document.Elements; }
        /// <summary>
        /// Gives only the elements owned by the view, unlike Revit, which gives every element
        /// visible in it, model elements included.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId) { _items = document.Elements.Where(e => e.OwnerViewId.Equals(viewId)); }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _items = _items.Where(e => !(e is ElementType));
            return this;
        }

        public FilteredElementCollector WhereElementIsElementType()
        {
            _items = _items.OfType<ElementType>();
            return this;
        }

        public IList<Element> ToElements() => _items.ToList();
        public ICollection<ElementId> ToElementIds() => _items.Select(e => e.Id).ToList();

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _items = _items.Where(e => e.Category != null && e.Category.Id.Value == (long)category);
            return this;
        }

        /// <summary>Like Revit, refuses Element itself: it is not a class the collector can filter on.</summary>
        public FilteredElementCollector OfClass(Type type)
        {
            if (type == typeof(Element))
                throw new ArgumentException("Input type(Autodesk.Revit.DB.Element) is not a recognized Revit API type", nameof(type));
            _items = _items.Where(type.IsInstanceOfType);
            return this;
        }

        /// <summary>
        /// Iterating without any filter works in this stub, whereas Revit throws.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProjectInfo : Element { }

    public class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public class Family : Element
    {
        public bool IsEditable { get; set; } = true;
        public bool IsInPlace { get; set; }
        public FamilyPlacementType FamilyPlacementType { get; set; } = FamilyPlacementType.OneLevelBased;
        /// <summary>The family's own document, which EditFamily opens.</summary>
        public Document FamilyDocument { get; set; }
    }

    public class ElementType : Element
    {
        /// <summary>Adds a copy of this type under a new name.</summary>
        public ElementType Duplicate(string name)
        {
            Document.RequireTransaction();
            if (Document.Elements.Any(e => e.GetType() == GetType() && e.Name == name))
                throw new ArgumentException("The name is already in use: " + name);
            var copy = (ElementType)CloneUnplaced();
            copy.Name = name;
            return Document.Add(copy);
        }
    }

    public class TextNoteType : ElementType { }

    public class TextNote : Element
    {
        public string Text { get; set; } = "";
        public XYZ Coord { get; private set; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(typeId) is TextNoteType))
                throw new ArgumentException("typeId is not a text note type.");
            return document.Add(new TextNote { Text = text, Coord = position, OwnerViewId = viewId, TypeId = typeId });
        }
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public class FilledRegionType : ElementType
    {
        public ElementId ForegroundPatternId { get; set; } = ElementId.InvalidElementId;
        public Color ForegroundPatternColor { get; set; }
        public bool IsMasking { get; set; }
    }

    public class Line : Curve
    {
        public XYZ Start { get; private set; }
        public XYZ End { get; private set; }
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line { Start = endpoint1, End = endpoint2 };
        public override IList<XYZ> Tessellate() => new List<XYZ> { Start, End };
    }

    public class CurveLoop : List<Curve>
    {
        public void Append(Curve curve) => Add(curve);
    }

    public class FilledRegion : Element
    {
        public IList<CurveLoop> Boundaries { get; private set; }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            document.RequireTransaction();
            if (!(document.GetElement(typeId) is FilledRegionType))
                throw new ArgumentException("typeId is not a filled region type.");
            return document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, Boundaries = boundaries });
        }
    }

    public class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; }
        public UV Max { get; }
    }

    public enum ViewFamily { Invalid, FloorPlan, CeilingPlan, Elevation, Section, ThreeDimensional, Drafting, Sheet, Schedule, Legend }

    public class ViewFamilyType : ElementType
    {
        public ViewFamily ViewFamily { get; set; }
    }

    public class ViewDrafting : View
    {
        public ViewDrafting() { ViewType = ViewType.DraftingView; }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            document.RequireTransaction();
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType type) || type.ViewFamily != ViewFamily.Drafting)
                throw new ArgumentException("viewFamilyTypeId is not a drafting view family type.");
            return document.Add(new ViewDrafting { Name = "Drafting View " + document.Elements.OfType<ViewDrafting>().Count() });
        }
    }

    public enum ViewDuplicateOption { Duplicate, AsDependent, WithDetailing }

    public enum DuplicateTypeAction { Abort, UseDestinationTypes }

    public class DuplicateTypeNamesHandlerArgs { }

    public interface IDuplicateTypeNamesHandler
    {
        DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args);
    }

    public class CopyPasteOptions
    {
        internal IDuplicateTypeNamesHandler Handler { get; private set; }
        public void SetDuplicateTypeNamesHandler(IDuplicateTypeNamesHandler handler) { Handler = handler; }
    }

    public class Transform
    {
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public bool IsIdentity => Origin.GetLength() == 0 && BasisX.DistanceTo(XYZ.BasisX) == 0
            && BasisY.DistanceTo(XYZ.BasisY) == 0 && BasisZ.DistanceTo(XYZ.BasisZ) == 0;
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        /// <summary>This transform applied after the right one.</summary>
        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin), BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ)
        };
    }

    public static class ElementTransformUtils
    {
        /// <summary>Copies view-specific elements from one view into another (of the same document).</summary>
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            var doc = destinationView.Document;
            doc.RequireTransaction();
            var copies = new List<ElementId>();
            foreach (var id in elementsToCopy)
            {
                var source = sourceView.Document.GetElement(id) ?? throw new ArgumentException("Element " + id + " does not exist.");
                var copy = source.CloneUnplaced();
                copy.OwnerViewId = destinationView.Id;
                copies.Add(doc.Add(copy).Id);
            }
            return copies;
        }

        /// <summary>Copies elements between documents; a type whose name the destination already holds asks the handler (default: abort).</summary>
        public static ICollection<ElementId> CopyElements(Document sourceDocument, ICollection<ElementId> elementIds, Document destinationDocument, Transform transform, CopyPasteOptions options)
        {
            destinationDocument.RequireTransaction();
            var copies = new List<ElementId>();
            foreach (var id in elementIds)
            {
                var source = sourceDocument.GetElement(id) ?? throw new ArgumentException("Element " + id + " does not exist.");
                var existing = source is ElementType
                    ? destinationDocument.Elements.FirstOrDefault(e => e.GetType() == source.GetType() && e.Name == source.Name)
                    : null;
                if (existing != null)
                {
                    if ((options?.Handler?.OnDuplicateTypeNamesFound(new DuplicateTypeNamesHandlerArgs()) ?? DuplicateTypeAction.Abort) == DuplicateTypeAction.Abort)
                        throw new OperationCanceledException("Duplicate type names: " + source.Name);
                    copies.Add(existing.Id);
                    continue;
                }
                copies.Add(destinationDocument.Add(source.CloneUnplaced()).Id);
            }
            return copies;
        }
    }

    public class FamilySymbol : ElementType
    {
        public string FamilyName { get; set; } = "";
        public Family Family { get; set; }
    }

    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed, Pending, Error }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        public Transaction(Document document, string name) { _document = document; Name = name; }
        public string Name { get; }
        public TransactionStatus GetStatus() => _status;

        public TransactionStatus Start()
        {
            if (_document.IsModifiable)
                throw new InvalidOperationException("A transaction is already open.");
            _document.IsModifiable = true;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => End(TransactionStatus.Committed);
        /// <summary>
        /// A rollback, whether called directly or through Dispose, only resets the status and the
        /// modifiable flag. Elements added or deleted inside the transaction stay as they are,
        /// whereas Revit undoes them.
        /// </summary>
        public TransactionStatus RollBack() => End(TransactionStatus.RolledBack);

        public void Dispose()
        {
            if (_status == TransactionStatus.Started)
                End(TransactionStatus.RolledBack);
        }

        private TransactionStatus End(TransactionStatus status)
        {
            _document.IsModifiable = false;
            return _status = status;
        }
    }

    /// <summary>Groups transactions into one undo entry; the stand-in keeps no undo history.</summary>
    public class TransactionGroup : IDisposable
    {
        public TransactionGroup(Document document, string name) { Name = name; }
        public string Name { get; }
        public TransactionStatus Status { get; private set; } = TransactionStatus.Uninitialized;
        public TransactionStatus GetStatus() => Status;
        public TransactionStatus Start() => Status = TransactionStatus.Started;
        public TransactionStatus Assimilate() => Status = TransactionStatus.Committed;
        /// <summary>
        /// Only the status changes. Work committed inside the group stays, unlike Revit, where
        /// rolling back a group undoes its transactions.
        /// </summary>
        public TransactionStatus RollBack() => Status = TransactionStatus.RolledBack;
        public void Dispose() { }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static XYZ Zero { get; } = new XYZ(0, 0, 0);
        public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
        public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public XYZ Multiply(double f) => this * f;
        public XYZ CrossProduct(XYZ b) => new XYZ(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public double DistanceTo(XYZ other) => (this - other).GetLength();
        public XYZ Normalize() => GetLength() == 0 ? this : this * (1 / GetLength());
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public enum ViewType { Undefined, FloorPlan, CeilingPlan, Elevation, ThreeD, Schedule, DrawingSheet, ProjectBrowser, Report, DraftingView, Legend, SystemBrowser, EngineeringPlan, AreaPlan, Section, Detail, CostReport, LoadsReport, PresureLossReport, ColumnSchedule, PanelSchedule, Walkthrough, Rendering, Internal }

    /// <summary>A view placed on a sheet.</summary>
    public class Viewport : Element
    {
        public ElementId SheetId { get; private set; }
        public ElementId ViewId { get; private set; }
        public XYZ Center { get; private set; }

        /// <summary>A view goes on one sheet at most (schedules and legends aside).</summary>
        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
            document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view && !(view is ViewSheet)
            && !new FilteredElementCollector(document).OfClass(typeof(Viewport)).Cast<Viewport>().Any(vp => vp.ViewId.Equals(viewId));

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            document.RequireTransaction();
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
                throw new ArgumentException("The view cannot be added to the sheet.");
            return document.Add(new Viewport { SheetId = viewSheetId, ViewId = viewId, Center = point, OwnerViewId = viewSheetId });
        }
    }

    public class Revision : Element
    {
        public int SequenceNumber { get; set; }
        public string RevisionNumber { get; set; } = "";
        public string RevisionDate { get; set; } = "";
        public string Description { get; set; } = "";
        public string IssuedBy { get; set; } = "";
        public string IssuedTo { get; set; } = "";
        public bool Issued { get; set; }
    }

    public class RevisionCloud : Element
    {
        public ElementId RevisionId { get; set; } = ElementId.InvalidElementId;
    }

    /// <summary>An imported or linked CAD file placed in the model or in one view.</summary>
    public class ImportInstance : Element
    {
        public bool IsLinked { get; set; }
    }

    public enum FillPatternTarget { Drafting, Model }

    public class FillPattern
    {
        public FillPatternTarget Target { get; set; }
        public bool IsSolidFill { get; set; }
    }

    public class FillPatternElement : Element
    {
        public FillPattern FillPattern { get; set; } = new FillPattern();
        public FillPattern GetFillPattern() => FillPattern;
    }

    /// <summary>A model element whose shape is given directly as geometry.</summary>
    public class DirectShape : Element
    {
        public string ApplicationId { get; set; } = "";
        public string ApplicationDataId { get; set; } = "";

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            document.RequireTransaction();
            return document.Add(new DirectShape { Category = document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value) });
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            Geometry = new GeometryElement();
            Geometry.Objects.AddRange(shape);
        }
    }

    public static class GeometryCreationUtilities
    {
        /// <summary>A prism: one side face per profile curve, plus bottom and top.</summary>
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            // The direction is ignored, the faces carry no triangulation and the volume stays 0.
            // The result therefore has no points or edges, unlike a real Revit solid.
            if (extrusionDist <= 0 || profileLoops.Count == 0)
                throw new ArgumentException("The extrusion needs a profile and a positive distance.");
            var solid = new Solid();
            foreach (var _ in Enumerable.Range(0, profileLoops.Sum(l => l.Count) + 2))
                solid.Faces.Add(new Face());
            return solid;
        }
    }

    /// <summary>A group instance; ungrouping removes it and leaves its members.</summary>
    public class Group : Element
    {
        public List<ElementId> MemberIds { get; } = new List<ElementId>();

        public ICollection<ElementId> UngroupMembers()
        {
            Document.Delete(Id);
            return MemberIds;
        }
    }

    public class ScheduleSheetInstance : Element
    {
        public ElementId ScheduleId { get; set; } = ElementId.InvalidElementId;
    }

    public enum SectionType { None = -1, Header, Body, Summary, Footer }

    /// <summary>A schedule whose cell text, per section and row, code or tests fill.</summary>
    public class ViewSchedule : View
    {
        public ViewSchedule() { ViewType = ViewType.Schedule; }
        public Dictionary<SectionType, List<string[]>> Cells { get; } = new Dictionary<SectionType, List<string[]>>();
        public TableData GetTableData() => new TableData(this);
        public string GetCellText(SectionType sectionType, int row, int column) => Cells[sectionType][row][column];
    }

    public class TableData
    {
        private readonly ViewSchedule _schedule;
        internal TableData(ViewSchedule schedule) { _schedule = schedule; }

        public TableSectionData GetSectionData(SectionType sectionType) =>
            _schedule.Cells.TryGetValue(sectionType, out var rows)
                ? new TableSectionData { NumberOfRows = rows.Count, NumberOfColumns = rows.Count == 0 ? 0 : rows.Max(r => r.Length) }
                : null;
    }

    public class TableSectionData
    {
        public int NumberOfRows { get; internal set; }
        public int NumberOfColumns { get; internal set; }
    }

    public class ElementSet : List<Element> { }
    public class DocumentSet : List<Document> { }
    public class CategorySet : List<Category>
    {
        public bool IsEmpty => Count == 0;
        public int Size => Count;
        public bool Insert(Category category)
        {
            if (Contains(category))
                return false;
            Add(category);
            return true;
        }
    }

    public enum CategoryType { Invalid, Model, Annotation, Internal, AnalyticalModel }

    /// <summary>Categories are equal when their ids are.</summary>
    public class Category
    {
        public string Name { get; set; } = "";
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public Category Parent { get; set; }
        public CategoryType CategoryType { get; set; } = CategoryType.Model;
        public bool AllowsBoundParameters { get; set; } = true;
        public override bool Equals(object obj) => obj is Category other && other.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
    }

    public class View : Element
    {
        public ViewType ViewType { get; set; } = ViewType.FloorPlan;
        public bool IsTemplate { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
        /// <summary>The view a dependent view was duplicated from, else null.</summary>
        internal ElementId PrimaryViewId { get; set; }

        /// <summary>Renaming a view to the name of another view of its document (sheets aside) throws, as in Revit.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document != null && !(this is ViewSheet) && Document.Elements.OfType<View>()
                        .Any(v => v != this && !(v is ViewSheet) && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("The name \"" + value + "\" is already in use.");
                base.Name = value;
            }
        }

        /// <summary>Templates and sheets are not duplicated; only plans, sections and elevations take dependents.</summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption option) =>
            !IsTemplate && !(this is ViewSheet)
            && (option != ViewDuplicateOption.AsDependent || ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Elevation);

        /// <summary>Adds "Name Copy n"; with detailing, the view's own elements are copied into it too.</summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            Document.RequireTransaction();
            if (!CanViewBeDuplicated(option))
                throw new InvalidOperationException("The view cannot be duplicated with this option.");
            var copy = (View)CloneUnplaced();
            var n = 1;
            while (Document.Elements.OfType<View>().Any(v => v.Name == Name + " Copy " + n))
                n++;
            copy.Name = Name + " Copy " + n;
            copy.PrimaryViewId = option == ViewDuplicateOption.AsDependent ? Id : null;
            Document.Add(copy);
            if (option == ViewDuplicateOption.WithDetailing)
                ElementTransformUtils.CopyElements(this, Document.Elements.Where(e => e.OwnerViewId.Equals(Id)).Select(e => e.Id).ToList(), copy, Transform.Identity, new CopyPasteOptions());
            return copy.Id;
        }
    }

    public class ViewSheet : View
    {
        private string _sheetNumber = "";
        public ViewSheet() { ViewType = ViewType.DrawingSheet; }
        public bool IsPlaceholder { get; set; }
        /// <summary>The sheet's extent in sheet coordinates (feet); an A1 sheet by default.</summary>
        public BoundingBoxUV Outline { get; set; } = new BoundingBoxUV(0, 0, 2.7559, 1.9488);

        /// <summary>Unique among the document's sheets: taking a number another sheet holds throws, as in Revit.</summary>
        public string SheetNumber
        {
            get => _sheetNumber;
            set
            {
                if (Document != null && Document.Elements.OfType<ViewSheet>().Any(s => s != this && s.SheetNumber == value))
                    throw new ArgumentException("Sheet number \"" + value + "\" is already in use.");
                _sheetNumber = value;
            }
        }

        /// <summary>Creates a sheet with the next free numeric sheet number.</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            // titleBlockTypeId is ignored and no title block is placed, unlike Revit, which places
            // one for a valid type id.
            document.RequireTransaction();
            var number = 1;
            while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == number.ToString()))
                number++;
            var sheet = document.Add(new ViewSheet());
            sheet.SheetNumber = number.ToString();
            return sheet;
        }

        public ISet<ElementId> GetAllPlacedViews() =>
            new HashSet<ElementId>(new FilteredElementCollector(Document).OfClass(typeof(Viewport)).Cast<Viewport>()
                .Where(vp => vp.SheetId.Equals(Id)).Select(vp => vp.ViewId));
    }
}
