/*
 * Checks a document after Start with RÜM: RUM_Level reachable on Project Information, RUM_Publish
 * bound to sheets, the built-in Project Information fields resolvable and the onboarding sheet
 * present. Each problem becomes one message; a clean document gives a single "OK" message.
 */
using Autodesk.Revit.DB;

namespace BeldeVel.Services
{
    public sealed class RumSetupValidationResult
    {
        public bool IsValid => Problems == 0;
        public int Problems { get; set; }
        public List<string> Messages { get; } = new List<string>();
    }

    public static class RumSetupValidator
    {
        public static RumSetupValidationResult Validate(Document doc)
        {
            var result = new RumSetupValidationResult();
            void Problem(string message)
            {
                result.Problems++;
                result.Messages.Add("Validación RÜM: " + message);
            }

            if (doc == null)
            {
                Problem("no hay documento activo.");
                return result;
            }

            if (doc.ProjectInformation?.LookupParameter(RumSetupWorkflow.RumLevelParamKey) == null)
                Problem(RumSetupWorkflow.RumLevelParamKey + " no está disponible en Información del proyecto.");
            if (!RumSetupWorkflow.IsRumPublishBindingValid(doc))
                Problem(RumSetupWorkflow.RumPublishParamKey + " no está enlazado a Planos.");
            foreach (var (bip, name) in RumProjectSetupService.BuiltinProjectInformationPairs)
            {
                if (RumProjectSetupService.ResolveProjectInformationParameter(doc.ProjectInformation, bip, name) == null)
                    Problem("falta el campo '" + name + "' de Información del proyecto.");
            }
            if (!new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                    .Any(s => s.SheetNumber == RumSetupWorkflow.OnboardingSheetNumber))
                Problem("falta el plano " + RumSetupWorkflow.OnboardingSheetNumber + ".");

            if (result.IsValid)
                result.Messages.Add("Validación RÜM: configuración correcta.");
            return result;
        }
    }
}
