/*
 * Builds a document with one level, a 20 by 10 rectangle of walls, a room bounded by the same
 * sides and two sheets. It exports them into a temporary folder and checks the PDFs, the manifest
 * and the zipped SVG floor plan. The folder is deleted in finally whether or not the checks pass.
 */
using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using BeldeVel.Models;
using BeldeVel.Services;
using Xunit;

namespace BeldeVel.Tests
{
    public class SheetsExportTests
    {
        [Fact]
        public void Sheets_export_as_pdfs_and_levels_as_svg_floor_plans_in_a_zip()
        {
            var doc = new Document();
            var level = doc.Add(new Level { Name = "Nivel 1", Elevation = 10 });
            var corners = new[] { new XYZ(0, 0, 0), new XYZ(20, 0, 0), new XYZ(20, 10, 0), new XYZ(0, 10, 0) };
            // Each corner is joined to the next, and (i + 1) % 4 closes the loop from the last
            // corner back to the first.
            var sides = corners.Select((p, i) => Line.CreateBound(p, corners[(i + 1) % 4])).ToList();
            foreach (var side in sides)
                doc.Add(new Wall { LevelId = level.Id, Width = 0.5, Location = new LocationCurve { Curve = side } });
            doc.Add(new Room { Name = "Salón", Number = "1", Area = 200, LevelId = level.Id, Boundary = { sides.Select(s => new BoundarySegment(s)).ToList() } });
            doc.Add(new ViewSheet { Name = "Planta" }).SheetNumber = "A101";
            doc.Add(new ViewSheet { Name = "Alzados" }).SheetNumber = "A201";

            var dir = Path.Combine(Path.GetTempPath(), "rum-sheets-" + Guid.NewGuid().ToString("N"));
            try
            {
                var result = RumSheetsExportService.TryExport(doc, dir, "Torre", true, true, 0, false, RumSheetExportScope.All);

                Assert.Equal(2, Directory.GetFiles(result.PdfPath!, "*.pdf").Length);
                // The export warning is passed as the assertion message, so a missing manifest
                // shows why.
                Assert.True(File.Exists(result.ManifestPath), result.Warning);
                using var zip = ZipFile.OpenRead(result.SvgZipPath!);
                var svg = zip.Entries.Single(e => e.Name.EndsWith(".svg"));
                using var reader = new StreamReader(svg.Open());
                var text = reader.ReadToEnd();
                Assert.Contains("data-room-name=\"Salón\"", text);
                // The level elevation of 10 ft becomes 10 × 0.3048 = 3.048 m in the SVG attribute.
                Assert.Contains("data-elevation-m=\"3.048", text);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
