/*
 * Backs a three-tab WPF window for revision clouds, for revisions with Excel export, and for a
 * portal tab, with one shared close button. The constructor prepares the window before its XAML
 * loads and then attaches it to the Revit session passed in. SelectionChanged is a bubbling routed
 * event, so the tab handler also receives selection changes raised by the DataGrids inside the
 * tabs.
 */
#nullable disable
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;

namespace BeldeVel
{
    public partial class UI_RevisionCloudsManagerWindow : Window
    {
        public UI_RevisionCloudsManagerWindow(UIApplication uiapp)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, uiapp);
        }

        // ───── Pestaña Nubes ────────────────────────────────────────

        private void MainTabs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { }

        private void Refresh_Click(object sender, RoutedEventArgs e) { }
        private void SelectAll_Click(object sender, RoutedEventArgs e) { }
        private void SelectNone_Click(object sender, RoutedEventArgs e) { }
        private void GoToView_Click(object sender, RoutedEventArgs e) { }
        private void Delete_Click(object sender, RoutedEventArgs e) { }

        // ───── Pestaña Revisiones ───────────────────────────────────

        private void RefreshRevisions_Click(object sender, RoutedEventArgs e) { }
        private void ExportRevisionsExcel_Click(object sender, RoutedEventArgs e) { }

        // ───── Pestaña RÜM ──────────────────────────────────────────

        private void OpenBeldeVel_Click(object sender, RoutedEventArgs e) { }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
