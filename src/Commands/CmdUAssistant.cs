/*
 * Ribbon Ü Assistant: opens the assistant window over Revit.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdUAssistant : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            new RumAssistantWindow(commandData.Application).ShowDialog();
            return Result.Succeeded;
        }
    }
}
