/*
 * Applies the user and project chosen in the Start with RÜM wizard: fills the session context,
 * writes the project's name and code into Project Information, runs the Start with RÜM setup
 * (parameters, bindings, onboarding sheet) and rewrites the welcome text with the project register,
 * as RumStartWithRumRunner does after its own dialog.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    public static class RumSetupApplier
    {
        /// <summary>Throws when there is no document or the setup fails, with the message to show.</summary>
        public static RumSetupResult Apply(UIApplication uiapp, RumUserInfo user, RumProjectInfo project, Action<string> statusCallback)
        {
            var doc = uiapp?.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No hay documento activo.");
            if (user != null)
                RumSessionContext.SetAuthenticatedUser(user);
            if (project != null)
                RumSessionContext.SetCurrentProject(project);

            var setup = RumSetupWorkflow.StartWithRum(uiapp, statusCallback);
            if (!setup.IsSuccess)
                throw new InvalidOperationException("Inicio con RÜM incompleto: revisa los parámetros RÜM y el plano 00.000.");

            var info = RumProjectSetupService.ReadProjectInfo(doc, uiapp);
            if (project != null)
            {
                info.ProjectName = string.IsNullOrWhiteSpace(project.ProjectName) ? info.ProjectName : project.ProjectName;
                info.ProjectNumber = string.IsNullOrWhiteSpace(project.ProjectCode) ? info.ProjectNumber : project.ProjectCode;
            }
            RumProjectSetupService.SaveProjectInfo(doc, info);

            using (var tx = new Transaction(doc, "RÜM | Update Welcome Text"))
            {
                tx.Start();
                RumSetupWorkflow.EnsureInstructionText(doc, setup.OnboardingSheet, statusCallback, info, uiapp);
                tx.Commit();
            }
            return setup;
        }
    }
}
