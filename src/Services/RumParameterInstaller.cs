/*
 * Loads a JSON catalogue of parameter entries and binds each entry to project categories in the
 * active document. The catalogue comes from a cache file in the roaming AppData RUM folder when
 * that file is under 24 hours old, and otherwise from RumEndpoints.ParamsCatalogUrl.
 * InstallAllParameters fetches and deserializes it, drops null, blank and deprecated keys, and
 * merges duplicate keys. It skips all work when AreAllParametersBound finds every key already
 * bound over its desired categories. Otherwise, inside one transaction, it creates or reuses an
 * external definition per key in the RUM_Parameters group and inserts or re-inserts an instance or
 * type binding. ParseCategoriesFlexible turns category text into categories by trying built-in
 * names, a compacted OST_ form and a fixed alias table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace BeldeVel.Services
{
    public static partial class RumParameterInstaller
    {
        /// <summary>
        /// Keys removed from the catalogue before any binding or check; matching ignores case, so
        /// rum_asbuiltverified is dropped too.
        /// </summary>
        private static readonly HashSet<string> DeprecatedParamKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RUM_AsBuiltVerified", "RUM_AsBuiltComments"
        };

        /// <summary>
        /// Carga el catálogo JSON (con caché en %AppData%\RUM) y sincroniza SharedParameters + project bindings en el documento activo.
        /// </summary>
        public static bool InstallAllParameters(UIApplication uiapp, Action<string> statusCallback = null, bool forceRefreshCatalog = false)
        {
            // With no open document nothing can be bound, so the method returns false before
            // touching the cache or the network.
            Document doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) return false;

            // Deleting the cache file forces GetParametersCatalogJson to download, because it
            // reads the cache only when the file exists and is under 24 hours old; if the download
            // then fails there is no cache left to fall back to.
            if (forceRefreshCatalog)
            {
                try
                {
                    string cachePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "RUM",
                        "rum_params_cache.json");
                    if (File.Exists(cachePath))
                    {
                        File.Delete(cachePath);
                        statusCallback?.Invoke("Caché de catálogo descartada; descargando lista actual del servidor…");
                    }
                }
                catch (Exception ex)
                {
                    // A failed delete is only reported; the run continues and may still read the
                    // old cache.
                    statusCallback?.Invoke("No se pudo borrar la caché del catálogo: " + ex.Message);
                }
            }

            // Null or whitespace here means both the download and the cache fallback produced
            // nothing.
            string jsonPayload = GetParametersCatalogJson(statusCallback);
            if (string.IsNullOrWhiteSpace(jsonPayload))
            {
                statusCallback?.Invoke("Catálogo vacío: no hay JSON de parámetros (red o caché).");
                return false;
            }

            RumApiResponse response;
            // Only JsonException is turned into a status message and false; other exception types
            // are not caught here.
            try
            {
                response = JsonConvert.DeserializeObject<RumApiResponse>(jsonPayload);
            }
            catch (JsonException jex)
            {
                statusCallback?.Invoke("El catálogo descargado no es JSON válido. Borra %AppData%\\RUM\\rum_params_cache.json e inténtalo de nuevo. Detalle: " + jex.Message);
                return false;
            }

            // A missing parameters array, or a JSON null body, fails here, unlike an empty list,
            // which returns true below.
            if (response?.parameters == null)
            {
                statusCallback?.Invoke("La API no devolvió la lista 'parameters'.");
                return false;
            }
            // Nulls, blank keys and deprecated keys are removed before consolidation, so they are
            // neither bound nor required by the already-bound check.
            response.parameters = response.parameters
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.param_key) && !DeprecatedParamKeys.Contains(p.param_key))
                .ToList();
            // An empty list after filtering counts as success, not failure.
            if (response.parameters.Count == 0)
            {
                statusCallback?.Invoke("Catálogo con 0 parámetros; no hay nada que enlazar.");
                return true;
            }

            var consolidatedParams = ConsolidateByParamKey(response.parameters);
            // Returns early when every key already has a binding covering its desired categories,
            // so no transaction runs and the shared-parameters file is not switched.
            if (AreAllParametersBound(doc, consolidatedParams))
            {
                statusCallback?.Invoke("Parámetros RÜM ya sincronizados.");
                return true;
            }

            // Must run before GetOrCreateDefinition, which writes definitions into this file; a
            // null result returns false before any transaction starts.
            DefinitionFile sharedParamsFile = GetOrCreateSharedParamsFile(uiapp.Application);
            if (sharedParamsFile == null) return false;

            // One transaction wraps all keys so their bindings commit together; per-key failures
            // are caught inside the loop and do not roll the transaction back.
            using (Transaction trans = new Transaction(doc, "RUM Sync"))
            {
                trans.Start();
                try
                {
                    foreach (var dto in consolidatedParams)
                    {
                        try
                        {
                            statusCallback?.Invoke("Sincronizando: " + dto.param_key);

                            CategorySet desiredCats = ParseCategoriesFlexible(doc, dto.applies_to);

                            desiredCats = FilterCategoriesByDiscipline(doc, dto.param_key, desiredCats);

                            // An entry whose categories resolve to nothing after filtering is
                            // skipped silently, and no definition is created for it.
                            if (desiredCats.IsEmpty) continue;

                            ExternalDefinition def = GetOrCreateDefinition(sharedParamsFile, dto);
                            // A null result, for example when an existing definition of that name
                            // is not an ExternalDefinition, skips the key.
                            if (def == null) continue;

                            ElementBinding bind = dto.is_instance
                                ? (ElementBinding)uiapp.Application.Create.NewInstanceBinding(desiredCats)
                                : uiapp.Application.Create.NewTypeBinding(desiredCats);

                            var group = MapGroup(dto.revit_group);

                            // Insert returns false when the definition is already bound; ReInsert
                            // then replaces that binding, so changed categories or group take
                            // effect.
                            if (!doc.ParameterBindings.Insert(def, bind, group))
                                doc.ParameterBindings.ReInsert(def, bind, group);
                        }
                        catch (Exception exParam)
                        {
                            // A failing key only produces a warning; the loop continues and the
                            // transaction still commits.
                            statusCallback?.Invoke("Aviso en " + dto.param_key + ": " + exParam.Message);
                        }
                    }
                    trans.Commit();
                    return true;
                }
                catch (Exception exTx)
                {
                    // Rolls back only while the transaction is still open, as when Commit itself
                    // throws.
                    if (trans.GetStatus() == TransactionStatus.Started) trans.RollBack();
                    statusCallback?.Invoke("Error en transacción RUM Sync: " + exTx.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns the cache when its last write is under 24 hours old; otherwise downloads and
        /// overwrites the cache; if that fails, falls back to the stale cache, and if there is
        /// none, returns null. Example: a cache written 30 hours ago is skipped at first but is
        /// still returned if the download throws.
        /// </summary>
        private static string GetParametersCatalogJson(Action<string> statusCallback)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RUM");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            string localCachePath = Path.Combine(path, "rum_params_cache.json");

            if (File.Exists(localCachePath) && (DateTime.UtcNow - File.GetLastWriteTimeUtc(localCachePath) < TimeSpan.FromHours(24)))
            {
                return File.ReadAllText(localCachePath);
            }

            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    string raw = client.DownloadString(RumEndpoints.ParamsCatalogUrl);
                    // The raw text is cached before any parsing, so a response that does not parse
                    // is served from cache again on later runs within 24 hours.
                    File.WriteAllText(localCachePath, raw);
                    return raw;
                }
            }
            catch
            {
                // Any exception, from the network or from writing the file, lands here; a stale
                // cache is preferred over nothing.
                if (File.Exists(localCachePath))
                {
                    statusCallback?.Invoke("No se pudo descargar el catálogo. Usando caché local.");
                    return File.ReadAllText(localCachePath);
                }
                return null;
            }
        }

        /// <summary>
        /// True only when every non-blank key has an ElementBinding whose categories include all of
        /// that key's desired categories; extra bound categories are allowed. A null document or
        /// list gives false, an empty list gives true.
        /// </summary>
        private static bool AreAllParametersBound(Document doc, IEnumerable<RumParameterDto> parameters)
        {
            if (doc == null || parameters == null)
                return false;

            // Both collections ignore case, so a binding named rum_level satisfies the key
            // RUM_Level.
            HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, ElementBinding> existingBindingsByName = new Dictionary<string, ElementBinding>(StringComparer.OrdinalIgnoreCase);
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                Definition def = iterator.Key;
                if (def == null || string.IsNullOrWhiteSpace(def.Name))
                    continue;

                existingNames.Add(def.Name);
                // Only ElementBinding values are kept; a name bound some other way is in
                // existingNames but then fails the TryGetValue check below.
                if (iterator.Current is ElementBinding binding)
                    existingBindingsByName[def.Name] = binding;
            }

            foreach (RumParameterDto p in parameters)
            {
                if (string.IsNullOrWhiteSpace(p.param_key)) continue;

                if (!existingNames.Contains(p.param_key))
                    return false;
                if (!existingBindingsByName.TryGetValue(p.param_key, out ElementBinding existingBinding))
                    return false;

                // Uses the same parsing and filtering as the sync loop, so the check and the
                // insert agree on what each key should cover.
                CategorySet desiredCats = ParseCategoriesFlexible(doc, p.applies_to);
                desiredCats = FilterCategoriesByDiscipline(doc, p.param_key, desiredCats);

                if (!DoesBindingCoverCategories(existingBinding, desiredCats))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Subset test on category id values taken through ElementIdCompat.GetValue. Example: bound
        /// {Walls, Doors} with desired {Doors} gives true; desired {Doors, Windows} gives false. An
        /// empty desired set counts as covered, while a binding with no categories covers nothing.
        /// </summary>
        private static bool DoesBindingCoverCategories(ElementBinding binding, CategorySet desired)
        {
            if (binding == null)
                return false;

            if (desired == null || desired.IsEmpty)
                return true;

            if (binding.Categories == null || binding.Categories.IsEmpty)
                return false;

            var existingIds = new HashSet<int>();
            foreach (Category cat in binding.Categories)
            {
                if (cat != null)
                    existingIds.Add(ElementIdCompat.GetValue(cat.Id));
            }

            foreach (Category wanted in desired)
            {
                if (wanted == null)
                    continue;
                if (!existingIds.Contains(ElementIdCompat.GetValue(wanted.Id)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Trims and lower-cases the catalogue group text and compares it with seven names; blank
        /// or unmatched text, such as "graphics", falls back to Identity Data.
        /// </summary>
        private static ForgeTypeId MapGroup(string groupName)
        {
            if (string.IsNullOrWhiteSpace(groupName)) return GroupTypeId.IdentityData;
            string g = groupName.Trim().ToLower();
            if (g == "construction") return GroupTypeId.Construction;
            if (g == "plumbing") return GroupTypeId.Plumbing;
            if (g == "phasing") return GroupTypeId.Phasing;
            if (g == "data") return GroupTypeId.Data;
            if (g == "structural") return GroupTypeId.Structural;
            if (g == "electrical") return GroupTypeId.Electrical;
            if (g == "mechanical") return GroupTypeId.Mechanical;
            return GroupTypeId.IdentityData;
        }

        /// <summary>
        /// Splits on commas and semicolons and tries each token three ways in order: as a built-in
        /// category name, as OST_ plus the token with spaces, hyphens and slashes removed, and
        /// through the alias table. Example: "Electrical Fixtures" fails the first step, then
        /// OST_ElectricalFixtures matches. Tokens that match none of the three are dropped without
        /// notice.
        /// </summary>
        private static CategorySet ParseCategoriesFlexible(Document doc, string appliesTo)
        {
            CategorySet set = new CategorySet();
            if (string.IsNullOrWhiteSpace(appliesTo)) return set;

            string[] tokens = appliesTo.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string rawToken in tokens)
            {
                string token = rawToken.Trim();

                // A doubled prefix such as OST_OST_Walls becomes OST_Walls before lookup.
                if (token.StartsWith("OST_OST_", StringComparison.OrdinalIgnoreCase))
                    token = "OST_" + token.Substring("OST_OST_".Length);

                if (TryInsertCategory(doc, token, set))
                    continue;

                string snakeLike = "OST_" + token.Replace(" ", "").Replace("-", "").Replace("/", "");
                if (TryInsertCategory(doc, snakeLike, set))
                    continue;

                TryInsertMappedCategory(doc, token, set);
            }

            return set;
        }

        /// <summary>
        /// Succeeds only when the token parses as a BuiltInCategory (case ignored), the document
        /// has that category and the category allows bound parameters; any exception from the
        /// lookup counts as no match.
        /// </summary>
        private static bool TryInsertCategory(Document doc, string token, CategorySet set)
        {
            if (!Enum.TryParse<BuiltInCategory>(token, true, out BuiltInCategory bic))
                return false;
            try
            {
                Category cat = doc.Settings.Categories.get_Item(bic);
                if (cat != null && cat.AllowsBoundParameters)
                {
                    set.Insert(cat);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Last step for free-text names: looks up the lower-cased token in a fixed table, where
        /// several keys are variant spellings of one name and each value lists candidate built-in
        /// names tried in order.
        /// </summary>
        private static bool TryInsertMappedCategory(Document doc, string token, CategorySet set)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;

            string normalized = token.Trim().ToLowerInvariant();

            var aliases = new Dictionary<string, string[]>
            {
                ["electrical fixtures"] = new[] { "OST_ElectricalFixtures" },
                ["communication devices"] = new[] { "OST_CommunicationDevices" },
                ["comunication devices"] = new[] { "OST_CommunicationDevices" },
                ["comunicatipn devices"] = new[] { "OST_CommunicationDevices" },
                ["security devices"] = new[] { "OST_SecurityDevices" },
                ["secutory devices"] = new[] { "OST_SecurityDevices" },
                ["slab edges"] = new[] { "OST_SlabEdges" },
                ["structural connections"] = new[] { "OST_StructConnections", "OST_StructuralConnections", "OST_StructConnection", "OST_StructuralConnection" },
                ["plates"] = new[]
                {
                    "OST_StructConnectionPlates", "OST_StructuralConnectionPlates", "OST_StructConnectionPlate", "OST_StructuralConnectionPlate",
                    "OST_StructuralPlates", "OST_StructuralPlate"
                }
            };

            if (!aliases.TryGetValue(normalized, out string[] aliasTokens))
                return false;

            // Stops at the first candidate that resolves in this document, so at most one category
            // is added per token.
            foreach (string alias in aliasTokens)
            {
                if (TryInsertCategory(doc, alias, set))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns whichever of RUM_HVAC_, RUM_PLMB_ or RUM_ELEC_ begins the key, matched ignoring
        /// case but returned in upper case, or null for any other key.
        /// </summary>
        private static string GetDisciplinePrefix(string paramKey)
        {
            if (paramKey.StartsWith("RUM_HVAC_", StringComparison.OrdinalIgnoreCase))
                return "RUM_HVAC_";
            if (paramKey.StartsWith("RUM_PLMB_", StringComparison.OrdinalIgnoreCase))
                return "RUM_PLMB_";
            if (paramKey.StartsWith("RUM_ELEC_", StringComparison.OrdinalIgnoreCase))
                return "RUM_ELEC_";
            return null;
        }

        /// <summary>
        /// Merges entries that share a key (case ignored) into the first one seen, changing that
        /// object; later applies_to text is appended after a comma unless it already is one of the
        /// comma-separated entries, and other fields of later entries are dropped. Example: Walls,
        /// then Doors, then Walls gives "Walls,Doors"; Structural Columns, then Columns gives
        /// "Structural Columns,Columns".
        /// </summary>
        private static List<RumParameterDto> ConsolidateByParamKey(List<RumParameterDto> all)
        {
            var map = new Dictionary<string, RumParameterDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in all)
            {
                if (string.IsNullOrWhiteSpace(p.param_key)) continue;
                if (!map.ContainsKey(p.param_key))
                {
                    map[p.param_key] = p;
                    continue;
                }
                if (!string.IsNullOrWhiteSpace(p.applies_to))
                {
                    var existing = map[p.param_key].applies_to ?? "";
                    if (!existing.Split(',').Contains(p.applies_to))
                        map[p.param_key].applies_to = existing + "," + p.applies_to;
                }
            }
            return map.Values.ToList();
        }

        /// <summary>
        /// Reuses a definition of the same name in the RUM_Parameters group, creating the group if
        /// needed; a definition that already exists keeps its stored type even if storage_type
        /// differs.
        /// </summary>
        private static ExternalDefinition GetOrCreateDefinition(DefinitionFile file, RumParameterDto dto)
        {
            DefinitionGroup grp = file.Groups.get_Item("RUM_Parameters") ?? file.Groups.Create("RUM_Parameters");
            Definition def = grp.Definitions.get_Item(dto.param_key);
            if (def != null) return def as ExternalDefinition;

            // storage_type is compared exactly and case-sensitively with NUMBER, INTEGER and
            // YESNO; anything else, including null or "number", becomes text.
            ForgeTypeId spec = SpecTypeId.String.Text;
            if (dto.storage_type == "NUMBER") spec = SpecTypeId.Number;
            else if (dto.storage_type == "INTEGER") spec = SpecTypeId.Int.Integer;
            else if (dto.storage_type == "YESNO") spec = SpecTypeId.Boolean.YesNo;

            return grp.Definitions.Create(new ExternalDefinitionCreationOptions(dto.param_key, spec)) as ExternalDefinition;
        }

        /// <summary>
        /// Creates an empty RUM_SharedParams.txt in AppData\RUM when missing and makes it the
        /// application's shared parameters file, replacing whatever file was set before, then
        /// returns the result of OpenSharedParameterFile.
        /// </summary>
        private static DefinitionFile GetOrCreateSharedParamsFile(Autodesk.Revit.ApplicationServices.Application app)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RUM");
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            string filePath = Path.Combine(path, "RUM_SharedParams.txt");
            if (!File.Exists(filePath)) File.WriteAllText(filePath, "");
            app.SharedParametersFilename = filePath;
            return app.OpenSharedParameterFile();
        }

        /// <summary>
        /// The deserialized catalogue shape, holding only the top-level parameters array; other
        /// JSON properties are ignored under Newtonsoft's default settings.
        /// </summary>
        private class RumApiResponse
        {
            public List<RumParameterDto> parameters { get; set; }
        }

        /// <summary>
        /// Property names follow the JSON field names; a missing is_instance stays false, which
        /// gives a type binding.
        /// </summary>
        private class RumParameterDto
        {
            public string param_key { get; set; }
            public string storage_type { get; set; }
            public bool is_instance { get; set; }
            public string revit_group { get; set; }
            public string applies_to { get; set; }
        }
    }
}
