/*
 * Shows one modal message window in three modes: an OK-only notice, a yes/no question, and a
 * three-way choice for a user who is already signed in. Each mode fills the title and body text
 * and makes exactly one of three button panels visible. Each static Show method builds a fresh
 * dialog, sets its owner and blocks in ShowDialog, then turns the outcome into its return value.
 * Button handlers set DialogResult, which ends the modal loop. The session-choice handlers also
 * record the chosen action in a field that ShowActiveSessionChoice reads after ShowDialog returns.
 */
using System.Windows;
using Autodesk.Revit.UI;

namespace BeldeVel.UI
{
    /// <summary>
    /// Result of the active-session dialog; Cancel is also what the caller gets if the window
    /// closes without one of its buttons being pressed.
    /// </summary>
    public enum RumActiveSessionChoice
    {
        Cancel,
        Revalidate,
        LogOut
    }

    public partial class RumMessageDialog : Window
    {
        /// <summary>
        /// Written by the session buttons and read by ShowActiveSessionChoice once the modal loop
        /// ends; it has meaning only in that mode.
        /// </summary>
        private RumActiveSessionChoice _activeSessionChoice;

        public RumMessageDialog()
        {
            // Runs before InitializeComponent, so whatever it sets up is in place before the XAML
            // content is loaded.
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
        }

        /// <summary>Diálogo modal para cuando el usuario ya tiene una sesión activa y pulsa Log In.</summary>
        public static RumActiveSessionChoice ShowActiveSessionChoice(
            UIApplication uiapp,
            string title,
            string body)
        {
            var dlg = new RumMessageDialog();
            var t = string.IsNullOrWhiteSpace(title) ? "RÜM · Login" : title;
            dlg.TitleText.Text = t;
            dlg.Title = t;
            dlg.BodyText.Text = body ?? string.Empty;
            // All three panels are visible in the XAML, so each mode must collapse the two it does
            // not use.
            dlg.OkPanel.Visibility = Visibility.Collapsed;
            dlg.YesNoPanel.Visibility = Visibility.Collapsed;
            dlg.SessionChoicePanel.Visibility = Visibility.Visible;
            // Preset so that any close that bypasses the three buttons still reports Cancel.
            dlg._activeSessionChoice = RumActiveSessionChoice.Cancel;
            RevitWindowHelper.SetOwner(dlg, uiapp);
            dlg.ShowDialog();
            // The field, not DialogResult, carries the answer, because Revalidate and LogOut both
            // set DialogResult to true.
            return dlg._activeSessionChoice;
        }

        /// <summary>Diálogo sí/no modal, alineado con el resto de ventanas RÜM (evita TaskDialog nativo).</summary>
        public static bool ShowYesNo(Window owner, string title, string body)
        {
            // A blank title leaves the header text empty, while the window Title falls back to
            // "RÜM".
            var dlg = new RumMessageDialog
            {
                TitleText = { Text = title ?? string.Empty },
                Title = string.IsNullOrWhiteSpace(title) ? "RÜM" : title,
                BodyText = { Text = body ?? string.Empty }
            };
            dlg.OkPanel.Visibility = Visibility.Collapsed;
            dlg.YesNoPanel.Visibility = Visibility.Visible;
            dlg.SessionChoicePanel.Visibility = Visibility.Collapsed;
            dlg.Owner = owner;
            // ShowDialog returns null if the window closes without a button setting DialogResult;
            // comparing with true maps that case to false, the same as No.
            return dlg.ShowDialog() == true;
        }

        /// <summary>Sí/No con textos personalizados en Add-ins modales de Revit (owner = ventana principal).</summary>
        public static bool ShowYesNo(UIApplication uiapp, string title, string body, string yesText, string noText)
        {
            var dlg = new RumMessageDialog
            {
                TitleText = { Text = title ?? string.Empty },
                Title = string.IsNullOrWhiteSpace(title) ? "RÜM" : title,
                BodyText = { Text = body ?? string.Empty }
            };
            dlg.OkPanel.Visibility = Visibility.Collapsed;
            dlg.YesNoPanel.Visibility = Visibility.Visible;
            dlg.SessionChoicePanel.Visibility = Visibility.Collapsed;
            // Blank or null labels keep the Spanish defaults; for example, a yesText of "" shows
            // "Sí".
            dlg.AcceptButton.Content = string.IsNullOrWhiteSpace(yesText) ? "Sí" : yesText;
            dlg.CancelButton.Content = string.IsNullOrWhiteSpace(noText) ? "No" : noText;
            RevitWindowHelper.SetOwner(dlg, uiapp);
            return dlg.ShowDialog() == true;
        }

        public static void ShowInfo(UIApplication uiapp, string title, string body, string okText)
        {
            var dlg = new RumMessageDialog
            {
                TitleText = { Text = title ?? string.Empty },
                Title = string.IsNullOrWhiteSpace(title) ? "RÜM" : title,
                BodyText = { Text = body ?? string.Empty }
            };
            dlg.OkPanel.Visibility = Visibility.Visible;
            dlg.YesNoPanel.Visibility = Visibility.Collapsed;
            dlg.SessionChoicePanel.Visibility = Visibility.Collapsed;
            dlg.OkButton.Content = string.IsNullOrWhiteSpace(okText) ? "Aceptar" : okText;
            RevitWindowHelper.SetOwner(dlg, uiapp);
            // The result is ignored; the call only blocks until the window closes.
            dlg.ShowDialog();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The XAML sets WindowStyle to None, so there is no system title bar and this panel is
            // what drags the window. DragMove throws if the left button is not down, hence the
            // check and the catch.
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            try { DragMove(); } catch { /* ignore */ }
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnNoClick(object sender, RoutedEventArgs e)
        {
            // False closes the dialog and makes ShowYesNo return false.
            DialogResult = false;
            Close();
        }

        private void OnSessionRevalidateClick(object sender, RoutedEventArgs e)
        {
            _activeSessionChoice = RumActiveSessionChoice.Revalidate;
            // DialogResult is set only to end the modal loop; ShowActiveSessionChoice ignores it
            // and reads the field.
            DialogResult = true;
            Close();
        }

        private void OnSessionLogoutClick(object sender, RoutedEventArgs e)
        {
            _activeSessionChoice = RumActiveSessionChoice.LogOut;
            DialogResult = true;
            Close();
        }

        private void OnSessionCancelClick(object sender, RoutedEventArgs e)
        {
            _activeSessionChoice = RumActiveSessionChoice.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
