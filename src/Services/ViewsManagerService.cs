/*
 * Reads, renames, duplicates, deletes, converts and places a Revit document's views. Every
 * renaming path builds a case-insensitive set of the current non-template view names, removes the
 * names of the views being renamed, and passes each proposal through GetUniqueViewName, then adds
 * the result back to the set so later items in the same batch cannot collide with it. The preview
 * methods only fill ViewRow.ProposedName. ApplyProposedViewNames writes those names later and
 * checks uniqueness again against the document as it is at that moment. Each method that changes
 * the model opens and commits its own Transaction around all of its work.
 */
using Autodesk.Revit.DB;
using RUM.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldeVel.Services
{
    public static class ViewsManagerService
    {
        /// <summary>
        /// Keeps only non-template views that IsExcludedView lets through, sorted by the view-type
        /// name and then by view name. GetSheetInfo scans every viewport once per view, so the cost
        /// grows with the number of views times the number of viewports.
        /// </summary>
        public static List<ViewRow> GetManageableViews(Document doc)
        {
            // ToList is called before the rows are built, so the sheet lookups run over a fixed,
            // already sorted list.
            var views = new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(v => !v.IsTemplate)
                .Where(v => !IsExcludedView(v))
                .OrderBy(v => v.ViewType.ToString())
                .ThenBy(v => v.Name)
                .ToList();

            return views.Select(v => new ViewRow
            {
                ViewId = v.Id,
                View = v,
                ViewName = v.Name,
                ViewType = v.ViewType.ToString(),
                SheetInfo = GetSheetInfo(doc, v)
            }).ToList();
        }

        /// <summary>
        /// Placeholder sheets are left out. Sorting is by the sheet number as a string, so "A10"
        /// comes before "A2".
        /// </summary>
        public static List<ViewSheetOption> GetSheets(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .OrderBy(s => s.SheetNumber)
                .ThenBy(s => s.Name)
                .Select(s => new ViewSheetOption
                {
                    SheetId = s.Id,
                    Sheet = s,
                    Name = s.SheetNumber + " - " + s.Name
                })
                .ToList();
        }

        /// <summary>
        /// Names several views as base name plus a running number. For example, base "Plan", start
        /// 5 and pad 3 on three views give "Plan 005", "Plan 006" and "Plan 007". A single view
        /// gets the base name alone, untrimmed. Returns the count of views renamed.
        /// </summary>
        public static int RenameViews(Document doc, IList<View> views, string baseName, int start, int pad)
        {
            if (views == null || views.Count == 0) return 0;

            // The comparer is OrdinalIgnoreCase, so "plan 1" and "Plan 1" count as the same name.
            var existingNames = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            int renamed = 0;

            using (Transaction tx = new Transaction(doc, "RUM | Rename Views"))
            {
                tx.Start();

                for (int i = 0; i < views.Count; i++)
                {
                    View view = views[i];
                    // A null entry is skipped but still uses up its index i, so the numbers after
                    // it jump by one.
                    if (view == null) continue;

                    // Only the current view's own name is freed, at its turn. A later view in the
                    // list still holds its name in the set, so an earlier target equal to that
                    // name gets a " (1)" suffix.
                    existingNames.Remove(view.Name);

                    string proposed = views.Count == 1
                        ? baseName
                        : $"{baseName} {start + i}".Trim();

                    // When pad is set, the padded form replaces the unpadded one, but only for
                    // batches of more than one view. PadLeft never truncates, so 1234 with pad 3
                    // stays "1234".
                    if (pad > 0 && views.Count > 1)
                    {
                        string number = (start + i).ToString().PadLeft(pad, '0');
                        proposed = (baseName + " " + number).Trim();
                    }

                    string uniqueName = GetUniqueViewName(existingNames, proposed);
                    view.Name = uniqueName;
                    // The name just given is added back so a later view in this loop cannot take
                    // it.
                    existingNames.Add(uniqueName);
                    renamed++;
                }

                tx.Commit();
            }

            return renamed;
        }

        /// <summary>Preview: fills <see cref="ViewRow.ProposedName"/> without renaming.</summary>
        public static void ProposeRenamePreview(
            Document doc,
            IList<ViewRow> allRows,
            string baseName,
            int start,
            int pad)
        {
            // Uses the same numbering rules as RenameViews, but the base name is trimmed first.
            // The numbering counts only selected rows that have a view, so the numbers run without
            // gaps in allRows order.
            if (allRows == null || doc == null) return;
            baseName = (baseName ?? string.Empty).Trim();

            foreach (ViewRow row in allRows)
            {
                // Rows that are no longer selected are cleared, so a proposal from an earlier
                // preview does not stay visible on them.
                if (!row.Selected || row.View == null)
                    row.ProposedName = string.Empty;
            }

            var selected = allRows.Where(r => r.Selected && r.View != null).ToList();
            if (selected.Count == 0) return;

            var existingNames = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            // Every selected view's current name is freed before any proposal is made. A proposal
            // may therefore reuse a name that another selected view holds now.
            foreach (ViewRow row in selected)
                existingNames.Remove(row.View.Name);

            for (int i = 0; i < selected.Count; i++)
            {
                ViewRow row = selected[i];
                string proposed;
                if (selected.Count == 1)
                    proposed = baseName;
                else if (pad > 0)
                    proposed = (baseName + " " + (start + i).ToString().PadLeft(pad, '0')).Trim();
                else
                    proposed = $"{baseName} {start + i}".Trim();

                string unique = GetUniqueViewName(existingNames, proposed);
                row.ProposedName = unique;
                existingNames.Add(unique);
            }
        }

        /// <summary>
        /// Proposes prefix + current name + suffix for each selected row. Neither part is trimmed,
        /// so prefix "A-" and suffix " old" on "Level 1" give "A-Level 1 old".
        /// </summary>
        public static void ProposePrefixSuffixPreview(Document doc, IList<ViewRow> allRows, string prefix, string suffix)
        {
            if (allRows == null || doc == null) return;
            prefix = prefix ?? string.Empty;
            suffix = suffix ?? string.Empty;

            foreach (ViewRow row in allRows)
            {
                if (!row.Selected || row.View == null)
                    row.ProposedName = string.Empty;
            }

            var selected = allRows.Where(r => r.Selected && r.View != null).ToList();
            if (selected.Count == 0) return;

            // When both parts are blank or whitespace, every selected row's proposal is cleared
            // and the method stops.
            if (string.IsNullOrWhiteSpace(prefix) && string.IsNullOrWhiteSpace(suffix))
            {
                foreach (ViewRow r in selected)
                    r.ProposedName = string.Empty;
                return;
            }

            var existingNames = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            // Each row is paired with its current name, and both the freeing step and the new
            // names use that recorded name.
            var ordered = selected.Select(r => (row: r, nameAtOpen: r.View.Name)).ToList();
            foreach (var x in ordered)
                existingNames.Remove(x.nameAtOpen);

            foreach (var x in ordered)
            {
                string proposedRaw = prefix + x.nameAtOpen + suffix;
                string unique = GetUniqueViewName(existingNames, proposedRaw);
                x.row.ProposedName = unique;
                existingNames.Add(unique);
            }
        }

        /// <summary>
        /// Writes back only rows that are selected, have a view and have a non-blank proposal. The
        /// name set is rebuilt from the document here, so if names changed after the preview, the
        /// written name may carry a " (n)" suffix that the preview did not show.
        /// </summary>
        public static int ApplyProposedViewNames(Document doc, IEnumerable<ViewRow> rows)
        {
            if (doc == null || rows == null) return 0;

            var apply = rows.Where(r => r.Selected && r.View != null && !string.IsNullOrWhiteSpace(r.ProposedName)).ToList();
            if (apply.Count == 0) return 0;

            var existingNames = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            // As in the preview, all target views free their names before any rename.
            foreach (ViewRow row in apply)
                existingNames.Remove(row.View.Name);

            int renamed = 0;

            using (Transaction tx = new Transaction(doc, "RUM | Apply view names (preview)"))
            {
                tx.Start();

                // Each target view first takes its unique id as a name, so a proposal may be the
                // current name of another selected view that is renamed later in the loop.
                foreach (ViewRow row in apply)
                    row.View.Name = row.View.UniqueId;

                foreach (ViewRow row in apply)
                {
                    // Proposals are trimmed here, so " Plan 1 " is written as "Plan 1".
                    string trimmed = row.ProposedName.Trim();
                    string unique = GetUniqueViewName(existingNames, trimmed);
                    row.View.Name = unique;
                    existingNames.Add(unique);
                    renamed++;
                }

                tx.Commit();
            }

            return renamed;
        }

        /// <summary>
        /// Sets ProposedName to empty on every row given, whether selected or not.
        /// </summary>
        public static void ClearProposedNames(IEnumerable<ViewRow> rows)
        {
            if (rows == null) return;
            foreach (ViewRow row in rows)
                row.ProposedName = string.Empty;
        }

        /// <summary>
        /// Applies prefix + name + suffix directly, without a preview. Returns 0 without starting a
        /// transaction when the list is empty or both parts are blank.
        /// </summary>
        public static int ApplyPrefixSuffix(Document doc, IList<View> views, string prefix, string suffix)
        {
            prefix = prefix ?? string.Empty;
            suffix = suffix ?? string.Empty;
            if (views == null || views.Count == 0) return 0;
            if (string.IsNullOrWhiteSpace(prefix) && string.IsNullOrWhiteSpace(suffix)) return 0;

            var existingNames = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            // Null views are dropped and each name is recorded before any view is renamed.
            var ordered = views.Where(v => v != null).Select(v => (view: v, nameAtOpen: v.Name)).ToList();

            int renamed = 0;

            using (Transaction tx = new Transaction(doc, "RUM | Prefijo/sufijo vistas"))
            {
                tx.Start();

                foreach (var x in ordered)
                {
                    // A view's name is freed only at its own turn, as in RenameViews, not all at
                    // once as in the preview.
                    existingNames.Remove(x.nameAtOpen);
                    string proposedRaw = prefix + x.nameAtOpen + suffix;
                    string uniqueName = GetUniqueViewName(existingNames, proposedRaw);
                    x.view.Name = uniqueName;
                    existingNames.Add(uniqueName);
                    renamed++;
                }

                tx.Commit();
            }

            return renamed;
        }

        /// <summary>
        /// Makes copiesPerView copies of each view inside one transaction and returns the count
        /// created plus one message for each skip. For example, three views with two copies each,
        /// one of them rejected, give at most four copies. Revit chooses the copies' names.
        /// </summary>
        public static ViewDuplicateBulkResult DuplicateViewsBulk(
            Document doc,
            IList<View> views,
            int copiesPerView,
            ViewDuplicateOption option)
        {
            var result = new ViewDuplicateBulkResult();
            // A null document, an empty list or a count below 1 returns an empty result without
            // opening a transaction.
            if (doc == null || views == null || views.Count == 0 || copiesPerView < 1)
                return result;

            using (Transaction tx = new Transaction(doc, "RUM | Duplicar vistas (masivo)"))
            {
                tx.Start();

                foreach (View view in views)
                {
                    if (view == null) continue;

                    // A view that rejects the chosen option is reported once, and none of its
                    // copies are tried.
                    if (!view.CanViewBeDuplicated(option))
                    {
                        result.SkippedSummaries.Add($"{view.Name}: no admite duplicado con la opción elegida.");
                        continue;
                    }

                    for (int i = 0; i < copiesPerView; i++)
                    {
                        // Each copy is tried on its own, so an exception on one copy is recorded
                        // and the remaining copies and views still run.
                        try
                        {
                            ElementId newId = view.Duplicate(option);
                            if (newId == null || newId == ElementId.InvalidElementId)
                            {
                                result.SkippedSummaries.Add($"{view.Name}: duplicado {i + 1}/{copiesPerView} no válido.");
                                continue;
                            }
                            result.CreatedCount++;
                        }
                        catch (Exception ex)
                        {
                            result.SkippedSummaries.Add($"{view.Name} (copia {i + 1}): {ex.Message}");
                        }
                    }
                }

                tx.Commit();
            }

            return result;
        }

        /// <summary>
        /// Deletes the given views in one transaction and returns how many calls to Delete
        /// succeeded. Failures are swallowed, so the count can be lower than the list without any
        /// message.
        /// </summary>
        public static int DeleteViews(Document doc, IList<View> views)
        {
            if (views == null || views.Count == 0) return 0;

            int deleted = 0;
            // When there is no active view, InvalidElementId is used, which matches no view, so
            // nothing is skipped for that reason.
            ElementId activeViewId = doc.ActiveView?.Id ?? ElementId.InvalidElementId;

            using (Transaction tx = new Transaction(doc, "RUM | Delete Views"))
            {
                tx.Start();

                foreach (View view in views)
                {
                    // A dependent view deleted with its parent earlier in the loop is no longer valid.
                    if (view == null || !view.IsValidObject) continue;
                    // The active view is always skipped, matched by id.
                    if (view.Id == activeViewId) continue;

                    try
                    {
                        doc.Delete(view.Id);
                        deleted++;
                    }
                    catch
                    {
                    }
                }

                tx.Commit();
            }

            return deleted;
        }

        /// <summary>
        /// Creates one new drafting view for each source view that is not already a drafting view,
        /// and copies the source's annotation and view-specific elements into it. Returns how many
        /// were created and which sources lost some elements during the copy.
        /// </summary>
        public static DraftingConversionResult ConvertToDraftingViews(Document doc, IList<View> views)
        {
            var result = new DraftingConversionResult();

            if (views == null || views.Count == 0)
                return result;

            // The first drafting ViewFamilyType the collector finds is used. If none exists, the
            // method throws before any transaction starts.
            ViewFamilyType draftingType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.Drafting);

            if (draftingType == null)
                throw new InvalidOperationException("No se encontró un ViewFamilyType de Drafting.");

            var existingNames = new HashSet<string>(
                new FilteredElementCollector(doc)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => !v.IsTemplate)
                    .Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            using (Transaction tx = new Transaction(doc, "RUM | Convert to Drafting Views"))
            {
                tx.Start();

                foreach (View source in views)
                {
                    if (source == null) continue;
                    // Source views that are already drafting views are skipped and not counted.
                    if (source is ViewDrafting) continue;

                    // The new name is the source name plus " - Drafting". If that name is taken,
                    // it becomes "Section A - Drafting (1)" and so on. Source names stay in the
                    // set because the sources keep their names.
                    string baseName = source.Name + " - Drafting";
                    string newName = GetUniqueViewName(existingNames, baseName);

                    ViewDrafting draftingView = ViewDrafting.Create(doc, draftingType.Id);
                    draftingView.Name = newName;
                    existingNames.Add(newName);

                    // Returns true only when the element-by-element fallback ran and at least one
                    // element failed to copy.
                    bool hadOmittedElements = CopyViewSpecificElements(source, draftingView, doc);

                    if (hadOmittedElements)
                        result.ViewsWithOmittedElements.Add(source.Name);

                    result.CreatedCount++;
                }

                tx.Commit();
            }

            return result;
        }

        /// <summary>
        /// Adds viewports down a column on the sheet in one transaction and returns how many were
        /// placed. Views that Viewport.CanAddViewToSheet rejects, and views whose creation throws,
        /// are skipped without any message.
        /// </summary>
        public static int PlaceViewsOnSheet(Document doc, ViewSheet sheet, IList<View> views)
        {
            if (sheet == null || views == null || views.Count == 0) return 0;

            int placed = 0;

            using (Transaction tx = new Transaction(doc, "RUM | Place Views On Sheet"))
            {
                tx.Start();

                // The values are in sheet coordinates in Revit internal units. X is fixed at 1.0,
                // and Y starts at 1.0 and drops by 1.5 for each view.
                double startX = 1.0;
                double startY = 1.0;
                double step = 1.5;
                int index = 0;

                foreach (View view in views)
                {
                    if (view == null) continue;
                    if (!Viewport.CanAddViewToSheet(doc, sheet.Id, view.Id)) continue;

                    // index counts only placed views, so a skipped view leaves no gap. The third
                    // view placed lands at (1.0, -2.0).
                    XYZ point = new XYZ(startX, startY - (step * index), 0);

                    try
                    {
                        Viewport.Create(doc, sheet.Id, view.Id, point);
                        placed++;
                        index++;
                    }
                    catch
                    {
                    }
                }

                tx.Commit();
            }

            return placed;
        }

        /// <summary>
        /// Excludes sheets, schedules and the Undefined, ProjectBrowser, SystemBrowser and Internal
        /// view types. All other views count as manageable.
        /// </summary>
        private static bool IsExcludedView(View view)
        {
            if (view is ViewSheet) return true;
            if (view is ViewSchedule) return true;

            switch (view.ViewType)
            {
                case ViewType.Undefined:
                case ViewType.ProjectBrowser:
                case ViewType.SystemBrowser:
                case ViewType.Internal:
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns "number - name" for each sheet on which the view has a viewport, joined with ",
        /// ". Returns an empty string when the view is on no sheet.
        /// </summary>
        private static string GetSheetInfo(Document doc, View view)
        {
            var viewports = new FilteredElementCollector(doc)
                .OfClass(typeof(Viewport))
                .Cast<Viewport>()
                .Where(vp => vp.ViewId == view.Id)
                .ToList();

            if (viewports.Count == 0)
                return string.Empty;

            var sheetNames = viewports
                .Select(vp => doc.GetElement(vp.SheetId) as ViewSheet)
                .Where(s => s != null)
                .Select(s => s.SheetNumber + " - " + s.Name)
                .ToList();

            return string.Join(", ", sheetNames);
        }

        /// <summary>
        /// First tries one batch copy of all collected ids. It returns false when the batch
        /// succeeds or there is nothing to copy. If the batch throws, it retries each id on its own
        /// and returns whether any of those failed.
        /// </summary>
        private static bool CopyViewSpecificElements(View sourceView, ViewDrafting targetView, Document doc)
        {
            var copyIds = CollectDraftingCopyElementIds(sourceView, doc);

            try
            {
                if (copyIds == null || copyIds.Count == 0)
                    return false;

                var copyOptions = new CopyPasteOptions();

                ElementTransformUtils.CopyElements(
                    sourceView,
                    copyIds,
                    targetView,
                    Transform.Identity,
                    copyOptions);

                // false here means nothing was left out.
                return false;
            }
            catch
            {
                return CopyDraftingElementsIndividually(sourceView, targetView, copyIds);
            }
        }

        /// <summary>
        /// Elementos específicos de vista y elementos de categorías de detalle y anotación copiables (componentes de detalle, textos, líneas, grupos de detalle, cotas).
        /// </summary>
        private static List<ElementId> CollectDraftingCopyElementIds(View sourceView, Document doc)
        {
            // An element visible in the view passes when it is view-specific, or when its category
            // is one of these five. Distinct stops an id that appears twice from being copied
            // twice.
            var targetCategories = new HashSet<BuiltInCategory>
            {
                BuiltInCategory.OST_DetailComponents,
                BuiltInCategory.OST_TextNotes,
                BuiltInCategory.OST_Lines,
                BuiltInCategory.OST_IOSDetailGroups,
                BuiltInCategory.OST_Dimensions
            };

            return new FilteredElementCollector(doc, sourceView.Id)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(e => e != null)
                .Where(e =>
                {
                    if (e.ViewSpecific) return true;
                    BuiltInCategory? cat = GetBuiltInCategory(e.Category);
                    return cat.HasValue && targetCategories.Contains(cat.Value);
                })
                .Select(e => e.Id)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Turns a category id into the matching BuiltInCategory, or null. Ids that are not enum
        /// members, such as user-defined categories, give null through Enum.IsDefined.
        /// </summary>
        private static BuiltInCategory? GetBuiltInCategory(Category category)
        {
            if (category == null || category.Id == null)
                return null;
            try
            {
                Type underlying = Enum.GetUnderlyingType(typeof(BuiltInCategory));
                // Converts the id's numeric value to the enum's underlying type. A value outside
                // that type's range throws here, and the catch below returns null.
                object converted = Convert.ChangeType(category.Id.Value, underlying);
                if (!Enum.IsDefined(typeof(BuiltInCategory), converted))
                    return null;
                return (BuiltInCategory)Enum.ToObject(typeof(BuiltInCategory), converted);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies each id separately with the same identity transform. Copies that succeed are
        /// kept, and any failure only sets the omitted flag.
        /// </summary>
        private static bool CopyDraftingElementsIndividually(View sourceView, ViewDrafting targetView, List<ElementId> ids)
        {
            bool anyOmitted = false;
            var copyOptions = new CopyPasteOptions();

            if (ids == null || ids.Count == 0)
                return false;

            foreach (ElementId id in ids)
            {
                try
                {
                    ElementTransformUtils.CopyElements(
                        sourceView,
                        new List<ElementId> { id },
                        targetView,
                        Transform.Identity,
                        copyOptions);
                }
                catch
                {
                    anyOmitted = true;
                }
            }

            return anyOmitted;
        }

        /// <summary>
        /// Returns the base name if the set lacks it, compared with the set's own comparer.
        /// Otherwise it tries "base (1)", "base (2)" and so on, and returns the first free one;
        /// with "Plan" and "Plan (1)" taken, the result is "Plan (2)". It does not add the result
        /// to the set, so callers must.
        /// </summary>
        private static string GetUniqueViewName(HashSet<string> existingNames, string baseName)
        {
            if (!existingNames.Contains(baseName))
                return baseName;

            int i = 1;
            string candidate;

            do
            {
                candidate = $"{baseName} ({i})";
                i++;
            }
            while (existingNames.Contains(candidate));

            return candidate;
        }
    }
}
