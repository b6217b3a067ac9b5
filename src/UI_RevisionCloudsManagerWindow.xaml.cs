/*
 * Backs a three-tab WPF window for revision clouds, for revisions with Excel export, and for a
 * portal tab, with one shared close button. The constructor prepares the window before its XAML
 * loads and then attaches it to the Revit session passed in. SelectionChanged is a bubbling routed
 * event, so the tab handler also receives selection changes raised by the DataGrids inside the
 * tabs.
 */
#nullable disable
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;
using Microsoft.Win32;

namespace BeldeVel
{
    public partial class UI_RevisionCloudsManagerWindow : Window
    {
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Holds the rows bound to CloudsGrid; SetAllClouds and Delete_Click read the Selected
        /// flags from this same list, and LoadClouds replaces it wholesale.
        /// </summary>
        private List<DocumentCleanupService.CloudRow> _clouds = new List<DocumentCleanupService.CloudRow>();
        /// <summary>
        /// Filled only by LoadRevisions, which runs when the Revisions tab is selected or
        /// refreshed, so the Excel export writes the rows as last loaded.
        /// </summary>
        private List<DocumentCleanupService.RevisionRow> _revisions = new List<DocumentCleanupService.RevisionRow>();

        public UI_RevisionCloudsManagerWindow(UIApplication uiapp)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            _uiapp = uiapp;
            RevitWindowHelper.SetOwner(this, uiapp);
            // Only the clouds load here; revisions and the session details are filled when their
            // tab is first selected.
            LoadClouds();
        }

        /// <summary>
        /// This is null when there is no UI application or no active document, and each loader then
        /// binds an empty list instead of querying.
        /// </summary>
        private Document Doc => _uiapp?.ActiveUIDocument?.Document;

        // ───── Pestaña Nubes ────────────────────────────────────────

        private void MainTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes of the grids bubble up here too; only a tab change counts.
            if (e.Source != MainTabs)
                return;
            // Revisions reload on every switch to their tab, so changes made in the model
            // meanwhile show up; switching back to the clouds tab does nothing, and that grid
            // keeps its last rows.
            if (MainTabs.SelectedItem == TabRevisions)
                LoadRevisions();
            else if (MainTabs.SelectedItem == TabRum)
                ShowRumSession();
        }

        private void LoadClouds()
        {
            _clouds = Doc == null ? new List<DocumentCleanupService.CloudRow>() : DocumentCleanupService.GetClouds(Doc);
            CloudsGrid.ItemsSource = _clouds;
        }

        private void SetAllClouds(bool selected)
        {
            _clouds.ForEach(r => r.Selected = selected);
            // The rows are changed in place, so the grid is redrawn to show the new checkbox
            // states.
            CloudsGrid.Items.Refresh();
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => LoadClouds();
        private void SelectAll_Click(object sender, RoutedEventArgs e) => SetAllClouds(true);
        private void SelectNone_Click(object sender, RoutedEventArgs e) => SetAllClouds(false);

        private void GoToView_Click(object sender, RoutedEventArgs e)
        {
            if (CloudsGrid.SelectedItem is DocumentCleanupService.CloudRow row)
                DocumentCleanupService.GoToElement(_uiapp, row.ViewId, row.Id);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // With 3 of 10 rows ticked and Yes chosen, this asks about "3 nube(s) de revisión",
            // deletes them and rebinds; no document, no ticked rows or a No answer returns false
            // and the grid stays as it is.
            if (UI_CadBloatCleanupWindow.ConfirmDelete(this, Doc, _clouds.Where(r => r.Selected).Select(r => r.Id).ToList(), "nube(s) de revisión", "RÜM | Eliminar nubes de revisión"))
                LoadClouds();
        }

        // ───── Pestaña Revisiones ───────────────────────────────────

        private void LoadRevisions()
        {
            _revisions = Doc == null ? new List<DocumentCleanupService.RevisionRow>() : DocumentCleanupService.GetRevisions(Doc);
            RevisionsGrid.ItemsSource = _revisions;
        }

        private void RefreshRevisions_Click(object sender, RoutedEventArgs e) => LoadRevisions();

        private void ExportRevisionsExcel_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Title = "Exportar revisiones a Excel", Filter = "Excel (*.xlsx)|*.xlsx", FileName = "Revisiones.xlsx", DefaultExt = ".xlsx" };
            // Cancelling or closing the dialog gives false, so nothing is written.
            if (dlg.ShowDialog(this) != true)
                return;
            // Errors from the export are shown in an error box, so they do not escape the click
            // handler.
            try
            {
                DocumentCleanupService.ExportRevisionsToXlsx(_revisions, dlg.FileName);
                MessageBox.Show("Exportado: " + dlg.FileName, Title);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ───── Pestaña RÜM ──────────────────────────────────────────

        private void ShowRumSession()
        {
            // The user and the project are checked separately, so a session without a selected
            // project still shows the user's name.
            var user = RumSessionContext.CurrentUser;
            var project = RumSessionContext.CurrentProject;
            TxtRumSessionTitle.Text = user == null ? "Sin sesión RÜM" : "Sesión: " + user.DisplayName;
            TxtRumSessionDetail.Text = project == null
                ? "Sin proyecto seleccionado."
                : $"Proyecto: {project.ProjectCode} — {project.ProjectName}";
        }

        private void OpenBeldeVel_Click(object sender, RoutedEventArgs e)
        {
            // With no current project a null id is passed on as it is.
            var url = RumEndpoints.BimOfficeUrlForProject(RumSessionContext.CurrentProject?.ProjectId);
            // UseShellExecute hands the address to the shell's default handler instead of starting
            // it as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
