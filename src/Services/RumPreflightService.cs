/*
 * Runs pre-checks on the project and applies the fixable ones. Run collects issues in a fixed
 * order: a missing document (returned alone), a family document, an unsaved file, then Project
 * Information parameters, the RUM_Level and RUM_Publish bindings and the intro sheet. Each check
 * adds its own entries, so one project can yield several critical issues. ApplyAutoFixes may first
 * offer a save dialog. Then, if any issue is fixable, it runs every RumSetupWorkflow ensure step,
 * whichever issue was the fixable one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using BeldeVel.Models;
using BeldeVel.Localization;

namespace BeldeVel.Services
{
    public static class RumPreflightService
    {
        /// <summary>
        /// Picks the text by RumUiPreferences.IsSpanish; only the RUM_Publish message uses it, and
        /// the other messages are fixed Spanish text.
        /// </summary>
        private static string PreflightT(string es, string en) => RumUiPreferences.IsSpanish ? es : en;

        public static List<RumPreflightIssue> Run(Document doc)
        {
            var issues = new List<RumPreflightIssue>();

            // A null document returns at once, since every later check reads the document.
            if (doc == null)
            {
                issues.Add(new RumPreflightIssue { Message = "No hay documento activo.", IsCritical = true, CanAutoFix = false });
                return issues;
            }

            // The family and unsaved checks do not stop the run; the later checks still run and
            // add their own issues.
            if (doc.IsFamilyDocument)
            {
                issues.Add(new RumPreflightIssue { Message = "El documento es una familia. Debe ser un proyecto.", IsCritical = true, CanAutoFix = false });
            }

            if (string.IsNullOrWhiteSpace(doc.PathName))
            {
                issues.Add(new RumPreflightIssue { Message = "El proyecto no está guardado.", IsCritical = true, CanAutoFix = false });
            }

            issues.AddRange(CheckProjectParameters(doc));
            issues.AddRange(CheckRumLevelBinding(doc));
            issues.AddRange(CheckRumPublishBinding(doc));
            issues.AddRange(CheckOnboardingSheet(doc));

            return issues;
        }

        /// <summary>
        /// Offers a save only when prompting is allowed and the document has no path; cancelling
        /// the dialog just continues. The save happens even when no issue is fixable, because that
        /// test comes afterwards.
        /// </summary>
        public static void ApplyAutoFixes(UIApplication uiapp, IList<RumPreflightIssue> issues, bool allowUserPrompt = true)
        {
            if (uiapp == null || issues == null) return;
            Document doc = uiapp.ActiveUIDocument?.Document;

            if (allowUserPrompt && doc != null && string.IsNullOrWhiteSpace(doc.PathName))
            {
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = "Guardar proyecto Revit",
                    Filter = "Revit Project (*.rvt)|*.rvt",
                    FileName = doc.Title
                };
                if (dialog.ShowDialog() == true)
                {
                    // OverwriteExistingFile lets the user choose an existing .rvt path without
                    // SaveAs refusing it.
                    var opts = new SaveAsOptions { OverwriteExistingFile = true };
                    doc.SaveAs(dialog.FileName, opts);
                }
            }

            // A single fixable issue is enough to run all five ensure steps, in this order.
            bool needsAutoFix = issues.Any(i => i.CanAutoFix);
            if (!needsAutoFix) return;

            RumSetupWorkflow.EnsureRumParametersImported(uiapp);
            RumSetupWorkflow.EnsureRumIssueStatusBinding(uiapp);
            RumSetupWorkflow.EnsureRumLevelBinding(uiapp);
            RumSetupWorkflow.EnsureRumPublishBinding(uiapp);
            RumSetupWorkflow.EnsureRumOnboardingSheetExists(doc);
        }

        /// <summary>
        /// For each built-in pair from RumProjectSetupService, a parameter that does not resolve
        /// becomes a critical issue that cannot be fixed automatically and names the label.
        /// </summary>
        private static IEnumerable<RumPreflightIssue> CheckProjectParameters(Document doc)
        {
            var issues = new List<RumPreflightIssue>();
            var info = doc.ProjectInformation;
            foreach ((BuiltInParameter bip, string label) pair in RumProjectSetupService.BuiltinProjectInformationPairs)
            {
                Parameter p = RumProjectSetupService.ResolveProjectInformationParameter(
                    info,
                    (BuiltInParameter?)pair.bip,
                    pair.label);
                if (p == null)
                {
                    issues.Add(new RumPreflightIssue
                    {
                        Message = "Falta el parámetro de proyecto: " + pair.label + " (nativo de Revit).",
                        IsCritical = true,
                        CanAutoFix = false
                    });
                }
            }
            return issues;
        }

        private static IEnumerable<RumPreflightIssue> CheckRumLevelBinding(Document doc)
        {
            // Passes only when RUM_Level is bound and its data type is text; either failure
            // produces the same single fixable issue.
            if (HasBinding(doc, "RUM_Level") && IsStringParameter(doc, "RUM_Level"))
                return Array.Empty<RumPreflightIssue>();

            return new[]
            {
                new RumPreflightIssue
                {
                    Message = "RUM_Level no está vinculado a categorías.",
                    IsCritical = true,
                    CanAutoFix = true
                }
            };
        }

        private static IEnumerable<RumPreflightIssue> CheckRumPublishBinding(Document doc)
        {
            // The rules for a valid RUM_Publish binding live in
            // RumSetupWorkflow.IsRumPublishBindingValid; a failure is critical but fixable.
            if (RumSetupWorkflow.IsRumPublishBindingValid(doc))
                return Array.Empty<RumPreflightIssue>();

            return new[]
            {
                new RumPreflightIssue
                {
                    Message = PreflightT(
                        "RUM_Publish: puede existir como parámetro compartido (p. ej. cargado desde el .txt), pero RÜM exige que esté enlazado al proyecto a la categoría Planos. En Revit: Administrar parámetros de proyecto → RUM_Publish → Modificar → Categorías. Solo tener el .txt no crea ese enlace; hay que vincularlo (RÜM intenta hacerlo con «Corregir automáticamente»). Las tablas de planificación no requieren RUM_Publish.",
                        "RUM_Publish may exist as a shared parameter (e.g. from the .txt), but RÜM requires it bound to the project for Sheets only. In Revit: Manage Project Parameters → RUM_Publish → Edit → Categories. Schedules do not require RUM_Publish. RÜM tries to apply binding with \"Fix automatically\"."),
                    IsCritical = true,
                    CanAutoFix = true
                }
            };
        }

        /// <summary>
        /// A non-template sheet with number 00.000 or name RÜM (case ignored) is enough, so only
        /// one of the two has to match; a missing sheet is the only non-critical issue Run
        /// produces.
        /// </summary>
        private static IEnumerable<RumPreflightIssue> CheckOnboardingSheet(Document doc)
        {
            // Solo comprobar el estándar 00.000 | RÜM.
            bool exists = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Any(s => !s.IsTemplate && (s.SheetNumber.Equals("00.000", StringComparison.OrdinalIgnoreCase) || s.Name.Equals("RÜM", StringComparison.OrdinalIgnoreCase)));

            if (exists) return Array.Empty<RumPreflightIssue>();

            return new[]
            {
                new RumPreflightIssue
                {
                    Message = "No existe el plano 00.000 | RÜM.",
                    IsCritical = false,
                    CanAutoFix = true
                }
            };
        }

        /// <summary>
        /// Case-insensitive name scan over all parameter bindings; any kind of binding counts.
        /// </summary>
        private static bool HasBinding(Document doc, string paramName)
        {
            if (doc == null) return false;
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                Definition def = it.Key;
                if (def != null && string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Answers for the first binding whose name matches; if reading its data type throws, the
        /// parameter counts as text and the check passes.
        /// </summary>
        private static bool IsStringParameter(Document doc, string paramName)
        {
            if (doc == null) return false;
            DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
            {
                Definition def = it.Key;
                if (def != null && string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        ForgeTypeId type = def.GetDataType();
                        return type == SpecTypeId.String.Text;
                    }
                    catch
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
