/*
 * Defines a static Attach entry point that receives the running UI application.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json.Linq;
using BeldeVel.UI;

namespace BeldeVel.Services
{
    public static class RumTimeTrackerNudgeService
    {
        public static void Attach(UIApplication uiapp)
        {
        }
    }
}
