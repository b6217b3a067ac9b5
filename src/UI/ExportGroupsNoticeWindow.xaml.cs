/*
 * Offers to ungroup every group instance in the model before the export continues.
 */
using System;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;

namespace BeldeVel.UI
{
    public partial class ExportGroupsNoticeWindow : Window
    {
        /// <summary>
        /// Used only to reach the active document when the user chooses to ungroup.
        /// </summary>
        private readonly Autodesk.Revit.UI.UIApplication _uiapp;

        public ExportGroupsNoticeWindow(Autodesk.Revit.UI.UIApplication uiapp, int modelGroupCount, int detailGroupCount)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            _uiapp = uiapp;
            RevitWindowHelper.SetOwner(this, uiapp);
            // The two counts come from the caller and appear only in this message.
            BodyText.Text =
                $"Este modelo contiene grupos (modelo: {modelGroupCount}, detalle: {detailGroupCount}). " +
                "Los grupos pueden complicar la exportación o el consumo en el visor. ¿Quieres desagruparlos antes de continuar?";
        }

        private void OnContinueWithoutUngroup(object sender, RoutedEventArgs e)
        {
            // Both buttons report true, so the caller proceeds either way; closing by the title
            // bar instead makes ShowDialog return false.
            DialogResult = true;
            Close();
        }

        private void OnUngroupAndContinue(object sender, RoutedEventArgs e)
        {
            // The active document is read at click time, not when the window opened.
            var doc = _uiapp?.ActiveUIDocument?.Document;
            if (doc is null)
            {
                MessageBox.Show(this, "No hay documento activo.", "RÜM | Grupos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int ok = 0, fail = 0;
            // An exception returns before DialogResult is set, so the dialog stays open for
            // another choice. Individual group failures do not throw; they are reported below, and
            // the dialog still continues.
            try
            {
                ok = UngroupAllGroupInstances(doc, out fail);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "No se pudo desagrupar: " + ex.Message, "RÜM | Grupos", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (fail > 0)
            {
                MessageBox.Show(
                    this,
                    $"Se desagruparon {ok} instancia(s); {fail} no se pudieron desagrupar (revisa permisos o modelo central).",
                    "RÜM | Grupos",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Collects all non-type Group ids, both model and detail, into a list first, so the
        /// document is not changed while the collector is read. It then ungroups each one in a
        /// single transaction. An id that no longer resolves to a Group counts as failed, as does
        /// any group whose UngroupMembers throws. The transaction commits anyway, keeping the
        /// successful ungroups.
        /// </summary>
        internal static int UngroupAllGroupInstances(Document doc, out int failed)
        {
            failed = 0;
            if (doc is null) return 0;

            var ids = new FilteredElementCollector(doc)
                .OfClass(typeof(Group))
                .WhereElementIsNotElementType()
                .ToElementIds()
                .ToList();

            // Returns before opening a transaction, so a null document or a model with no groups
            // yields 0 with failed at 0.
            if (ids.Count == 0) return 0;

            int ok = 0;
            using (var tx = new Transaction(doc, "RÜM | Desagrupar"))
            {
                tx.Start();
                foreach (var id in ids)
                {
                    if (doc.GetElement(id) is not Group grp)
                    {
                        failed++;
                        continue;
                    }
                    try
                    {
                        grp.UngroupMembers();
                        ok++;
                    }
                    catch
                    {
                        failed++;
                    }
                }
                tx.Commit();
            }

            return ok;
        }
    }
}
