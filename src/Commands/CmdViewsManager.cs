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
            return CmdSheetsManager.OpenOnActiveDocument(commandData, ref message, (uiapp, doc) => new UI_ViewsManagerWindow(uiapp, doc));
        }
    }
}
