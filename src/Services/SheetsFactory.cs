/*
 * Creates a batch of sheets with one title block inside a single transaction, naming each sheet
 * from a base name and a running number.
 */
using System;
using Autodesk.Revit.DB;

namespace BeldeVel.Services
{
    public static class SheetsFactory
    {
        /// <summary>
        /// A count of zero or less still creates one sheet; nameBase "Planta" with count 3 gives
        /// Planta 1, Planta 2 and Planta 3.
        /// </summary>
        public static void CreateSheets(Document doc, ElementId titleBlockSymbolId, int count, string nameBase)
        {
            if (doc == null) throw new ArgumentNullException(nameof(doc));
            if (count <= 0) count = 1;

            using (var tx = new Transaction(doc, "RÜM | Create Sheets"))
            {
                tx.Start();

                for (int i = 1; i <= count; i++)
                {
                    var vs = ViewSheet.Create(doc, titleBlockSymbolId);
                    vs.Name = $"{nameBase} {i}";
                }

                tx.Commit();
            }
        }
    }
}
