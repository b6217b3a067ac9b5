/*
 * Revit work behind the "Remapear parámetros" tab: lists parameter names, copies values from one
 * parameter to another (maps), writes prefix + source values joined by a separator + suffix into a
 * destination (combine), and keeps mapping templates as JSON files under the user's roaming
 * application data (BeldeVel/ParameterRemap), one file per template. Elements whose source is
 * empty or whose destination is missing or read-only are reported and left unwritten.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Newtonsoft.Json;

namespace BeldeVel.Services
{
    /// <summary>
    /// No state is held in memory. The Apply methods each wrap their work in a single named
    /// transaction. Templates live only as files on disk.
    /// </summary>
    public static class ParameterRemapService
    {
        /// <summary>
        /// Both sides default to empty strings. Blank rows are then dropped by the whitespace
        /// filter in ApplyMaps rather than failing.
        /// </summary>
        public sealed class MapRow
        {
            public string Source { get; set; } = "";
            public string Target { get; set; } = "";
        }

        /// <summary>
        /// Newtonsoft serialises it whole, with property names as the JSON keys. Keys absent from a
        /// template file keep these non-null defaults when loaded.
        /// </summary>
        public sealed class RemapTemplate
        {
            public string Name { get; set; } = "";
            public bool ApplyMaps { get; set; }
            public List<MapRow> Maps { get; set; } = new List<MapRow>();
            public bool ApplyCombine { get; set; }
            public List<string> CombineSources { get; set; } = new List<string>();
            public string CombineDestination { get; set; } = "";
            public string Separator { get; set; } = "";
            public string Prefix { get; set; } = "";
            public string Suffix { get; set; } = "";
        }

        /// <summary>
        /// Written counts single successful writes. For example, 3 elements and 2 maps that all
        /// succeed give Written = 6.
        /// </summary>
        public sealed class RemapReport
        {
            public int Written { get; set; }
            public List<string> Problems { get; } = new List<string>();
        }

        /// <summary>Names of the project's bound parameters; with a reference element, only those it carries.</summary>
        public static List<string> GetParameterNames(Document doc, Element reference)
        {
            var names = new List<string>();
            var it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                var name = it.Key?.Name;
                // With a reference element, LookupParameter by name is the filter. Duplicate names
                // from different definitions are not merged.
                if (!string.IsNullOrWhiteSpace(name) && (reference == null || reference.LookupParameter(name) != null))
                    names.Add(name);
            }
            return names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static RemapReport ApplyMaps(Document doc, IEnumerable<Element> elements, IList<MapRow> maps)
        {
            var report = new RemapReport();
            // Rows with a blank source or target are skipped silently and never reach the report.
            var valid = maps.Where(m => !string.IsNullOrWhiteSpace(m.Source) && !string.IsNullOrWhiteSpace(m.Target)).ToList();
            using (var tx = new Transaction(doc, "RÜM | Remapear parámetros"))
            {
                // Every element and map is written in this one transaction. If an exception
                // escapes before Commit, disposing the transaction rolls back all writes.
                tx.Start();
                foreach (var e in elements)
                {
                    foreach (var m in valid)
                    {
                        // A parameter that is missing, or has no value, reads as null. It is
                        // reported with the same "empty" message as an empty string.
                        var value = ReadValue(e.LookupParameter(m.Source));
                        if (string.IsNullOrEmpty(value))
                            report.Problems.Add($"{e.Id}: '{m.Source}' vacío.");
                        else
                            Write(e, m.Target, value, report);
                    }
                }
                tx.Commit();
            }
            return report;
        }

        /// <summary>Empty sources are left out of the join; an element with all of them empty is reported.</summary>
        public static RemapReport ApplyCombine(Document doc, IEnumerable<Element> elements, IList<string> sources, string destination, string separator, string prefix, string suffix)
        {
            var report = new RemapReport();
            using (var tx = new Transaction(doc, "RÜM | Combinar parámetros"))
            {
                tx.Start();
                foreach (var e in elements)
                {
                    // Empty values are dropped before joining. For example, sources "10", "" and
                    // "X" with separator "-", prefix "P" and suffix "S" give "P10-XS".
                    var values = sources.Select(s => ReadValue(e.LookupParameter(s))).Where(v => !string.IsNullOrEmpty(v)).ToList();
                    // The report names every source, because no single one can be blamed.
                    if (values.Count == 0)
                        report.Problems.Add($"{e.Id}: origen vacío ({string.Join(", ", sources)}).");
                    else
                        Write(e, destination, (prefix ?? "") + string.Join(separator ?? "", values) + (suffix ?? ""), report);
                }
                tx.Commit();
            }
            return report;
        }

        /// <summary>
        /// String parameters are read raw. Any other storage type gives its formatted display text,
        /// which is why Write parses that same form back.
        /// </summary>
        private static string ReadValue(Parameter p) =>
            p == null || !p.HasValue ? null : p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();

        private static void Write(Element e, string target, string value, RemapReport report)
        {
            var p = e.LookupParameter(target);
            // The && short-circuits, so a missing or read-only target fails without any Set being
            // called.
            bool ok = p != null && !p.IsReadOnly && p.StorageType switch
            {
                StorageType.String => p.Set(value),
                // Values are read in display units (AsValueString), so numbers are written in them too.
                StorageType.Double => p.SetValueString(value),
                StorageType.Integer => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && p.Set(i),
                _ => false
            };
            if (ok)
                report.Written++;
            else
                report.Problems.Add($"{e.Id}: no se pudo escribir '{value}' en '{target}'.");
        }

        // ───── Plantillas ───────────────────────────────────────────

        private static string TemplatesFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BeldeVel", "ParameterRemap");

        /// <summary>
        /// Each character that is invalid in a file name becomes '_'. For example, "Muros: ext"
        /// maps to "Muros_ ext.json", so "A:B" and "A|B" share one file.
        /// </summary>
        private static string TemplatePath(string name)
        {
            var safe = string.Concat((name ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // Save, Load and Delete therefore all throw on a null or whitespace name.
            if (safe.Length == 0)
                throw new ArgumentException("La plantilla necesita un nombre.");
            return Path.Combine(TemplatesFolder, safe + ".json");
        }

        /// <summary>
        /// Returns file names, meaning the cleaned names, which can differ from the Name stored
        /// inside each file.
        /// </summary>
        public static List<string> ListTemplates() =>
            Directory.Exists(TemplatesFolder)
                ? Directory.GetFiles(TemplatesFolder, "*.json").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList()
                : new List<string>();

        public static void SaveTemplate(RemapTemplate template)
        {
            // The path is resolved before the folder is created, so a nameless template throws
            // before anything touches the disk. An existing file is overwritten.
            var path = TemplatePath(template.Name);
            Directory.CreateDirectory(TemplatesFolder);
            File.WriteAllText(path, JsonConvert.SerializeObject(template, Formatting.Indented));
        }

        public static RemapTemplate LoadTemplate(string name)
        {
            var path = TemplatePath(name);
            // A missing file gives null. Malformed JSON lets Newtonsoft's exception reach the
            // caller.
            return File.Exists(path) ? JsonConvert.DeserializeObject<RemapTemplate>(File.ReadAllText(path)) : null;
        }

        public static bool DeleteTemplate(string name)
        {
            var path = TemplatePath(name);
            // Deleting an absent template reports false instead of throwing.
            if (!File.Exists(path))
                return false;
            File.Delete(path);
            return true;
        }
    }
}
