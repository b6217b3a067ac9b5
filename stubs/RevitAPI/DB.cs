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
        public long Value { get; }
        public static readonly ElementId InvalidElementId = new ElementId(-1);
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
    }

    public class Document
    {
        private readonly Dictionary<long, Element> _elements = new Dictionary<long, Element>();
        private long _nextId = 1;
        public string Title { get; set; } = "Document";
        public bool IsFamilyDocument { get; set; }
        public string PathName { get; set; } = "";
        public ProjectInfo ProjectInformation { get; set; }
        public IEnumerable<Element> Elements => _elements.Values;

        public T Add<T>(T element) where T : Element
        {
            element.Document = this;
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
        }

        public bool Close(bool saveModified) => true;

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
    }

    public class Element
    {
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; } = "";
        public string UniqueId { get; set; } = Guid.NewGuid().ToString();
        /// <summary>What get_Geometry returns; code or tests set it.</summary>
        public GeometryElement Geometry { get; set; }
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
        public int NumTriangles { get; set; }
    }

    public class GeometryObject { }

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
        public GeometryElement GetInstanceGeometry() => Geometry;
        public GeometryElement GetSymbolGeometry() => Geometry;
    }

    public class Face : GeometryObject
    {
        public Reference Reference { get; set; }
        /// <summary>What Triangulate returns; code or tests set it.</summary>
        public Mesh Triangulation { get; set; }
        public Mesh Triangulate() => Triangulation;
    }

    public class Curve : GeometryObject
    {
        public Reference Reference { get; set; }
    }

    public class FaceArray : List<Face>
    {
        public int Size => Count;
    }

    public class Solid : GeometryObject
    {
        public FaceArray Faces { get; } = new FaceArray();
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
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _items;
        public FilteredElementCollector(Document document) { _items = document.Elements; }

        public FilteredElementCollector OfClass(Type type)
        {
            _items = _items.Where(type.IsInstanceOfType);
            return this;
        }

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
        /// <summary>The family's own document, which EditFamily opens.</summary>
        public Document FamilyDocument { get; set; }
    }

    public class FamilySymbol : Element { }

    public class ElementSet : List<Element> { }
    public class CategorySet : List<Category> { }

    public class Category
    {
        public string Name { get; set; } = "";
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
    }

    public class View : Element { }

    public class ViewSheet : View
    {
        public string SheetNumber { get; set; } = "";
    }
}
