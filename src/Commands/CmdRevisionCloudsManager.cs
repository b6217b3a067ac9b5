/*
 * Ribbon Revision clouds: opens the revision clouds manager window over Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdRevisionCloudsManager : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new UI_RevisionCloudsManagerWindow(commandData.Application).ShowDialog();
            return Result.Succeeded;
        }
    }
}
