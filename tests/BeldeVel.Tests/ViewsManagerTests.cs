/*
 * Covers the views manager: listing manageable views, placing views on a sheet, previewing and
 * applying renames, bulk duplication, conversion to drafting views and deletion. Proposed names
 * are written into rows first. They are applied in a separate call that returns how many views
 * changed.
 */
using Autodesk.Revit.DB;
using BeldeVel.Services;
using Xunit;

namespace BeldeVel.Tests
{
    public class ViewsManagerTests
    {
        [Fact]
        public void Rename_preview_is_applied_and_names_stay_unique()
        {
            var doc = new Document();
            doc.Add(new View { Name = "Plan 02" });
            doc.Add(new View { Name = "Nivel 1" });
            doc.Add(new View { Name = "Nivel 2", ViewType = ViewType.Section });
            doc.Add(new View { Name = "Plantilla", IsTemplate = true });
            doc.Add(new ViewSchedule { Name = "Puertas" });
            var sheet = doc.Add(new ViewSheet { Name = "Plantas" });
            sheet.SheetNumber = "A1";

            var rows = ViewsManagerService.GetManageableViews(doc);
            // The template, schedule and sheet are left out. The section comes after both plans
            // although its name sorts between them.
            Assert.Equal(new[] { "Nivel 1", "Plan 02", "Nivel 2" }, rows.Select(r => r.ViewName));
            // The first view is passed twice but placed once, so the count is 1.
            Assert.Equal(1, ViewsManagerService.PlaceViewsOnSheet(doc, sheet, rows.Select(r => r.View).Take(1).Concat(rows.Select(r => r.View).Take(1)).ToList()));
            Assert.Equal("A1 - Plantas", ViewsManagerService.GetManageableViews(doc)[0].SheetInfo);

            rows[1].Selected = false;
            ViewsManagerService.ProposeRenamePreview(doc, rows, " Plan ", 1, 2);
            // With prefix " Plan ", start 1 and width 2, the first row becomes Plan 01 and the
            // unselected row gets no proposal. That unselected view still holds Plan 02, so the
            // third row gets Plan 02 (1).
            Assert.Equal(new[] { "Plan 01", "", "Plan 02 (1)" }, rows.Select(r => r.ProposedName));
            Assert.Equal(2, ViewsManagerService.ApplyProposedViewNames(doc, rows));
            Assert.Equal(new[] { "Plan 01", "Plan 02", "Plan 02 (1)" }, rows.Select(r => r.View.Name));

            // Two selected views swap their names in one apply.
            rows[1].Selected = true;
            (rows[0].ProposedName, rows[1].ProposedName, rows[2].ProposedName) = ("Plan 02", "Plan 01", "");
            // The empty proposal on the third row leaves its name as it was, so exactly 2 views
            // change.
            Assert.Equal(2, ViewsManagerService.ApplyProposedViewNames(doc, rows));
            Assert.Equal(new[] { "Plan 02", "Plan 01", "Plan 02 (1)" }, rows.Select(r => r.View.Name));
        }

        [Fact]
        public void Duplicates_follow_the_view_rules_and_drafting_conversion_copies_the_detailing()
        {
            var doc = new Document();
            // The document holds a drafting view family type for the conversion below.
            doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.Drafting });
            var plan = doc.Add(new View { Name = "Nivel 1" });
            var legend = doc.Add(new View { Name = "Leyenda", ViewType = ViewType.Legend });
            doc.Add(new Element { Name = "Nota", OwnerViewId = plan.Id });

            var duplicated = ViewsManagerService.DuplicateViewsBulk(doc, new List<View> { plan, legend }, 2, ViewDuplicateOption.AsDependent);
            Assert.Equal(2, duplicated.CreatedCount);
            // The plan is duplicated twice as a dependent, while the legend is skipped and
            // reported under its name.
            Assert.StartsWith("Leyenda:", Assert.Single(duplicated.SkippedSummaries));

            var converted = ViewsManagerService.ConvertToDraftingViews(doc, new List<View> { plan });
            var drafting = Assert.Single(doc.Elements.OfType<ViewDrafting>());
            Assert.Equal((1, "Nivel 1 - Drafting"), (converted.CreatedCount, drafting.Name));
            // The note owned by the plan is copied into the new drafting view.
            Assert.Equal("Nota", Assert.Single(doc.Elements, e => e.OwnerViewId == drafting.Id).Name);

            // Deleting a view together with its dependents: they go with it.
            var dependents = doc.Elements.OfType<View>().Where(v => v != plan && v != legend && v != drafting).ToList();
            Assert.Equal(2, dependents.Count);
            // The count is 1 although the plan and its two dependents are all in the list.
            Assert.Equal(1, ViewsManagerService.DeleteViews(doc, dependents.Prepend(plan).ToList()));
            Assert.Equal(new[] { legend, drafting }, doc.Elements.OfType<View>());
        }
    }
}
