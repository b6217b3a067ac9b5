/*
 * Offers a sheet as a choice, keeping the sheet, its element id and a display name.
 */
using Autodesk.Revit.DB;

namespace RUM.Models
{
    public class ViewSheetOption
    {
        public ViewSheet Sheet { get; set; }
        public ElementId SheetId { get; set; } = ElementId.InvalidElementId;
        public string Name { get; set; } = string.Empty;
    }
}
