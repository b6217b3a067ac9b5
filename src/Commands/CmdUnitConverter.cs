/*
 * Ribbon Unit Converter: opens the unit converter window over Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdUnitConverter : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var win = new UI_UnitConverterWindow();
            RevitWindowHelper.SetOwner(win, commandData.Application);
            win.ShowDialog();
            return Result.Succeeded;
        }
    }
}
