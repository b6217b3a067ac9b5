/*
 * Collects a shadow-study colour, a date and a time from a modal window and exposes them as
 * SelectedColor and SelectedDateTime once Apply succeeds. The constructor fills the colour list
 * and 48 half-hour time slots, and defaults to today and the first entries. Apply validates the
 * date and the time text; the time may be typed, because the time box is editable. On failure it
 * shows a warning and keeps the window open; otherwise it stores both values and closes with
 * DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BeldeVel.UI
{
    public partial class ShadowColourOptionsWindow : Window
    {
        /// <summary>
        /// Both are set only by a successful Apply; after Cancel they keep their defaults, so
        /// callers should check the dialog result first.
        /// </summary>
        public Autodesk.Revit.DB.Color SelectedColor { get; private set; }
        public DateTime? SelectedDateTime { get; private set; }

        public ShadowColourOptionsWindow()
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();

            DatePicker.SelectedDate = DateTime.Today;

            ColorCombo.Items.Add("Azul (estudio de sombra)");
            ColorCombo.Items.Add("Gris neutro");
            ColorCombo.Items.Add("Naranja (alerta solar)");
            ColorCombo.SelectedIndex = 0;

            PopulateTimes();
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void OnApplyClick(object sender, RoutedEventArgs e)
        {
            // A failed check returns here without touching the properties, so the user can correct
            // the input and press Apply again.
            if (!TryGetSelectedDateTime(out var dateTime, out var error))
            {
                System.Windows.MessageBox.Show(error, "Shadow Colour", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            SelectedDateTime = dateTime;
            SelectedColor = GetSelectedColor();
            DialogResult = true;
            Close();
        }

        private bool TryGetSelectedDateTime(out DateTime dateTime, out string error)
        {
            dateTime = default;
            error = null;

            if (!DatePicker.SelectedDate.HasValue)
            {
                error = "Selecciona una fecha válida.";
                return false;
            }

            var timeText = GetSelectedTimeText();
            if (string.IsNullOrWhiteSpace(timeText))
            {
                error = "Selecciona una hora válida.";
                return false;
            }

            // Tries the exact patterns first (hours and minutes, or an hour alone, so "7" is 07:00),
            // then free parsing in the current culture, then in the invariant culture; whichever
            // succeeds supplies the time.
            if (!TimeSpan.TryParseExact(timeText, new[] { @"h\:mm", "%h" }, System.Globalization.CultureInfo.InvariantCulture, out var time) &&
                !TimeSpan.TryParse(timeText, System.Globalization.CultureInfo.CurrentCulture, out time) &&
                !TimeSpan.TryParse(timeText, System.Globalization.CultureInfo.InvariantCulture, out time))
            {
                error = "La hora debe tener el formato HH:MM (24 horas).";
                return false;
            }

            var date = DatePicker.SelectedDate.Value;
            // Only Hours and Minutes are kept, so seconds or a days part in typed text are
            // dropped; for example, "07:30" on the picked day gives that day at 07:30:00.
            dateTime = new DateTime(date.Year, date.Month, date.Day, time.Hours, time.Minutes, 0);
            return true;
        }

        private Autodesk.Revit.DB.Color GetSelectedColor()
        {
            switch (ColorCombo.SelectedIndex)
            {
                case 0: return new Autodesk.Revit.DB.Color(30, 90, 200);   // Azul RÜM
                case 1: return new Autodesk.Revit.DB.Color(120, 120, 120); // Gris
                case 2: return new Autodesk.Revit.DB.Color(240, 140, 20);  // Naranja
                // Reached if no entry is selected (index -1), which gives black.
                default: return new Autodesk.Revit.DB.Color(0, 0, 0);
            }
        }

        private void PopulateTimes()
        {
            TimeCombo.Items.Clear();
            // Two entries per hour for 24 hours gives 48 items, from "00:00" to "23:30".
            for (var hour = 0; hour < 24; hour++)
            {
                for (var minutes = 0; minutes < 60; minutes += 30)
                {
                    TimeCombo.Items.Add($"{hour:00}:{minutes:00}");
                }
            }

            TimeCombo.SelectedIndex = 0;
        }

        private string GetSelectedTimeText()
        {
            // Items are added as strings, so a choice from the list normally returns here.
            if (TimeCombo.SelectedItem is string selectedText)
            {
                return selectedText.Trim();
            }

            if (TimeCombo.SelectedItem is ComboBoxItem selectedItem && selectedItem.Content != null)
            {
                return selectedItem.Content.ToString().Trim();
            }

            // Typed text that matches no item leaves SelectedItem null, so the box's raw text is
            // used and left to the parser to check.
            if (!string.IsNullOrWhiteSpace(TimeCombo.Text))
            {
                return TimeCombo.Text.Trim();
            }

            // Null makes TryGetSelectedDateTime report a missing time.
            return null;
        }
    }
}
