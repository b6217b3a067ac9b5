/*
 * Collects a CAD layer, a choice between walls and a mass, and a positive height in metres, which
 * the caller reads once the window closes with a true dialog result. OnConfirm checks the input
 * before closing, so a true result always carries a non-blank layer and a height above zero.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;

namespace BeldeVel
{
    public partial class UI_CadWallsMassWindow : Window
    {
        /// <summary>
        /// This keeps 3.0 until a confirmed entry replaces it, and cancelling leaves it unchanged.
        /// </summary>
        public double HeightMeters { get; private set; } = 3.0;

        public UI_CadWallsMassWindow(IEnumerable<string> layers)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();

            // A null sequence gives an empty list, blank names are dropped and exact duplicates
            // are removed, so ["B", "", "A", "B"] becomes ["A", "B"].
            var normalizedLayers = layers?
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Distinct()
                .OrderBy(l => l)
                .ToList() ?? new List<string>();

            LayerSelector.ItemsSource = normalizedLayers;
            if (normalizedLayers.Count > 0)
            {
                // A layer named A-WALL in any casing is preselected, and otherwise the first
                // sorted name is used; with no layers nothing is selected, so OnConfirm rejects
                // the dialog.
                var defaultLayer = normalizedLayers.FirstOrDefault(l =>
                    string.Equals(l, "A-WALL", StringComparison.OrdinalIgnoreCase));
                LayerSelector.SelectedItem = defaultLayer ?? normalizedLayers[0];
            }
        }

        public string SelectedLayer => LayerSelector.SelectedItem as string;

        public bool CreateWalls => WallsOption.IsChecked == true;

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SelectedLayer))
            {
                TaskDialog.Show("RÜM Tools", "Selecciona un layer válido.");
                return;
            }

            if (!TryParseHeight(HeightInput.Text, out var parsedHeight) || parsedHeight <= 0)
            {
                TaskDialog.Show("RÜM Tools", "Ingresa una altura válida en metros.");
                return;
            }

            HeightMeters = parsedHeight;
            DialogResult = true;
            Close();
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            // WPF throws if DialogResult is set on a window that was not opened with ShowDialog.
            DialogResult = false;
            Close();
        }

        private void OnModifySoilRoadTopography(object sender, RoutedEventArgs e)
        {
            TaskDialog.Show("RÜM Tools",
                "Acción disponible en RUM Form:\n\n" +
                "Modificar topografía de camino (suelo).\n" +
                "Úsala cuando el camino requiera una pendiente distinta a la del terreno natural.");
        }

        /// <summary>
        /// Tries the user's culture first and then the invariant culture: under es-ES, "2,5" parses
        /// as 2.5 on the first pass, while "2.5" fails that pass and succeeds on the second.
        /// </summary>
        private static bool TryParseHeight(string raw, out double height)
        {
            height = 0d;
            if (string.IsNullOrWhiteSpace(raw))
                return false;
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out height))
                return true;
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out height);
        }
    }
}
