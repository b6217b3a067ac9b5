/*
 * Code-behind for a panel that transfers parameter values from one source element to one or more
 * targets. The constructor loads the XAML layout, whose mode radio buttons, source and target
 * buttons, select-all and select-none buttons, parameter grid and transfer button are each wired
 * to a handler declared here.
 */
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace BeldeVel.UI
{
    public partial class TransferParametersView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// InitializeComponent has to run first, because it builds the named controls and attaches
        /// these handlers to them.
        /// </summary>
        public TransferParametersView() { InitializeComponent(); }

        private void DestMode_Changed(object sender, RoutedEventArgs e)
        {
        }

        private void BtnSetSource_Click(object sender, RoutedEventArgs e) { }
        private void BtnAddTargets_Click(object sender, RoutedEventArgs e) { }
        private void BtnClearTargets_Click(object sender, RoutedEventArgs e) { }
        private void BtnSelectAll_Click(object sender, RoutedEventArgs e) { }
        private void BtnSelectNone_Click(object sender, RoutedEventArgs e) { }

        private void GridTransferParams_PreviewMouseUp(object sender, MouseButtonEventArgs e) { }

        private void BtnTransfer_Click(object sender, RoutedEventArgs e) { }
    }
}
