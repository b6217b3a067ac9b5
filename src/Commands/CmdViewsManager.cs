/*
 * Ribbon Views Manager: opens the views manager window on the active document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdViewsManager : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiapp = commandData.Application;
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return Result.Failed;
            }

            new UI_ViewsManagerWindow(uiapp, doc).ShowDialog();
            return Result.Succeeded;
        }
    }
}
