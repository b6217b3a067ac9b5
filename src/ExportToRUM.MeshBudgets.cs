/*
 * Helper routines for an export command decide, per model element, how much mesh it may produce,
 * whether its family-symbol mesh may be cached, and which geometry objects to drop before
 * triangulation. Category tests resolve each element through GetBuiltInCategory and, where that
 * gives no match, fall back to English and Spanish category-name keywords through ContainsAny. The
 * budget methods take face and triangle limits by ref, and the floor and topography ones only ever
 * raise them. ShouldSkipTriangle thins triangles by index once a mesh passes per-category
 * thresholds. Kept vertices are quantized and converted from Revit's Z-up axes to a Y-up frame,
 * and GetOrAddVertex shares indices between identical positions through a map the caller owns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Models;

namespace BeldeVel
{
    public partial class ExportToRUM : IExternalCommand
    {
        // Triangle budget controlled by preset (Performance/Balanced/Fine)

        /// <summary>
        /// Revit Topography: no per-solid face cap; the triangle cap comes from the preset.
        /// </summary>
        private static void ApplyRevitTopographyLightweightExportBudgets(
            RumGeometryExportPreset preset,
            ref int maxFacesPerSolid,
            ref int maxTrianglesPerElement)
        {
            // This is a plain assignment, unlike the floor and topography budget methods, so any
            // limits the caller set beforehand are replaced rather than raised.
            maxFacesPerSolid = 0;
            maxTrianglesPerElement = GetRevitTopographyTriangleCap(preset);
        }

        /// <summary>Revit Topography omits placeholder shell — metadata stays minimal (name + category).</summary>
        private static void AddTopographyMinimalMetadata(Element element, Dictionary<string, string> dict)
        {
            // A null element or dictionary makes this a silent no-op. Existing entries under the
            // same keys are overwritten, and a blank name leaves any earlier value in place.
            if (element == null || dict == null)
            {
                return;
            }
            if (!string.IsNullOrWhiteSpace(element.Name))
            {
                dict["Type Name"] = element.Name;
            }
            if (element.Category != null && !string.IsNullOrWhiteSpace(element.Category.Name))
            {
                dict["Category"] = element.Category.Name;
            }
        }

        /// <summary>
        /// Raises floor limits to per-preset minimums, and Math.Max never lowers a budget the
        /// caller already set higher. For example, Performance with 20000 incoming faces ends at
        /// 35000, while 50000 incoming faces stay at 50000. Balanced and any unlisted preset share
        /// the default branch.
        /// </summary>
        private static void ApplyFloorMeshBudgets(
            RumGeometryExportPreset preset,
            bool balancedLargeModelSpeedMode,
            ref int maxFacesPerSolid,
            ref int maxTrianglesPerElement)
        {
            // Large-model speed mode returns before the preset switch, so the preset has no effect
            // here. Its floors of 80000 faces and 350000 triangles sit above the Balanced ones.
            if (balancedLargeModelSpeedMode)
            {
                maxFacesPerSolid = Math.Max(maxFacesPerSolid, 80000);
                maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 350000);
                return;
            }

            switch (preset)
            {
                case RumGeometryExportPreset.Performance:
                    maxFacesPerSolid = Math.Max(maxFacesPerSolid, 35000);
                    maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 180000);
                    break;
                case RumGeometryExportPreset.Fine:
                    maxFacesPerSolid = Math.Max(maxFacesPerSolid, 150000);
                    maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 600000);
                    break;
                default:
                    maxFacesPerSolid = Math.Max(maxFacesPerSolid, 70000);
                    maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 400000);
                    break;
            }
        }

        /// <summary>
        /// Uses the same raise-only pattern as ApplyFloorMeshBudgets, with higher triangle floors
        /// for terrain. Fine allows up to 1200000 triangles per element, and large-model mode gives
        /// the same 80000 faces and 400000 triangles as the Balanced default.
        /// </summary>
        private static void ApplyTopographyMeshBudgets(
            RumGeometryExportPreset preset,
            bool balancedLargeModelSpeedMode,
            ref int maxFacesPerSolid,
            ref int maxTrianglesPerElement)
        {
            if (balancedLargeModelSpeedMode)
            {
                maxFacesPerSolid = Math.Max(maxFacesPerSolid, 80000);
                maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 400000);
                return;
            }

            switch (preset)
            {
                case RumGeometryExportPreset.Performance:
                    maxFacesPerSolid = Math.Max(maxFacesPerSolid, 40000);
                    maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 250000);
                    break;
                case RumGeometryExportPreset.Fine:
                    maxFacesPerSolid = Math.Max(maxFacesPerSolid, 150000);
                    maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 1200000);
                    break;
                default:
                    maxFacesPerSolid = Math.Max(maxFacesPerSolid, 80000);
                    maxTrianglesPerElement = Math.Max(maxTrianglesPerElement, 400000);
                    break;
            }
        }

        /// <summary>
        /// Large-model mode wins over any preset and gives 0.65. Otherwise Performance gives 0.5,
        /// Fine gives 0.75, and Balanced or any other preset gives 0.85.
        /// </summary>
        private static double GetTopographyFaceTriangulationLod(RumGeometryExportPreset preset, bool balancedLargeModelSpeedMode)
        {
            if (balancedLargeModelSpeedMode)
            {
                return TopographyFaceTriangulationLodBalancedLarge;
            }

            return preset == RumGeometryExportPreset.Performance
                ? 0.5
                : preset == RumGeometryExportPreset.Fine
                    ? TopographyFaceTriangulationLodFine
                    : TopographyFaceTriangulationLodBalanced;
        }

        /// <summary>
        /// A null element or category, or a category GetBuiltInCategory cannot resolve, gives
        /// false. Only pipe, duct, cable tray and conduit fittings, plus pipe and duct accessories,
        /// qualify.
        /// </summary>
        private static bool IsMepFittingHighMeshBudgetElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (!bic.HasValue)
            {
                return false;
            }

            switch (bic.Value)
            {
                case BuiltInCategory.OST_PipeFitting:
                case BuiltInCategory.OST_PipeAccessory:
                case BuiltInCategory.OST_DuctFitting:
                case BuiltInCategory.OST_DuctAccessory:
                case BuiltInCategory.OST_CableTrayFitting:
                case BuiltInCategory.OST_ConduitFitting:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// This is a type test on the MEPCurve base class, so any derived element counts whatever
        /// its category. A null element gives false because the is test fails on null.
        /// </summary>
        private static bool IsMepCurveHighMeshBudgetElement(Element element)
        {
            return element is MEPCurve;
        }

        /// <summary>
        /// Tests membership in doors, several device categories, specialty equipment, furniture,
        /// furniture systems and casework. RequiresFullDetailFamilyGeometry combines this with the
        /// plumbing fixture test.
        /// </summary>
        private static bool IsDoorMepFurnitureDetailElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (!bic.HasValue)
            {
                return false;
            }

            switch (bic.Value)
            {
                case BuiltInCategory.OST_Doors:
                case BuiltInCategory.OST_FireAlarmDevices:
                case BuiltInCategory.OST_DataDevices:
                case BuiltInCategory.OST_CommunicationDevices:
                case BuiltInCategory.OST_SecurityDevices:
                case BuiltInCategory.OST_NurseCallDevices:
                case BuiltInCategory.OST_TelephoneDevices:
                case BuiltInCategory.OST_SpecialityEquipment:
                case BuiltInCategory.OST_FurnitureSystems:
                case BuiltInCategory.OST_Furniture:
                case BuiltInCategory.OST_Casework:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only OST_ElectricalFixtures matches, and there is no name fallback. A category that does
        /// not resolve to a built-in category therefore gives false.
        /// </summary>
        private static bool IsElectricalFixtureLightMeshElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            return bic.HasValue && bic.Value == BuiltInCategory.OST_ElectricalFixtures;
        }

        private static bool IsMechanicalElectricalPlumbingEquipmentElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (!bic.HasValue)
            {
                return false;
            }

            switch (bic.Value)
            {
                case BuiltInCategory.OST_MechanicalEquipment:
                case BuiltInCategory.OST_PlumbingEquipment:
                case BuiltInCategory.OST_DuctTerminal:
                case BuiltInCategory.OST_ElectricalEquipment:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The built-in lighting fixture category is tested first. Otherwise the category's display
        /// name is checked against English and Spanish keywords, so renamed or localized categories
        /// can still qualify.
        /// </summary>
        private static bool IsLightingFixtureHostElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (bic.HasValue && bic.Value == BuiltInCategory.OST_LightingFixtures)
            {
                return true;
            }

            string categoryName = element.Category.Name ?? string.Empty;
            return ContainsAny(categoryName, new[]
            {
                "Lighting Fixture", "Lighting Fixtures",
                "Light Fixture", "Light Fixtures",
                "Luminaria", "Luminarias",
                "Iluminación", "Iluminacion"
            });
        }

        /// <summary>
        /// Returns true when an element's mesh must not be reused from a symbol-level cache.
        /// Adaptive and in-place families are tested before the category, so they qualify even
        /// without a resolvable category. Structural framing and columns, MEP fittings and
        /// accessories, generic models, doors, furniture, furniture systems and casework return
        /// true in both modes. Doors do so through the non-large branch or through the large-mode
        /// list. Plumbing fixtures return true only in large-model mode.
        /// </summary>
        private static bool ShouldDisableSymbolMeshCacheForElement(Element element, bool balancedLargeModelSpeedMode = false)
        {
            // Adaptive placement shapes each instance from its own placement points, so two
            // instances of one symbol can differ in geometry.
            if (element is FamilyInstance fi)
            {
                if (fi.Symbol?.Family?.FamilyPlacementType == FamilyPlacementType.Adaptive)
                {
                    return true;
                }

                if (fi.Symbol?.Family is Family inPlace && inPlace.IsInPlace)
                {
                    return true;
                }
            }

            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (!bic.HasValue)
            {
                return false;
            }

            if (!balancedLargeModelSpeedMode && bic.Value == BuiltInCategory.OST_Doors)
            {
                return true;
            }

            if (bic.Value == BuiltInCategory.OST_StructuralFraming ||
                bic.Value == BuiltInCategory.OST_StructuralColumns ||
                bic.Value == BuiltInCategory.OST_Columns)
            {
                return true;
            }

            if (bic.Value == BuiltInCategory.OST_PipeFitting ||
                bic.Value == BuiltInCategory.OST_PipeAccessory ||
                bic.Value == BuiltInCategory.OST_DuctFitting ||
                bic.Value == BuiltInCategory.OST_DuctAccessory ||
                bic.Value == BuiltInCategory.OST_ConduitFitting ||
                bic.Value == BuiltInCategory.OST_CableTrayFitting)
            {
                return true;
            }

            if (bic.Value == BuiltInCategory.OST_GenericModel)
            {
                return true;
            }

            // Only reached by categories not matched above. In large-model mode the door entry
            // repeats the non-large check, and plumbing fixtures join the furniture group.
            if (balancedLargeModelSpeedMode)
            {
                return bic.Value == BuiltInCategory.OST_Doors ||
                       bic.Value == BuiltInCategory.OST_FurnitureSystems ||
                       bic.Value == BuiltInCategory.OST_Furniture ||
                       bic.Value == BuiltInCategory.OST_Casework ||
                       bic.Value == BuiltInCategory.OST_PlumbingFixtures;
            }

            return bic.Value == BuiltInCategory.OST_FurnitureSystems ||
                   bic.Value == BuiltInCategory.OST_Furniture ||
                   bic.Value == BuiltInCategory.OST_Casework;
        }

        /// <summary>
        /// An element counts as MEP here when it derives from MEPCurve, is a connector-based
        /// fitting, or has a pipe network built-in category. A null element gives false, and a null
        /// category gives false only after the first two checks.
        /// </summary>
        private static bool IsMepElementExcludedFromPlantingProxy(Element element)
        {
            if (element == null)
            {
                return false;
            }
            if (element is MEPCurve)
            {
                return true;
            }
            if (IsMepConnectorBasedFittingElement(element))
            {
                return true;
            }
            if (element.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            return bic.HasValue && IsPipeNetworkElementCategory(bic);
        }

        /// <summary>
        /// Decides vegetation in three stages: the built-in planting category, then category-name
        /// keywords, then the wider name haystack. The MEP exclusion runs first, so a pipe, duct or
        /// fitting never qualifies even when its category or names would otherwise match.
        /// </summary>
        private static bool IsPlantingElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            if (IsMepElementExcludedFromPlantingProxy(element))
            {
                return false;
            }
            BuiltInCategory? bicPlant = GetBuiltInCategory(element.Category);
            if (bicPlant.HasValue && bicPlant.Value == BuiltInCategory.OST_Planting)
            {
                return true;
            }
            // Renamed or localized categories are caught by name here. The list also admits
            // landscape and site component categories.
            string categoryName = element.Category.Name ?? string.Empty;
            if (ContainsAny(categoryName, new[]
            {
                "Planting", "Plantación", "Plantacion", "Vegetation", "Vegetación", "Vegetacion",
                "Landscape", "Paisaje", "Site Component", "Componente de sitio"
            }))
            {
                return true;
            }

            return IsVegetationElementHaystack(element);
        }

        /// <summary>
        /// Verde / paisaje / arbolado heurístico (EN + ES) sin arrastrar superficies genéricas (pisos, etc.).
        /// </summary>
        private static bool IsVegetationElementHaystack(Element element)
        {
            // Sheets, floors, roofs, ceilings and structural foundations are rejected before any
            // text is read, so a floor type named after turf is not treated as foliage.
            if (element == null)
            {
                return false;
            }

            if (element is ViewSheet)
            {
                return false;
            }

            BuiltInCategory? bicVeg = GetBuiltInCategory(element.Category);
            if (bicVeg.HasValue && bicVeg.Value == BuiltInCategory.OST_Sheets)
            {
                return false;
            }

            if (IsFloorSlabRoofCeilingCategoryForVegetationHaystack(bicVeg))
            {
                return false;
            }

            // Family and type names come only from a FamilyInstance. For any other element the
            // haystack holds just the category name and the element name.
            string categoryName = element.Category?.Name ?? string.Empty;
            string familyText = string.Empty;
            string typeText = string.Empty;
            if (element is FamilyInstance fi)
            {
                familyText = fi.Symbol?.FamilyName ?? string.Empty;
                typeText = fi.Symbol?.Name ?? string.Empty;
            }

            // Joining with spaces keeps the separate names apart, so the word-boundary regexes
            // below cannot match across the end of one name and the start of the next.
            string haystack = string.Join(" ", new[]
            {
                categoryName,
                familyText,
                typeText,
                element.Name ?? string.Empty
            });

            // Words such as Implantación end with the same letters as Plantación, so they are
            // rejected outright before any plant keyword test can match them.
            if (ContainsAny(haystack, new[]
            {
                "Implantación", "Implantacion", "Implantation"
            }))
            {
                return false;
            }

            // "Plant"/"plants"/"planting" as a standalone word.
            if (System.Text.RegularExpressions.Regex.IsMatch(haystack, @"\bplants?\b|\bplanting\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                // Reached when the regex finds plant, plants or planting as whole words. Because
                // \b is required on both sides, "Plants" matches but "Planter" and "Implant" do
                // not.
                return true;
            }

            // Tested only after the regex, so anything already matched never reaches this list.
            // The list mixes English and Spanish tree, shrub, palm and landscape terms, plus RPC.
            if (ContainsAny(haystack, new[]
            {
                "Tree", "Trees", "Árbol", "Arbol",
                "Shrub", "Arbusto",
                "Planting", "Plantación", "Plantacion",
                "Vegetation", "Vegetación", "Vegetacion",
                "RPC",
                "Palm", "Palmera",
                "Conifer", "Conífera", "Conifera",
                "Landscape", "Paisaje",
                "Ficus", "Oleander", "Oleandro",
                "Bush", "Arbust", "Topiary", "Topiario"
            }))
            {
                return true;
            }

            // Match "grass" / "gazon" as a whole word, excluding hardscape false positives such as
            // "ODB Land Grass".
            return MatchesTurfGrassVegetationKeyword(haystack);
        }

        /// <summary>
        /// Floors, structural foundations, roofs and ceilings never count as vegetation.
        /// </summary>
        private static bool IsFloorSlabRoofCeilingCategoryForVegetationHaystack(BuiltInCategory? builtInCategory)
        {
            // A null category cannot be classified and counts as not excluded, so the caller goes
            // on to the text checks.
            if (!builtInCategory.HasValue)
            {
                return false;
            }

            // Only these four categories are excluded. Walls, topography and other elements with
            // grass in their names still reach the text tests.
            switch (builtInCategory.Value)
            {
                case BuiltInCategory.OST_Floors:
                case BuiltInCategory.OST_Roofs:
                case BuiltInCategory.OST_Ceilings:
                case BuiltInCategory.OST_StructuralFoundation:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Bandas de césped/cobertura tipo "ODB Land Grass" no son follaje lineal; van como hardscape (pisos).
        /// </summary>
        private static bool IsLandOrHardscapeGrassNaming(string haystack)
        {
            if (string.IsNullOrWhiteSpace(haystack))
            {
                return false;
            }

            // Any run of hyphens, underscores or whitespace may separate the words, or none at
            // all. "ODB_Land-Grass", "land grass" and "LandGrass" all match, while "Grassland"
            // does not.
            return System.Text.RegularExpressions.Regex.IsMatch(
                       haystack,
                       @"\bodb[-_\s]*land[-_\s]*grass\b",
                       System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                       System.Text.RegularExpressions.RegexOptions.CultureInvariant) ||
                   System.Text.RegularExpressions.Regex.IsMatch(
                       haystack,
                       @"\bland[-_\s]*grass\b",
                       System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                       System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        private static bool MatchesTurfGrassVegetationKeyword(string haystack)
        {
            // The hardscape exclusion runs first, so "ODB Land Grass Strip" returns false even
            // though it contains the whole word grass. "Grass Lawn" returns true.
            if (string.IsNullOrWhiteSpace(haystack) || IsLandOrHardscapeGrassNaming(haystack))
            {
                return false;
            }

            // Matches whole words only, so "Grass" and "Césped" match but "Grassland" and
            // "Grasses" do not. Accented letters count as word characters for \b, so "gazón"
            // inside a longer word is not matched either.
            return System.Text.RegularExpressions.Regex.IsMatch(
                haystack,
                @"\b(grass|gazon|gazón|cesped|césped)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Tests the built-in generic model category first. When the category cannot be resolved or
        /// has been renamed, it falls back to English and Spanish category-name keywords.
        /// </summary>
        private static bool IsGenericModelElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (bic.HasValue && bic.Value == BuiltInCategory.OST_GenericModel)
            {
                return true;
            }

            string categoryName = element.Category.Name ?? string.Empty;
            return ContainsAny(categoryName, new[]
            {
                "Generic Models", "Generic Model", "Modelo genérico", "Modelo generico", "Modelos genéricos", "Modelos genericos"
            });
        }

        /// <summary>
        /// Uses the same two-step pattern as the generic model test. The name list covers English
        /// and Spanish plumbing terms as well as Sanitary.
        /// </summary>
        private static bool IsPlumbingFixtureElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (bic.HasValue && bic.Value == BuiltInCategory.OST_PlumbingFixtures)
            {
                return true;
            }

            string categoryName = element.Category.Name ?? string.Empty;
            return ContainsAny(categoryName, new[]
            {
                "Plumbing Fixture", "Plumbing Fixtures", "Plomería", "Plomeria", "Fontanería", "Fontaneria",
                "Grifería", "Griferia", "Griferías", "Griferias", "Sanitarios", "Sanitary"
            });
        }

        /// <summary>
        /// A two-step test for furniture systems. IsFamilyEmbeddedLineGeometryHost calls it to
        /// exclude them before running its own name fallbacks.
        /// </summary>
        private static bool IsFurnitureSystemsElement(Element element)
        {
            if (element?.Category == null)
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            if (bic.HasValue && bic.Value == BuiltInCategory.OST_FurnitureSystems)
            {
                return true;
            }

            string categoryName = element.Category.Name ?? string.Empty;
            return ContainsAny(categoryName, new[]
            {
                "Furniture System", "Furniture Systems", "Sistema de mobiliario", "Sistemas de mobiliario", "Sistemas de Mobiliario"
            });
        }

        /// <summary>
        /// Categoria Furniture / Mobiliario (OST_Furniture) sin usar [ContainsAny] "mobiliario", que también aparece en
        /// "Sistemas de Mobiliario" y engancharía erróneamente la rama gruesa de furniture-systems.
        /// </summary>
        private static bool CategoryNameIsStandaloneFurnitureNotSystems(string categoryName)
        {
            // Rejects the systems category in both languages before looking for furniture words.
            // "Furniture Systems" and "Sistemas de Mobiliario" give false, "Furniture" and
            // "Muebles" give true, and "Mobiliario" alone gives false here.
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return false;
            }
            if (categoryName.IndexOf("Furniture System", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            // Both words must appear, in any order and any case. A category with only "Sistema" in
            // its name is left to the keyword test.
            if (categoryName.IndexOf("Sistema", StringComparison.OrdinalIgnoreCase) >= 0 &&
                categoryName.IndexOf("mobiliario", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            return ContainsAny(categoryName, new[]
            {
                "Furniture", "Mueble", "Muebles"
            });
        }

        /// <summary>
        /// Family hosts (casework, furniture, specialty equipment, fixtures, generic models) that may embed line-like solids; furniture systems excluded.
        /// </summary>
        private static bool IsFamilyEmbeddedLineGeometryHost(Element element)
        {
            // Furniture systems are excluded before the category list, so the looser name
            // fallbacks below, which include "Mobiliario", cannot pull them back in.
            if (element?.Category == null)
            {
                return false;
            }
            if (IsFurnitureSystemsElement(element))
            {
                return false;
            }
            BuiltInCategory? bic = GetBuiltInCategory(element.Category);
            // The built-in hosts are furniture, casework, specialty equipment, electrical,
            // lighting and plumbing fixtures, and generic models. Plumbing fixtures are matched
            // only here and have no entry in the name list below.
            if (bic.HasValue &&
                (bic.Value == BuiltInCategory.OST_Furniture ||
                 bic.Value == BuiltInCategory.OST_Casework ||
                 bic.Value == BuiltInCategory.OST_SpecialityEquipment ||
                 bic.Value == BuiltInCategory.OST_ElectricalFixtures ||
                 bic.Value == BuiltInCategory.OST_LightingFixtures ||
                 bic.Value == BuiltInCategory.OST_PlumbingFixtures ||
                 bic.Value == BuiltInCategory.OST_GenericModel))
            {
                return true;
            }

            // Name fallback for categories that do not resolve to one of those above. The
            // standalone-furniture helper adds English and Spanish furniture names without
            // matching furniture systems.
            string categoryName = element.Category.Name ?? string.Empty;
            return ContainsAny(categoryName, new[]
            {
                "Casework", "Mobiliario", "Specialty Equipment", "Equipamiento especial",
                "Electrical Fixtures", "Luminarias", "Lighting Fixtures",
                "Generic Models", "Generic Model", "Modelo genérico", "Modelo generico", "Modelos genéricos", "Modelos genericos"
            }) || CategoryNameIsStandaloneFurnitureNotSystems(categoryName);
        }

        /// <summary>
        /// Curtain status is stored on the wall type, so the type is looked up in the document. A
        /// missing document, an invalid type id or a type that is not a WallType gives false.
        /// </summary>
        private static bool IsCurtainWallElement(Document doc, Element element)
        {
            if (!(element is Wall wall))
            {
                return false;
            }

            ElementId typeId = wall.GetTypeId();
            if (doc == null || typeId == ElementId.InvalidElementId)
            {
                return false;
            }

            if (!(doc.GetElement(typeId) is WallType wallType))
            {
                return false;
            }

            return wallType.Kind == WallKind.Curtain;
        }

        /// <summary>
        /// Uses type tests only. RoofBase covers both footprint and extrusion roofs.
        /// </summary>
        private static bool IsFloorCeilingOrRoofHost(Element element)
        {
            return element is Floor || element is Ceiling || element is RoofBase;
        }

        /// <summary>
        /// Host elements whose visible surface requires real solid/face geometry for correct RUM viewing (slabs, walls, roofs).
        /// Must not be replaced by bbox-only shortcuts.
        /// </summary>
        private static bool RequiresRealHostGeometry(Element element)
        {
            // Walls are detected through IsWallLikeElement, while slabs, ceilings and roofs use
            // direct type tests. A null element gives false.
            return element != null && (IsWallLikeElement(element) || element is Floor || element is Ceiling || element is RoofBase);
        }

        /// <summary>
        /// Doors, MEP devices, furniture, casework and plumbing fixtures require their full family geometry.
        /// </summary>
        private static bool RequiresFullDetailFamilyGeometry(Element element)
        {
            // Combines the door, device, furniture and casework category list with the plumbing
            // fixture test, whose name fallback can also match renamed categories.
            return element != null && (IsDoorMepFurnitureDetailElement(element) || IsPlumbingFixtureElement(element));
        }

        /// <summary>
        /// Topography always requires its full geometry.
        /// </summary>
        private static bool RequiresFullTopographyGeometry(Element element)
        {
            // Delegates to IsTopographyElement with no preset or mode input, so the answer depends
            // on the element alone.
            return IsTopographyElement(element);
        }

        private static bool IsSlabOrCeilingHostRequiringRealGeometry(Element element)
        {
            return element is Floor || element is Ceiling || element is RoofBase;
        }

        private static bool ShouldUseBalancedLargeModelPlaceholderHost(Element element, bool isCurtainWall)
        {
            if (element == null || isCurtainWall || RequiresRealHostGeometry(element))
            {
                return false;
            }
            return IsFloorCeilingOrRoofHost(element);
        }

        private static bool ShouldExportHostAsBoundingBoxOnly(Element element, RumGeometryExportPreset preset, bool isCurtainWall)
        {
            if (element == null || RequiresRealHostGeometry(element))
            {
                return false;
            }

            if (isCurtainWall)
            {
                return false;
            }

            // Fine and Balanced presets never export these hosts as boxes. Only other presets,
            // such as Performance, reach the final host test.
            if (preset == RumGeometryExportPreset.Fine || preset == RumGeometryExportPreset.Balanced)
            {
                return false;
            }

            return IsFloorCeilingOrRoofHost(element);
        }

        /// <summary>
        /// Plumbing fixtures, pipe fittings/accessories, mechanical equipment, generic models and 3D objects are always exported.
        /// </summary>
        private static bool ShouldForceExportNonModelCategory(BuiltInCategory? builtInCategory, string categoryName)
        {
            // The built-in categories that force export are tested first. Otherwise a null name is
            // treated as empty and matched against English and Spanish 3D object names.
            if (builtInCategory.HasValue &&
                (builtInCategory.Value == BuiltInCategory.OST_PlumbingFixtures ||
                 builtInCategory.Value == BuiltInCategory.OST_PipeFitting ||
                 builtInCategory.Value == BuiltInCategory.OST_PipeAccessory ||
                 builtInCategory.Value == BuiltInCategory.OST_MechanicalEquipment ||
                 builtInCategory.Value == BuiltInCategory.OST_GenericModel))
            {
                return true;
            }

            return ContainsAny(categoryName ?? string.Empty, new[] { "3D Object", "3D Objects", "Objeto 3D", "Objetos 3D" });
        }

        /// <summary>
        /// Decides per triangle whether to drop it, from the element's total triangle count and the
        /// triangle's index. Keeping only indexes divisible by n leaves about one in n. Topography
        /// with 200000 triangles keeps even indexes, about 100000, and with 100000 it keeps every
        /// third, about 33334. Flags are tested in the order topography, planting, plumbing, and
        /// the first band that applies returns. A 100000-triangle topography mesh therefore never
        /// reaches the planting rules. Below every threshold nothing is skipped.
        /// </summary>
        private static bool ShouldSkipTriangle(bool simplifyForTopography, bool simplifyForPlanting, bool simplifyForPlumbing, bool plumbingAggressiveDecimation, int triangleCount, int triangleIndex)
        {
            // Topography: solo simplificación extrema por elemento (80k-150k tris)
            if (simplifyForTopography)
            {
                if (triangleCount > 150000) return triangleIndex % 2 != 0; // 50% para >150k
                if (triangleCount > 80000) return triangleIndex % 3 != 0;  // 33% para >80k (66% reducción)
            }
            // Planting: decimación solo con mesh muy pesada
            if (simplifyForPlanting)
            {
                // Planting above 4000 triangles keeps every third triangle, and above 1200 keeps
                // every second. Meshes of 1200 or fewer are kept whole.
                if (triangleCount > 4000) return triangleIndex % 3 != 0;
                if (triangleCount > 1200) return triangleIndex % 2 != 0;
            }
            
            // Aggressive plumbing decimation starts at 600 triangles and keeps a quarter above
            // 3500. Normal mode starts at 2500 and keeps a quarter only above 12000. For example,
            // 4000 triangles drop to about 1000 when aggressive and to about 2000 otherwise.
            if (simplifyForPlumbing)
            {
                if (plumbingAggressiveDecimation)
                {
                    if (triangleCount > 3500) return triangleIndex % 4 != 0;
                    if (triangleCount > 1500) return triangleIndex % 3 != 0;
                    if (triangleCount > 600) return triangleIndex % 2 != 0;
                }
                else
                {
                    if (triangleCount > 12000) return triangleIndex % 4 != 0;
                    if (triangleCount > 6000) return triangleIndex % 3 != 0;
                    if (triangleCount > 2500) return triangleIndex % 2 != 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Rounds half away from zero at the given number of decimals, so 2.71828 gives 2.718 and
        /// -2.71828 gives -2.718. The float is widened to double for Math.Round and narrowed back,
        /// so the stored value is the nearest float to the rounded decimal.
        /// </summary>
        private static float QuantizeCoordinate(float value, int decimals = 3)
        {
            return (float)Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Always appends a new vertex, with no deduplication, and returns its index. Null data or
        /// a null point returns -1 and adds nothing. Axes are converted as in GetOrAddVertex, so
        /// Revit (1, 2, 3) is stored as (1, 3, -2).
        /// </summary>
        private static int AppendVertexQuantized(RumTypeGeom data, XYZ point, int coordinateDecimals)
        {
            if (data == null || point == null)
            {
                return -1;
            }

            // The vertices list holds flat x, y, z triples, so count / 3 is the index the next
            // vertex will take.
            int index = data.vertices.Count / 3;
            data.vertices.Add(QuantizeCoordinate((float)point.X, coordinateDecimals));
            data.vertices.Add(QuantizeCoordinate((float)point.Z, coordinateDecimals));
            data.vertices.Add(QuantizeCoordinate((float)(-point.Y), coordinateDecimals));
            return index;
        }

        /// <summary>
        /// Reuses an existing index when vertexMap already holds a vertex with the same quantized
        /// position, and the same rounded normal if one is given. The map must belong to the same
        /// data object, because indices are counted in data.vertices. Passing a normal keeps
        /// coincident corners of faces that point different ways as separate vertices. Only the
        /// position is stored, and the normal is used in the key alone.
        /// </summary>
        private static int GetOrAddVertex(RumTypeGeom data, Dictionary<string, int> vertexMap, XYZ point, XYZ faceNormal = null, int coordinateDecimals = 3, int normalDecimals = 2)
        {
            if (data == null || vertexMap == null || point == null)
            {
                return -1;
            }

            // Quantizing before building the text key merges points that differ by less than the
            // rounding step. At three decimals, 1.0001 and 0.9999 both key as 1.
            float qx = QuantizeCoordinate((float)point.X, coordinateDecimals);
            float qy = QuantizeCoordinate((float)point.Z, coordinateDecimals);   // Revit Z (up) -> Y (height)
            float qz = QuantizeCoordinate((float)(-point.Y), coordinateDecimals);  // -Revit Y -> Z
            string key = $"{qx}|{qy}|{qz}";

            if (faceNormal != null)
            {
                // Normals use the same axis swap but coarser two-decimal rounding, so normals
                // within about 0.005 per component share a vertex.
                float nx = (float)Math.Round(faceNormal.X, normalDecimals, MidpointRounding.AwayFromZero);
                float ny = (float)Math.Round(faceNormal.Z, normalDecimals, MidpointRounding.AwayFromZero);
                float nz = (float)Math.Round(-faceNormal.Y, normalDecimals, MidpointRounding.AwayFromZero);
                key = $"{key}|{nx}|{ny}|{nz}";
            }

            int index;
            if (!vertexMap.TryGetValue(key, out index))
            {
                // A new entry takes the next triple index and is recorded in the map before its
                // coordinates are added, which keeps the map and the list in step.
                index = data.vertices.Count / 3;
                vertexMap[key] = index;
                data.vertices.Add(qx);
                data.vertices.Add(qy);
                data.vertices.Add(qz);
            }

            return index;
        }

        /// <summary>
        /// A null input, or a degenerate triangle whose cross product is shorter than 1e-9, falls
        /// back to Revit's up axis instead of normalizing a zero vector. Collinear points such as
        /// (0,0,0), (1,0,0), (2,0,0) are one example. The normal follows the winding, so swapping
        /// p1 and p2 flips its sign.
        /// </summary>
        private static XYZ ComputeFaceNormal(XYZ p0, XYZ p1, XYZ p2)
        {
            if (p0 == null || p1 == null || p2 == null)
            {
                return XYZ.BasisZ;
            }

            XYZ cross = (p1 - p0).CrossProduct(p2 - p0);
            if (cross.GetLength() < 1e-9)
            {
                return XYZ.BasisZ;
            }

            return cross.Normalize();
        }

        /// <summary>
        /// Returns true for geometry objects to leave out of the mesh, and a null document or
        /// object keeps them. Graphics-style tests run first and drop line categories, line-like
        /// style names, and opening or void styles. Light source geometry is also dropped unless
        /// the host is a plumbing fixture or a generic model. Solids then face a thinness test
        /// unless the host is whitelisted.
        /// </summary>
        private static bool ShouldSkipGeometryObject(Document doc, GeometryObject obj, Element geometryHostElement = null)
        {
            if (doc == null || obj == null)
            {
                return false;
            }

            // Computed once up front, though only the light-source branch reads it.
            bool relaxFurnitureForPlumbingHost = geometryHostElement != null &&
                (IsPlumbingFixtureElement(geometryHostElement) || IsGenericModelElement(geometryHostElement));

            ElementId styleId = obj.GraphicsStyleId;
            if (styleId != ElementId.InvalidElementId &&
                doc.GetElement(styleId) is GraphicsStyle style)
            {
                // Prefers the style's category name and falls back to the style's own name when
                // there is no category.
                string categoryName = style.GraphicsStyleCategory?.Name ?? style.Name ?? string.Empty;

                BuiltInCategory? bic = style.GraphicsStyleCategory != null ? GetBuiltInCategory(style.GraphicsStyleCategory) : null;
                if (bic.HasValue && IsLineBuiltInCategory(bic.Value))
                {
                    return true;
                }

                if (IsLineLikeGraphicsStyleCategoryName(categoryName))
                {
                    return true;
                }

                if (IsOpeningOrVoidGraphicsStyle(style))
                {
                    return true;
                }

                if (ContainsAny(categoryName, new[] { "Light Source", "Lighting Source", "Origen de luz", "Fuente de luz" }))
                {
                    return !relaxFurnitureForPlumbingHost;
                }
            }

            if (obj is Solid solid)
            {
                // Only solids with faces and non-negative volume are measured. Any other solid,
                // and every non-solid object that passed the style checks, is kept.
                if (solid.Faces != null && solid.Faces.Size > 0 && solid.Volume >= 0)
                {
                    // Hosts that may embed line-like solids get relaxed thresholds for the thin
                    // test rather than a full bypass.
                    bool relaxFurnitureThin = IsFamilyEmbeddedLineGeometryHost(geometryHostElement);
                    // The whitelist check comes first, so whitelisted hosts are never measured.
                    // Otherwise the solid is dropped only if its axis-aligned bounds can be
                    // obtained and are judged line-like.
                    if (!IsThinSolidExportWhitelist(geometryHostElement) &&
                        TryGetSolidAxisAlignedBounds(solid, out XYZ solidMin, out XYZ solidMax) &&
                        IsThinLineLikeDimensions(solidMin, solidMax, relaxFurnitureThin))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Blank names are never line-like. Otherwise the shared line-like haystack test runs
        /// before an English list of line style names and grid terms.
        /// </summary>
        private static bool IsLineLikeGraphicsStyleCategoryName(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return false;
            }

            if (IsLineLikeElementHaystack(categoryName))
            {
                return true;
            }

            return ContainsAny(categoryName, new[]
            {
                "Model Lines", "Model Line", "Symbolic Lines", "Symbolic Line",
                "Reference Lines", "Reference Line", "Detail Lines", "Detail Line",
                "Annotation Lines", "Annotation Line", "Sketch Lines", "Sketch Line",
                "Hidden Lines", "Center Lines", "Centerline", "Insulation Lines",
                "Room Separation", "Area Scheme Lines", "Linework", "Contour Lines",
                "Grid", "Rejilla"
            });
        }

        /// <summary>
        /// Returns true for hosts whose thin solids stay in the export. Walls, floors, ceilings,
        /// roofs and MEP curves qualify by type. A category list then covers MEP runs and fittings,
        /// topography, structural members, mullions, furniture, casework, doors, windows and walls.
        /// A null host is not whitelisted, so ShouldSkipGeometryObject still measures solids with
        /// no known host.
        /// </summary>
        private static bool IsThinSolidExportWhitelist(Element geometryHostElement)
        {
            if (geometryHostElement == null)
            {
                return false;
            }
            if (geometryHostElement is Wall ||
                geometryHostElement is Floor ||
                geometryHostElement is Ceiling ||
                geometryHostElement is RoofBase ||
                geometryHostElement is MEPCurve)
            {
                return true;
            }
            BuiltInCategory? bic = GetBuiltInCategory(geometryHostElement.Category);
            if (!bic.HasValue)
            {
                return false;
            }
            switch (bic.Value)
            {
                case BuiltInCategory.OST_Conduit:
                case BuiltInCategory.OST_CableTray:
                case BuiltInCategory.OST_ConduitFitting:
                case BuiltInCategory.OST_CableTrayFitting:
                case BuiltInCategory.OST_PipeAccessory:
                case BuiltInCategory.OST_FlexPipeCurves:
                case BuiltInCategory.OST_PipeFitting:
                case BuiltInCategory.OST_PipeCurves:
                case BuiltInCategory.OST_FlexDuctCurves:
                case BuiltInCategory.OST_DuctAccessory:
                case BuiltInCategory.OST_DuctFitting:
                case BuiltInCategory.OST_DuctCurves:
                case BuiltInCategory.OST_Topography:
                case BuiltInCategory.OST_StructuralTruss:
                case BuiltInCategory.OST_StructuralColumns:
                case BuiltInCategory.OST_StructuralFraming:
                case BuiltInCategory.OST_StructuralFoundation:
                case BuiltInCategory.OST_PlumbingFixtures:
                case BuiltInCategory.OST_FurnitureSystems:
                case BuiltInCategory.OST_StructuralFramingSystem:
                case BuiltInCategory.OST_Casework:
                case BuiltInCategory.OST_CurtainWallMullions:
                case BuiltInCategory.OST_CurtainWallMullionsCut:
                case BuiltInCategory.OST_Furniture:
                case BuiltInCategory.OST_Ceilings:
                case BuiltInCategory.OST_Roofs:
                case BuiltInCategory.OST_Floors:
                case BuiltInCategory.OST_Doors:
                case BuiltInCategory.OST_Windows:
                case BuiltInCategory.OST_Walls:
                    return true;
                default:
                    return false;
            }
        }
    }
}
