/*
 * Borderless status window that shows a progress message over Revit. UpdateMessage may be called
 * from any thread; it replaces the text and then brings the window to the front.
 */
using System;
using System.Windows;
using Autodesk.Revit.UI;

namespace BeldeVel.UI
{
    public partial class ImportParametersWindow : Window
    {
        public ImportParametersWindow(UIApplication uiapp, string message = null)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, uiapp);
            if (!string.IsNullOrWhiteSpace(message)) StatusText.Text = message;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left) return;
            // DragMove throws if the left button is no longer down when it runs. The exception is
            // ignored, so a quick click simply does nothing.
            try { DragMove(); } catch { }
        }

        public void UpdateMessage(string message)
        {
            // A call from a non-UI thread is marshalled synchronously to the window's dispatcher.
            // A null message becomes empty text.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => { StatusText.Text = message ?? ""; RevitWindowHelper.BringToFront(this); }));
                return;
            }
            StatusText.Text = message ?? "";
            RevitWindowHelper.BringToFront(this);
        }
    }
}
