/*
 * Ribbon Open RÜM model: after the access gate, opens the current project's 3D model coordination
 * page on the portal in the default browser.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdOpenRumModel : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return CmdOpenRumCde.OpenProjectPage(commandData.Application, "RÜM Model", RumEndpoints.BimIssuesManagementUrlForProject);
        }
    }
}
