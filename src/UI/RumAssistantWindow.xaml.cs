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
            var service = new RumAssistantService(new RumApiClient(new RumAssistantSettingsStore().Load(), new RumAuthStore()));
            SendButton.IsEnabled = false;
            var reply = CopilotCheck.IsChecked == true
                ? await service.SendCopilotAsync(MessageText.Text, CancellationToken.None)
                : await service.SendChatAsync(MessageText.Text, null, CancellationToken.None);
            SendButton.IsEnabled = true;
            ReplyText.Text = reply.IsSuccess ? reply.Reply : reply.ErrorMessage;
        }

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            new RumAssistantSettingsWindow { Owner = this }.ShowDialog();
        }
    }
}
