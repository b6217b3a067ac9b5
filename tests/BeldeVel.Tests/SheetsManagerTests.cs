/*
 * Exercises sheet renumbering and renaming, sheet creation, the placed-views report and sheet
 * deletion. Rows are read with SheetsRepository and edited in memory through Selected,
 * ProposedNumber and ProposedName. They reach the sheets only when SheetsApplyEngine applies them.
 */
using Autodesk.Revit.DB;
using BeldeVel.Services;
using Xunit;

namespace BeldeVel.Tests
{
    public class SheetsManagerTests
    {
        private static Document DocWithSheets(params string[] numbers)
        {
            var doc = new Document();
            foreach (var n in numbers)
                doc.Add(new ViewSheet { Name = "Plano " + n }).SheetNumber = n;
            // Every document also holds a placeholder sheet numbered P-1 next to the named ones.
            doc.Add(new ViewSheet { IsPlaceholder = true }).SheetNumber = "P-1";
            return doc;
        }

        [Fact]
        public void Prefix_renumbering_applies_the_proposed_numbers_in_current_number_order()
        {
            var doc = DocWithSheets("102", "101", "103");
            var rows = SheetsRepository.GetAllSheets(doc);
            rows.Single(r => r.CurrentNumber == "103").Selected = false;
            rows.Single(r => r.CurrentNumber == "101").ProposedName = "Planta baja";

            // The padded prefix is trimmed, numbering starts at 7 with 3 digits, and sheets are
            // taken in current-number order rather than insertion order. So 101 becomes A007 and
            // 102 becomes A008, while the unselected 103 keeps its number.
            RenumberEngine.ProposeSimplePrefix(rows, " A ", 7, 3);
            SheetsApplyEngine.ApplyRenumberAndRename(doc, rows);

            var byName = doc.Elements.OfType<ViewSheet>().ToDictionary(s => s.Name, s => s.SheetNumber);
            Assert.Equal(("A007", "A008", "103"), (byName["Planta baja"], byName["Plano 102"], byName["Plano 103"]));
        }

        [Fact]
        public void Swapped_numbers_go_through_but_a_number_held_by_an_unselected_sheet_is_refused()
        {
            var doc = DocWithSheets("101", "102", "103");
            var rows = SheetsRepository.GetAllSheets(doc);
            rows[0].ProposedNumber = "102";
            rows[1].ProposedNumber = "101";
            rows[2].Selected = false;
            // The two selected sheets trade numbers in one apply, even though each proposed number
            // is held by the other sheet before the change.
            SheetsApplyEngine.ApplyRenumberAndRename(doc, rows);
            Assert.Equal(("102", "101"), (rows[0].Sheet!.SheetNumber, rows[1].Sheet!.SheetNumber));

            rows = SheetsRepository.GetAllSheets(doc);
            rows.ForEach(r => r.Selected = r.CurrentNumber == "101");
            rows.Single(r => r.Selected).ProposedNumber = "103";
            // Number 103 still belongs to an unselected sheet, so the apply throws.
            Assert.Throws<ArgumentException>(() => SheetsApplyEngine.ApplyRenumberAndRename(doc, rows));
            // No transaction is left open after the failed apply.
            Assert.False(doc.IsModifiable);
        }

        [Fact]
        public void Created_sheets_are_named_reported_and_deleted_except_the_active_one()
        {
            var doc = new Document();
            SheetsFactory.CreateSheets(doc, ElementId.InvalidElementId, 2, "Planta");
            var sheets = doc.Elements.OfType<ViewSheet>().ToList();
            // Sheet names are the base name followed by a 1-based counter.
            Assert.Equal(new[] { "Planta 1", "Planta 2" }, sheets.Select(s => s.Name));

            var plan = doc.Add(new View { Name = "Nivel 1" });
            var transaction = new Transaction(doc, "place");
            transaction.Start();
            Viewport.Create(doc, sheets[0].Id, plan.Id, new XYZ(0, 0, 0));
            transaction.Commit();
            Assert.Contains("• FloorPlan — Nivel 1", SheetsViewsService.BuildViewsReport(doc, sheets[0]));
            Assert.Contains("(No hay vistas colocadas)", SheetsViewsService.BuildViewsReport(doc, sheets[1]));

            doc.ActiveView = sheets[1];
            // The active view cannot be deleted, so only one of the two sheets goes and the count
            // is 1.
            Assert.Equal(1, SheetsApplyEngine.DeleteSheets(doc, sheets));
            Assert.Equal(sheets[1], Assert.Single(doc.Elements.OfType<ViewSheet>()));
        }
    }
}
