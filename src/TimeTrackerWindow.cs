/*
 * Shows a window whose only action closes it; the UIApplication constructor chains to the
 * parameterless one, then makes Revit its owner.
 */
using System.Windows;
using Autodesk.Revit.UI;

namespace BeldeVel
{
    public partial class TimeTrackerWindow : Window
    {
        public TimeTrackerWindow()
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
        }

        public TimeTrackerWindow(UIApplication uiapp) : this()
        {
            RevitWindowHelper.SetOwner(this, uiapp);
        }

        private void OnCloseClick(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
