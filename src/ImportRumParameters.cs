/*
 * Ribbon command that syncs the platform's parameter catalog into the active model while a small
 * progress window shows messages. It checks sign-in, requires an open document and asks for
 * confirmation. It then runs EnsureRumParametersImported and, only if that succeeds,
 * EnsureRumIssueStatusBinding, passing each progress message to the window and pumping its
 * dispatcher so the text repaints. Any exception closes the window and returns the full exception
 * text as the failure message.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;
using BeldeVel.UI;
using System;
using System.Windows.Threading;

namespace BeldeVel
{
    /// <summary>
    /// Manual mode means Revit opens no transaction for this command, so any model change made by
    /// the workflow calls must open its own.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class ImportRumParameters : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Declared before the try so the catch block can close a window that is already open.
            ImportParametersWindow win = null; // 🪟 Declarada fuera para el catch

            try
            {
                WpfBootstrap.EnsureApplication();
                UIApplication uiapp = commandData.Application;
                // A refused sign-in returns Cancelled, not Failed, so Revit shows no error text.
                if (!RumAccessGate.EnsureAuthenticated(uiapp, "Import data from RUM", forceRevalidation: false))
                {
                    return Result.Cancelled;
                }
                // Checked before the confirmation so the user is never asked about a model that
                // isn't there.
                if (uiapp.ActiveUIDocument == null || uiapp.ActiveUIDocument.Document == null)
                {
                    message = "No hay un documento activo. Abre un proyecto antes de sincronizar parámetros.";
                    return Result.Failed;
                }
                var confirm = "Se sincronizarán parámetros desde RÜM al modelo activo.\n\n" +
                              "Recomendación: valida primero el proyecto activo para evitar sobreescrituras no deseadas.";
                if (!RumMessageDialog.ShowYesNo(uiapp, "RÜM | Importar parámetros", confirm, "Continuar", "Cancelar"))
                {
                    return Result.Cancelled;
                }

                // 🪟 Inicializamos la ventana
                win = new ImportParametersWindow(uiapp, "Sincronizando RÜM 2025...");
                // Show is non-modal and returns at once; the work below runs on the same thread,
                // so the window repaints only when DoEvents pumps it.
                win.Show();
                DoEvents(win); // Forzamos a que aparezca antes de que la web responda

                win.UpdateMessage("Obteniendo datos del servidor…");

                // Returns only when the import has finished; the callback is the only point at
                // which the window text refreshes during the work.
                bool okParams = RumSetupWorkflow.EnsureRumParametersImported(uiapp, msg =>
                {
                    // Cada vez que el script avanza, actualizamos la ventana
                    win.UpdateMessage(msg);
                    DoEvents(win);
                });

                // The issue-status binding runs only after a successful import, and its outcome
                // does not change the result this command returns.
                if (okParams)
                {
                    win.UpdateMessage("Vinculando RUM_IssueStatus...");
                    RumSetupWorkflow.EnsureRumIssueStatusBinding(uiapp, msg =>
                    {
                        win.UpdateMessage(msg);
                        DoEvents(win);
                    });
                }

                // Failure path: the window shows the message for one second, closes, and the
                // command returns Failed with a hint pointing to the cache file.
                if (!okParams)
                {
                    win.UpdateMessage("No se pudo sincronizar los parámetros.");
                    System.Threading.Thread.Sleep(1000);
                    win.Close();
                    message = "No se pudo sincronizar el catálogo o los bindings. Revisa conexión, caché en %AppData%\\RUM\\rum_params_cache.json y vuelve a intentar.";
                    return Result.Failed;
                }

                // 🏁 ¡ÉXITO! Actualizamos ventana y cerramos
                win.UpdateMessage("¡Modelo Sincronizado!");
                System.Threading.Thread.Sleep(1000); // Le damos un segundo al usuario para que lea el éxito
                win.Close();

                string pCode = RumSessionContext.CurrentProject?.ProjectCode;
                string pName = RumSessionContext.CurrentProject?.ProjectName;
                // Worked examples: code "P01" with a null name gives "P01 - ", which trims to
                // "P01". A null code with the name "Tower" gives " - Tower", which trims to
                // "Tower". Both blank gives the fixed undefined-project text.
                string projectLabel = string.IsNullOrWhiteSpace(pCode) && string.IsNullOrWhiteSpace(pName)
                    ? "Proyecto no definido"
                    : $"{pCode} - {pName}".Trim(' ', '-');
                var successMessage = $"Sincronización completada.\n\nProyecto: {projectLabel}\n\n" +
                                     "Tip: revisa rápidamente parámetros críticos en una vista o schedule de control.";
                RumMessageDialog.ShowInfo(uiapp, "RÜM | Importar parámetros", successMessage, "Cerrar");

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Errors while closing are swallowed so the original exception is the one
                // reported.
                try { win?.Close(); } catch { }
                message = ex.ToString();
                return Result.Failed;
            }
        }

        // Método auxiliar para refrescar la UI (como DoEvents en VBA)
        private static void DoEvents(ImportParametersWindow window)
        {
            // Invoking an empty delegate at Background priority returns only after the dispatcher
            // has run its higher-priority queued work, including layout and render. That is what
            // lets UpdateMessage text appear during long synchronous work.
            if (window?.Dispatcher != null)
            {
                window.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
            }
        }
    }
}
