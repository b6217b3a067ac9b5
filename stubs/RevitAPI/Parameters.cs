// Stand-in for the Revit API: parameters, shared parameter files, category bindings and the
// document settings they need. A bound parameter appears on the elements of its categories
// (LookupParameter); built-in parameters exist on every element, created when first read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) { TypeId = typeId; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData { get; } = new ForgeTypeId("group:identityData");
        public static ForgeTypeId Construction { get; } = new ForgeTypeId("group:construction");
        public static ForgeTypeId Plumbing { get; } = new ForgeTypeId("group:plumbing");
        public static ForgeTypeId Phasing { get; } = new ForgeTypeId("group:phasing");
        public static ForgeTypeId Data { get; } = new ForgeTypeId("group:data");
        public static ForgeTypeId Structural { get; } = new ForgeTypeId("group:structural");
        public static ForgeTypeId Electrical { get; } = new ForgeTypeId("group:electrical");
        public static ForgeTypeId Mechanical { get; } = new ForgeTypeId("group:mechanical");
        public static ForgeTypeId Geometry { get; } = new ForgeTypeId("group:geometry");
    }

    public static class SpecTypeId
    {
        public static ForgeTypeId Number { get; } = new ForgeTypeId("spec:number");
        public static class String { public static ForgeTypeId Text { get; } = new ForgeTypeId("spec:text"); }
        public static class Int { public static ForgeTypeId Integer { get; } = new ForgeTypeId("spec:integer"); }
        public static class Boolean { public static ForgeTypeId YesNo { get; } = new ForgeTypeId("spec:yesNo"); }
    }

    public static class UnitTypeId
    {
        public static ForgeTypeId Millimeters { get; } = new ForgeTypeId("unit:millimeters");
        public static ForgeTypeId Meters { get; } = new ForgeTypeId("unit:meters");
    }

    /// <summary>Internal units are feet.</summary>
    public static class UnitUtils
    {
        /// <summary>
        /// Only millimetres and metres are converted here; any other unit comes back unchanged,
        /// whereas Revit converts every unit it supports.
        /// </summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) =>
            unitTypeId == UnitTypeId.Millimeters ? value / 304.8 : unitTypeId == UnitTypeId.Meters ? value / 0.3048 : value;
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public abstract class Definition
    {
        public string Name { get; protected set; }
        public ForgeTypeId Spec { get; protected set; }
        public ForgeTypeId GetDataType() => Spec;
        /// <summary>The group the document's binding put it in (Identity Data when unbound).</summary>
        public ForgeTypeId GetGroupTypeId() => Group ?? GroupTypeId.IdentityData;
        internal ForgeTypeId Group { get; set; }
        public StorageType StorageType =>
            Spec == SpecTypeId.Number ? StorageType.Double
            : Spec == SpecTypeId.Int.Integer || Spec == SpecTypeId.Boolean.YesNo ? StorageType.Integer
            : StorageType.String;
    }

    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid) { Name = name; Spec = spec; GUID = guid; }
        public Guid GUID { get; }
    }

    /// <summary>The definition of a built-in parameter.</summary>
    public class InternalDefinition : Definition
    {
        public ElementId Id { get; } = ElementId.InvalidElementId;
        /// <summary>
        /// Always InvalidElementId in this stub; in Revit a built-in parameter's definition carries
        /// that parameter's own negative id.
        /// </summary>
        internal InternalDefinition(string name, StorageType storage)
        {
            Name = name;
            Spec = storage == StorageType.Double ? SpecTypeId.Number : storage == StorageType.Integer ? SpecTypeId.Int.Integer : SpecTypeId.String.Text;
        }
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId spec) { Name = name; Spec = spec; }
        public string Name { get; }
        public ForgeTypeId Spec { get; }
    }

    /// <summary>
    /// A shared parameter file: one line "PARAM, group, name, spec, guid" (tab-separated) per
    /// definition. Creating a definition appends its line to the file.
    /// </summary>
    public class DefinitionFile
    {
        public DefinitionFile(string path)
        {
            Filename = path;
            Groups = new DefinitionGroups(this);
            // Only lines of exactly five tab-separated fields that start with PARAM are read, with
            // the group given by name. Revit's own layout, with separate *GROUP lines and more
            // columns per PARAM, reads as empty here.
            foreach (var line in File.ReadAllLines(path))
            {
                var f = line.Split('\t');
                if (f.Length == 5 && f[0] == "PARAM")
                    (Groups.get_Item(f[1]) ?? Groups.Create(f[1])).Definitions.Items.Add(new ExternalDefinition(f[2], new ForgeTypeId(f[3]), Guid.Parse(f[4])));
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _file;
        private readonly List<DefinitionGroup> _groups = new List<DefinitionGroup>();
        internal DefinitionGroups(DefinitionFile file) { _file = file; }
        public DefinitionGroup get_Item(string name) => _groups.FirstOrDefault(g => g.Name == name);

        public DefinitionGroup Create(string name)
        {
            if (get_Item(name) != null)
                throw new ArgumentException("The group already exists: " + name);
            var group = new DefinitionGroup(_file, name);
            _groups.Add(group);
            return group;
        }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _groups.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile file, string name) { Name = name; Definitions = new Definitions(file, this); }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _file;
        private readonly DefinitionGroup _group;
        internal List<Definition> Items { get; } = new List<Definition>();
        internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }
        public Definition get_Item(string name) => Items.FirstOrDefault(d => d.Name == name);

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (get_Item(options.Name) != null)
                throw new ArgumentException("The definition already exists: " + options.Name);
            var definition = new ExternalDefinition(options.Name, options.Spec, Guid.NewGuid());
            File.AppendAllLines(_file.Filename, new[] { string.Join("\t", "PARAM", _group.Name, definition.Name, definition.Spec.TypeId, definition.GUID) });
            Items.Add(definition);
            return definition;
        }

        public IEnumerator<Definition> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding { }

    public abstract class ElementBinding : Binding
    {
        public CategorySet Categories { get; set; } = new CategorySet();
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding() { }
        public InstanceBinding(CategorySet categories) { Categories = categories; }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding() { }
        public TypeBinding(CategorySet categories) { Categories = categories; }
    }

    /// <summary>A shared parameter's element in a project.</summary>
    public class SharedParameterElement : Element { }

    /// <summary>Display names of groups and specs.</summary>
    public static class LabelUtils
    {
        /// <summary>
        /// The label is the type id after "group:" with its first letter capitalised, so Identity
        /// Data gives "IdentityData"; Revit gives the spaced display name. Any spec this stub does
        /// not know is labelled "Text".
        /// </summary>
        public static string GetLabelForGroup(ForgeTypeId groupTypeId) =>
            groupTypeId == null ? "" : char.ToUpperInvariant(groupTypeId.TypeId[6]) + groupTypeId.TypeId.Substring(7);

        public static string GetLabelForSpec(ForgeTypeId specTypeId) =>
            specTypeId == SpecTypeId.Number ? "Number" : specTypeId == SpecTypeId.Int.Integer ? "Integer"
            : specTypeId == SpecTypeId.Boolean.YesNo ? "Yes/No" : "Text";
    }

    /// <summary>The document's bindings of parameter definitions to categories.</summary>
    public class BindingMap
    {
        private readonly Document _document;
        internal readonly List<(Definition Definition, Binding Binding, ForgeTypeId Group)> Entries = new List<(Definition, Binding, ForgeTypeId)>();
        internal BindingMap(Document document) { _document = document; }

        public int Size => Entries.Count;
        public bool Contains(Definition key) => Entries.Any(e => e.Definition.Name == key.Name);

        /// <summary>False (and nothing changes) when the definition is already bound.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            _document.RequireTransaction();
            if (Contains(key))
                return false;
            key.Group = parameterGroup;
            Entries.Add((key, item, parameterGroup));
            return true;
        }

        public bool ReInsert(Definition key, Binding item, ForgeTypeId parameterGroup)
        {
            _document.RequireTransaction();
            var index = Entries.FindIndex(e => e.Definition.Name == key.Name);
            if (index < 0)
                return false;
            Entries[index] = (Entries[index].Definition, item, parameterGroup);
            key.Group = parameterGroup;
            return true;
        }

        /// <summary>Replaces the binding and keeps the definition's group.</summary>
        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, key.GetGroupTypeId());

        public Binding get_Item(Definition key) => Entries.FirstOrDefault(e => e.Definition.Name == key.Name).Binding;

        public bool Remove(Definition key) => Erase(key) > 0;

        /// <summary>Returns how many bindings were removed.</summary>
        public int Erase(Definition key)
        {
            _document.RequireTransaction();
            // As in Revit, the values of the parameter go with its binding.
            foreach (var element in _document.Elements)
                element.ForgetParameter(key.Name);
            return Entries.RemoveAll(e => e.Definition.Name == key.Name);
        }

        public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(Entries.ToList());
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<(Definition Definition, Binding Binding, ForgeTypeId Group)> _entries;
        private int _index = -1;
        internal DefinitionBindingMapIterator(List<(Definition, Binding, ForgeTypeId)> entries) { _entries = entries; }
        public void Reset() => _index = -1;
        public bool MoveNext() => ++_index < _entries.Count;
        public Definition Key => _entries[_index].Definition;
        public object Current => _entries[_index].Binding;
    }

    /// <summary>The document's categories, one per built-in category, named after it ("OST_Walls" gives "Walls").</summary>
    public class Categories : IEnumerable<Category>
    {
        private readonly Dictionary<BuiltInCategory, Category> _items = Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>()
            .Where(c => c != BuiltInCategory.INVALID).Distinct()
            .ToDictionary(c => c, c => new Category { Name = c.ToString().Replace("OST_", ""), Id = new ElementId(c) });

        public Category get_Item(BuiltInCategory category) => _items.TryGetValue(category, out var c) ? c : null;
        public IEnumerator<Category> GetEnumerator() => _items.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Settings
    {
        public Categories Categories { get; } = new Categories();
    }

    public class Parameter
    {
        private object _value;
        internal Parameter(Element element, Definition definition) { Element = element; Definition = definition; }
        public Element Element { get; }
        public Definition Definition { get; }
        internal Parameter CopyFor(Element element) => new Parameter(element, Definition) { _value = _value, IsReadOnly = IsReadOnly };
        public StorageType StorageType => Definition.StorageType;
        public bool IsReadOnly { get; set; }
        public bool HasValue => _value != null;

        private bool SetValue(object value, StorageType storage)
        {
            Element.Document?.RequireTransaction();
            if (IsReadOnly || storage != StorageType)
                return false;
            _value = value;
            return true;
        }

        public bool Set(string value) => SetValue(value, StorageType.String);
        public bool Set(double value) => SetValue(value, StorageType.Double);
        public bool Set(int value) => SetValue(value, StorageType.Integer);
        public bool Set(ElementId value) => SetValue(value, StorageType.ElementId);
        public string AsString() => _value as string;
        public double AsDouble() => _value is double d ? d : 0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>Takes a number as AsValueString shows it (the stand-in's numbers have no display units).</summary>
        public bool SetValueString(string text) =>
            StorageType == StorageType.Double && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && Set(d);
        public string AsValueString() => _value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : _value?.ToString();
    }

    public enum BuiltInParameter
    {
        INVALID = -1,
        CLIENT_NAME, FLOOR_PARAM_IS_STRUCTURAL, LEVEL_PARAM, LINE_COLOR, PROJECT_ADDRESS, PROJECT_ISSUE_DATE, PROJECT_NAME,
        PROJECT_NUMBER, PROJECT_STATUS, RBS_CABLETRAY_WIDTH_PARAM, RBS_CURVE_DIAMETER_PARAM, RBS_CURVE_HEIGHT_PARAM,
        RBS_CURVE_WIDTH_PARAM, RBS_PIPE_DIAMETER_PARAM, RBS_PIPE_OUTER_DIAMETER, ROOM_AREA, ROOM_HEIGHT, SCHEDULE_LEVEL_PARAM,
        TEXT_FONT, TEXT_SIZE, WALL_STRUCTURAL_SIGNIFICANT, WALL_STRUCTURAL_USAGE_PARAM
    }

    public partial class Element
    {
        private Dictionary<string, Parameter> _parameters = new Dictionary<string, Parameter>();

        private static StorageType BuiltInStorage(BuiltInParameter p) => p switch
        {
            BuiltInParameter.LINE_COLOR or BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL or BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT
                or BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM => StorageType.Integer,
            BuiltInParameter.LEVEL_PARAM or BuiltInParameter.SCHEDULE_LEVEL_PARAM => StorageType.ElementId,
            BuiltInParameter.TEXT_FONT or BuiltInParameter.CLIENT_NAME or BuiltInParameter.PROJECT_ADDRESS or BuiltInParameter.PROJECT_ISSUE_DATE
                or BuiltInParameter.PROJECT_NAME or BuiltInParameter.PROJECT_NUMBER or BuiltInParameter.PROJECT_STATUS => StorageType.String,
            _ => StorageType.Double
        };

        public Parameter get_Parameter(Definition definition) => LookupParameter(definition.Name);

        internal void ForgetParameter(string name) => _parameters.Remove(name);

        /// <summary>
        /// Every element has every built-in parameter here, created empty on first read. Revit
        /// returns null for a built-in parameter the element does not have.
        /// </summary>
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            var key = "BIP:" + parameterId;
            if (!_parameters.TryGetValue(key, out var p))
                _parameters[key] = p = new Parameter(this, new InternalDefinition(parameterId.ToString(), BuiltInStorage(parameterId)));
            return p;
        }

        /// <summary>A project parameter bound to this element's category (instance binding, or type binding on an element type); none once its binding is removed.</summary>
        public Parameter LookupParameter(string name)
        {
            var category = Category ?? (this is ProjectInfo ? Document?.Settings.Categories.get_Item(BuiltInCategory.OST_ProjectInformation) : null);
            var entry = Document?.ParameterBindings.Entries.FirstOrDefault(e => e.Definition.Name == name
                && e.Binding is ElementBinding b && b.Categories.Contains(category) && (e.Binding is TypeBinding) == (this is ElementType));
            if (entry?.Definition == null)
                return null;
            return _parameters.TryGetValue(name, out var p) ? p : _parameters[name] = new Parameter(this, entry.Value.Definition);
        }
    }
}
