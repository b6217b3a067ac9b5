/*
 * Prepares the model data for a portal export: it builds one geometry work item per element for
 * the host model and for each loaded linked model, gathers per-element parameter dictionaries,
 * writes the project code and level back onto elements, and formats file-name and progress text.
 * Each work item carries a link slot, and for linked elements that slot is packed into the upper
 * bits of the exported numeric id. Parameter gathering keeps the first value found for each key,
 * so the order in which the helpers run decides which source wins. Type parameters are cached per
 * document and type id, so types shared by many instances are read only once. The metadata
 * write-back runs inside its own Revit transaction and skips parameters whose value already
 * matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Linq;
using System.Net.Http;
using System.Diagnostics;
using System.Windows.Threading;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel
{
    public partial class ExportToRUM : IExternalCommand
    {
        private static long TryElementIdToLong(ElementId id)
        {
            // Null and invalid ids both map to -1, so callers get one sentinel for "no element".
            if (id == null || id == ElementId.InvalidElementId)
            {
                return -1;
            }

            try
            {
                // If reading Value throws, the compat helper below reads the id instead, so
                // callers always get a long.
                return id.Value;
            }
            catch
            {
                return Services.ElementIdCompat.GetValue(id);
            }
        }

        /// <summary>
        /// Packs a link slot and a native id into one long, so elements from different links cannot
        /// collide even when their native ids match.
        /// </summary>
        private static long ComposeFederatedElementId(int linkSlot, long nativeElementId)
        {
            // Slot 0 = host; numeric ids match the native Revit id.
            if (linkSlot <= 0)
            {
                // Host elements keep their native id unchanged, so host ids stay comparable with
                // ids seen in Revit.
                return nativeElementId;
            }

            // Slots above the limit are clamped, so the slot fits in the 11 bits above the native
            // id.
            var slotCode = (long)Math.Min(linkSlot, MaxFederatedLinkSlots);
            // Keeps only the low 53 bits of the native id so it cannot spill into the slot bits.
            var compactNative = (long)((ulong)nativeElementId & 0x1FFFFFFFFFFFFFUL);
            // Example: slot 1 and native id 42 give 2^53 + 42 = 9007199254741034; slot 0 would
            // have returned 42.
            return (slotCode << 53) | compactNative;
        }

        /// <summary>
        /// Adds the inserts hosted by host objects in the list, such as openings and embedded
        /// elements, to that same list; exportedIds is the shared seen-set that keeps each id from
        /// being added twice.
        /// </summary>
        private void AppendHostInserts(
            Document hostDoc,
            List<Element> elementsToExport,
            HashSet<ElementId> exportedIds,
            ref int skippedByFilterCount)
        {
            if (hostDoc == null || elementsToExport == null || exportedIds == null)
            {
                return;
            }

            // Count is read again on every pass, so inserts appended during the loop are visited
            // as well, and if they are host objects their own inserts are collected too; the
            // seen-set stops any cycle.
            for (int i = 0; i < elementsToExport.Count; i++)
            {
                var hostObj = elementsToExport[i] as HostObject;
                if (hostObj == null)
                {
                    continue;
                }

                ICollection<ElementId> insertIds;
                try
                {
                    // The four flags ask Revit for rectangular openings, shadows, embedded walls
                    // and shared embedded inserts, so the widest set of inserts is returned.
                    insertIds = hostObj.FindInserts(true, true, true, true);
                }
                catch (Exception ex) when (IsSpecificViewException(ex))
                {
                    // Hosts that throw the view-specific exception are passed over so that one
                    // element cannot stop the whole collection.
                    continue;
                }

                foreach (var insertId in insertIds)
                {
                    // The id is marked as seen before the checks below, so a rejected insert is
                    // not looked at again and is counted in skippedByFilterCount at most once.
                    if (!exportedIds.Add(insertId))
                    {
                        continue;
                    }

                    var insert = hostDoc.GetElement(insertId);
                    // View-specific inserts such as annotations have no model geometry to export.
                    if (insert == null || insert.ViewSpecific)
                    {
                        continue;
                    }

                    if (ShouldSkipElement(insert))
                    {
                        skippedByFilterCount++;
                        continue;
                    }

                    elementsToExport.Add(insert);
                }
            }
        }

        /// <summary>
        /// Returns the full ordered work list for geometry export: host elements first, with an
        /// identity transform, slot 0 and native ids, then each loaded link's elements with that
        /// link's transform, slot and composed ids, and topography moved to the end.
        /// </summary>
        private List<ExportGeometryWorkItem> BuildFederatedGeometryWorkItems(
            Document hostDoc,
            List<Element> hostElements,
            RumExportOptions exportOptions,
            string hostSourceFileName,
            ref int skippedByFilterCount)
        {
            // The extra capacity is only headroom for linked elements; the list still grows as
            // needed.
            var workItems = new List<ExportGeometryWorkItem>(hostElements.Count + 512);

            foreach (var element in hostElements)
            {
                if (element == null)
                {
                    continue;
                }

                // A null or invalid id becomes -1 here rather than stopping the build.
                var elementId = TryElementIdToLong(element.Id);
                workItems.Add(new ExportGeometryWorkItem(
                    element,
                    hostDoc,
                    Transform.Identity,
                    hostSourceFileName ?? string.Empty,
                    0,
                    elementId));
            }

            // With no document, no options, or linked models turned off, only host items are
            // returned, but topography is still moved to the end.
            if (hostDoc == null || exportOptions == null || !exportOptions.IncludeLinkedModels)
            {
                DeferRevitTopographyWorkItemsToEnd(workItems);
                return workItems;
            }

            // The collector returns the link instances placed in the host, so two placements of
            // the same file each get their own slot and their own pass over its elements.
            var linkInstances = new FilteredElementCollector(hostDoc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            var slotIndex = 0;
            foreach (var link in linkInstances)
            {
                var linkedDoc = link.GetLinkDocument();
                // Links whose document is not loaded are skipped before a slot is assigned, so
                // slot numbers stay consecutive among loaded links.
                if (linkedDoc == null)
                {
                    continue;
                }

                slotIndex++;
                // Links past the slot limit are left out entirely rather than sharing a slot.
                if (slotIndex > MaxFederatedLinkSlots)
                {
                    break;
                }

                // The total transform places linked coordinates in host coordinates; every element
                // of this link shares it.
                var linkTransform = link.GetTotalTransform();
                var sourceFile = GetSourceFileName(linkedDoc);

                // Linked elements go through the same view-specific and filter checks as inserts,
                // and skipped ones are added to the same counter that host inserts use and marked
                // seen, so they are not counted again as inserts.
                var linkedIds = new HashSet<ElementId>();
                var linkedElements = new List<Element>();
                foreach (var candidate in new FilteredElementCollector(linkedDoc).WhereElementIsNotElementType())
                {
                    if (candidate.ViewSpecific)
                    {
                        continue;
                    }

                    if (ShouldSkipElement(candidate))
                    {
                        linkedIds.Add(candidate.Id);
                        skippedByFilterCount++;
                        continue;
                    }

                    if (linkedIds.Add(candidate.Id))
                    {
                        linkedElements.Add(candidate);
                    }
                }

                // Include host-attached inserts, then geometry.
                AppendHostInserts(linkedDoc, linkedElements, linkedIds, ref skippedByFilterCount);

                foreach (var element in linkedElements)
                {
                    if (element == null)
                    {
                        continue;
                    }

                    var nativeElementId = TryElementIdToLong(element.Id);
                    // Example: the third loaded link gives slot 3, so the id is (3 << 53) | native
                    // id.
                    var federatedElementId = ComposeFederatedElementId(slotIndex, nativeElementId);
                    workItems.Add(new ExportGeometryWorkItem(
                        element,
                        linkedDoc,
                        linkTransform,
                        sourceFile,
                        slotIndex,
                        federatedElementId));
                }
            }

            // Topography is moved to the end after the linked items are added, so it ends up after
            // every host and linked item.
            DeferRevitTopographyWorkItemsToEnd(workItems);
            return workItems;
        }

        /// <summary>
        /// Moves topography work items after all other work items.
        /// </summary>
        private static void DeferRevitTopographyWorkItemsToEnd(List<ExportGeometryWorkItem> list)
        {
            if (list == null || list.Count < 2)
            {
                return;
            }

            // The comparer only separates topography from everything else, so it returns 0 for any
            // two items in the same group and 1 or -1 to put topography last. OrderBy is a stable
            // sort, so each group keeps its order (host first, then each link).
            var sorted = list.OrderBy(item => item, Comparer<ExportGeometryWorkItem>.Create((a, b) =>
            {
                // Items that are null or have no element count as non-topography.
                var aTopo = a?.Element != null && IsTopographyElement(a.Element);
                var bTopo = b?.Element != null && IsTopographyElement(b.Element);
                if (aTopo == bTopo)
                {
                    return 0;
                }

                return aTopo ? 1 : -1;
            })).ToList();
            list.Clear();
            list.AddRange(sorted);
        }

        /// <summary>
        /// Returns the forced parameters of an element's type, or null for an invalid or missing
        /// type; results are cached under the document plus the numeric type id, because two linked
        /// documents can reuse the same type id.
        /// </summary>
        private Dictionary<string, string> GetCachedTypeForcedParams(
            Document doc,
            ElementId typeId,
            Dictionary<(Document Document, long TypeId), Dictionary<string, string>> typeParamsCache)
        {
            if (typeId == null || typeId == ElementId.InvalidElementId)
            {
                return null;
            }

            var cacheKey = (doc, TryElementIdToLong(typeId));
            if (typeParamsCache.TryGetValue(cacheKey, out var cached))
            {
                // The cached dictionary itself is returned, shared by every element of that type,
                // so callers copy values out of it (as MergeParams does) rather than editing it.
                return cached;
            }

            var typeElement = doc.GetElement(typeId);
            if (typeElement == null)
            {
                // A missing type is cached as null, so later lookups of that id skip GetElement.
                typeParamsCache[cacheKey] = null;
                return null;
            }

            var typeParams = new Dictionary<string, string>();
            // Reuse the exact same param extraction rules as instances.
            AddForcedParams(typeElement, typeParams);
            typeParamsCache[cacheKey] = typeParams;
            return typeParams;
        }

        /// <summary>
        /// Copies source entries into target only for keys target lacks, so instance values beat
        /// type values: target {Mark:A} merged with {Mark:B, Cost:5} gives {Mark:A, Cost:5}.
        /// </summary>
        private void MergeParams(Dictionary<string, string> target, Dictionary<string, string> source)
        {
            if (target == null || source == null || source.Count == 0)
            {
                return;
            }

            foreach (var kvp in source)
            {
                if (!target.ContainsKey(kvp.Key))
                {
                    target[kvp.Key] = kvp.Value;
                }
            }
        }
        /// <summary>
        /// Fills metadata for an element exported only by its bounding box: type name, lookup
        /// parameters from three name lists, then the structural flags, each key keeping the first
        /// value found.
        /// </summary>
        private void AddBoundingBoxOnlyHostMetadata(Element e, Document doc, Dictionary<string, string> dict, ElementId typeId)
        {
            if (e == null || dict == null)
            {
                return;
            }

            // Wall-like elements take their own Name as the type name, get only the structural
            // parameters, and skip the lookup lists below.
            if (IsWallLikeElement(e))
            {
                if (!dict.ContainsKey("Type Name") && !string.IsNullOrWhiteSpace(e.Name))
                {
                    dict["Type Name"] = e.Name;
                }

                AddStructuralWallFloorParamsToDict(e, dict);
                return;
            }

            // Other elements take the type name from their ElementType, if the type resolves and
            // no type name is set yet.
            if (doc != null && typeId != null && typeId != ElementId.InvalidElementId)
            {
                if (doc.GetElement(typeId) is ElementType type &&
                    !string.IsNullOrWhiteSpace(type.Name) &&
                    !dict.ContainsKey("Type Name"))
                {
                    dict["Type Name"] = type.Name;
                }
            }

            // The identity names run first, then the RUM names, then the coordination keys;
            // because a key keeps its first value, an earlier list wins when a name appears in
            // more than one.
            foreach (var paramName in BoundingBoxHostIdentityParamNames)
            {
                TryAddLookupParameterToDict(dict, e, paramName);
            }

            foreach (var paramName in BoundingBoxHostRumParamNames)
            {
                TryAddLookupParameterToDict(dict, e, paramName);
            }

            foreach (var paramName in RumSetupWorkflow.RumIssueCoordinationParamKeysForExport)
            {
                TryAddLookupParameterToDict(dict, e, paramName);
            }

            AddStructuralWallFloorParamsToDict(e, dict);
        }

        /// <summary>
        /// Adds one parameter looked up by name under that same name, and leaves the dictionary
        /// unchanged if the key exists, the parameter is missing or empty, or the API throws.
        /// </summary>
        private static void TryAddLookupParameterToDict(Dictionary<string, string> dict, Element e, string paramName)
        {
            if (dict == null || e == null || string.IsNullOrWhiteSpace(paramName))
            {
                return;
            }

            // Preserve "first value wins" behavior used elsewhere.
            if (dict.ContainsKey(paramName))
            {
                return;
            }

            try
            {
                var p = e.LookupParameter(paramName);
                if (p == null || !p.HasValue)
                {
                    return;
                }

                // The formatted, unit-aware string is tried first, then the raw string; numbers
                // fall back to their stored value.
                var value = p.AsValueString() ?? p.AsString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (p.StorageType == StorageType.Double)
                    {
                        // Doubles are written in Revit internal units with two decimals in the
                        // invariant culture, e.g. 3.14159 becomes "3.14".
                        value = p.AsDouble().ToString("F2", CultureInfo.InvariantCulture);
                    }
                    else if (p.StorageType == StorageType.Integer)
                    {
                        value = p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    }
                }

                if (!string.IsNullOrWhiteSpace(value))
                {
                    dict[paramName] = value;
                }
            }
            catch
            {
                // Revit API may throw on some element types / unusual state.
            }
        }

        /// <summary>
        /// Adds "Structural" as "true" or "false", and "Structural Usage" as text, for wall-like
        /// elements and floors; an existing key is never overwritten.
        /// </summary>
        private static void AddStructuralWallFloorParamsToDict(Element e, Dictionary<string, string> dict)
        {
            if (e == null || dict == null)
            {
                return;
            }

            if (!IsWallLikeElement(e) && !(e is Floor))
            {
                return;
            }

            try
            {
                if (!dict.ContainsKey("Structural"))
                {
                    // The English parameter name is tried first, then the Spanish one, so the same
                    // logic works for both localized interfaces.
                    var sp = e.LookupParameter("Structural") ?? e.LookupParameter("Estructural");
                    if (sp != null && sp.HasValue)
                    {
                        // The named parameter counts as true only when it is integer-stored and
                        // nonzero; any other storage type writes "false".
                        var b = sp.StorageType == StorageType.Integer && sp.AsInteger() != 0;
                        dict["Structural"] = b ? "true" : "false";
                    }
                    else if (e is Wall)
                    {
                        // The built-in parameters are read only when no named parameter with a
                        // value was found.
                        var wsp = e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                        if (wsp != null && wsp.HasValue)
                        {
                            dict["Structural"] = wsp.AsInteger() != 0 ? "true" : "false";
                        }
                    }
                    else if (e is Floor)
                    {
                        var fsp = e.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
                        if (fsp != null && fsp.HasValue)
                        {
                            dict["Structural"] = fsp.AsInteger() != 0 ? "true" : "false";
                        }
                    }
                }

                if (!dict.ContainsKey("Structural Usage"))
                {
                    // Floors get a usage only through the named lookup; the built-in fallback
                    // exists only for walls.
                    var su = e.LookupParameter("Structural Usage") ?? e.LookupParameter("Uso estructural");
                    if (su != null && su.HasValue)
                    {
                        var s = su.AsValueString() ?? su.AsString();
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            dict["Structural Usage"] = s;
                        }
                    }
                    else if (e is Wall)
                    {
                        var wsu = e.get_Parameter(BuiltInParameter.WALL_STRUCTURAL_USAGE_PARAM);
                        if (wsu != null && wsu.HasValue)
                        {
                            var s = wsu.AsValueString() ?? wsu.AsString();
                            if (!string.IsNullOrWhiteSpace(s))
                            {
                                dict["Structural Usage"] = s;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Revit API may throw on some types — skip silently
            }
        }

        /// <summary>
        /// Copies every parameter of an element that is in the identity, geometry or phasing
        /// groups, has a name containing one of the four quantity words, or starts with "RUM_";
        /// duplicate names keep their first value, and rooms and structural elements then get extra
        /// keys.
        /// </summary>
        private void AddForcedParams(Element e, Dictionary<string, string> dict)
        {
            foreach (Parameter p in e.Parameters)
            {
                if (p == null || p.Definition == null) continue;
                var name = p.Definition.Name;
                if (string.IsNullOrWhiteSpace(name)) continue;
                // This one parameter name is always left out, whatever group it is in.
                if (string.Equals(name, "Light Source Symbol Length", StringComparison.OrdinalIgnoreCase))
                    continue;


                var group = p.Definition.GetGroupTypeId();
                var isIdentity = group == GroupTypeId.IdentityData;
                var isGeometry = group == GroupTypeId.Geometry;
                var isPhasing = group == GroupTypeId.Phasing;

                // These are plain case-sensitive substring checks, so "Area" also matches names
                // such as "Area Bruta" but not "area".
                var isVolumeAreaLengthWeight =
                    name.Contains("Volumen") || name.Contains("Area") || name.Contains("Longitud") || name.Contains("Peso");

                var isForced = name.StartsWith("RUM_");

                if (!(isIdentity || isGeometry || isPhasing || isVolumeAreaLengthWeight || isForced))
                    continue;

                // RUM_ parameters are kept even without a value, so every RUM_ key an element has
                // reaches the export, possibly as an empty string.
                if (!p.HasValue && !isForced) continue;

                string value = p.AsValueString() ?? p.AsString();
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (p.StorageType == StorageType.Double)
                        value = p.AsDouble().ToString("F2");
                    else if (p.StorageType == StorageType.Integer)
                        value = p.AsInteger().ToString();
                }

                if (!isForced && string.IsNullOrWhiteSpace(value))
                    continue;

                // When two parameters share a display name, the first one enumerated wins.
                if (!dict.ContainsKey(name))
                {
                    dict.Add(name, value ?? string.Empty);
                }
            }

            // Room extras and structural flags run after the general pass, so any key the pass
            // already filled takes precedence over them.
            if (e is Autodesk.Revit.DB.Architecture.Room room)
            {
                AddRoomForcedParams(room, dict);
            }

            AddStructuralWallFloorParamsToDict(e, dict);
        }

        /// <summary>
        /// Adds room area and height under fixed ROOM_ keys from built-in parameters, plus "Area"
        /// and "Height" from named parameters in English or Spanish.
        /// </summary>
        private void AddRoomForcedParams(Autodesk.Revit.DB.Architecture.Room room, Dictionary<string, string> dict)
        {
            if (room == null || dict == null)
            {
                return;
            }

            AddParameterValueIfMissing(dict, "ROOM_Area", room.get_Parameter(BuiltInParameter.ROOM_AREA));
            AddParameterValueIfMissing(dict, "ROOM_Height", room.get_Parameter(BuiltInParameter.ROOM_HEIGHT));

            // If the general pass already stored an "Area" parameter, this value is ignored
            // because AddParameterValueIfMissing keeps the existing key.
            var areaParam = room.LookupParameter("Area") ?? room.LookupParameter("Área");
            AddParameterValueIfMissing(dict, "Area", areaParam);

            // Unbounded height is preferred over a plain height parameter, and each is tried in
            // English and then in Spanish.
            var heightParam = room.LookupParameter("Unbounded Height") ??
                              room.LookupParameter("Altura no restringida") ??
                              room.LookupParameter("Height") ??
                              room.LookupParameter("Altura");
            AddParameterValueIfMissing(dict, "Height", heightParam);
        }

        /// <summary>
        /// Stores one parameter's display value under a chosen key, unlike
        /// TryAddLookupParameterToDict, which keys by the parameter's own name; an existing key or
        /// an empty value leaves the dictionary unchanged.
        /// </summary>
        private void AddParameterValueIfMissing(Dictionary<string, string> dict, string key, Parameter parameter)
        {
            if (dict == null || string.IsNullOrWhiteSpace(key) || parameter == null)
            {
                return;
            }

            if (dict.ContainsKey(key))
            {
                return;
            }

            if (!parameter.HasValue)
            {
                return;
            }

            var value = parameter.AsValueString() ?? parameter.AsString();
            if (string.IsNullOrWhiteSpace(value))
            {
                if (parameter.StorageType == StorageType.Double)
                {
                    // Here the numeric fallback keeps four decimals rather than the two used in
                    // the other helpers.
                    value = parameter.AsDouble().ToString("F4");
                }
                else if (parameter.StorageType == StorageType.Integer)
                {
                    value = parameter.AsInteger().ToString();
                }
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                dict[key] = value;
            }
        }

        /// <summary>
        /// Returns the trimmed typology from project information, or an empty string when the
        /// parameter is missing or has no value.
        /// </summary>
        private static string ReadProjectTypologyFromDocument(Document doc)
        {
            if (doc?.ProjectInformation == null)
            {
                return string.Empty;
            }

            var parameter = doc.ProjectInformation.LookupParameter("RUM_ProjectTypology");
            if (parameter == null || !parameter.HasValue)
            {
                return string.Empty;
            }

            return (parameter.AsValueString() ?? parameter.AsString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Writes the project code onto project information and onto each element, and the resolved
        /// level name onto each element's RUM_Level, all inside one transaction so the changes
        /// commit together.
        /// </summary>
        private void ApplyExportMetadata(
            Document doc,
            List<Element> elements,
            string projectCode)
        {
            if (doc == null || elements == null || elements.Count == 0)
            {
                return;
            }

            // A null code becomes an empty string, which clears any existing code on the
            // parameters written below.
            var resolvedProjectCode = projectCode ?? string.Empty;

            using (var metadataTransaction = new Transaction(doc, "RÜM | Update export metadata"))
            {
                metadataTransaction.Start();

                var projectInfoParameter = doc.ProjectInformation?.LookupParameter("RUM_ProjectCode");
                SetStringParameterIfChanged(projectInfoParameter, resolvedProjectCode);

                foreach (var element in elements)
                {
                    if (element == null)
                    {
                        continue;
                    }

                    var projectCodeParameter = element.LookupParameter("RUM_ProjectCode");
                    SetStringParameterIfChanged(projectCodeParameter, resolvedProjectCode);

                    var levelName = ResolveLevelName(doc, element);
                    // Elements without a resolvable level keep whatever RUM_Level value they
                    // already had.
                    if (!string.IsNullOrWhiteSpace(levelName))
                    {
                        var levelParameter = element.LookupParameter("RUM_Level");
                        SetStringParameterIfChanged(levelParameter, levelName);
                    }
                }

                metadataTransaction.Commit();
            }
        }

        /// <summary>
        /// Sets a string parameter only when its current value differs, and does nothing for
        /// missing or read-only parameters.
        /// </summary>
        private void SetStringParameterIfChanged(Parameter parameter, string targetValue)
        {
            if (parameter == null || parameter.IsReadOnly)
            {
                return;
            }

            var normalizedTarget = targetValue ?? string.Empty;
            // The stored string is read first; the formatted value is used only when there is no
            // stored string.
            var currentValue = parameter.AsString() ?? parameter.AsValueString() ?? string.Empty;
            // The comparison ignores case, so "ab12" is not rewritten to "AB12".
            bool sameValue = string.Equals(
                currentValue,
                normalizedTarget,
                StringComparison.OrdinalIgnoreCase);

            if (sameValue)
            {
                return;
            }

            parameter.Set(normalizedTarget);
        }

        /// <summary>
        /// Builds the code from the first two letters or digits of the project name followed by the
        /// project number, in upper case; for example "Torre Norte" with number "045" gives
        /// "TO045".
        /// </summary>
        private string BuildRumProjectCode(Document doc)
        {
            if (doc?.ProjectInformation == null)
                return "RU";

            var projectName = ReadProjectInfoValueSingle(doc, "Project Name") ?? string.Empty;
            var projectNumber = ReadProjectInfoValueSingle(doc, "Project Number");

            var namePrefix = new string(projectName
                .Where(char.IsLetterOrDigit)
                .Take(2)
                .ToArray());

            // A name with no letters or digits falls back to "RU", so the code becomes "RU" plus
            // the project number.
            if (string.IsNullOrWhiteSpace(namePrefix))
                namePrefix = "RU";

            var code = string.IsNullOrWhiteSpace(projectNumber)
                ? namePrefix
                : namePrefix + projectNumber;

            return code.ToUpperInvariant();
        }

        /// <summary>
        /// Joins the sanitized model file name without its extension and the timestamp with "_";
        /// for example "Hospital Central.rvt" with timestamp ts gives "Hospital_Central_ts".
        /// </summary>
        private string BuildExportFilePrefix(Document doc, string timestamp)
        {
            var sourceFile = string.Empty;
            if (doc != null)
            {
                if (!string.IsNullOrWhiteSpace(doc.PathName))
                {
                    sourceFile = Path.GetFileName(doc.PathName);
                }
                else
                {
                    // A model that has not been saved has no path, so its title is used instead.
                    sourceFile = doc.Title ?? string.Empty;
                }
            }

            var parts = new List<string>();

            var sourceToken = Path.GetFileNameWithoutExtension(sourceFile ?? string.Empty);
            // If no file token is left, the prefix is just the timestamp.
            if (!string.IsNullOrWhiteSpace(sourceToken))
            {
                parts.Add(SanitizeFileToken(sourceToken));
            }

            parts.Add(timestamp);

            return string.Join("_", parts);
        }

        /// <summary>
        /// Returns the file name with its extension for saved models and the title otherwise; this
        /// value is the source file name stored on linked work items.
        /// </summary>
        private string GetSourceFileName(Document doc)
        {
            if (doc == null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(doc.PathName))
                return Path.GetFileName(doc.PathName);

            return doc.Title ?? string.Empty;
        }

        /// <summary>
        /// Returns the trimmed value of the first listed project parameter that is not blank, so
        /// callers can pass localized alternative names in order of preference.
        /// </summary>
        private string ReadProjectInfoValue(Document doc, params string[] paramNames)
        {
            if (doc?.ProjectInformation == null || paramNames == null)
                return string.Empty;

            foreach (var name in paramNames)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                var param = doc.ProjectInformation.LookupParameter(name);
                var value = param?.AsString() ?? param?.AsValueString();

                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads one project parameter as stored, without trimming, and returns an empty string
        /// rather than null when it is missing.
        /// </summary>
        private string ReadProjectInfoValueSingle(Document doc, string paramName)
        {
            if (doc?.ProjectInformation == null || string.IsNullOrWhiteSpace(paramName))
                return string.Empty;

            var param = doc.ProjectInformation.LookupParameter(paramName);
            return param?.AsString() ?? param?.AsValueString() ?? string.Empty;
        }

        /// <summary>
        /// Replaces characters that are invalid in file names, and spaces, with underscores after
        /// trimming, so the token can be used in a file name.
        /// </summary>
        private string SanitizeFileToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var invalidChars = Path.GetInvalidFileNameChars();

            var sanitized = value.Trim();

            foreach (var c in invalidChars)
                sanitized = sanitized.Replace(c, '_');

            sanitized = sanitized.Replace(' ', '_');
            return sanitized;
        }

        /// <summary>
        /// Finds the element's level through four fallbacks in order: LevelId, the level parameter,
        /// the schedule level parameter, and finally the level nearest the bottom of its bounding
        /// box.
        /// </summary>
        private string ResolveLevelName(Document doc, Element element)
        {
            if (element == null || doc == null)
                return null;

            Level level = null;

            if (element.LevelId != ElementId.InvalidElementId)
            {
                level = doc.GetElement(element.LevelId) as Level;
            }

            if (level == null)
            {
                var lp = element.get_Parameter(BuiltInParameter.LEVEL_PARAM);
                // A missing parameter is turned into InvalidElementId, so GetElement returns null
                // and the next fallback runs.
                level = doc.GetElement(lp?.AsElementId() ?? ElementId.InvalidElementId) as Level;
            }

            if (level == null)
            {
                // Some hosted/specialty elements do not expose LEVEL_PARAM in a readable way.
                var hp = element.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                level = doc.GetElement(hp?.AsElementId() ?? ElementId.InvalidElementId) as Level;
            }

            if (level == null)
            {
                var bb = TryGetBoundingBox(element, null);
                if (bb != null)
                {
                    // The nearest level is chosen by absolute elevation difference from the box's
                    // lowest Z; OrderBy is stable, so on a tie the level that comes first from the
                    // collector wins.
                    var z = bb.Min.Z;
                    level = new FilteredElementCollector(doc)
                        .OfClass(typeof(Level))
                        .Cast<Level>()
                        .OrderBy(l => Math.Abs(l.Elevation - z))
                        .FirstOrDefault();
                }
            }

            if (level == null)
                return null;

            return level.Name;
        }

        /// <summary>
        /// Returns the stored project code, or "RUM" when it is missing or blank.
        /// </summary>
        private string ReadProjectCode(Document doc)
        {
            if (doc?.ProjectInformation == null)
                return "RUM";

            var param = doc.ProjectInformation.LookupParameter("RUM_ProjectCode");
            var value = param?.AsString() ?? param?.AsValueString();

            if (!string.IsNullOrWhiteSpace(value))
                return value;

            return "RUM";
        }

        /// <summary>
        /// Formats a duration for the progress line, e.g. 0.4 gives "1 s", 75 gives "1 min 15 s"
        /// and 3725 gives "1 h 2 min"; invalid or negative input gives a dash.
        /// </summary>
        private static string FormatExportEtaSeconds(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                return "—";
            var s = (int)Math.Round(seconds);
            // Durations under a minute never show below "1 s", so a short estimate never reads "0
            // s".
            if (s < 60)
                return $"{Math.Max(1, s)} s";
            var m = s / 60;
            var sec = s % 60;
            if (m < 60)
                return $"{m} min {sec:D2} s";
            var h = m / 60;
            var mm = m % 60;
            return $"{h} h {mm} min";
        }

        /// <summary>
        /// Estimates the remaining geometry time by linear extrapolation from the elapsed time and
        /// the fraction of items done; it returns null before any progress or when the total is
        /// zero.
        /// </summary>
        private static string BuildGeometryEtaLine(Stopwatch geometryTimer, int current, int total)
        {
            if (geometryTimer == null || total <= 0 || current <= 0)
                return null;
            double elapsed = geometryTimer.Elapsed.TotalSeconds;
            double p = current / (double)total;
            // While fewer than 1 in 500 items are done, the estimate is too unsteady, so a
            // "calculating" message is shown instead.
            if (p < 0.002)
                return "Tiempo estimado: calculando…";
            // Example: 50 of 200 done after 30 s gives p = 0.25 and 30 × (4 − 1) = 90 s, shown as
            // "1 min 30 s".
            var est = elapsed * (1.0 / p - 1.0);
            if (double.IsNaN(est) || double.IsInfinity(est) || est < 0)
                est = 0;
            return "Restante ~" + FormatExportEtaSeconds(est) + " · Transcurrido (geometría) " + FormatExportEtaSeconds(elapsed);
        }

        /// <summary>
        /// Runs the dispatcher queue until a Background-priority callback fires, so pending
        /// higher-priority work such as rendering is processed and the window can update during a
        /// long synchronous loop.
        /// </summary>
        private void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(delegate (object f)
            {
                ((DispatcherFrame)f).Continue = false;
                return null;
            }), frame);
            // PushFrame blocks until the queued callback sets Continue to false, which happens
            // only after the higher-priority work ahead of it has run.
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Counts solid faces recursively as a cost estimate; meshes, curves and points add
        /// nothing.
        /// </summary>
        private static int EstimateGeometrySolidFaceCount(GeometryElement geo)
        {
            if (geo == null)
            {
                return 0;
            }

            int total = 0;
            foreach (GeometryObject gObj in geo)
            {
                if (gObj is Solid solid && solid.Faces != null && solid.Volume >= 0)
                {
                    total += solid.Faces.Size;
                    continue;
                }

                if (gObj is GeometryInstance geoInstance)
                {
                    // Instance geometry is preferred; symbol geometry is counted only when the
                    // instance geometry is null, so the same faces are not counted twice.
                    var inst = geoInstance.GetInstanceGeometry();
                    if (inst != null)
                    {
                        total += EstimateGeometrySolidFaceCount(inst);
                        continue;
                    }

                    var sym = geoInstance.GetSymbolGeometry();
                    if (sym != null)
                    {
                        total += EstimateGeometrySolidFaceCount(sym);
                    }
                }
            }

            return total;
        }

        /// <summary>
        /// True if the geometry holds at least one solid with faces or one mesh with triangles,
        /// looking into geometry instances as well.
        /// </summary>
        private static bool GeometryElementHasExportableSolidOrMesh(Document doc, GeometryElement geo, Element geometryHostElement = null)
        {
            if (doc == null || geo == null)
            {
                return false;
            }

            foreach (GeometryObject gObj in geo)
            {
                // Objects the skip rules reject do not count toward exportable geometry.
                if (ShouldSkipGeometryObject(doc, gObj, geometryHostElement))
                {
                    continue;
                }

                if (gObj is Autodesk.Revit.DB.Point || gObj is Curve || gObj is PolyLine)
                {
                    continue;
                }

                if (gObj is Solid solid)
                {
                    if (solid.Faces != null && solid.Faces.Size > 0)
                    {
                        // Topography solids are accepted without the volume check; other solids
                        // need a volume above the small threshold, so zero-volume face shells are
                        // not treated as exportable.
                        if (IsTopographyElement(geometryHostElement) || solid.Volume > 1e-9)
                        {
                            return true;
                        }
                    }

                    continue;
                }

                if (gObj is Mesh mesh)
                {
                    if (mesh.NumTriangles > 0)
                    {
                        // For family-embedded line hosts, thin ribbon meshes are ignored; the
                        // identity transform is used because the mesh is already in this
                        // geometry's coordinates.
                        if (IsFamilyEmbeddedLineGeometryHost(geometryHostElement)
                            && IsRibbonThinMesh(mesh, Transform.Identity, geometryHostElement))
                        {
                            continue;
                        }

                        return true;
                    }

                    continue;
                }

                if (gObj is GeometryInstance gi)
                {
                    // Unlike the face estimator, symbol geometry is still searched when the
                    // instance geometry exists but has nothing exportable.
                    var insGeo = gi.GetInstanceGeometry();
                    if (insGeo != null && GeometryElementHasExportableSolidOrMesh(doc, insGeo, geometryHostElement))
                    {
                        return true;
                    }

                    var symGeo = gi.GetSymbolGeometry();
                    if (symGeo != null && GeometryElementHasExportableSolidOrMesh(doc, symGeo, geometryHostElement))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
