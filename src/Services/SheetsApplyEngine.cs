/*
 * Applies user-proposed sheet numbers and names to the model in one transaction, and deletes a
 * list of sheets in another. Renaming runs in two passes. First, every sheet whose number will
 * change gets a temporary number. Then all selected rows receive their final number and name, so
 * numbers swapped or shifted between sheets never collide with a number another sheet still holds.
 * Deletion skips null entries, the active view and any sheet whose deletion throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RUM.Models;

namespace BeldeVel.Services
{
    public static class SheetsApplyEngine
    {
        public static void ApplyRenumberAndRename(Document doc, List<SheetRow> rows)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (rows == null) throw new ArgumentNullException(nameof(rows));

            // Only checked rows that have a sheet are touched; when there are none, no transaction
            // is opened.
            var selected = rows.Where(r => r.Selected && r.Sheet != null).ToList();
            if (selected.Count == 0) return;

            // An exception from a setter leaves this block before Commit, so none of this call's
            // changes are committed.
            using var tx = new Transaction(doc, "RÜM | Apply Sheet Number + Name");
            tx.Start();

            // 1) TEMP SheetNumber (evita colisiones)
            var tempRows = selected
                .Where(r => !string.IsNullOrWhiteSpace(r.ProposedNumber))
                .Where(r => r.ProposedNumber.Trim() != r.CurrentNumber)
                .ToList();

            // seed para temporales
            int seed = (int)(DateTime.UtcNow.Ticks % 100000);

            // Example: sheet 101 proposed as 102 and sheet 102 proposed as 101. Setting 102
            // directly would clash with the sheet still holding it, so both first become
            // RUM-TMP-<seed>-0000 and RUM-TMP-<seed>-0001.
            for (int i = 0; i < tempRows.Count; i++)
            {
                var r = tempRows[i];
                var sheet = r.Sheet;

                // muy corto para no romper límites de SheetNumber en Revit
                var temp = $"RUM-TMP-{seed}-{i:D4}";
                sheet.SheetNumber = temp;
            }

            // 2) APLICAR NUMBER + NAME
            foreach (var r in selected)
            {
                var sheet = r.Sheet;

                var newNumber = (r.ProposedNumber ?? "").Trim();
                var newName = (r.ProposedName ?? "").Trim();

                // This is the same test that chose the temporary rows, so each sheet given a
                // temporary number gets its final number here; a blank proposal keeps the current
                // number.
                if (!string.IsNullOrWhiteSpace(newNumber) && newNumber != r.CurrentNumber)
                    sheet.SheetNumber = newNumber;

                // A blank proposed name leaves the sheet's title as it is.
                if (!string.IsNullOrWhiteSpace(newName) && newName != r.CurrentName)
                    sheet.Name = newName; // Title on Sheet (Name)
            }

            tx.Commit();
        }

        /// <summary>
        /// Elimina hojas en el modelo (omite la vista activa). Devuelve cuántas se borraron.
        /// </summary>
        public static int DeleteSheets(Document doc, IList<ViewSheet> sheets)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (sheets == null || sheets.Count == 0) return 0;

            var removed = 0;
            var activeViewId = doc.ActiveView?.Id ?? ElementId.InvalidElementId;
            using (var tx = new Transaction(doc, "RÜM | Delete Sheets"))
            {
                tx.Start();
                foreach (var sheet in sheets)
                {
                    if (sheet == null) continue;
                    if (sheet.Id == activeViewId) continue;
                    // Skipped sheets are not counted, and removed counts only Delete calls that
                    // returned; an exception from one sheet does not stop the rest.
                    try
                    {
                        doc.Delete(sheet.Id);
                        removed++;
                    }
                    catch
                    {
                        // Si alguna hoja no se puede borrar, se omite.
                    }
                }
                tx.Commit();
            }
            return removed;
        }
    }
}
