/*
 * Tells Revit whether a ribbon command that needs a project model can run: only when an active
 * document exists and it is not a family document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel
{
    /// <summary>
    /// Atenúa comandos que en Revit asumen un documento de proyecto general,
    /// cuando el documento activo es una familia o no hay modelo activo.
    /// </summary>
    public class RumGeneralProjectBimCommandAvailability : IExternalCommandAvailability
    {
        /// <summary>
        /// Revit calls this often to refresh button states. Any exception reports the command as
        /// unavailable instead of propagating.
        /// </summary>
        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            try
            {
                // The null-conditional chain covers a null application, no active UI document and
                // no document alike.
                var doc = applicationData?.ActiveUIDocument?.Document;
                if (doc == null)
                {
                    return false;
                }

                if (doc.IsFamilyDocument)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
