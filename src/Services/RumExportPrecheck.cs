/*
 * Decides whether the active Revit document may be exported to the portal. EnsureReady signs the
 * user in, runs the preflight checks, applies automatic fixes, and returns true once no critical
 * issue remains. Otherwise it shows the preflight window, which leads to the setup wizard, a
 * second fix-and-check round, or a refusal. The checks run again after every fix round so the
 * decision reflects the document's current state. The Build helpers compose the Spanish text for
 * those dialogs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.UI;

namespace BeldeVel.Services
{
    /// <summary>
    /// Pasarela unificada: autenticación + precheck + correcciones + diálogo + asistente.
    /// </summary>
    public static class RumExportPrecheck
    {
        private const string RumMark = "RÜM";

        public static bool EnsureReady(UIApplication uiapp)
        {
            var doc = uiapp?.ActiveUIDocument?.Document;
            // No active document returns false without showing anything.
            if (doc == null) return false;

            if (!RumAccessGate.EnsureAuthenticated(uiapp, "Exportar a RÜM", false))
                return false;

            // Called before any WPF window below is created.
            WpfBootstrap.EnsureApplication();
            // The document is read again after sign-in so the checks use the document active at
            // this point.
            doc = uiapp.ActiveUIDocument.Document;

            var issues = RumPreflightService.Run(doc);
            if (issues.Any(i => i.CanAutoFix))
            {
                RumPreflightService.ApplyAutoFixes(uiapp, issues, true);
                // Checks run again because the fixes change the document and the earlier issue
                // list is out of date.
                issues = RumPreflightService.Run(doc);
            }

            // Non-critical issues alone never block the export.
            if (!issues.Exists(i => i.IsCritical))
                return true;

            var dlg = new PreflightWindow(uiapp);
            dlg.SetIntro(BuildExportGateIntro(doc));
            dlg.LoadIssues();
            dlg.ShowDialog();

            // If both flags are set, the wizard request wins over continuing.
            if (dlg.StartWithRumRequested)
                return RunStartWithRumWizardAndRecheck(uiapp, doc);

            if (dlg.ContinueRequested)
            {
                issues = RumPreflightService.Run(doc);
                if (issues.Any(i => i.CanAutoFix))
                {
                    RumPreflightService.ApplyAutoFixes(uiapp, issues, false);
                    issues = RumPreflightService.Run(doc);
                }

                if (!issues.Exists(i => i.IsCritical))
                    return true;

                RumMessageDialog.ShowInfo(
                    uiapp,
                    $"{RumMark} · Aún hay pendientes",
                    BuildCriticalIssuesBody(doc, issues),
                    "Entendido");
                return false;
            }

            // Closing the window without either choice refuses the export.
            return false;
        }

        /// <summary>
        /// Shows a loader window during the interactive wizard and closes it afterwards. A null
        /// context from the wizard refuses the export.
        /// </summary>
        private static bool RunStartWithRumWizardAndRecheck(UIApplication uiapp, Autodesk.Revit.DB.Document doc)
        {
            var loader = new ImportParametersWindow(uiapp, "Inicio con RÜM…");
            loader.Show();
            var ctx = RumStartWithRumRunner.RunInteractive(uiapp, loader);
            loader.Close();
            if (ctx == null)
                return false;

            // The checks run against the document captured before the wizard started.
            var issues = RumPreflightService.Run(doc);
            if (issues.Any(i => i.CanAutoFix))
            {
                RumPreflightService.ApplyAutoFixes(uiapp, issues, false);
                issues = RumPreflightService.Run(doc);
            }

            if (issues.Exists(i => i.IsCritical))
            {
                var body = BuildCriticalIssuesBody(doc, issues);
                RumMessageDialog.ShowInfo(
                    uiapp,
                    $"{RumMark} · Aún hay pendientes",
                    body + "\n\nGuarda el proyecto y revisa los puntos anteriores, o vuelve a ejecutar Inicio con RÜM.",
                    "Entendido");
                return false;
            }

            return true;
        }

        /// <summary>Primera pantalla del bloqueo con contexto del archivo activo.</summary>
        private static string BuildExportGateIntro(Autodesk.Revit.DB.Document doc)
        {
            var sb = new StringBuilder();
            // A blank title shows "(sin título)". The path line appears only when the document has
            // a saved PathName.
            var title = string.IsNullOrWhiteSpace(doc?.Title) ? "(sin título)" : doc.Title.Trim();
            sb.AppendLine("No has ejecutado Inicio con RÜM en este proyecto, o la configuración quedó incompleta.");
            sb.AppendLine();
            sb.AppendLine("Proyecto activo: " + title);
            if (doc != null && !string.IsNullOrWhiteSpace(doc.PathName))
                sb.AppendLine(doc.PathName);
            sb.AppendLine();
            sb.AppendLine("Para disfrutar de los beneficios completos de la plataforma RÜM (parámetros sincronizados, plano 00.000 | RÜM, trazabilidad y exportación consistente), deja este archivo listo antes de exportar.");
            sb.AppendLine();
            sb.AppendLine("Los detalles concretos están en la lista inferior. Usa «Corregir automáticamente» cuando aplique, o «→ Abrir Inicio con RÜM» para el asistente completo.");
            return sb.ToString().TrimEnd();
        }
        /// <summary>
        /// Lists each critical issue as a bullet, with "(sin detalle)" for a null message, followed
        /// by a note on common causes. The trailing newline is trimmed.
        /// </summary>
        private static string BuildCriticalIssuesBody(Autodesk.Revit.DB.Document doc, IList<RumPreflightIssue> issues)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Revit detecta ahora estos puntos críticos:");
            sb.AppendLine();
            foreach (var it in issues.Where(i => i.IsCritical))
            {
                sb.Append("• ");
                sb.AppendLine(it.Message ?? "(sin detalle)");
            }

            sb.AppendLine();
            sb.AppendLine("Esto puede ocurrir aunque ya abrieras el asistente si el archivo no está guardado, faltan parámetros nativos de «Información del proyecto» o no quedaron aplicadas las vinculaciones RUM_Level / RUM_Publish.");
            return sb.ToString().TrimEnd();
        }
    }
}
