/*
 * Gates protected features behind a login: a cached flag plus the shared session context let
 * repeat calls pass without a dialog. Otherwise a modal login window decides, and failure clears
 * the session and shows a notice naming the feature.
 */
using Autodesk.Revit.UI;
using BeldeVel.UI;

namespace BeldeVel.Services;

public static class RumAccessGate
{
    private static bool _hasValidatedSession;

    public static bool EnsureAuthenticated(UIApplication? uiapp, string protectedFeatureName, bool forceRevalidation = false)
    {
        // All three must hold, so clearing the session context elsewhere forces a new login even
        // while the flag is still set.
        var alreadyHasSession = _hasValidatedSession && RumSessionContext.HasValidatedSession && RumSessionContext.HasProjectContext;
        if (!forceRevalidation && alreadyHasSession)
        {
            return true;
        }

        var loginWindow = new RumLoginWindow(uiapp);
        var result = loginWindow.ShowDialog();

        if (result == true && loginWindow.IsAuthenticated)
        {
            _hasValidatedSession = true;
            return true;
        }

        _hasValidatedSession = false;
        RumSessionContext.Clear();

        RumMessageDialog.ShowInfo(
            uiapp,
            "RÜM Login requerido",
            "Para usar " + protectedFeatureName + " debes iniciar sesión, validar tu cuenta y seleccionar un proyecto en RÜM.",
            "Cerrar");

        return false;
    }

    public static void ClearSessionCache()
    {
        _hasValidatedSession = false;
        RumSessionContext.Clear();
    }
}
