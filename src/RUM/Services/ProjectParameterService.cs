/*
 * Reads the document's project parameters (the definitions in its parameter bindings) into
 * ProjectParamRow rows for the project parameters manager, and the batch actions the manager runs
 * on them: CSV export, find elements carrying a parameter, rebind categories, remove a binding.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RUM.Models;

namespace RUM.Services
{
    public class ProjectParameterService
    {
        private readonly UIApplication _uiapp;

        public ProjectParameterService(UIApplication uiapp)
        {
            _uiapp = uiapp;
        }

        /// <summary>One row per bound definition, sorted by name; categories are listed by name.</summary>
        public List<ProjectParamRow> GetProjectParametersInventory()
        {
            var doc = _uiapp?.ActiveUIDocument?.Document;
            var rows = new List<ProjectParamRow>();
            if (doc == null)
                return rows;

            var it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                var def = it.Key;
                if (def == null)
                    continue;
                var binding = it.Current as ElementBinding;
                rows.Add(new ProjectParamRow
                {
                    Name = def.Name,
                    Group = LabelUtils.GetLabelForGroup(def.GetGroupTypeId()),
                    DataType = LabelUtils.GetLabelForSpec(def.GetDataType()),
                    BindingKind = binding is TypeBinding ? "Type" : "Instance",
                    IsShared = def is ExternalDefinition || (def is InternalDefinition idef && doc.GetElement(idef.Id) is SharedParameterElement),
                    Categories = binding?.Categories == null
                        ? ""
                        : string.Join(", ", binding.Categories.Cast<Category>().Select(c => c.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)),
                    Definition = def
                });
            }

            return rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public static class ProjectParameterUtils
    {
        /// <summary>UTF-8 CSV with a header row; every field is quoted.</summary>
        public static void ExportRowsToCsv(IEnumerable<ProjectParamRow> rows, string path)
        {
            static string Q(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
            var lines = new List<string> { "Name,Group,DataType,BindingKind,IsShared,Categories" };
            lines.AddRange(rows.Select(r => string.Join(",", Q(r.Name), Q(r.Group), Q(r.DataType), Q(r.BindingKind),
                Q(r.IsShared.ToString(CultureInfo.InvariantCulture)), Q(r.Categories))));
            File.WriteAllLines(path, lines, new System.Text.UTF8Encoding(true));
        }

        /// <summary>Ids of the elements (instances and types) that carry the parameter, at most maxIds.</summary>
        public static List<ElementId> FindElementsWithParameter(Document doc, Definition definition, int maxIds)
        {
            return new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Concat(new FilteredElementCollector(doc).WhereElementIsElementType())
                .Where(e => e.get_Parameter(definition) != null)
                .Select(e => e.Id)
                .Take(maxIds)
                .ToList();
        }

        /// <summary>
        /// Binds the definition to the given categories, replacing its categories or adding to them,
        /// keeping its kind (instance or type) and group. Runs inside the caller's transaction.
        /// </summary>
        public static bool RebindCategories(Document doc, Definition definition, IList<Category> categories, bool replace)
        {
            var existing = doc.ParameterBindings.get_Item(definition) as ElementBinding;
            var set = new CategorySet();
            if (!replace && existing?.Categories != null)
            {
                foreach (Category c in existing.Categories)
                    set.Insert(c);
            }
            foreach (var c in categories)
                set.Insert(c);
            if (set.IsEmpty)
                return false;

            ElementBinding binding = existing is TypeBinding ? new TypeBinding(set) : new InstanceBinding(set);
            return doc.ParameterBindings.ReInsert(definition, binding)
                || doc.ParameterBindings.Insert(definition, binding, definition.GetGroupTypeId());
        }

        public static bool RemoveBinding(Document doc, Definition definition)
        {
            try
            {
                return doc.ParameterBindings.Remove(definition);
            }
            catch
            {
                return false;
            }
        }
    }
}
