/*
 * Code-behind of a user control whose markup lays out a reference picker, a parameter source list,
 * a mapping grid, a combine group with destination, separator, prefix and suffix, and a templates
 * bar. Each button and the source combo box is wired by name to a handler here, so renaming a
 * handler means changing the matching Click or SelectionChanged attribute in the markup.
 */
using Autodesk.Revit.UI;
using System.Windows;
using System.Windows.Controls;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel.UI
{
    /// <summary>
    /// Ventana de administración de mapeo/combinado de parámetros RUM.
    /// </summary>
    public partial class ParameterRemapView : System.Windows.Controls.UserControl
    {
        public ParameterRemapView()
        {
            // Builds the markup tree and assigns the named fields such as GridMapRows and
            // CmbTemplates, which are null before this call.
            InitializeComponent();
        }
        public void Attach(UIApplication uiapp, Window hostWindow)
        {
        }
        private void BtnSetReference_Click(object sender, RoutedEventArgs e) { }
        private void CmbParamListSource_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { }
        private void BtnAddMapRow_Click(object sender, RoutedEventArgs e) { }
        private void BtnRemoveMapRow_Click(object sender, RoutedEventArgs e) { }
        private void BtnApplyMaps_Click(object sender, RoutedEventArgs e) { }
        private void BtnCombineAdd_Click(object sender, RoutedEventArgs e) { }
        private void BtnCombineUp_Click(object sender, RoutedEventArgs e) { }
        private void BtnCombineDown_Click(object sender, RoutedEventArgs e) { }
        private void BtnCombineRemove_Click(object sender, RoutedEventArgs e) { }
        private void BtnApplyCombine_Click(object sender, RoutedEventArgs e) { }
        private void BtnTemplateLoad_Click(object sender, RoutedEventArgs e) { }
        private void BtnTemplateSave_Click(object sender, RoutedEventArgs e) { }
        private void BtnTemplateDelete_Click(object sender, RoutedEventArgs e) { }
        private void BtnTemplateRefresh_Click(object sender, RoutedEventArgs e) { }
    }
}
