/*
 * Ribbon CAD cleanup: opens the CAD imports and detail patterns cleanup window over Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdCadBloatCleanup : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new UI_CadBloatCleanupWindow(commandData.Application).ShowDialog();
            return Result.Succeeded;
        }
    }
}
