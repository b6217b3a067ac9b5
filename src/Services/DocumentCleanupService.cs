/*
 * Revit work behind the revision clouds manager and the CAD cleanup window: lists revision clouds,
 * revisions, imported/linked CAD instances and drafting fill patterns as grid rows, exports
 * revisions to .xlsx (ClosedXML) and deletes selected elements in one transaction.
 */
using Autodesk.Revit.DB;
using ClosedXML.Excel;

namespace BeldeVel.Services
{
    /// <summary>
    /// Stateless helpers: each method gets the Document or UIApplication it works on as a
    /// parameter. Listing methods only read. GoToElement changes the UI's view and selection.
    /// DeleteElements is the one that opens a transaction of its own.
    /// </summary>
    public static class DocumentCleanupService
    {
        /// <summary>Fill patterns that CAD imports bring in are named with this prefix.</summary>
        public const string CadPatternPrefix = "IMPORT-";

        /// <summary>
        /// Selected is never set by GetClouds, so each row starts unticked.
        /// </summary>
        public sealed class CloudRow
        {
            public bool Selected { get; set; }
            public ElementId Id { get; set; }
            public string Revision { get; set; }
            public string View { get; set; }
            /// <summary>
            /// The cloud's owner view id, the kind of id GoToElement takes as its viewId.
            /// </summary>
            public ElementId ViewId { get; set; }
        }

        /// <summary>
        /// The values are copied as the Revision returns them, with Date kept as its text. Issued
        /// becomes "Sí" or "No" only on export.
        /// </summary>
        public sealed class RevisionRow
        {
            public int Sequence { get; set; }
            public string Number { get; set; }
            public string Date { get; set; }
            public string Description { get; set; }
            public string IssuedBy { get; set; }
            public string IssuedTo { get; set; }
            public bool Issued { get; set; }
        }

        /// <summary>
        /// Like the other row types, Selected starts false. Linked comes from
        /// ImportInstance.IsLinked and separates links from imports.
        /// </summary>
        public sealed class ImportRow
        {
            public bool Selected { get; set; }
            public ElementId Id { get; set; }
            public string Name { get; set; }
            public bool Linked { get; set; }
            public string View { get; set; }
            public ElementId ViewId { get; set; }
        }

        /// <summary>
        /// CadCandidate is worked out once, when the row is built, from the pattern's name through
        /// IsCadCandidate.
        /// </summary>
        public sealed class PatternRow
        {
            public bool Selected { get; set; }
            public ElementId Id { get; set; }
            public string Name { get; set; }
            public bool CadCandidate { get; set; }
        }

        /// <summary>
        /// Rows are ordered by revision name, then view name, with the default string comparer. A
        /// cloud whose revision element does not resolve gets an empty Revision and sorts first.
        /// </summary>
        public static List<CloudRow> GetClouds(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(RevisionCloud)).Cast<RevisionCloud>()
                .Select(c => new CloudRow
                {
                    Id = c.Id,
                    Revision = (doc.GetElement(c.RevisionId) as Revision)?.Name ?? "",
                    View = doc.GetElement(c.OwnerViewId)?.Name ?? "",
                    ViewId = c.OwnerViewId
                })
                .OrderBy(r => r.Revision).ThenBy(r => r.View).ToList();

        /// <summary>
        /// Sorted on the Revision's SequenceNumber before projecting, so the rows and the export
        /// follow the order of the revision sequence.
        /// </summary>
        public static List<RevisionRow> GetRevisions(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(Revision)).Cast<Revision>()
                .OrderBy(r => r.SequenceNumber)
                .Select(r => new RevisionRow
                {
                    Sequence = r.SequenceNumber,
                    Number = r.RevisionNumber,
                    Date = r.RevisionDate,
                    Description = r.Description,
                    IssuedBy = r.IssuedBy,
                    IssuedTo = r.IssuedTo,
                    Issued = r.Issued
                })
                .ToList();

