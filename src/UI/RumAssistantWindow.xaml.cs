/*
 * Takes the user's message, sends it as a chat or copilot request through RumAssistantService with
 * the stored assistant settings, and shows the reply or the error. Ajustes opens the settings
 * window; the next message uses what it saved.
 */
using System.Windows;
using Autodesk.Revit.UI;
using BeldeVel.Services;

namespace BeldeVel.UI
{
    public partial class RumAssistantWindow : Window
    {
        public RumAssistantWindow(UIApplication uiapp)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, uiapp);
        }

        private async void OnSendClick(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(MessageText.Text)) return;
            SendButton.IsEnabled = false;
            try
            {
                var service = new RumAssistantService(new RumApiClient(new RumAssistantSettingsStore().Load(), new RumAuthStore()));
                var reply = CopilotCheck.IsChecked == true
                    ? await service.SendCopilotAsync(MessageText.Text, CancellationToken.None)
                    : await service.SendChatAsync(MessageText.Text, null, CancellationToken.None);
                ReplyText.Text = reply.IsSuccess ? reply.Reply : reply.ErrorMessage;
            }
            catch (Exception ex)
            {
                // A base URL without a scheme or a blank one throws here.
                ReplyText.Text = ex.Message;
            }
            finally
            {
                SendButton.IsEnabled = true;
            }
        }

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            new RumAssistantSettingsWindow { Owner = this }.ShowDialog();
        }
    }
}
