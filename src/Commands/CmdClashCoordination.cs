/*
 * Ribbon Clash Issues: opens the clash coordination (BIM issues) window over Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdClashCoordination : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new ClashCoordinationWindow(commandData.Application).ShowDialog();
            return Result.Succeeded;
        }
    }
}
