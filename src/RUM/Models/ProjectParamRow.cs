/*
 * Holds display text for one project or shared parameter alongside the Revit Definition it came
 * from. Only Definition is an API object; every other member is a string or a flag.
 */
using Autodesk.Revit.DB;

namespace RUM.Models
{
    // Filas del panel izquierdo: Project / Shared
    public class ProjectParamRow
    {
        public string Name { get; set; }
        public string Group { get; set; }          // nice label
        public string DataType { get; set; }       // Text / Number / etc
        public string BindingKind { get; set; }    // Instance / Type
        public bool IsShared { get; set; }
        public string Categories { get; set; }     // solo informativo

        public Definition Definition { get; set; } // para insertar
    }
}
