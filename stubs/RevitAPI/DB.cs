// Stand-in for the Revit API (Autodesk.Revit.DB): only the types and members the add-in calls,
// over an in-memory document that code or tests fill.
using System;
using System.Collections.Generic;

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

        public Element GetElement(ElementId id) =>
            id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;
    }

    public class Element
    {
        public Document Document { get; internal set; }
        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; } = "";
        public string UniqueId { get; set; } = Guid.NewGuid().ToString();
    }

    public class ProjectInfo : Element { }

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
