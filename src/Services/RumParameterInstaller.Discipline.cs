/*
 * Rest of RumParameterInstaller: discipline parameters (RUM_HVAC_, RUM_PLMB_, RUM_ELEC_) are bound
 * only to the categories of their discipline, whatever else the catalogue lists for them.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace BeldeVel.Services
{
    public static partial class RumParameterInstaller
    {
        private static readonly Dictionary<string, BuiltInCategory[]> DisciplineCategories = new Dictionary<string, BuiltInCategory[]>
        {
            ["RUM_HVAC_"] = new[]
            {
                BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_FlexDuctCurves, BuiltInCategory.OST_DuctFitting,
                BuiltInCategory.OST_DuctAccessory, BuiltInCategory.OST_DuctTerminal, BuiltInCategory.OST_MechanicalEquipment
            },
            ["RUM_PLMB_"] = new[]
            {
                BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_FlexPipeCurves, BuiltInCategory.OST_PipeFitting,
                BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PlumbingEquipment
            },
            ["RUM_ELEC_"] = new[]
            {
                BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingFixtures,
                BuiltInCategory.OST_CableTray, BuiltInCategory.OST_CableTrayFitting, BuiltInCategory.OST_Conduit,
                BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_CommunicationDevices, BuiltInCategory.OST_DataDevices,
                BuiltInCategory.OST_FireAlarmDevices, BuiltInCategory.OST_SecurityDevices, BuiltInCategory.OST_TelephoneDevices,
                BuiltInCategory.OST_NurseCallDevices
            }
        };

        /// <summary>
        /// Keys without a discipline prefix keep every category; a discipline key keeps only the
        /// categories of its discipline, so it may end up with none.
        /// </summary>
        private static CategorySet FilterCategoriesByDiscipline(Document doc, string paramKey, CategorySet categories)
        {
            var prefix = GetDisciplinePrefix(paramKey ?? "");
            if (prefix == null || categories == null)
                return categories;

            var allowed = new HashSet<long>();
            foreach (var bic in DisciplineCategories[prefix])
                allowed.Add((long)bic);

            var filtered = new CategorySet();
            foreach (Category cat in categories)
            {
                if (cat != null && allowed.Contains(ElementIdCompat.GetValue(cat.Id)))
                    filtered.Insert(cat);
            }
            return filtered;
        }
    }
}
