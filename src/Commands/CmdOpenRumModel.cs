/*
 * Ribbon Open RÜM model: after the access gate, opens the current project's 3D model coordination
 * page on the portal in the default browser.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdOpenRumModel : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            WpfBootstrap.EnsureApplication();
            if (!RumAccessGate.EnsureAuthenticated(commandData.Application, "RÜM Model"))
            {
                return Result.Cancelled;
            }

            var url = RumEndpoints.BimIssuesManagementUrlForProject(RumSessionContext.CurrentProject?.ProjectId);
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return Result.Succeeded;
        }
    }
}
