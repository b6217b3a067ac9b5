/*
 * Pairs a display name with a title block symbol's element id.
 */
using Autodesk.Revit.DB;

namespace RUM.Models
{
    public class TitleBlockOption
    {
        public string Name { get; set; }
        public ElementId SymbolId { get; set; } = ElementId.InvalidElementId;
    }
}
