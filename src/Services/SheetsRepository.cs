/*
 * Reads the model's sheets and title block types into SheetRow and TitleBlockOption objects.
 */
using Autodesk.Revit.DB;
using RUM.Models;
using System.Collections.Generic;
using System.Linq;

namespace BeldeVel.Services
{
    public static class SheetsRepository
    {
        /// <summary>
        /// Placeholder sheets are skipped, and each row starts with its current number and name,
        /// with null turned into empty text, and with blank proposed values.
        /// </summary>
        public static List<SheetRow> GetAllSheets(Document doc)
        {
            // ✅ En Revit suele venir como FilteredElementCollector (IEnumerable), no IList
            var sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .ToList(); // ✅ aquí ya lo tienes realmente como List<ViewSheet>

            var rows = new List<SheetRow>();

            foreach (var s in sheets)
            {
                rows.Add(new SheetRow
                {
                    Sheet = s,
                    SheetId = s.Id,
                    CurrentNumber = s.SheetNumber ?? "",
                    CurrentName = s.Name ?? "",
                    ProposedNumber = "",
                    ProposedName = ""
                });
            }

            return rows;
        }

        /// <summary>
        /// Each title block type is labelled "Family : Type"; for example, family A1 with type
        /// Standard gives "A1 : Standard", and the option keeps the type's element id.
        /// </summary>
        public static List<TitleBlockOption> GetTitleBlocks(Document doc)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>()
                .ToList() // opcional, pero ok
                .Select(s => new TitleBlockOption
                {
                    Name = s.FamilyName + " : " + s.Name,
                    SymbolId = s.Id
                })
                .ToList();
        }
    }
}
