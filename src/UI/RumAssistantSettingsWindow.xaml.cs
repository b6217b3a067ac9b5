/*
 * Edits the assistant connection options: it loads them from the settings store into four text
 * boxes and, on save, validates them, fills defaults and writes a new options object back.
 */
using System;
using System.Windows;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel.UI
{
    public partial class RumAssistantSettingsWindow : Window
    {
        private readonly RumAssistantSettingsStore _settingsStore = new RumAssistantSettingsStore();

        public RumAssistantSettingsWindow()
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            LoadCurrentValues();
        }

        private void LoadCurrentValues()
        {
            RumApiOptions options = _settingsStore.Load();
            BaseUrlText.Text = options.BaseUrl;
            ChatPathText.Text = options.ChatPath;
            CopilotPathText.Text = options.CopilotPath;
            TimeoutText.Text = options.TimeoutSeconds.ToString();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(BaseUrlText.Text))
            {
                MessageBox.Show(this, "Base URL es obligatoria.", "Ü Assistant", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Only whole numbers above zero pass: "30" is accepted, while "0", "-5", "30.5" and an
            // empty box are rejected and keep the window open.
            if (!int.TryParse(TimeoutText.Text, out int timeout) || timeout <= 0)
            {
                MessageBox.Show(this, "Timeout inválido. Usa un número mayor que cero.", "Ü Assistant", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Blank chat or copilot paths fall back to fixed defaults and every value is trimmed;
            // the base URL is checked only for being non-blank.
            RumApiOptions options = new RumApiOptions
            {
                BaseUrl = BaseUrlText.Text.Trim(),
                ChatPath = string.IsNullOrWhiteSpace(ChatPathText.Text) ? "/AI/u_chat.php" : ChatPathText.Text.Trim(),
                CopilotPath = string.IsNullOrWhiteSpace(CopilotPathText.Text) ? "/AI/u_backend.php" : CopilotPathText.Text.Trim(),
                TimeoutSeconds = timeout
            };

            // The store is written before closing, so Cancel or a failed check never changes saved
            // settings.
            _settingsStore.Save(options);
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
