/*
 * Runs the interactive onboarding sequence: automatic preflight fixes, a project-info dialog, the
 * parameter and sheet setup workflow, then the welcome text and the source-file value. Each stage
 * gates the next. A critical preflight issue, a cancelled dialog or a failed setup returns null,
 * and the preflight and setup failures first post a message to the progress window. On success it
 * returns the onboarding sheet from the workflow, which may be null.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.UI;

namespace BeldeVel.Services
{
    public static class RumStartWithRumRunner
    {
        /// <summary>
        /// The progress window may be null, because every message goes through a null-conditional
        /// call.
        /// </summary>
        public static ViewSheet? RunInteractive(UIApplication uiapp, ImportParametersWindow progressWindow)
        {
            var doc = uiapp?.ActiveUIDocument?.Document;
            if (doc == null) return null;

            if (!RunAutomaticPreflight(uiapp, progressWindow))
                return null;

            var setupInfo = RumProjectSetupService.ReadProjectInfo(uiapp.ActiveUIDocument.Document, uiapp);
            var dlg = new ProjectSetupWindow(uiapp, setupInfo);
            if (dlg.ShowDialog() != true)
                return null;

            // The dialog's result replaces the info read earlier, and the user name and document
            // title are filled in before saving; when Revit reports no user name, the operating
            // system user name is used.
            setupInfo = dlg.Result;
            setupInfo.UserName = uiapp.Application.Username ?? Environment.UserName;
            setupInfo.DocumentTitle = uiapp.ActiveUIDocument.Document.Title;
            RumProjectSetupService.SaveProjectInfo(uiapp.ActiveUIDocument.Document, setupInfo);

            // Progress messages from the workflow are forwarded to the window as they arrive.
            var setup = RumSetupWorkflow.StartWithRum(uiapp, msg => progressWindow?.UpdateMessage(msg));
            if (!setup.IsSuccess)
            {
                // The branches check setup steps in a fixed order and report only the first one
                // that failed, with a generic message when none of the listed flags is false.
                if (!setup.ParametersImported)
                    progressWindow?.UpdateMessage("No se pudieron sincronizar los parámetros RÜM.");
                else if (!setup.RumLevelBindingEnsured)
                    progressWindow?.UpdateMessage("No se pudo vincular RUM_Level.");
                else if (!setup.RumPublishBindingEnsured)
                    progressWindow?.UpdateMessage(
                        "No se pudo vincular RUM_Publish a Planos (revisa modelo central / permisos / sincronizar).");
                else if (!setup.RumLevelInitialized)
                    progressWindow?.UpdateMessage("No se pudo inicializar RUM_Level en Información del proyecto.");
                else if (!setup.OnboardingSheetEnsured)
                    progressWindow?.UpdateMessage("No se pudo crear el plano 00.000 | RÜM.");
                else
                    progressWindow?.UpdateMessage("Inicio con RÜM incompleto.");
                return null;
            }

            var onboarding = setup.OnboardingSheet;
            if (onboarding != null)
            {
                // The welcome text is written in its own transaction after setup, using the
                // project info just saved.
                using (var tx = new Transaction(uiapp.ActiveUIDocument.Document, "RÜM | Update Welcome Text"))
                {
                    tx.Start();
                    RumSetupWorkflow.EnsureInstructionText(uiapp.ActiveUIDocument.Document, onboarding, null, setupInfo, uiapp);
                    tx.Commit();
                }
            }

            // This runs after that transaction has committed and uses the source-file tag from the
            // dialog.
            RumSetupWorkflow.ApplyRumSourceFileValue(
                uiapp.ActiveUIDocument.Document,
                setupInfo.SourceFileTag,
                null);

            return onboarding;
        }

        /// <summary>
        /// Runs the checks, applies automatic fixes once if any issue allows it, and checks again;
        /// only issues still critical after that second run block onboarding, and an unsaved project
        /// may be offered a save during the fixes.
        /// </summary>
        private static bool RunAutomaticPreflight(UIApplication uiapp, ImportParametersWindow? progressWindow)
        {
            progressWindow?.UpdateMessage("Aplicando correcciones iniciales...");
            var issues = RumPreflightService.Run(uiapp.ActiveUIDocument?.Document);
            if (issues.Any(i => i.CanAutoFix))
            {
                RumPreflightService.ApplyAutoFixes(uiapp, issues, allowUserPrompt: true);
                issues = RumPreflightService.Run(uiapp.ActiveUIDocument?.Document);
            }

            if (issues.Any(i => i.IsCritical))
            {
                progressWindow?.UpdateMessage("No se pudieron completar las correcciones iniciales.");
                return false;
            }

            return true;
        }
    }
}
