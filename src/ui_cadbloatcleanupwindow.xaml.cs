/*
 * Backs a two-tab WPF window for reviewing the imported CAD files and detail patterns in a Revit
 * model, with one close button shared by both tabs. The constructor prepares the window, loads the
 * XAML that wires every button and the CAD-candidate checkbox to the handlers below, and then
 * attaches the window to the Revit session passed in.
 */
#nullable disable
using System.Windows;
using System.Windows.Controls;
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
            RevitWindowHelper.SetOwner(this, uiapp);
        }

        // ───── Imports ─────────────────────────────────────────────

        private void RefreshImports_Click(object sender, RoutedEventArgs e) { }
        private void SelectAllImports_Click(object sender, RoutedEventArgs e) { }
        private void SelectNoneImports_Click(object sender, RoutedEventArgs e) { }
        private void GoToImportView_Click(object sender, RoutedEventArgs e) { }
        private void DeleteImports_Click(object sender, RoutedEventArgs e) { }

        // ───── Detail Patterns ──────────────────────────────────────

        private void RefreshPatterns_Click(object sender, RoutedEventArgs e) { }
        private void SelectCadCandidates_Click(object sender, RoutedEventArgs e) { }
        private void SelectAllPatterns_Click(object sender, RoutedEventArgs e) { }
        private void SelectNonePatterns_Click(object sender, RoutedEventArgs e) { }
        private void DeletePatterns_Click(object sender, RoutedEventArgs e) { }
        private void CadFilter_Changed(object sender, RoutedEventArgs e) { }

        /// <summary>
        /// This is bound to the Cerrar button, which is docked below the tab control.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
