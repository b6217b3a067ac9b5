/*
 * Backs a two-tab WPF window for reviewing the imported CAD files and detail patterns in a Revit
 * model, with one close button shared by both tabs. The constructor prepares the window, loads the
 * XAML that wires every button and the CAD-candidate checkbox to the handlers below, and then
 * attaches the window to the Revit session passed in.
 */
#nullable disable
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;

namespace BeldeVel
{
    public partial class UI_CadBloatCleanupWindow : Window
    {
        public UI_CadBloatCleanupWindow(UIApplication uiapp)
        {
            // This runs before InitializeComponent, so whatever the helper sets up is already in
            // place when the XAML markup loads.
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            _uiapp = uiapp;
            RevitWindowHelper.SetOwner(this, uiapp);
            LoadImports();
            LoadPatterns();
        }

        private readonly UIApplication _uiapp;
        private List<DocumentCleanupService.ImportRow> _imports = new List<DocumentCleanupService.ImportRow>();
        private List<DocumentCleanupService.PatternRow> _patterns = new List<DocumentCleanupService.PatternRow>();

        private Document Doc => _uiapp?.ActiveUIDocument?.Document;

        // ───── Imports ─────────────────────────────────────────────

        private void LoadImports()
        {
            _imports = Doc == null ? new List<DocumentCleanupService.ImportRow>() : DocumentCleanupService.GetImports(Doc);
            ImportsGrid.ItemsSource = _imports;
        }

        private void SetAllImports(bool selected)
        {
            _imports.ForEach(r => r.Selected = selected);
            ImportsGrid.Items.Refresh();
        }

        private void RefreshImports_Click(object sender, RoutedEventArgs e) => LoadImports();
        private void SelectAllImports_Click(object sender, RoutedEventArgs e) => SetAllImports(true);
        private void SelectNoneImports_Click(object sender, RoutedEventArgs e) => SetAllImports(false);

        private void GoToImportView_Click(object sender, RoutedEventArgs e)
        {
            if (ImportsGrid.SelectedItem is DocumentCleanupService.ImportRow row)
                DocumentCleanupService.GoToElement(_uiapp, row.ViewId, row.Id);
        }

        private void DeleteImports_Click(object sender, RoutedEventArgs e)
        {
            if (ConfirmDelete(this, Doc, _imports.Where(r => r.Selected).Select(r => r.Id).ToList(), "importación(es) CAD", "RÜM | Eliminar importaciones CAD"))
                LoadImports();
        }

        /// <summary>Asks, then deletes the ids in one transaction; false when nothing was asked or the user said no.</summary>
        internal static bool ConfirmDelete(Window owner, Document doc, List<ElementId> ids, string what, string transactionName)
        {
            if (doc == null || ids.Count == 0)
                return false;
            if (MessageBox.Show(owner, $"¿Eliminar {ids.Count} {what}?", owner.Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            DocumentCleanupService.DeleteElements(doc, ids, transactionName);
            return true;
        }

        // ───── Detail Patterns ──────────────────────────────────────

        private void LoadPatterns()
        {
            _patterns = Doc == null ? new List<DocumentCleanupService.PatternRow>() : DocumentCleanupService.GetDetailPatterns(Doc);
            ShowPatterns();
        }

        private void ShowPatterns()
        {
            PatternsGrid.ItemsSource = ChkOnlyCadCandidates.IsChecked == true ? _patterns.Where(p => p.CadCandidate).ToList() : _patterns;
        }

        /// <summary>Only the rows the grid shows: with "Solo candidatos CAD" ticked, hidden patterns keep their choice.</summary>
        private void SetPatterns(Func<DocumentCleanupService.PatternRow, bool> selected)
        {
            foreach (DocumentCleanupService.PatternRow r in PatternsGrid.ItemsSource)
                r.Selected = selected(r);
            PatternsGrid.Items.Refresh();
        }

        private void RefreshPatterns_Click(object sender, RoutedEventArgs e) => LoadPatterns();
        private void SelectCadCandidates_Click(object sender, RoutedEventArgs e) => SetPatterns(r => r.CadCandidate);
        private void SelectAllPatterns_Click(object sender, RoutedEventArgs e) => SetPatterns(_ => true);
        private void SelectNonePatterns_Click(object sender, RoutedEventArgs e) => SetPatterns(_ => false);

        private void DeletePatterns_Click(object sender, RoutedEventArgs e)
        {
            if (ConfirmDelete(this, Doc, _patterns.Where(r => r.Selected).Select(r => r.Id).ToList(), "patrón(es) de detalle", "RÜM | Eliminar patrones de detalle"))
                LoadPatterns();
        }

        private void CadFilter_Changed(object sender, RoutedEventArgs e) => ShowPatterns();

        /// <summary>
        /// This is bound to the Cerrar button, which is docked below the tab control.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
