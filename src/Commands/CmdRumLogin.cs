/*
 * Ribbon Log In. A user who is already signed in first chooses between revalidating, logging out
 * (session and stored credentials cleared) or cancelling; otherwise the access gate opens the login
 * window, which signs in, validates the session and picks the project.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;
using BeldeVel.UI;

namespace BeldeVel.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdRumLogin : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            WpfBootstrap.EnsureApplication();
            UIApplication uiapp = commandData.Application;
            if (RumSessionContext.HasValidatedSession)
            {
                var user = RumSessionContext.CurrentUser;
                var project = RumSessionContext.CurrentProject;
                var body = "Sesión activa: " + user.DisplayName +
                           (project != null ? "\nProyecto: " + project.ProjectName : string.Empty);
                var choice = RumMessageDialog.ShowActiveSessionChoice(uiapp, "RÜM · Login", body);
                if (choice == RumActiveSessionChoice.Cancel)
                {
                    return Result.Cancelled;
                }

                if (choice == RumActiveSessionChoice.LogOut)
                {
                    RumAccessGate.ClearSessionCache();
                    var store = new RumAuthStore();
                    store.DeleteToken();
                    store.DeleteSessionCookieHeader();
                    return Result.Succeeded;
                }
            }

            return RumAccessGate.EnsureAuthenticated(uiapp, "RÜM", forceRevalidation: true)
                ? Result.Succeeded
                : Result.Cancelled;
        }
    }
}
