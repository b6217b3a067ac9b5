/*
 * Defines a static Attach entry point that receives the running UI application.
 */
using Autodesk.Revit.UI;

namespace BeldeVel.Services
{
    public static class RumTimeTrackerNudgeService
    {
        public static void Attach(UIApplication uiapp)
        {
        }
    }
}
