using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;
using ClosedXML.Excel;
using Xunit;

namespace BeldeVel.Tests
{
    public class DocumentCleanupTests
    {
        [Fact]
        public void Selected_clouds_are_deleted_and_revisions_export_to_xlsx_rows()
        {
            var doc = new Document();
            var plan = doc.Add(new View { Name = "Nivel 1" });
            var rev = doc.Add(new Revision { Name = "Rev B", SequenceNumber = 2, RevisionNumber = "B", Description = "Cambios", Issued = true });
            doc.Add(new Revision { Name = "Rev A", SequenceNumber = 1, RevisionNumber = "A", RevisionDate = "2026-01-10" });
            doc.Add(new RevisionCloud { RevisionId = rev.Id, OwnerViewId = plan.Id });
            var kept = doc.Add(new RevisionCloud { RevisionId = rev.Id, OwnerViewId = plan.Id });

            var clouds = DocumentCleanupService.GetClouds(doc);
            Assert.Equal(("Rev B", "Nivel 1"), (clouds[0].Revision, clouds[0].View));
            clouds[0].Selected = true;
            Assert.Equal(1, DocumentCleanupService.DeleteElements(doc, clouds.Where(c => c.Selected).Select(c => c.Id), "borrar"));
            Assert.Equal(kept, Assert.Single(doc.Elements.OfType<RevisionCloud>()));

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            DocumentCleanupService.ExportRevisionsToXlsx(DocumentCleanupService.GetRevisions(doc), path);
            using (var wb = new XLWorkbook(path))
            {
                var ws = wb.Worksheet(1);
                Assert.Equal(3, ws.LastRowUsed()!.RowNumber());
                Assert.Equal(("A", "2026-01-10", "No"), (ws.Cell(2, 2).GetString(), ws.Cell(2, 3).GetString(), ws.Cell(2, 7).GetString()));
                Assert.Equal(("B", "Cambios", "Sí"), (ws.Cell(3, 2).GetString(), ws.Cell(3, 4).GetString(), ws.Cell(3, 7).GetString()));
            }
            File.Delete(path);
        }

        [Fact]
        public void Cad_candidates_are_only_imported_detail_patterns_and_imports_go_to_their_view()
        {
            var doc = new Document();
            doc.Add(new FillPatternElement { Name = "Import-ANSI31" });
            doc.Add(new FillPatternElement { Name = "Diagonal" });
            doc.Add(new FillPatternElement { Name = "IMPORT-Ladrillo", FillPattern = new FillPattern { Target = FillPatternTarget.Model } });
            var patterns = DocumentCleanupService.GetDetailPatterns(doc);
            Assert.Equal(new[] { ("Diagonal", false), ("Import-ANSI31", true) }, patterns.Select(p => (p.Name, p.CadCandidate)));

            var plan = doc.Add(new View { Name = "Nivel 1" });
            var dwg = doc.Add(new ImportInstance { Name = "planta.dwg", OwnerViewId = plan.Id });
            doc.Add(new ImportInstance { Name = "topo.dwg", IsLinked = true });
            var imports = DocumentCleanupService.GetImports(doc);
            Assert.Equal(new[] { ("planta.dwg", "Nivel 1", false), ("topo.dwg", "(modelo)", true) }, imports.Select(i => (i.Name, i.View, i.Linked)));

            var uidoc = new UIDocument(doc);
            DocumentCleanupService.GoToElement(new UIApplication(new Application()) { ActiveUIDocument = uidoc }, imports[0].ViewId, imports[0].Id);
            Assert.Equal((plan, dwg.Id), (uidoc.ActiveView, Assert.Single(uidoc.Selection.GetElementIds())));
        }
    }
}
