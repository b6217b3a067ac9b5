/*
 * Ribbon Time Tracker: opens the time tracker window over Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdTimeTracker : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new TimeTrackerWindow(commandData.Application).ShowDialog();
            return Result.Succeeded;
        }
    }
}
