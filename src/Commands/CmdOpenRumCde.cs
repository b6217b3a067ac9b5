/*
 * Ribbon Open CDE: after the access gate, opens the current project's page on the portal in the
 * default browser.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdOpenRumCde : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return OpenProjectPage(commandData.Application, "RÜM CDE", RumEndpoints.BimOfficeUrlForProject);
        }

        /// <summary>After the access gate, opens the page that urlForProject gives for the session's project.</summary>
        internal static Result OpenProjectPage(UIApplication uiapp, string featureName, Func<string, string> urlForProject)
        {
            WpfBootstrap.EnsureApplication();
            if (!RumAccessGate.EnsureAuthenticated(uiapp, featureName))
            {
                return Result.Cancelled;
            }

            var url = urlForProject(RumSessionContext.CurrentProject?.ProjectId);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return Result.Succeeded;
        }
    }
}
