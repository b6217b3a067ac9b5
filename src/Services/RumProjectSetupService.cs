/*
 * Reads and writes the project details stored on the model's Project Information element. Reading
 * starts from defaults and fills each field through a parameter resolved first by built-in id,
 * then by English name. Gaps are filled with today's date, the document title and the Revit or OS
 * user name. Saving writes the same fields back inside a single transaction, silently skipping
 * parameters that are missing or read-only. The source-file tag is the one field looked up by name
 * alone.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    /// <summary>Guardado de Project Setup en Project Information (sin localización).</summary>
    public static class RumProjectSetupService
    {
        /// <summary>
        /// These names double as LookupParameter fallbacks when the built-in id yields no
        /// parameter.
        /// </summary>
        public const string ProjectIssueDateParam = "Project Issue Date";
        public const string ProjectStatusParam = "Project Status";
        public const string ClientNameParam = "Client Name";
        public const string ProjectAddressParam = "Project Address";
        public const string ProjectNameParam = "Project Name";
        public const string ProjectNumberParam = "Project Number";
        public const string SourceFileParam = "RUM_SourceFile";

        /// <summary>
        /// Each tuple pairs a built-in id with the English name tried when that id is absent. These
        /// are the same pairings ReadProjectInfo and SaveProjectInfo pass explicitly.
        /// </summary>
        public static readonly (BuiltInParameter Bip, string Name)[] BuiltinProjectInformationPairs =
        {
            (BuiltInParameter.PROJECT_ISSUE_DATE, ProjectIssueDateParam),
            (BuiltInParameter.PROJECT_STATUS, ProjectStatusParam),
            (BuiltInParameter.CLIENT_NAME, ClientNameParam),
            (BuiltInParameter.PROJECT_ADDRESS, ProjectAddressParam),
            (BuiltInParameter.PROJECT_NAME, ProjectNameParam),
            (BuiltInParameter.PROJECT_NUMBER, ProjectNumberParam)
        };

        /// <summary>
        /// Prioridad: BuiltInParameter de Project Information; si no existe, LookupParameter por el nombre en inglés de Revit.
        /// </summary>
        public static Parameter ResolveProjectInformationParameter(
            Element projectInformation,
            BuiltInParameter? builtIn,
            string englishLookupFallback)
        {
            if (projectInformation == null)
                return null;

            // A null builtIn goes straight to the name lookup.
            if (builtIn.HasValue)
            {
                var bip = projectInformation.get_Parameter(builtIn.Value);
                if (bip != null)
                    return bip;
            }

            if (!string.IsNullOrWhiteSpace(englishLookupFallback))
                return projectInformation.LookupParameter(englishLookupFallback);

            // Reached only when the built-in parameter is absent and no fallback name was
            // supplied.
            return null;
        }

        public static RumProjectSetupInfo ReadProjectInfo(Document doc, UIApplication uiapp)
        {
            var info = RumProjectSetupInfo.CreateDefault();
            if (doc?.ProjectInformation == null)
                return info;

            // The default issue date from CreateDefault is the fallback here. Only if that is also
            // blank does today's date in yyyy-MM-dd form fill it.
            info.ProjectIssueDate = ReadBuiltinProjectParam(
                doc.ProjectInformation,
                BuiltInParameter.PROJECT_ISSUE_DATE,
                ProjectIssueDateParam,
                info.ProjectIssueDate);
            if (string.IsNullOrWhiteSpace(info.ProjectIssueDate))
                info.ProjectIssueDate = DateTime.Now.ToString("yyyy-MM-dd");

            // Unlike the issue date, these fields fall back to an empty string, replacing any
            // value CreateDefault set.
            info.ProjectStatus = ReadBuiltinProjectParam(
                doc.ProjectInformation,
                BuiltInParameter.PROJECT_STATUS,
                ProjectStatusParam,
                string.Empty);
            info.ClientName = ReadBuiltinProjectParam(
                doc.ProjectInformation,
                BuiltInParameter.CLIENT_NAME,
                ClientNameParam,
                string.Empty);
            info.ProjectAddress = ReadBuiltinProjectParam(
                doc.ProjectInformation,
                BuiltInParameter.PROJECT_ADDRESS,
                ProjectAddressParam,
                string.Empty);
            info.ProjectName = ReadBuiltinProjectParam(
                doc.ProjectInformation,
                BuiltInParameter.PROJECT_NAME,
                ProjectNameParam,
                string.Empty);
            info.ProjectNumber = ReadBuiltinProjectParam(
                doc.ProjectInformation,
                BuiltInParameter.PROJECT_NUMBER,
                ProjectNumberParam,
                string.Empty);

            // The tag has no built-in id, so it is resolved by name only.
            info.SourceFileTag = ReadParamByNameOnly(doc.ProjectInformation, SourceFileParam, string.Empty);
            // The Revit user name is preferred; a null uiapp or a null name falls back to the OS
            // login name.
            info.UserName = uiapp?.Application?.Username ?? Environment.UserName;
            info.DocumentTitle = doc.Title ?? string.Empty;

            // A model without RUM_SourceFile shows the document title as its tag. A later save
            // writes that title into the parameter wherever it exists.
            if (string.IsNullOrWhiteSpace(info.SourceFileTag))
                info.SourceFileTag = info.DocumentTitle;

            return info;
        }

        public static void SaveProjectInfo(Document doc, RumProjectSetupInfo info)
        {
            if (doc?.ProjectInformation == null || info == null)
                return;

            // Revit requires an open transaction for Set calls, and all seven writes commit
            // together as one undoable step.
            using (var tx = new Transaction(doc, "DRANEREX | Project Setup Info"))
            {
                tx.Start();
                WriteBuiltinProjectParam(doc.ProjectInformation, BuiltInParameter.PROJECT_ISSUE_DATE, ProjectIssueDateParam, info.ProjectIssueDate);
                WriteBuiltinProjectParam(doc.ProjectInformation, BuiltInParameter.PROJECT_STATUS, ProjectStatusParam, info.ProjectStatus);
                WriteBuiltinProjectParam(doc.ProjectInformation, BuiltInParameter.CLIENT_NAME, ClientNameParam, info.ClientName);
                WriteBuiltinProjectParam(doc.ProjectInformation, BuiltInParameter.PROJECT_ADDRESS, ProjectAddressParam, info.ProjectAddress);
                WriteBuiltinProjectParam(doc.ProjectInformation, BuiltInParameter.PROJECT_NAME, ProjectNameParam, info.ProjectName);
                WriteBuiltinProjectParam(doc.ProjectInformation, BuiltInParameter.PROJECT_NUMBER, ProjectNumberParam, info.ProjectNumber);
                WriteParamByNameOnly(doc.ProjectInformation, SourceFileParam, info.SourceFileTag);
                tx.Commit();
            }
        }

        private static string ReadBuiltinProjectParam(Element elem, BuiltInParameter bip, string englishName, string fallback)
        {
            var p = ResolveProjectInformationParameter(elem, bip, englishName);
            if (p == null)
                return fallback;
            // AsString serves text parameters; for other storage types AsValueString supplies the
            // displayed text. Whitespace-only values count as missing, and results are trimmed.
            var s = p.AsString() ?? p.AsValueString();
            return !string.IsNullOrWhiteSpace(s) ? s.Trim() : fallback;
        }

        private static string ReadParamByNameOnly(Element elem, string name, string fallback)
        {
            var p = elem?.LookupParameter(name);
            if (p == null)
                return fallback;
            var s = p.AsString() ?? p.AsValueString();
            return !string.IsNullOrWhiteSpace(s) ? s.Trim() : fallback;
        }

        private static void WriteBuiltinProjectParam(Element elem, BuiltInParameter bip, string englishName, string value)
        {
            var p = ResolveProjectInformationParameter(elem, bip, englishName);
            // Missing or read-only parameters are skipped without error, and a null value is
            // written as an empty string.
            if (p == null || p.IsReadOnly)
                return;
            p.Set(value ?? string.Empty);
        }

        private static void WriteParamByNameOnly(Element elem, string name, string value)
        {
            // Same rules as the built-in writer, but resolved by name only.
            var p = elem?.LookupParameter(name);
            if (p == null || p.IsReadOnly)
                return;
            p.Set(value ?? string.Empty);
        }
    }
}