        /// <summary>One header row, then one row per revision, on a single sheet.</summary>
        public static void ExportRevisionsToXlsx(IList<RevisionRow> rows, string path)
        {
            using var wb = new XLWorkbook();
            // The sheet name and the headers are fixed Spanish text, not taken from
            // RumUiPreferences.
            var ws = wb.Worksheets.Add("Revisiones");
            var headers = new[] { "Secuencia", "Número", "Fecha", "Descripción", "Emitido por", "Emitido a", "Emitida" };
            for (int c = 0; c < headers.Length; c++)
                ws.Cell(1, c + 1).Value = headers[c];
            // Row 1 holds the headers, so row i of the list lands on sheet row i + 2. For example,
            // the third revision (i = 2) goes to row 4, with columns 1 to 7 in header order.
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                ws.Cell(i + 2, 1).Value = r.Sequence;
                ws.Cell(i + 2, 2).Value = r.Number;
                ws.Cell(i + 2, 3).Value = r.Date;
                ws.Cell(i + 2, 4).Value = r.Description;
                ws.Cell(i + 2, 5).Value = r.IssuedBy;
                ws.Cell(i + 2, 6).Value = r.IssuedTo;
                ws.Cell(i + 2, 7).Value = r.Issued ? "Sí" : "No";
            }
            // Runs after every cell is filled, so column widths cover both the headers and the
            // data.
            ws.Columns().AdjustToContents();
            wb.SaveAs(path);
        }

        /// <summary>Instances placed in the model (not in one view) show "(modelo)" as their view.</summary>
        public static List<ImportRow> GetImports(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>()
                .Select(i => new ImportRow
                {
                    Id = i.Id,
                    Name = i.Category?.Name ?? i.Name,
                    Linked = i.IsLinked,
                    View = i.ViewSpecific ? doc.GetElement(i.OwnerViewId)?.Name ?? "" : "(modelo)",
                    ViewId = i.OwnerViewId
                })
                .OrderBy(r => r.Name).ToList();

        /// <summary>
        /// A null name counts as empty and gives false. The prefix test ignores case, so
        /// "import-Hatch" counts as a candidate.
        /// </summary>
        public static bool IsCadCandidate(string patternName) =>
            (patternName ?? "").StartsWith(CadPatternPrefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>Detail (drafting) fill patterns only; model patterns are left out.</summary>
        public static List<PatternRow> GetDetailPatterns(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .Where(p => p.GetFillPattern()?.Target == FillPatternTarget.Drafting)
                .Select(p => new PatternRow { Id = p.Id, Name = p.Name, CadCandidate = IsCadCandidate(p.Name) })
                .OrderBy(r => r.Name).ToList();

        /// <summary>Activates the owner view (when there is one), then selects and shows the element.</summary>
        public static void GoToElement(Autodesk.Revit.UI.UIApplication uiapp, ElementId viewId, ElementId elementId)
        {
            var uidoc = uiapp?.ActiveUIDocument;
            if (uidoc == null)
                return;
            // An id that does not resolve to a View leaves the active view unchanged. The switch
            // comes before the selection is set.
            if (uidoc.Document.GetElement(viewId) is View view)
                uidoc.ActiveView = view;
            var ids = new List<ElementId> { elementId };
            uidoc.Selection.SetElementIds(ids);
            uidoc.ShowElements(ids);
        }

        /// <summary>Deletes the given elements in one transaction; those that cannot be deleted are skipped. Returns how many went.</summary>
        public static int DeleteElements(Document doc, IEnumerable<ElementId> ids, string transactionName)
        {
            // Null and invalid ids are dropped first. Without this, every such id would throw
            // inside the transaction.
            var list = ids.Where(id => id != null && id != ElementId.InvalidElementId).ToList();
            if (list.Count == 0)
                return 0;

            var deleted = 0;
            using (var tx = new Transaction(doc, transactionName))
            {
                tx.Start();
                // The count covers only the ids passed in whose Delete call did not throw.
                // Dependents that Revit removes along with them are not counted.
                foreach (var id in list)
                {
                    try
                    {
                        doc.Delete(id);
                        deleted++;
                    }
                    catch
                    {
                        // Elementos que Revit no deja borrar: se omiten.
                    }
                }
                // The commit runs even when every delete failed, so partial successes are kept
                // together as one undo step.
                tx.Commit();
            }
            return deleted;
        }
    }
}
