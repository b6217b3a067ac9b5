/*
 * Ribbon Sheets Manager: opens the sheets manager window on the active document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdSheetsManager : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return OpenOnActiveDocument(commandData, ref message, (uiapp, doc) => new UI_SheetsManagerWindow(uiapp, doc));
        }

        /// <summary>Shows the manager window that createWindow builds on the active document; fails without one.</summary>
        internal static Result OpenOnActiveDocument(ExternalCommandData commandData, ref string message, Func<UIApplication, Document, System.Windows.Window> createWindow)
        {
            var uiapp = commandData.Application;
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                message = "No hay documento activo.";
                return Result.Failed;
            }

            createWindow(uiapp, doc).ShowDialog();
            return Result.Succeeded;
        }
    }
}
