/*
 * Exports the active Revit model as two gzip-compressed JSON files, one with triangle meshes per
 * element and one with per-element parameters, materials, georeferencing and project data, and can
 * optionally export, upload and summarise drawing sheets. Execute runs every stage in order:
 * dialogs, element collection and deduplication, work-item building, a per-element geometry loop,
 * then the metadata write, sheets, and a summary window. Inside the loop, each element's geometry
 * is streamed straight to the geometry file while its metadata collects in memory. The metadata
 * file is written only after the loop ends without cancellation. The instance fields for vertex
 * precision and large-model mode are set here and read by helper methods later in the run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.Services.Export;
using BeldeVel.UI;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace BeldeVel
{
    /// <summary>
    /// Exportador directo a un formato nuevo:
    /// - *_Geometry.json.gz: malla triangulada por elementos
    /// - *_Metadata.json.gz: parámetros por elemento + materiales + georreferencia + información del proyecto
    /// Opcionalmente exporta planos (PDF/SVG).
    /// </summary>
    public partial class ExportToRUM : IExternalCommand
    {
        /// <summary>
        /// Returns Cancelled when the precheck or any dialog is declined, or when the user cancels
        /// during geometry or the final write. Returns Failed from the outer catch, with `message`
        /// prefixed by the current `step`. Otherwise it returns Succeeded after the summary window
        /// closes.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // `step`, `geomTracePath`, `ui` and the geometry writer are declared outside the try
            // block so the outer catch can still report the stage name, point to the trace file,
            // close the progress window and close and delete a partial geometry file.
            string step = "init";
            string geomTracePath = null;
            UI.ExportModelWindow ui = null;
            string geometryPath = null;
            RumGeometryGzipStreamWriter geometryGzipWriter = null;
            try
            {
                // The WPF application object must exist before any of the add-in's windows are
                // constructed below.
                WpfBootstrap.EnsureApplication();
                Document doc = commandData.Application.ActiveUIDocument.Document;
                // Nothing has been written to disk yet, so stopping here leaves no partial output.
                if (!BeldeVel.Services.RumExportPrecheck.EnsureReady(commandData.Application))
                {
                    return Result.Cancelled;
                }

                UI.ExportOptionsWindow optionsWindow = new UI.ExportOptionsWindow(commandData.Application);
                if (optionsWindow.ShowDialog() != true)
                {
                    return Result.Cancelled;
                }

                RumExportOptions options = optionsWindow.Options;
                // The groups notice appears only when the document contains model or detail
                // groups. Declining it cancels the export before the progress window opens.
                TryGetRevitGroupInstanceCounts(doc, out int modelGroupCount, out int detailGroupCount);
                if (modelGroupCount > 0 || detailGroupCount > 0)
                {
                    ExportGroupsNoticeWindow groupsNoticeWindow = new ExportGroupsNoticeWindow(
                        commandData.Application,
                        modelGroupCount,
                        detailGroupCount);
                    if (groupsNoticeWindow.ShowDialog() != true)
                    {
                        return Result.Cancelled;
                    }
                }

                ui = new UI.ExportModelWindow(commandData.Application);
                ui.Show();
                ui.UpdateMessage("Paso 1/3 · Preparando exportación…");
                ui.UpdateProgress(0.0, null);

                // When the dialog leaves the directory blank, output goes to a "RUM_DATA" folder
                // under My Documents. Either folder is created if it does not exist.
                string folder = string.IsNullOrWhiteSpace(options.ExportDirectory)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RUM_DATA")
                    : options.ExportDirectory;
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);

                step = "extract_materials";
                Dictionary<string, RumMaterialAppearance> materialAppearances = TryExtractMaterialAppearances(doc);

                // Geometría: los elementos se escriben en streaming al .json.gz
                RumGeometryHybridV1 geometryHybrid = new RumGeometryHybridV1
                {
                    schema = "rum_geometry_hybrid_v1",
                    elements = null
                };

                // `by_element_id` starts empty and is filled inside the geometry loop, keyed by
                // the federated element id as an invariant-culture string. Entries can be removed
                // again when an element produces no meshes or runs past the time limit.
                RumMetadataV1 meta = new RumMetadataV1
                {
                    schema = "rum_metadata_v1",
                    by_element_id = new Dictionary<string, RumElementMeta>(),
                    materials_by_id = materialAppearances,
                    georeferencing = BuildGeorefFromDocument(doc)
                };
                TryPopulateProjectInformationMetadata(doc, meta);

                // Serialización compacta (sin indentado).
                JsonSerializerOptions jsonRum = new JsonSerializerOptions
                {
                    WriteIndented = false,
                    DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
                    // Default escapa no-ASCII como `\u00XX`; Unsafe-Relaxed deja pasar tildes/ñ al UTF-8.
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                };

                // These defaults are the Balanced preset values: Medium detail, 2048 sheet
                // resolution, 100000 triangles and 1500 vertices per iteration, and 3 coordinate
                // and 1 normal decimals. The switch below changes them only for Fast and Fine. The
                // three instance fields are assigned on every run, so the helper methods that read
                // them see this run's settings.
                ViewDetailLevel geometryDetail = ViewDetailLevel.Medium;
                bool geometryCoarse = false;
                int sheetExportResolution = 2048;
                int geometryMeshTrianglesPerIteration = 100000;
                int geometryMeshVerticesPerIteration = 1500;
                _exportVertexCoordDecimals = 3;
                _exportVertexNormalDecimals = 1;
                _exportBalancedLargeModelSpeedMode = false;
                switch (options.GeometryPreset)
                {
                    case RumGeometryExportPreset.Fast:
                        geometryDetail = ViewDetailLevel.Coarse;
                        geometryCoarse = true;
                        sheetExportResolution = 1024;
                        geometryMeshTrianglesPerIteration = 35000;
                        geometryMeshVerticesPerIteration = 400;
                        _exportVertexCoordDecimals = 2;
                        _exportVertexNormalDecimals = 1;
                        break;
                    case RumGeometryExportPreset.Fine:
                        geometryDetail = ViewDetailLevel.Fine;
                        geometryCoarse = false;
                        sheetExportResolution = 2048;
                        geometryMeshTrianglesPerIteration = 280000;
                        geometryMeshVerticesPerIteration = 5200;
                        _exportVertexCoordDecimals = 4;
                        _exportVertexNormalDecimals = 2;
                        break;
                    default:
                        break;
                }

                // This shared Options object is the default for every element. The loop replaces
                // it per element only for topography, plumbing fixtures, MEP and lighting
                // families, and families kept in lightweight mode.
                Options geometryOptions = CreateGeometryOptions(false, geometryDetail);

                step = "collect_elements";
                // Only instances are collected, not types. Below, view-specific elements are
                // dropped without being counted. Elements rejected by ShouldSkipElement add to
                // `skippedCount` and are marked seen, so AppendHostInserts does not count them
                // again; `seenIds` drops any repeated id.
                FilteredElementCollector collector = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType();

                Stopwatch totalStopwatch = Stopwatch.StartNew();
                Stopwatch collectFilterSw = Stopwatch.StartNew();
                var elementsList = new List<Element>();
                var seenIds = new HashSet<ElementId>();
                int skippedCount = 0;
                foreach (Element e in collector)
                {
                    if (e.ViewSpecific)
                        continue;
                    if (ShouldSkipElement(e))
                    {
                        seenIds.Add(e.Id);
                        skippedCount++;
                        continue;
                    }

                    if (!seenIds.Add(e.Id))
                        continue;
                    elementsList.Add(e);
                }

                step = "collect_inserts";
                // Host inserts are added with the same `seenIds` set, so an insert already
                // collected above is not queued twice. Its skip count accumulates in the same
                // counter.
                AppendHostInserts(doc, elementsList, seenIds, ref skippedCount);
                collectFilterSw.Stop();

                string geometrySourceFileName = GetSourceFileName(doc);
                // The element list becomes work items that carry the source document, a federated
                // id, a link slot and a link-to-host transform. Link slot 0 marks the host model,
                // and non-zero slots are shown with an "[Enlace]" prefix in the loop.
                // `totalElements` counts these work items, not the collected elements.
                List<ExportGeometryWorkItem> geometryWorkItems = BuildFederatedGeometryWorkItems(
                    doc, elementsList, options, geometrySourceFileName, ref skippedCount);
                int totalElements = geometryWorkItems.Count;
                // Large-model speed mode applies only to the Balanced preset with at least 1500
                // work items. At 2000 or more items, precision is reset to 3 and 1 decimals for
                // every preset, which lowers Fine from 4/2 and raises Fast's coordinates from 2.
                // Example: Balanced with 2500 items caps vertices at min(1500, 1100) = 1100 and
                // triangles at min(100000, 72000) = 72000. Fine with 2500 items caps them at 4200
                // and 190000.
                bool balancedLargeModelSpeedMode = options.GeometryPreset == RumGeometryExportPreset.Balanced && totalElements >= 1500;
                _exportBalancedLargeModelSpeedMode = balancedLargeModelSpeedMode;
                if (totalElements >= 2000)
                {
                    _exportVertexCoordDecimals = 3;
                    _exportVertexNormalDecimals = 1;
                    if (balancedLargeModelSpeedMode)
                    {
                        geometryMeshVerticesPerIteration = Math.Min(geometryMeshVerticesPerIteration, 1100);
                        geometryMeshTrianglesPerIteration = Math.Min(geometryMeshTrianglesPerIteration, 72000);
                    }
                    else
                    {
                        geometryMeshVerticesPerIteration = Math.Min(geometryMeshVerticesPerIteration, 4200);
                        geometryMeshTrianglesPerIteration = Math.Min(geometryMeshTrianglesPerIteration, 190000);
                    }
                }
                else if (totalElements >= 1200)
                {
                    geometryMeshTrianglesPerIteration = Math.Min(geometryMeshTrianglesPerIteration, 220000);
                    geometryMeshVerticesPerIteration = Math.Min(geometryMeshVerticesPerIteration, 4800);
                }

                // Código y tipología del proyecto desde el documento
                string projectCode = BuildRumProjectCode(doc);
                string projectTypology = ReadProjectTypologyFromDocument(doc);

                int skippedBySpecificViewCount = 0;

                step = "prepare_metadata";
                Stopwatch metadataSw = Stopwatch.StartNew();
                // Metadata for the whole element list is prepared in one call. A specific-view
                // exception raised anywhere in it counts as a single skip, and the export carries
                // on.
                try
                {
                    ApplyExportMetadata(doc, elementsList, projectCode);
                }
                catch (Exception ex) when (IsSpecificViewException(ex))
                {
                    skippedBySpecificViewCount++;
                }

                // Nombres coherentes: prefijo + yyMMdd_HHmm
                string tsExp = DateTime.Now.ToString("yyMMdd_HHmm");
                // The same prefix and timestamp name the geometry, metadata, trace and sheet
                // files, so they stay together as one set in the folder.
                string baseName = BuildExportFilePrefix(doc, tsExp);
                geometryPath = Path.Combine(folder, baseName + "_Geometry.json.gz");
                metadataSw.Stop();

                step = "geometry_loop";
                // The writer is opened before the loop because each element's geometry is written
                // as soon as it is built, not held in memory. On cancellation it is disposed and
                // its file deleted.
                geometryGzipWriter = new RumGeometryGzipStreamWriter(
                    geometryPath,
                    jsonRum);

                ui.UpdateMessage("Paso 2/3 · Procesando geometría y metadatos…");
                ui.UpdateProgress(0.0, "Tiempo estimado: preparando elementos…");
                DoEvents();

                // Both limits are checked only after an element finishes, because a Revit API call
                // cannot be interrupted. Elements over 15 s are dropped from the output, except
                // floors. Elements of 3 s or more can be listed as slow in the summary.
                const double elementOmittedAfterSeconds = 15.0;
                const double slowElementSeconds = 3.0;
                int displayIdx = 0;
                int noGeometryCount = 0;
                Stopwatch geometryStageSw = Stopwatch.StartNew();
                // The parameter cache is keyed by document and type id, so types from different
                // linked documents with the same id do not share entries. The two family-symbol
                // dictionaries persist across the loop, so later instances of the same symbol can
                // reuse meshes built earlier.
                var paramTypeCache = new Dictionary<(Document Doc, long TypeIntId), Dictionary<string, string>>();
                bool cancelled = false;
                List<string> elementsWithExceptions = new List<string>();
                List<string> elementsWithTimeout = new List<string>();
                List<string> slowElements = new List<string>();
                List<string> boundingBoxOnlySummaryLines = new List<string>();
                var familySymbolMeshCache = new Dictionary<FamilySymbolMeshCacheKey, List<RumMesh>>();
                var familySymbolCacheDisabledByTag = new Dictionary<FamilySymbolMeshCacheKey, bool>();
                // UI refresh thresholds scale with item count. Example: 3000 items gives 420 ms
                // and every 3000/55 = 54 items. 1000 items gives 280 ms and every max(2, min(40,
                // 8)) = 8. 300 or fewer refreshes every item. In speed mode, 3000 items raises
                // these to 550 ms and max(54, max(8, 71)) = 71.
                int uiThrottleMs = totalElements >= 2000 ? 420 : (totalElements >= 900 ? 280 : 200);
                int uiIdleEvery = totalElements <= 300 ? 1 : (totalElements >= 2000 ? Math.Max(5, Math.Min(72, totalElements / 55)) : Math.Max(2, Math.Min(40, totalElements / 120)));
                if (balancedLargeModelSpeedMode)
                {
                    uiThrottleMs = Math.Max(uiThrottleMs, 550);
                    uiIdleEvery = Math.Max(uiIdleEvery, Math.Max(8, totalElements / 42));
                }
                Stopwatch uiGeometryMsgSw = Stopwatch.StartNew();
                // Paso 2/3: traza opcional para no confundir "Revit se movió" con "está en un elemento Id X".
                geomTracePath = null;
                // The trace is opt-in. The header is written with WriteAllText, which replaces any
                // earlier file of the same name. If that write fails, clearing the path turns
                // tracing off, and the final dialogs then show no trace location.
                if (IsGeometryTraceFileEnabled(folder))
                {
                    geomTracePath = Path.Combine(folder, baseName + "_GeometryTrace.log");
                    try
                    {
                        File.WriteAllText(
                            geomTracePath,
                            "# RÜM Portal — traza de geometría. Por elemento: línea \"start\" al entrar, \"done\" al terminar." + Environment.NewLine +
                            "# Si Revit se cuelga, busque la última línea \"start\" sin \"done\" para ese Id: es el elemento en curso." + Environment.NewLine +
                            $"# Inicio {DateTime.Now:O} · total elementos={totalElements} · carpeta={folder}" + Environment.NewLine);
                    }
                    catch
                    {
                        geomTracePath = null;
                    }
                }

                StreamWriter geomTraceWriter = null;
                if (!string.IsNullOrEmpty(geomTracePath))
                {
                    try
                    {
                        // The trace is reopened in append mode with ReadWrite sharing, so it can
                        // be read while the export runs. AutoFlush is off, and the loop flushes
                        // every 32 elements and again in the finally block.
                        geomTraceWriter = new StreamWriter(
                            new FileStream(geomTracePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                            new UTF8Encoding(false))
                        {
                            AutoFlush = false
                        };
                    }
                    catch
                    {
                        geomTraceWriter = null;
                    }
                }

                try
                {
                foreach (ExportGeometryWorkItem workItem in geometryWorkItems)
                {
                    // Cancellation is checked before `displayIdx` is incremented. The count in the
                    // cancel dialog is therefore the number of items the loop began, including
                    // those skipped below as openings, lines or areas.
                    if (ui.CancelRequested)
                    {
                        cancelled = true;
                        break;
                    }

                    displayIdx++;
                    Element element = workItem.Element;
                    Document hostDoc = workItem.Document;
                    long federatedId = workItem.FederatedElementId;
                    string linkTag = workItem.LinkSlot > 0 ? "[Enlace] " : string.Empty;
                    // Openings, voids, shafts, line elements and area elements are counted as
                    // having no geometry and skipped before any metadata or trace line is written
                    // for them.
                    if (IsOpeningVoidOrShaftElement(element) || IsAnyLineElement(element) || IsAreaExportElement(element))
                    {
                        noGeometryCount++;
                        continue;
                    }

                    string category = element.Category?.Name ?? "Sin categoría";
                    string instanceName = string.IsNullOrWhiteSpace(element.Name) ? "(sin nombre)" : element.Name;

                    // Throttling: primer elemento, cada N (por volumen), o tras ~R ms sin refrescar (muchos elementos iguales seguidos).
                    if (displayIdx == 1
                        || displayIdx == totalElements
                        || uiIdleEvery == 1
                        || displayIdx % uiIdleEvery == 0
                        || uiGeometryMsgSw.ElapsedMilliseconds >= uiThrottleMs)
                    {
                        uiGeometryMsgSw.Restart();
                        ui.UpdateMessage(
                            $"Geometría · en curso: {linkTag}{category} · {instanceName} · Id {federatedId} · " +
                            $"cola {displayIdx}/{totalElements}");
                        string geometryEtaLine = BuildGeometryEtaLine(geometryStageSw, displayIdx, totalElements);
                        ui.UpdateProgress(displayIdx / (double)Math.Max(totalElements, 1), geometryEtaLine);
                        DoEvents();
                    }

                    if (geomTraceWriter != null)
                    {
                        AppendExportGeometryTrace(
                            geomTraceWriter,
                            "start",
                            displayIdx,
                            totalElements,
                            federatedId,
                            category,
                            instanceName,
                            null);
                    }

                    Stopwatch elementGeometryStopwatch = Stopwatch.StartNew();
                    bool exportedThisElement = true;
                    RumElementGeom geomElem = null;
                    try
                    {
                    // Invariant culture keeps the key identical to the id string used in the
                    // timeout removal further down.
                    string idStr = federatedId.ToString(CultureInfo.InvariantCulture);
                    var elemMeta = new RumElementMeta
                    {
                        name = element.Name,
                        category = element.Category?.Name ?? "General",
                        parameters = new Dictionary<string, string>()
                    };
                    ElementId typeId = element.GetTypeId();
                    bool isTopographyElement = IsTopographyElement(element);
                    // This host check requires that the element is not wall-like. The separate
                    // `isCurtainWallElement` further down requires an actual Wall. Both feed
                    // different decisions, so they are not interchangeable.
                    bool isCurtainWallHost = !IsWallLikeElement(element) && IsCurtainWallElement(hostDoc, element);
                    bool useBoundingBoxOnlyForElement = ShouldExportHostAsBoundingBoxOnly(element, options.GeometryPreset, isCurtainWallHost)
                        || (balancedLargeModelSpeedMode && ShouldUseBalancedLargeModelPlaceholderHost(element, isCurtainWallHost));
                    // Bounding-box-only hosts get only host metadata. Topography gets a minimal
                    // set. All other elements get forced instance parameters merged with cached
                    // type parameters. Each step swallows its own exceptions, so a metadata
                    // failure does not drop the element's geometry.
                    if (useBoundingBoxOnlyForElement)
                    {
                        try
                        {
                            AddBoundingBoxOnlyHostMetadata(element, hostDoc, elemMeta.parameters, typeId);
                        }
                        catch (Exception)
                        {
                            // No abortar todo el JSON final por metadatos.
                        }
                    }
                    else
                    {
                    if (isTopographyElement)
                    {
                        AddTopographyMinimalMetadata(element, elemMeta.parameters);
                    }
                    else
                    {
                        try
                        {
                            AddForcedParams(element, elemMeta.parameters);
                        }
                        catch (Exception)
                        {
                            // No debe romper el export.
                        }

                        if (typeId != ElementId.InvalidElementId)
                        {
                            try
                            {
                                Dictionary<string, string> typeForced = GetCachedTypeForcedParams(
                                    hostDoc,
                                    typeId,
                                    paramTypeCache);
                                MergeParams(elemMeta.parameters, typeForced);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    }

                    // RUM_SourceFile is filled only when missing or blank. The work item's label
                    // takes precedence, then the host document's file name, then an empty string.
                    if (!elemMeta.parameters.TryGetValue("RUM_SourceFile", out string sourceFileParamValue)
                        || string.IsNullOrWhiteSpace(sourceFileParamValue))
                    {
                        string sourceLabel = !string.IsNullOrWhiteSpace(workItem.SourceFileLabel)
                            ? workItem.SourceFileLabel
                            : (geometrySourceFileName ?? string.Empty);
                        elemMeta.parameters["RUM_SourceFile"] = sourceLabel;
                    }

                    if (!elemMeta.parameters.ContainsKey("RUM_ProjectTypology")
                        && !string.IsNullOrWhiteSpace(projectTypology))
                    {
                        elemMeta.parameters["RUM_ProjectTypology"] = projectTypology;
                    }

                    // Material graphics are queried only for non-topography elements that the
                    // preset rule admits. Empty values are then removed before the entry is
                    // stored.
                    if (!isTopographyElement
                        && ShouldQueryMaterialIdsForHostExport(element, options.GeometryPreset, isCurtainWallHost))
                    {
                        TryAddMaterialGraphicsParams(element, hostDoc, elemMeta.parameters);
                    }
                    RemoveEmptyParameterValues(elemMeta.parameters);

                    // Metadata is stored before the geometry is built. If no meshes result, the
                    // `meshes.Count == 0` branch removes the entry again, as do the catch handlers
                    // when the geometry throws, so the metadata does not list an element with no
                    // geometry.
                    meta.by_element_id[idStr] = elemMeta;

                    bool isPlantingElement = IsPlantingElement(element);
                    bool isGenericModelElement = IsGenericModelElement(element);
                    bool usePlaceholderFallback = ShouldUsePlaceholderFallback(element);
                    bool isPlumbingFixtureElement = IsPlumbingFixtureElement(element);
                    bool useBoundingBoxOnlyForPlumbingFixture = isPlumbingFixtureElement && options.PlumbingFixturesUseBoundingBoxOnly;
                    bool isFloorCeilingOrRoofHost = IsFloorCeilingOrRoofHost(element);
                    bool isSiteTerrainSurface = IsSiteTerrainSurfaceElement(element, hostDoc);
                    // Only site terrain surfaces that are not Revit topography take the
                    // progressive topo merge path. This flag is later passed both to the mesh
                    // builder and to ProcessGeo.
                    bool isSiteTerrainMesh = isSiteTerrainSurface && !isTopographyElement;
                    bool isWallLikeElement = element is Wall;
                    bool isCurtainWallElement = isWallLikeElement && IsCurtainWallElement(hostDoc, element);
                    bool isFloorElement = element is Floor;
                    bool balancedLightModelSolidFloor = options.GeometryPreset == RumGeometryExportPreset.Balanced
                        && !balancedLargeModelSpeedMode
                        && !isSiteTerrainSurface
                        && !isFloorElement
                        && (isWallLikeElement
                            || isCurtainWallElement
                            || element is Ceiling
                            || element is RoofBase);
                    bool exportAbortedByTimeBudget = false;
                    bool isMepEquipmentElement = IsMechanicalElectricalPlumbingEquipmentElement(element);
                    bool isElectricalFixtureLightMeshElement = IsElectricalFixtureLightMeshElement(element);
                    bool isLightingFixtureHostElement = IsLightingFixtureHostElement(element);
                    bool useLightweightFamilyTessellationBudget = isMepEquipmentElement || isElectricalFixtureLightMeshElement;
                    Options geometryOptionsForElement = geometryOptions;
                    // The flag reaches ResolveElementGeometryForExport as skipFineDetailRetries:
                    // the Fast preset and topography skip the Fine-detail retries, and lighting and
                    // lightweight MEP families skip them also where
                    // ShouldRetryGeometryInFineDetail does not allow them.
                    bool skipFineDetailRetriesForElement = geometryCoarse;
                    bool useLightweightPlumbingFixturePreset = isPlumbingFixtureElement
                        && options.PlumbingLightweightMesh
                        && options.GeometryPreset != RumGeometryExportPreset.Fine;
                    if (isTopographyElement)
                    {
                        geometryOptionsForElement = CreateGeometryOptions(false, ViewDetailLevel.Coarse);
                        skipFineDetailRetriesForElement = true;
                    }
                    else if (isPlumbingFixtureElement)
                    {
                        geometryOptionsForElement = CreateGeometryOptions(
                            false,
                            options.GeometryPreset switch
                            {
                                RumGeometryExportPreset.Fast => ViewDetailLevel.Coarse,
                                RumGeometryExportPreset.Fine => ViewDetailLevel.Fine,
                                _ => ViewDetailLevel.Medium,
                            });
                        skipFineDetailRetriesForElement = geometryCoarse;
                    }
                    else if (useLightweightFamilyTessellationBudget || isLightingFixtureHostElement)
                    {
                        geometryOptionsForElement = CreateGeometryOptions(false, ViewDetailLevel.Medium);
                        skipFineDetailRetriesForElement = geometryCoarse || !ShouldRetryGeometryInFineDetail(element, options.GeometryPreset);
                    }

                    bool isStructuralProfileElement = IsStructuralProfileElement(element);
                    bool isDoorMepOrFurnitureDetailElement = IsDoorMepFurnitureDetailElement(element);
                    bool requiresFullDetailFamilyGeometry = RequiresFullDetailFamilyGeometry(element);
                    // In speed mode, door, MEP and furniture elements that are neither structural
                    // profiles nor full-detail families have their detail flag cleared. That
                    // excludes them from the relaxed budget, switches them to lightweight
                    // tessellation, and, unless they are plumbing fixtures, sets Medium detail
                    // with retry on.
                    bool balancedLightenDoorMepFamilyDetail = balancedLargeModelSpeedMode
                        && isDoorMepOrFurnitureDetailElement
                        && !isStructuralProfileElement
                        && !requiresFullDetailFamilyGeometry;
                    if (balancedLightenDoorMepFamilyDetail)
                    {
                        isDoorMepOrFurnitureDetailElement = false;
                        useLightweightFamilyTessellationBudget = true;
                        if (!isPlumbingFixtureElement)
                        {
                            geometryOptionsForElement = CreateGeometryOptions(false, ViewDetailLevel.Medium);
                            skipFineDetailRetriesForElement = true;
                        }
                    }

                    bool isMepFittingHighMeshBudgetElement = IsMepFittingHighMeshBudgetElement(element);
                    bool isMepCurveHighMeshBudgetElement = IsMepCurveHighMeshBudgetElement(element);
                    bool applyRelaxedMeshBudget = isStructuralProfileElement
                        || isDoorMepOrFurnitureDetailElement
                        || isMepFittingHighMeshBudgetElement
                        || isMepCurveHighMeshBudgetElement;
                    bool usePlumbingFixtureMeshBudget = isPlumbingFixtureElement && !useLightweightPlumbingFixturePreset;
                    // In speed mode the relaxed budget survives only for full-detail families or
                    // plumbing fixtures on their own budget. Outside speed mode, any of the four
                    // element kinds qualifies.
                    bool useRelaxedMeshBudgetForElement = applyRelaxedMeshBudget
                        && (!balancedLargeModelSpeedMode || requiresFullDetailFamilyGeometry || usePlumbingFixtureMeshBudget);

                    int meshVerticesPerIterationForElement = geometryMeshVerticesPerIteration;
                    int meshTrianglesPerIterationForElement = geometryMeshTrianglesPerIteration;
                    if (useRelaxedMeshBudgetForElement)
                    {
                        if (isStructuralProfileElement || isDoorMepOrFurnitureDetailElement || usePlumbingFixtureMeshBudget)
                        {
                            ApplyStructuralProfileMeshBudgets(
                                ref meshVerticesPerIterationForElement,
                                ref meshTrianglesPerIterationForElement);
                        }

                        if (isMepFittingHighMeshBudgetElement || isMepCurveHighMeshBudgetElement)
                        {
                            ApplyMepFittingMeshBudgets(
                                ref meshVerticesPerIterationForElement,
                                ref meshTrianglesPerIterationForElement);
                        }
                    }

                    if (isTopographyElement)
                    {
                        ApplyRevitTopographyLightweightExportBudgets(
                            options.GeometryPreset,
                            ref meshVerticesPerIterationForElement,
                            ref meshTrianglesPerIterationForElement);
                    }

                    if (isSiteTerrainMesh)
                    {
                        ApplyTopographyMeshBudgets(
                            options.GeometryPreset,
                            balancedLargeModelSpeedMode,
                            ref meshVerticesPerIterationForElement,
                            ref meshTrianglesPerIterationForElement);
                    }

                    if (isFloorElement)
                    {
                        ApplyFloorMeshBudgets(
                            options.GeometryPreset,
                            balancedLargeModelSpeedMode,
                            ref meshVerticesPerIterationForElement,
                            ref meshTrianglesPerIterationForElement);
                    }

                    if (isLightingFixtureHostElement)
                    {
                        ApplyLightingFixtureMeshBudgets(
                            ref meshVerticesPerIterationForElement,
                            ref meshTrianglesPerIterationForElement);
                    }

                    // The per-type budget helpers above can raise limits. In speed mode this
                    // clamps them back to the run-wide values, except for site terrain and floors,
                    // which keep their own budgets.
                    if (balancedLargeModelSpeedMode && !isSiteTerrainSurface && !isFloorElement)
                    {
                        meshTrianglesPerIterationForElement = Math.Min(meshTrianglesPerIterationForElement, geometryMeshTrianglesPerIteration);
                        meshVerticesPerIterationForElement = Math.Min(meshVerticesPerIterationForElement, geometryMeshVerticesPerIteration);
                    }

                    List<RumMesh> meshesFromFamilySymbolCache = null;
                    GeometryElement geometry = null;
                    if (!useBoundingBoxOnlyForElement && !useBoundingBoxOnlyForPlumbingFixture && !isPlantingElement)
                    {
                        // The symbol mesh cache is tried only for loadable family instances that
                        // are not floor, ceiling or roof hosts. Lighting fixtures pass an extra
                        // check that can be disabled per tag. A null result falls through to
                        // reading geometry directly.
                        if (element is FamilyInstance familyInstanceCached
                            && IsLoadableFamilyInstanceForSymbolCache(hostDoc, familyInstanceCached)
                            && !isFloorCeilingOrRoofHost)
                        {
                            bool symbolCacheEligible = !ShouldDisableSymbolMeshCacheForElement(element, balancedLargeModelSpeedMode);
                            if (symbolCacheEligible && isLightingFixtureHostElement)
                            {
                                symbolCacheEligible = IsLightingSymbolCacheEligible(
                                    hostDoc,
                                    familyInstanceCached,
                                    options,
                                    familySymbolCacheDisabledByTag,
                                    workItem.LinkSlot);
                            }

                            if (symbolCacheEligible)
                            {
                                meshesFromFamilySymbolCache = TryBuildMeshesFromLoadableFamilySymbolCache(
                                    element,
                                    hostDoc,
                                    familyInstanceCached,
                                    options,
                                    familySymbolMeshCache,
                                    geometryOptionsForElement,
                                    meshVerticesPerIterationForElement,
                                    meshTrianglesPerIterationForElement,
                                    workItem.LinkSlot);
                            }
                        }

                        if (meshesFromFamilySymbolCache == null)
                        {
                            if (isTopographyElement)
                            {
                                ui.UpdateMessage(
                                    $"Geometría · topografía en curso (puede tardar 1–3 min) · Id {federatedId} · cola {displayIdx}/{totalElements}");
                                ui.UpdateProgress(displayIdx / (double)Math.Max(totalElements, 1), BuildGeometryEtaLine(geometryStageSw, displayIdx, totalElements));
                                DoEvents();
                            }

                            Stopwatch geometryFetchSw = Stopwatch.StartNew();
                            geometry = ResolveElementGeometryForExport(
                                element,
                                geometryOptionsForElement,
                                skipFineDetailRetriesForElement,
                                options.GeometryPreset);
                            long geometryFetchMs = geometryFetchSw.ElapsedMilliseconds;
                            // For floor, ceiling and roof hosts that do not require real geometry,
                            // a fetch taking more than 30000 ms is discarded. Such an element then
                            // exports no meshes rather than a fallback, because the aborted flag
                            // bypasses the fallback branch.
                            if (isFloorCeilingOrRoofHost
                                && !IsSlabOrCeilingHostRequiringRealGeometry(element)
                                && geometryFetchMs > FloorLikeHostResolveTimeBudgetMs)
                            {
                                geometry = null;
                                exportAbortedByTimeBudget = true;
                            }
                        }
                    }

                    bool exportedAsClickableBoundingBoxPlaceholder = false;
                    List<RumMesh> meshes;
                    // Mesh sources in priority order: planting, plumbing box-only, host box-only,
                    // symbol cache, missing geometry, topography, hang-avoidance placeholder, then
                    // full triangulation. Branches that produce a placeholder box set the flag
                    // that lists the element in the bounding-box summary.
                    if (isPlantingElement)
                    {
                        meshes = BuildSimplePlantingMeshes(element);
                    }
                    else if (useBoundingBoxOnlyForPlumbingFixture)
                    {
                        meshes = BuildPlaceholderMeshes(element);
                        exportedAsClickableBoundingBoxPlaceholder = true;
                    }
                    else if (useBoundingBoxOnlyForElement)
                    {
                        meshes = BuildPlaceholderMeshes(element);
                        exportedAsClickableBoundingBoxPlaceholder = true;
                    }
                    else if (meshesFromFamilySymbolCache != null)
                    {
                        meshes = meshesFromFamilySymbolCache;
                    }
                    else if (geometry == null)
                    {
                        if (exportAbortedByTimeBudget)
                        {
                            meshes = new List<RumMesh>();
                        }
                        else
                        {
                            // Without geometry, curtain-wall hosts and elements not flagged for
                            // fallback get no meshes. Generic models still get a simple fallback
                            // when the result is empty.
                            meshes = isCurtainWallHost || !usePlaceholderFallback
                                ? new List<RumMesh>()
                                : BuildFallbackMeshes(element);
                            if (isGenericModelElement && meshes.Count == 0)
                            {
                                meshes = BuildSimpleGenericModelFallbackMeshes(element);
                            }
                        }
                    }
                    else if (isTopographyElement)
                    {
                        meshes = BuildRevitTopographyMeshes(hostDoc, element, geometry, options);
                    }
                    else if (ShouldUsePlaceholderToAvoidTriangulationHang(hostDoc, element, geometry, options.GeometryPreset))
                    {
                        meshes = BuildPlaceholderMeshes(element);
                        exportedAsClickableBoundingBoxPlaceholder = true;
                    }
                    else
                    {
                        bool enableProgressiveTopoMergeForElement = isSiteTerrainMesh;
                        RumTypeGeom rumGeom = CreateRumTypeGeomForElementExport(
                            isPlumbingFixtureElement,
                            useLightweightFamilyTessellationBudget,
                            options,
                            meshVerticesPerIterationForElement,
                            meshTrianglesPerIterationForElement,
                            isFloorCeilingOrRoofHost,
                            enableProgressiveTopoMergeForElement,
                            balancedLightModelSolidFloor,
                            false,
                            false);

                        bool wantSolids = useLightweightPlumbingFixturePreset
                            || useLightweightFamilyTessellationBudget;

                        ProcessGeo(
                            hostDoc,
                            geometry,
                            rumGeom,
                            Transform.Identity,
                            enableProgressiveTopoMergeForElement,
                            isPlantingElement,
                            wantSolids,
                            element);

                        // After triangulation, empty results fall through a chain: time-budget
                        // placeholder for slab-like hosts, fallback meshes, simple generic-model
                        // meshes, then a placeholder box. Each step runs only if the previous ones
                        // left the list empty, and curtain-wall hosts are excluded from the
                        // fallback and placeholder steps.
                        meshes = FilterFamilyDecorativeLineMeshes(element, rumGeom.BuildMeshes());
                        if (isFloorCeilingOrRoofHost
                            && !IsSlabOrCeilingHostRequiringRealGeometry(element)
                            && rumGeom.AbortedDueToTimeBudget
                            && meshes.Count == 0)
                        {
                            meshes = BuildPlaceholderMeshes(element);
                            exportedAsClickableBoundingBoxPlaceholder = true;
                        }

                        if (meshes.Count == 0 && !isCurtainWallHost && usePlaceholderFallback)
                        {
                            meshes = BuildFallbackMeshes(element);
                        }

                        if (isGenericModelElement && meshes.Count == 0)
                        {
                            meshes = BuildSimpleGenericModelFallbackMeshes(element);
                        }

                        if (meshes.Count == 0 && !isCurtainWallHost && usePlaceholderFallback)
                        {
                            meshes = BuildPlaceholderMeshes(element);
                            exportedAsClickableBoundingBoxPlaceholder = true;
                        }
                    }

                    if (meshes.Count > 0)
                    {
                        // Meshes from linked documents are moved into host coordinates here, after
                        // all mesh sources, so cached, placeholder and triangulated meshes are
                        // transformed the same way. The result is rounded to this run's coordinate
                        // precision.
                        if (!workItem.LinkToHost.IsIdentity)
                        {
                            meshes = TransformRumMeshesClone(meshes, workItem.LinkToHost, _exportVertexCoordDecimals);
                        }

                        if (exportedAsClickableBoundingBoxPlaceholder)
                        {
                            boundingBoxOnlySummaryLines.Add($"{category} · {instanceName} · Id {federatedId}");
                        }

                        geomElem = new RumElementGeom
                        {
                            id = federatedId,
                            meshes = meshes
                        };
                    }
                    else
                    {
                        noGeometryCount++;
                        if (meta.by_element_id != null && meta.by_element_id.ContainsKey(idStr))
                        {
                            meta.by_element_id.Remove(idStr);
                        }
                    }
                    }
                    catch (Exception ex) when (IsSpecificViewException(ex))
                    {
                        exportedThisElement = false;
                        meta.by_element_id?.Remove(federatedId.ToString(CultureInfo.InvariantCulture));
                        skippedBySpecificViewCount++;
                        noGeometryCount++;
                    }
                    catch (Exception ex)
                    {
                        exportedThisElement = false;
                        meta.by_element_id?.Remove(federatedId.ToString(CultureInfo.InvariantCulture));
                        string msgEx = ex.Message ?? string.Empty;
                        // Long messages are cut to 217 characters plus "..." for 220 in total. A
                        // 500-character message therefore shows its first 217 characters.
                        if (msgEx.Length > 220)
                        {
                            msgEx = msgEx.Substring(0, 217) + "...";
                        }
                        elementsWithExceptions.Add($"{category} · {instanceName} · Id {federatedId}: {msgEx}");
                        noGeometryCount++;
                    }
                    finally
                    {
                        elementGeometryStopwatch.Stop();
                    }

                    // The "done" line is written after the per-element try block ends, so an
                    // element that threw still gets one. Its elapsed seconds pair with the "start"
                    // line above.
                    AppendExportGeometryTrace(
                        geomTraceWriter,
                        "done",
                        displayIdx,
                        totalElements,
                        federatedId,
                        category,
                        instanceName,
                        elementGeometryStopwatch.Elapsed.TotalSeconds);

                    if (geomTraceWriter != null && displayIdx % 32 == 0)
                    {
                        try
                        {
                            geomTraceWriter.Flush();
                        }
                        catch
                        {
                        }
                    }

                    // The limit is checked after the work has completed, so a slow but successful
                    // element (not a Floor) with geometry is discarded. Its metadata is removed, it
                    // is counted as having no geometry, and `continue` skips the write. One without
                    // meshes was counted already and may be listed as slow below.
                    if (exportedThisElement
                        && geomElem != null
                        && elementGeometryStopwatch.Elapsed.TotalSeconds > elementOmittedAfterSeconds
                        && !(element is Floor))
                    {
                        string timedOutId = federatedId.ToString(CultureInfo.InvariantCulture);
                        geomElem = null;
                        if (meta.by_element_id != null && meta.by_element_id.ContainsKey(timedOutId))
                        {
                            meta.by_element_id.Remove(timedOutId);
                        }

                        elementsWithTimeout.Add($"{category} · {instanceName} · Id {federatedId} · {elementGeometryStopwatch.Elapsed.TotalSeconds:F1}s (> {elementOmittedAfterSeconds:F0}s)");
                        noGeometryCount++;
                        continue;
                    }

                    // Geometry is streamed one element at a time. An element that took 3 s or more
                    // is listed as slow only when nothing was written for it.
                    if (geomElem != null && geometryGzipWriter != null)
                    {
                        geometryGzipWriter.WriteElement(geomElem);
                    }
                    else if (exportedThisElement && elementGeometryStopwatch.Elapsed.TotalSeconds >= slowElementSeconds)
                    {
                        slowElements.Add($"{category} · {instanceName} · Id {federatedId} · {elementGeometryStopwatch.Elapsed.TotalSeconds:F1}s (índice en cola {displayIdx}/{totalElements})");
                    }
                }
                }
                finally
                {
                    if (geomTraceWriter != null)
                    {
                        try
                        {
                            geomTraceWriter.Flush();
                        }
                        catch
                        {
                        }

                        geomTraceWriter.Dispose();
                    }
                }

                geometryStageSw.Stop();

                // Both the loop flag and the window's flag are checked, so a cancel that arrives
                // after the last item also stops the export. The writer is disposed before the
                // partial geometry file is deleted, and the metadata file has not been written
                // yet.
                if (cancelled || (ui != null && ui.CancelRequested))
                {
                    step = "geometry_cancelled";
                    geometryGzipWriter?.Dispose();
                    geometryGzipWriter = null;
                    TryDeleteFileQuiet(geometryPath);
                    ui.MarkDone("Exportación cancelada");
                    ui.CloseAfter(1800);
                    string geomTraceLine = string.IsNullOrEmpty(geomTracePath) ? string.Empty : ("\n\nTraza parcial (último elemento en curso): " + geomTracePath);
                    TaskDialog.Show("RÜM Portal", "Exportación cancelada.\n\n" +
                        $"Se procesaron {displayIdx} de {totalElements} elementos.\n" +
                        "No se generaron archivos de esta exportación.\n\n" +
                        "Nota: si pulsaste cancelar durante un elemento muy pesado, Revit puede tardar unos segundos " +
                        "en terminar la operación actual (la API no se puede interrumpir a mitad)." + geomTraceLine);
                    return Result.Cancelled;
                }

                string metadataPath = Path.Combine(folder, baseName + "_Metadata.json.gz");

                ui.UpdateMessage("Paso 3/3 · Guardando JSON comprimido (.json.gz)…");
                ui.UpdateProgress(1.0, "Finalizando archivos…");
                DoEvents();

                Stopwatch writeSw = Stopwatch.StartNew();

                // The element count is read before the writer is disposed. It becomes the
                // "exported geometry" figure in the summary.
                int geometryElementCountExport = geometryGzipWriter?.ElementCount ?? 0;
                geometryGzipWriter?.Dispose();
                geometryGzipWriter = null;

                // A cancel during finalisation deletes the geometry file before any metadata is
                // written, so no partial pair of files is left behind.
                if (ui.CancelRequested)
                {
                    step = "write_cancelled";
                    writeSw.Stop();
                    TryDeleteFileQuiet(geometryPath);
                    ui.MarkDone("Exportación cancelada");
                    ui.CloseAfter(1800);
                    TaskDialog.Show("RÜM Portal", "Exportación cancelada.\n\n" +
                        "Se canceló durante el guardado de archivos; no se generó un conjunto completo de esta exportación.");
                    return Result.Cancelled;
                }

                // Metadata is written only here, after geometry succeeded and no cancel was seen,
                // using the smallest-size compression level.
                WriteJsonGzip(metadataPath, meta, jsonRum, CompressionLevel.SmallestSize);
                writeSw.Stop();

                string sheetsPdfPath = null;
                string sheetsSvgZipPath = null;
                string sheetsManifestPath = null;
                string sheetsExportWarning = null;
                if (options.ExportSheetsPdf || options.ExportSvg)
                {
                    ui.UpdateMessage("Paso 3/3 · Exportando planos (PDF/SVG)…");
                    ui.UpdateProgress(1.0, "Planos: el tiempo depende del número de hojas y de SVG…");
                    DoEvents();
                    string sheetsOutDir = options.ResolveSheetsExportDirectory(folder);
                    if (!string.IsNullOrWhiteSpace(sheetsOutDir) && !Directory.Exists(sheetsOutDir))
                    {
                        Directory.CreateDirectory(sheetsOutDir);
                    }

                    bool plansOnlyTitleBlock = false;
                    BeldeVel.Services.RumSheetsExportService.Result sheetsExportOutcome = BeldeVel.Services.RumSheetsExportService.TryExport(
                        doc,
                        sheetsOutDir,
                        baseName,
                        options.ExportSheetsPdf,
                        options.ExportSvg,
                        sheetExportResolution,
                        plansOnlyTitleBlock,
                        options.SheetExportScope);
                    sheetsPdfPath = sheetsExportOutcome.PdfPath;
                    sheetsSvgZipPath = sheetsExportOutcome.SvgZipPath;
                    sheetsManifestPath = sheetsExportOutcome.ManifestPath;
                    sheetsExportWarning = sheetsExportOutcome.Warning;

                    if (options.UploadSheetsToDropboxViaApi)
                    {
                        // The project id stays 0 when there is no current project, or when its
                        // ProjectId is blank or not an integer, because int.TryParse writes 0 on
                        // failure. Upload progress messages update the window through the
                        // callback.
                        int projectIdForUpload = 0;
                        if (BeldeVel.Services.RumSessionContext.CurrentProject != null)
                        {
                            int.TryParse(BeldeVel.Services.RumSessionContext.CurrentProject.ProjectId?.Trim(), out projectIdForUpload);
                        }

                        string uploadMessage = BeldeVel.Services.RumDropboxSheetApiUploadRunner.Run(
                            options,
                            projectIdForUpload,
                            sheetsPdfPath,
                            sheetsSvgZipPath,
                            sheetsManifestPath,
                            m =>
                            {
                                ui.UpdateMessage(m);
                                DoEvents();
                            });
                        // The upload message is appended to any sheet-export warning, separated by
                        // a blank line, so both appear in the summary.
                        if (!string.IsNullOrWhiteSpace(uploadMessage))
                        {
                            sheetsExportWarning = string.IsNullOrWhiteSpace(sheetsExportWarning)
                                ? uploadMessage
                                : sheetsExportWarning.TrimEnd() + "\n\n" + uploadMessage;
                        }
                    }
                }

                totalStopwatch.Stop();

                string presetDesc = options.GeometryPreset switch
                {
                    RumGeometryExportPreset.Fast => "rápida",
                    RumGeometryExportPreset.Fine => "fina",
                    _ => "equilibrada"
                };
                string totalDuration = FormatExportEtaSeconds(totalStopwatch.Elapsed.TotalSeconds);
                string detailTimings = $"Duración total ~{totalDuration}. " +
                    $"Preset geometría: {presetDesc}. " +
                    $"Detalle (s): " +
                    $"Filtrado={collectFilterSw.Elapsed.TotalSeconds:F1}, " +
                    $"Preparación metadatos={metadataSw.Elapsed.TotalSeconds:F1}, " +
                    $"Geometría={geometryStageSw.Elapsed.TotalSeconds:F1}, " +
                    $"Escritura={writeSw.Elapsed.TotalSeconds:F1}, " +
                    $"Total={totalStopwatch.Elapsed.TotalSeconds:F1}";
                if (!string.IsNullOrEmpty(geomTracePath))
                {
                    detailTimings += " · Traza geometría: " + geomTracePath;
                }

                detailTimings += options.PlumbingFixturesUseBoundingBoxOnly
                    ? " · Grifería: solo caja (opción de emergencia activa)."
                    : " · Grifería: malla ligera (predeterminado).";
                if (balancedLargeModelSpeedMode)
                {
                    detailTimings += " · Equilibrada+modelo grande: hosts/losas como caja, caché por tipo en mobiliario/puertas, topes MEP/topografía acotados.";
                }

                string processingNotesSummary = null;
                // Each list is capped in the notes (slow 40, timeouts 25, errors 25), with a "… y
                // N más" tail line. Example: 57 slow elements show 40 lines plus "… y 17 más". A
                // blank line separates sections only when a later section follows.
                if (elementsWithTimeout.Count > 0 || elementsWithExceptions.Count > 0 || slowElements.Count > 0)
                {
                    var notesBuilder = new StringBuilder();
                    if (slowElements.Count > 0)
                    {
                        notesBuilder.AppendLine($"Elementos lentos (≥{slowElementSeconds:F0} s; el orden de exportación no es por “muro concreto”, es posición en la lista):");
                        int showTo = Math.Min(40, slowElements.Count);
                        for (int i = 0; i < showTo; i++)
                        {
                            notesBuilder.AppendLine(slowElements[i]);
                        }

                        if (slowElements.Count > 40)
                        {
                            notesBuilder.AppendLine("… y " + (slowElements.Count - 40) + " más.");
                        }

                        if (elementsWithTimeout.Count > 0 || elementsWithExceptions.Count > 0)
                        {
                            notesBuilder.AppendLine();
                        }
                    }

                    if (elementsWithTimeout.Count > 0)
                    {
                        notesBuilder.AppendLine($"Elementos omitidos por tiempo (>{elementOmittedAfterSeconds:F0} s al terminar; se siguió con el resto):");
                        int showTo = Math.Min(25, elementsWithTimeout.Count);
                        for (int i = 0; i < showTo; i++)
                        {
                            notesBuilder.AppendLine(elementsWithTimeout[i]);
                        }

                        if (elementsWithTimeout.Count > 25)
                        {
                            notesBuilder.AppendLine("… y " + (elementsWithTimeout.Count - 25) + " más.");
                        }

                        if (elementsWithExceptions.Count > 0)
                        {
                            notesBuilder.AppendLine();
                        }
                    }

                    if (elementsWithExceptions.Count > 0)
                    {
                        notesBuilder.AppendLine("Elementos con error (omitidos en geometría):");
                        int showTo = Math.Min(25, elementsWithExceptions.Count);
                        for (int i = 0; i < showTo; i++)
                        {
                            notesBuilder.AppendLine(elementsWithExceptions[i]);
                        }

                        if (elementsWithExceptions.Count > 25)
                        {
                            notesBuilder.AppendLine("… y " + (elementsWithExceptions.Count - 25) + " más.");
                        }
                    }

                    processingNotesSummary = notesBuilder.ToString().TrimEnd();
                }

                ui.MarkDone("Exportación lista");
                ui.CloseAfter(2000);

                string boundingBoxOnlySummary = null;
                // The box-only list is capped at 400 lines. Example: 430 entries show 400 plus "…
                // y 30 más".
                if (boundingBoxOnlySummaryLines.Count > 0)
                {
                    var bboxNotesBuilder = new StringBuilder();
                    bboxNotesBuilder.AppendLine("Elementos exportados solo como caja (bounding box / placeholder):");
                    int lineCount = Math.Min(400, boundingBoxOnlySummaryLines.Count);
                    for (int i = 0; i < lineCount; i++)
                    {
                        bboxNotesBuilder.AppendLine(boundingBoxOnlySummaryLines[i]);
                    }

                    if (boundingBoxOnlySummaryLines.Count > 400)
                    {
                        bboxNotesBuilder.AppendLine("… y " + (boundingBoxOnlySummaryLines.Count - 400) + " más.");
                    }

                    boundingBoxOnlySummary = bboxNotesBuilder.ToString().TrimEnd();
                }

                // The PDF-upload preference is true only when PDFs were exported and platform
                // upload was chosen. Candidate counts are work items, while skipped-by-filter
                // includes elements dropped during collection and work-item building.
                ExportSummaryWindow summaryWindow = new ExportSummaryWindow(commandData.Application)
                {
                    Summary = new ExportSummaryViewModel
                    {
                        GeometryPreset = options.GeometryPreset,
                        CandidateElements = totalElements,
                        ExportedGeometryElements = geometryElementCountExport,
                        NoGeometryElements = noGeometryCount,
                        SkippedByFilterElements = skippedCount,
                        SkippedBySpecificViewElements = skippedBySpecificViewCount,
                        ProjectTypology = projectTypology,
                        TimingSummary = detailTimings,
                        GeometryPath = geometryPath,
                        MetadataPath = metadataPath,
                        RevitDocumentTitle = doc.Title ?? string.Empty,
                        PlansPdfPath = sheetsPdfPath,
                        SvgZipPath = sheetsSvgZipPath,
                        SheetsManifestPath = sheetsManifestPath,
                        SheetsExportWarning = sheetsExportWarning,
                        PreferUploadSheetPdfsToPlatform = options.ExportSheetsPdf && options.UploadSheetsToRumPlatform,
                        ProcessingNotes = processingNotesSummary,
                        BoundingBoxOnlyNotes = boundingBoxOnlySummary
                    }
                };
                summaryWindow.ShowDialog();

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The message carries the stage name, for example "[geometry_loop] …". When a
                // trace exists, the dialog includes its path, so the last "start" line without a
                // matching "done" identifies the element being processed when the failure
                // happened.
                message = $"[{step}] {ex.Message}";
                ui?.SafeClose();
                // The writer is still open only when the geometry loop did not finish.
                if (geometryGzipWriter != null)
                {
                    geometryGzipWriter.Dispose();
                    TryDeleteFileQuiet(geometryPath);
                }
                string geometryTraceHint = string.IsNullOrEmpty(geomTracePath)
                    ? string.Empty
                    : ("\n\nTraza geometría (último elemento en curso si el fallo fue en Paso 2/3): " + geomTracePath);
                TaskDialog.Show("RÜM | Herramientas", $"Error en exportación ({step}): {ex.Message}{geometryTraceHint}");
                return Result.Failed;
            }
        }
    }
}
