/*
 * Exports a project's sheets as one vector PDF each and, separately, every level's floor plan as
 * SVG inside a single ZIP, then writes a JSON manifest that ties them together. TryExport drives
 * the run: it collects sheets (all, or only those marked for publishing) and exports each one
 * through the Revit PDF exporter, recording which file each sheet number produced. It then builds
 * the ZIP from the floor-plan exporter's per-level results and writes the manifest from that
 * recorded map and those level results. Problems are gathered as messages instead of thrown and
 * are joined into the result's warning at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    public static class RumSheetsExportService
    {
        /// <summary>
        /// PdfPath holds the export folder, not a single file, when at least one sheet PDF was
        /// written; each path stays null when its output failed or was not requested, and Warning
        /// carries every collected message separated by newlines.
        /// </summary>
        public sealed class Result
        {
            public string? PdfPath { get; set; }
            public string? SvgZipPath { get; set; }
            public string? ManifestPath { get; set; }
            public string? Warning { get; set; }
        }

        /// <summary>
        /// PDF vectorial por hoja (un archivo por plano). Marcas de recorte / scope boxes ocultos por API.
        /// </summary>
        public static Result TryExport(
            Document doc,
            string sheetsExportDir,
            string exportPrefix,
            bool exportPdf,
            bool exportSvg,
            int sheetRasterPixels,
            bool draftSheets,
            RumSheetExportScope scope)
        {
            var result = new Result();
            // These early returns happen before any file work, so every path stays null and only
            // this one warning is reported.
            if (doc == null || string.IsNullOrWhiteSpace(sheetsExportDir))
            {
                result.Warning = "Parámetros de exportación de planos incompletos.";
                return result;
            }

            // With both outputs off nothing is written, not even the manifest, and the result
            // comes back empty with no warning.
            if (!exportPdf && !exportSvg)
                return result;

            try
            {
                Directory.CreateDirectory(sheetsExportDir);
            }
            catch (Exception ex)
            {
                result.Warning = "No se pudo crear la carpeta de planos: " + ex.Message;
                return result;
            }

            if (doc.IsFamilyDocument)
            {
                result.Warning = "La exportación de planos solo aplica a proyectos (no a familias).";
                return result;
            }

            // The scope decides whether every non-placeholder sheet is taken or only those that
            // pass the RUM_Publish test.
            var sheetList = CollectSheets(doc, scope);
            if (sheetList.Count == 0)
            {
                result.Warning = "No hay hojas candidatas para exportar (revisa el filtro o el parámetro RUM_Publish).";
                return result;
            }

            var issues = new List<string>();
            // Maps each trimmed sheet number to the PDF path actually found on disk, and the
            // manifest later looks sheets up here; keys ignore case, so "a101" and "A101" share
            // one entry and the later sheet wins.
            var sheetPdfPathToNumber = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (exportPdf)
            {
                int okSheetsPdf = 0;
                // Each sheet is exported on its own, and a failure adds a message and moves on, so
                // one bad sheet does not stop the rest.
                foreach (var sheet in sheetList)
                {
                    try
                    {
                        var baseName = BuildSheetPdfBaseName(sheet);
                        var expected = Path.Combine(sheetsExportDir, baseName + ".pdf");
                        if (!TryExportVectorPdfForSheet(
                                doc,
                                sheet,
                                sheetsExportDir,
                                baseName,
                                expected,
                                out var pdfPersistedPath,
                                out var pdfError))
                        {
                            if (!string.IsNullOrWhiteSpace(pdfError))
                                issues.Add(pdfError);
                            continue;
                        }

                        okSheetsPdf++;
                        // Sheets with a blank number are still exported but are not recorded, so
                        // their manifest entry gets a null pdf.
                        var sn = (sheet.SheetNumber ?? string.Empty).Trim();
                        if (!string.IsNullOrEmpty(sn))
                            sheetPdfPathToNumber[sn] = pdfPersistedPath!;
                    }
                    catch (Exception ex)
                    {
                        issues.Add($"PDF {sheet.SheetNumber}: " + ex.Message);
                    }
                }

                // One successful sheet is enough to set PdfPath; partial failures appear only in
                // the warning.
                if (okSheetsPdf == 0)
                {
                    issues.Add("No se generó ningún PDF vectorial de planos (revisa permisos de carpeta y la versión de Revit).");
                }
                else
                {
                    result.PdfPath = sheetsExportDir;
                }
            }

            List<RumFloorPlanSvgExporter.LevelSvgResult>? floorResults = null;

            if (exportSvg)
            {
                try
                {
                    // A blank prefix falls back to RUM_Sheets, which gives
                    // RUM_Sheets_floor_plans.zip in the export folder.
                    var prefix = string.IsNullOrWhiteSpace(exportPrefix) ? "RUM_Sheets" : exportPrefix.Trim();
                    var zipPath = Path.Combine(sheetsExportDir, prefix + "_floor_plans.zip");
                    // The old ZIP is deleted before the level export runs, so if that export
                    // throws, no earlier ZIP remains under this name.
                    if (File.Exists(zipPath))
                        File.Delete(zipPath);

                    floorResults = RumFloorPlanSvgExporter.ExportAllLevels(doc);
                    var svgWritten = 0;
                    using (var fs = File.Create(zipPath))
                    using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
                    {
                        foreach (var lvl in floorResults)
                        {
                            // A level with a warning and no SVG is reported and skipped; a level
                            // with SVG and a warning is written and its warning still reported; a
                            // level with neither is skipped silently.
                            if (!string.IsNullOrEmpty(lvl.Warning) && string.IsNullOrEmpty(lvl.SvgContent))
                            {
                                issues.Add($"SVG {lvl.LevelName}: {lvl.Warning}");
                                continue;
                            }
                            if (string.IsNullOrEmpty(lvl.SvgContent))
                                continue;

                            // Levels without a file name get a counter-based name that counts only
                            // entries already written; for example, after two written SVGs the
                            // name is RUM_FloorPlan_2.svg.
                            var entryName = !string.IsNullOrWhiteSpace(lvl.FileName)
                                ? lvl.FileName!
                                : "RUM_FloorPlan_" + svgWritten + ".svg";
                            // Both manifests read the level's file name, so it names the entry.
                            lvl.FileName = entryName;
                            var entry = zip.CreateEntry(entryName);
                            using (var writer = new StreamWriter(entry.Open(), System.Text.Encoding.UTF8))
                                writer.Write(lvl.SvgContent!);
                            if (!string.IsNullOrWhiteSpace(lvl.Warning))
                                issues.Add($"SVG {lvl.LevelName}: {lvl.Warning}");
                            svgWritten++;
                        }

                        // The ZIP carries its own manifest listing only levels that produced SVG,
                        // in the same shape as the svg_levels array of the sheets manifest.
                        var floorManifest = new JObject
                        {
                            ["schema"] = "rum_floor_plan_manifest_v1",
                            ["generated_utc"] = DateTime.UtcNow.ToString("o"),
                            ["levels"] = new JArray(floorResults
                                .Where(l => !string.IsNullOrEmpty(l.SvgContent))
                                .Select(l => new JObject
                            {
                                ["level"] = l.LevelName,
                                ["elevation_m"] = l.ElevationM,
                                ["file"] = l.FileName,
                                ["rooms"] = l.RoomCount,
                                ["walls"] = l.WallCount
                            }))
                        };
                        // This entry is written inside the using blocks so that it is part of the
                        // archive before the ZIP is closed.
                        using (var writer = new StreamWriter(
                                   zip.CreateEntry("rum_floorplans_manifest.json").Open(),
                                   System.Text.Encoding.UTF8))
                            writer.Write(floorManifest.ToString(Formatting.Indented));
                    }

                    // A ZIP that would hold only the manifest is deleted, and SvgZipPath stays
                    // null.
                    if (svgWritten > 0)
                        result.SvgZipPath = zipPath;
                    else
                    {
                        issues.Add("SVG: ningun nivel genero planta (sin cuartos con boundary cerrado ni muros).");
                        if (File.Exists(zipPath))
                            File.Delete(zipPath);
                    }
                }
                catch (Exception ex)
                {
                    issues.Add("SVG / ZIP: " + ex.Message);
                }
            }

            try
            {
                // The manifest is attempted even when every PDF and the ZIP failed, so it still
                // lists the collected sheets; it uses the same prefix fallback, which gives
                // RUM_Sheets_sheets_manifest.json.
                var prefixManifest = string.IsNullOrWhiteSpace(exportPrefix) ? "RUM_Sheets" : exportPrefix.Trim();
                var manifestName = prefixManifest + "_sheets_manifest.json";
                var manifestPath = Path.Combine(sheetsExportDir, manifestName);
                var sheetsArray = new JArray();
                foreach (var s in sheetList)
                {
                    var sn = s.SheetNumber ?? string.Empty;
                    string? pdfFile = null;
                    // The lookup trims the number to match how keys were stored, while the
                    // manifest keeps the untrimmed number; only the file name is written, not the
                    // full path.
                    if (sheetPdfPathToNumber.TryGetValue(sn.Trim(), out var persistedFull) &&
                        !string.IsNullOrWhiteSpace(persistedFull))
                        pdfFile = Path.GetFileName(persistedFull);

                    // The number, name and PDF file each appear under two keys that hold the same
                    // value.
                    sheetsArray.Add(new JObject
                    {
                        ["id"] = ElementIdCompat.GetValue(s.Id),
                        ["number"] = sn,
                        ["sheet_number"] = sn,
                        ["name"] = s.Name,
                        ["sheet_name"] = s.Name,
                        ["pdf"] = pdfFile,
                        ["pdf_file"] = pdfFile
                    });
                }

                // svg_levels stays JSON null when SVG export was off or threw before the level
                // export returned; otherwise it is an array, which may be empty.
                JArray? floorJson = null;
                if (floorResults != null)
                {
                    floorJson = new JArray();
                    foreach (var lvl in floorResults)
                    {
                        if (string.IsNullOrEmpty(lvl.SvgContent))
                            continue;
                        floorJson.Add(new JObject
                        {
                            ["level"] = lvl.LevelName,
                            ["elevation_m"] = lvl.ElevationM,
                            ["file"] = lvl.FileName,
                            ["rooms"] = lvl.RoomCount,
                            ["walls"] = lvl.WallCount
                        });
                    }
                }

                // The pdf key repeats the folder from pdf_dir when any PDF succeeded and is null
                // otherwise.
                var manifestRoot = new JObject
                {
                    ["schema"] = "rum_sheets_manifest_v1",
                    ["pdf_mode"] = "per_sheet_vector",
                    ["generated_utc"] = DateTime.UtcNow.ToString("o"),
                    ["pdf_dir"] = sheetsExportDir,
                    ["pdf"] = result.PdfPath,
                    ["svg_zip"] = result.SvgZipPath,
                    ["svg_levels"] = floorJson,
                    ["sheets"] = sheetsArray
                };
                File.WriteAllText(manifestPath, manifestRoot.ToString(Formatting.Indented));
                result.ManifestPath = manifestPath;
            }
            catch (Exception ex)
            {
                issues.Add("Manifiesto de planos: " + ex.Message);
            }

            // Messages keep the order in which they occurred: sheet PDFs first, then SVG, then the
            // manifest.
            if (issues.Count > 0)
                result.Warning = string.Join("\n", issues);

            return result;
        }

        /// <summary>Una hoja por archivo: «Número_Nombre» (sanitizado para Windows).</summary>
        public static string BuildSheetPdfBaseName(ViewSheet? sheet)
        {
            // Both parts are sanitised before the choice below; for example, number "A-101" and
            // name "Planta Baja" give "A-101_Planta_Baja", and a sheet with neither part gives
            // SIN_PLANO.
            var num = SanitizeSheetFilePart(sheet?.SheetNumber);
            var name = SanitizeSheetFilePart(sheet?.Name);
            if (string.IsNullOrWhiteSpace(num) && string.IsNullOrWhiteSpace(name))
                return "SIN_PLANO";
            if (string.IsNullOrWhiteSpace(num))
                return name!;
            if (string.IsNullOrWhiteSpace(name))
                return num;
            return num + "_" + name;
        }

        /// <summary>
        /// Exports one sheet and then looks for the file it produced; the exporter's return value
        /// is checked only when no matching file is found, so an existing file counts as success
        /// even if the export reported false.
        /// </summary>
        private static bool TryExportVectorPdfForSheet(
            Document doc,
            ViewSheet sheet,
            string sheetsExportDir,
            string baseName,
            string expectedPath,
            out string? actualPath,
            out string? error)
        {
            actualPath = null;
            error = null;
            if (doc == null || sheet == null)
            {
                error = "Hoja inválida.";
                return false;
            }

            var ids = new List<ElementId> { sheet.Id };
            var opts = CreateVectorPdfOptions(baseName);
            // A file of this name from an earlier run is deleted first, so it cannot pass for
            // this run's output.
            if (File.Exists(expectedPath))
                File.Delete(expectedPath);
            bool docOk;
            try
            {
                // The exporter gets the folder and the single sheet id, and the file name comes
                // from the options.
                docOk = doc.Export(sheetsExportDir, ids, opts);
            }
            catch (Exception ex)
            {
                error = $"PDF {sheet.SheetNumber}: " + ex.Message;
                return false;
            }

            // Files are matched by name only; the earlier run's file of this name was deleted
            // above.
            if (File.Exists(expectedPath))
            {
                actualPath = expectedPath;
                return true;
            }

            // When the exact path is missing, a PDF in the folder whose name matches the base name
            // ignoring case is accepted, taking the most recently written one.
            var candidates = Directory.GetFiles(sheetsExportDir, "*.pdf")
                .Select(p => new FileInfo(p))
                .Where(f => string.Equals(
                    Path.GetFileNameWithoutExtension(f.Name),
                    baseName,
                    StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .FirstOrDefault();
            if (candidates != null)
            {
                actualPath = candidates.FullName;
                return true;
            }

            // Both failure messages name the sheet number; which one is used depends on whether
            // the exporter itself returned false.
            if (!docOk)
            {
                error = $"PDF {sheet.SheetNumber}: Revit no devolvió archivo ({baseName}.pdf).";
                return false;
            }

            error = $"PDF {sheet.SheetNumber}: exportación sin archivo en disco.";
            return false;
        }

        /// <summary>
        /// Each setting sits in its own try block, so a property that throws when set is skipped
        /// while the remaining options are still applied.
        /// </summary>
        private static PDFExportOptions CreateVectorPdfOptions(string fileBaseName)
        {
            var o = new PDFExportOptions();
            try
            {
                // With one sheet per call, combining yields a single file named from FileName.
                o.Combine = true;
            }
            catch
            {
            }

            try
            {
                o.FileName = fileBaseName;
            }
            catch
            {
            }

            try
            {
                o.AlwaysUseRaster = false;
            }
            catch
            {
            }

            try
            {
                o.HideCropBoundaries = true;
            }
            catch
            {
            }

            try
            {
                o.HideScopeBoxes = true;
            }
            catch
            {
            }

            return o;
        }

        /// <summary>
        /// Turns a sheet number or name into a file-name part: invalid characters and spaces become
        /// underscores, runs of underscores collapse and edge underscores are dropped; on Windows,
        /// " A/101  Plan " becomes "A_101_Plan".
        /// </summary>
        private static string SanitizeSheetFilePart(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var normalized = value.Trim();
            foreach (var invalid in Path.GetInvalidFileNameChars())
                normalized = normalized.Replace(invalid, '_');

            normalized = normalized.Replace(' ', '_');
            // This repeats until no pair is left, because one pass over "___" still leaves "__".
            while (normalized.Contains("__", StringComparison.Ordinal))
                normalized = normalized.Replace("__", "_", StringComparison.Ordinal);
            return normalized.Trim('_');
        }

        /// <summary>
        /// Placeholder sheets are left out in both scopes, and the list keeps the collector's
        /// order.
        /// </summary>
        private static List<ViewSheet> CollectSheets(Document doc, RumSheetExportScope scope)
        {
            var list = new List<ViewSheet>();
            foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)))
            {
                if (el is ViewSheet vs && !vs.IsPlaceholder)
                {
                    if (scope == RumSheetExportScope.RumPublishOnly && !SheetMatchesRumPublish(doc, vs))
                        continue;
                    list.Add(vs);
                }
            }

            return list;
        }

        /// <summary>
        /// A sheet counts as published when RUM_Publish is a nonzero integer, or text that contains
        /// yes or sí or equals 1 or true; a sheet also counts when its number or name contains
        /// RUM_Publish.
        /// </summary>
        private static bool SheetMatchesRumPublish(Document doc, ViewSheet sheet)
        {
            // Any exception while reading the parameter, number or name makes the sheet count as
            // unpublished.
            try
            {
                var param = sheet.LookupParameter("RUM_Publish");
                if (param != null && param.HasValue)
                {
                    if (param.StorageType == StorageType.Integer && param.AsInteger() != 0)
                        return true;
                    var s = param.AsString() ?? string.Empty;
                    if (s.IndexOf("yes", StringComparison.OrdinalIgnoreCase) >= 0
                        || s.IndexOf("sí", StringComparison.OrdinalIgnoreCase) >= 0
                        || s == "1"
                        || s.Equals("true", StringComparison.OrdinalIgnoreCase))
                        return true;
                }

                // Number and name are checked even when the parameter exists but says no, so a
                // sheet named with RUM_Publish is still taken.
                var num = sheet.SheetNumber ?? string.Empty;
                var name = sheet.Name ?? string.Empty;
                if (num.IndexOf("RUM_Publish", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if (name.IndexOf("RUM_Publish", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
