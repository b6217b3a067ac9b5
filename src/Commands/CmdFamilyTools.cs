/*
 * Ribbon Family tools: opens each editable family loaded in the project, measures its densest type
 * and the size of the saved .rfa with RumFamilyExportScanHelper, and lists the triangle label and
 * the RÜM export warnings of every family.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;

namespace BeldeVel.FamilyTools.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdFamilyTools : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var doc = commandData.Application.ActiveUIDocument?.Document;
            if (doc == null || doc.IsFamilyDocument)
            {
                message = "Abre un proyecto con familias cargadas.";
                return Result.Failed;
            }

            var lines = ScanLoadedFamilies(doc);
            TaskDialog.Show("RÜM | Familias", lines.Count == 0 ? "No hay familias editables cargadas." : string.Join("\n", lines));
            return Result.Succeeded;
        }

        /// <summary>
        /// One line per editable family: its name, the triangle label of its densest type and, indented
        /// below, the warnings for its geometry and its saved size.
        /// </summary>
        public static List<string> ScanLoadedFamilies(Document doc)
        {
            var lines = new List<string>();
            foreach (var fam in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
            {
                if (!fam.IsEditable)
                    continue;

                var famDoc = doc.EditFamily(fam);
                var path = Path.Combine(Path.GetTempPath(), "RUM_" + Guid.NewGuid().ToString("N") + ".rfa");
                try
                {
                    var stats = RumFamilyExportScanHelper.AnalyzeFamilyDocumentGeometry(famDoc);
                    famDoc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
                    var msgs = RumFamilyExportScanHelper.BuildRumConflictMessages(stats, doc, fam, new FileInfo(path).Length);
                    lines.Add(fam.Name + ": " + RumFamilyExportScanHelper.FormatTriangleLabel(stats.MaxTrianglesInAnyType)
                        + string.Concat(msgs.Select(m => "\n  " + m)));
                }
                finally
                {
                    famDoc.Close(false);
                    File.Delete(path);
                }
            }

            return lines;
        }
    }
}
