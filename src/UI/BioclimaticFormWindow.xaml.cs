/*
 * Turns a facade's climate zone, main orientation and six typed dimensions into text
 * recommendations, and can build matching facade and louver geometry in a Revit document. Each
 * recommendation handler reads the combo boxes and validates the numeric fields through
 * TryGetNumericInputs. On failure it passes the message to ShowInputError and stops; otherwise it
 * writes a report to BioclimaticOutputText and a short status. Climate and orientation branches
 * compare the combo text to exact Spanish labels, so any other label takes the default branch.
 * Modeling converts metres to Revit internal units and creates two DirectShape elements inside one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace BeldeVel.UI
{
    public partial class BioclimaticFormWindow : Window
    {
        /// <summary>
        /// Null when no document is open; ModelInRevit_Click checks it and refuses to model, while
        /// the recommendation buttons work without it.
        /// </summary>
        private readonly Document? _doc;

        public BioclimaticFormWindow(Document? doc)
        {
            WpfBootstrap.PrepareRumWindow(this);
            _doc = doc;
            InitializeComponent();
            // StatusText is created by InitializeComponent, so this must come after it; the
            // message tells the user up front whether modeling is available.
            StatusText.Text = _doc is null
                ? "Listo para calcular recomendaciones. No hay documento activo para modelar."
                : "Listo para generar recomendaciones y modelado paramétrico.";
        }

        private void GenerateWindowRatio_Click(object sender, RoutedEventArgs e)
        {
            var climate = GetSelectedComboText(ClimateZoneCombo);
            var orientation = GetSelectedComboText(MainOrientationCombo);
            if (!TryGetNumericInputs(out var inputs, out var error))
            {
                ShowInputError(error);
                return;
            }

            // This label covers all orientations of the chosen climate, while the numeric ratio
            // below also depends on orientation; "Templado" and any unmatched text use the
            // default.
            var wwr = climate switch
            {
                "Cálido-húmedo" => "20-30% en Este/Oeste y 30-40% en Norte/Sur con control solar",
                "Cálido-seco" => "15-25% en Este/Oeste y 25-35% en Norte/Sur con sombreamiento profundo",
                "Frío" => "20-30% en Norte, 30-45% en Sur para ganancia solar pasiva",
                _ => "25-35% equilibrado, priorizando iluminación natural sin sobrecalentamiento"
            };

            var baseWwr = GetBaseWwr(climate, orientation);
            // Example: a 12 m by 9 m Cálido-húmedo facade facing Este takes 0.25, giving 12 × 9 ×
            // 0.25 = 27 m² of glazing.
            var glazedArea = inputs.FacadeWidth * inputs.FacadeHeight * baseWwr;
            // Height over floor-to-floor, rounded half away from zero and at least 1: 7.5 m over 3
            // m is 2.5, which reports 3 levels. Validation keeps floor-to-floor above zero, so
            // this cannot divide by zero.
            var storeys = Math.Max(1, (int)Math.Round(inputs.FacadeHeight / inputs.FloorToFloor, MidpointRounding.AwayFromZero));

            BioclimaticOutputText.Text =
                $"[Window Ratio]\nClima: {climate}\nOrientación principal: {orientation}\n" +
                $"Recomendación WWR inicial: {wwr}.\n" +
                $"Área vidriada objetivo (paramétrica): {glazedArea:F2} m² para una fachada de {inputs.FacadeWidth:F2}m x {inputs.FacadeHeight:F2}m.\n" +
                $"Niveles estimados: {storeys} (con {inputs.FloorToFloor:F2}m piso a piso).\n" +
                "Siguiente paso: validar con análisis de carga y deslumbramiento en etapa conceptual.";

            StatusText.Text = "WWR generado.";
        }

        private void GenerateLouvers_Click(object sender, RoutedEventArgs e)
        {
            var climate = GetSelectedComboText(ClimateZoneCombo);
            var orientation = GetSelectedComboText(MainOrientationCombo);
            if (!TryGetNumericInputs(out var inputs, out var error))
            {
                ShowInputError(error);
                return;
            }

            // Only Este, Oeste and Sur have specific advice; Norte and any other text fall to the
            // mixed option. The climate is only echoed in the report here.
            var louvers = orientation switch
            {
                "Este" or "Oeste" => "Lamas verticales cada 0.60m-1.00m, ángulo 25°-45°",
                "Sur" => "Lamas horizontales con separación 0.40m-0.80m",
                _ => "Mixto ligero con prioridad a luz difusa"
            };

            // Rounded up so a last partial bay still gets a louver: a 10 m width at 0.6 m spacing
            // is 16.67, reported as 17.
            var louverCount = Math.Max(1, (int)Math.Ceiling(inputs.FacadeWidth / inputs.LouverSpacing));
            // Depth-to-spacing ratio scaled by the target factor and clamped to 10–95%. Depth 0.3
            // m, spacing 0.6 m and factor 0.8 give 0.5 × 0.8 = 40%, while a factor of 0 still
            // reports 10%. Spacing is already positive, so the 0.01 floor only guards the
            // division.
            var coverage = Math.Clamp((inputs.LouverDepth / Math.Max(0.01, inputs.LouverSpacing)) * inputs.TargetShadeFactor, 0.1, 0.95);

            BioclimaticOutputText.Text =
                $"[Louvers Paramétricos]\nClima: {climate}\nOrientación principal: {orientation}\n" +
                $"Configuración sugerida: {louvers}.\n" +
                $"Cantidad estimada de lamas: {louverCount} uds (ancho {inputs.FacadeWidth:F2}m / separación {inputs.LouverSpacing:F2}m).\n" +
                $"Cobertura de sombra estimada: {coverage:P0} (objetivo {inputs.TargetShadeFactor:P0}).\n" +
                "Parámetros recomendados: profundidad, separación, inclinación y porcentaje de apertura.";

            StatusText.Text = "Louvers generados.";
        }

        private void GenerateVentilatedFacade_Click(object sender, RoutedEventArgs e)
        {
            var climate = GetSelectedComboText(ClimateZoneCombo);
            if (!TryGetNumericInputs(out var inputs, out var error))
            {
                ShowInputError(error);
                return;
            }

            // Only "Frío" changes the air gap and insulation advice; every other climate shares
            // the warmer values.
            var airGap = climate == "Frío" ? "3-6 cm" : "5-10 cm";
            var insulation = climate == "Frío" ? "alta (U objetivo baja)" : "media-alta";
            var area = inputs.FacadeWidth * inputs.FacadeHeight;
            // A fixed 2% of the gross facade area: 12 m × 9 m = 108 m² gives 2.16 m² of openings.
            var ventilationArea = area * 0.02;

            BioclimaticOutputText.Text =
                $"[Fachada Ventilada]\nClima: {climate}\n" +
                $"Cámara de aire recomendada: {airGap}.\n" +
                $"Aislación sugerida: {insulation}.\n" +
                $"Área de fachada evaluada: {area:F2} m².\n" +
                $"Área mínima de ventilación sugerida (2%): {ventilationArea:F2} m² entre entradas/salidas.\n" +
                "Parámetros recomendados: espesor de cámara, % área de entrada/salida, tipo de piel exterior.";

            StatusText.Text = "Fachada ventilada generada.";
        }

        private void GenerateRoofElements_Click(object sender, RoutedEventArgs e)
        {
            var climate = GetSelectedComboText(ClimateZoneCombo);
            var orientation = GetSelectedComboText(MainOrientationCombo);
            if (!TryGetNumericInputs(out var inputs, out var error))
            {
                ShowInputError(error);
                return;
            }

            // A prefix match, so both "Cálido-húmedo" and "Cálido-seco" get the deeper overhang
            // range; the ignore-case comparison also matches lowercase text.
            var roofOverhang = climate.StartsWith("Cálido", StringComparison.OrdinalIgnoreCase)
                ? "Aleros/volados 0.80m-1.50m"
                : "Aleros/volados 0.40m-0.90m";

            var slope = climate == "Cálido-húmedo" ? "Faldón inclinado para evacuación rápida de lluvia" : "Faldón según estrategia térmica y material";
            // The reference overhang is 8% of facade height, then scaled by the shade factor: a 9
            // m facade gives 0.72 m, and a factor of 0.5 gives a 0.36 m effective projection.
            var steepOverhang = inputs.FacadeHeight * 0.08;
            var effectiveShading = steepOverhang * inputs.TargetShadeFactor;

            BioclimaticOutputText.Text =
                $"[Aleros, Volados y Faldones]\nClima: {climate}\nOrientación principal: {orientation}\n" +
                $"Recomendación: {roofOverhang}.\n" +
                $"Cubierta: {slope}.\n" +
                $"Volado paramétrico de referencia: {steepOverhang:F2} m (8% de altura de fachada).\n" +
                $"Proyección efectiva de sombra estimada: {effectiveShading:F2} m con factor {inputs.TargetShadeFactor:P0}.\n" +
                "Parámetros recomendados: longitud de volado, altura de dintel, inclinación y factor de sombra.";

            StatusText.Text = "Elementos de cubierta generados.";
        }

        private void ModelInRevit_Click(object sender, RoutedEventArgs e)
        {
            // Checked before parsing, so a missing document is reported even when the inputs are
            // also invalid.
            if (_doc is null)
            {
                StatusText.Text = "No hay documento de Revit activo para modelar.";
                return;
            }

            if (!TryGetNumericInputs(out var inputs, out var error))
            {
                ShowInputError(error);
                return;
            }

            var width = ToInternalUnits(inputs.FacadeWidth);
            var height = ToInternalUnits(inputs.FacadeHeight);
            // Depth and spacing are floored at 0.2 m for the model only. With 0.1 m spacing on a
            // 10 m facade, the Louvers report says 100 louvers while the model builds 50.
            var louverDepth = ToInternalUnits(Math.Max(0.2, inputs.LouverDepth));
            var louverWidth = ToInternalUnits(Math.Max(0.2, inputs.LouverSpacing));
            var louverThickness = ToInternalUnits(0.08);
            // Both lengths are in feet here, so the ratio, and therefore the count, match the
            // metric ones whenever spacing is at least 0.2 m.
            var louverCount = Math.Max(1, (int)Math.Ceiling(width / louverWidth));

            // The facade is centred on the X origin, and louver i is centred at startX + i ×
            // spacing, so the first louver sits on the facade's left edge.
            var startX = -width / 2;
            var startY = louverDepth * 0.5;

            // DirectShape creation and SetShape change the document and need an open transaction.
            // If anything throws before Commit, disposing the started transaction rolls it back,
            // so no partial model is left.
            using var tx = new Transaction(_doc, "RÜM | Bioclimatic Parametric Model");
            tx.Start();

            // Each run creates new elements, so modeling twice leaves two facade and louver sets
            // with the same names.
            var shell = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            shell.Name = "RUM_Bioclimatic_Facade";
            shell.ApplicationId = "BeldeVel";
            shell.ApplicationDataId = Guid.NewGuid().ToString();

            var shellSolid = CreateBox(width, louverDepth, height, new XYZ(0, 0, height * 0.5));
            shell.SetShape([shellSolid]);

            var louvers = new List<GeometryObject>();
            for (var i = 0; i < louverCount; i++)
            {
                var x = startX + i * louverWidth;
                // Louvers are centred at Y = 1.1 × depth, beyond the shell's outer face at half
                // depth, and vertically at half the facade height. Each is 55% of the spacing wide
                // in X, 0.08 m thick in Y and 95% of the facade height tall.
                var center = new XYZ(x, startY + louverDepth * 0.6, height * 0.5);
                louvers.Add(CreateBox(louverWidth * 0.55, louverThickness, height * 0.95, center));
            }

            var louverShape = DirectShape.CreateElement(_doc, new ElementId(BuiltInCategory.OST_GenericModel));
            louverShape.Name = "RUM_Bioclimatic_Louvers";
            louverShape.ApplicationId = "BeldeVel";
            louverShape.ApplicationDataId = Guid.NewGuid().ToString();
            louverShape.SetShape(louvers);

            tx.Commit();

            BioclimaticOutputText.Text =
                $"[Modelado Paramétrico Revit]\nSe modeló una fachada de {inputs.FacadeWidth:F2}m x {inputs.FacadeHeight:F2}m con {louverCount} lamas paramétricas.\n" +
                "Elementos creados: RUM_Bioclimatic_Facade y RUM_Bioclimatic_Louvers (Generic Models).";
            StatusText.Text = "Modelado en Revit completado.";
        }

        /// <summary>
        /// Builds an axis-aligned box whose centroid is center: the bottom rectangle is traced
        /// counter-clockwise at center.Z − sizeZ/2 as a closed loop (each line starts where the
        /// previous ends), then extruded upward by sizeZ. The shell, centred at half the facade
        /// height, therefore spans 0 to height in Z, as the louvers do.
        /// </summary>
        private static Solid CreateBox(double sizeX, double sizeY, double sizeZ, XYZ center)
        {
            var halfX = sizeX / 2.0;
            var halfY = sizeY / 2.0;

            var p1 = new XYZ(center.X - halfX, center.Y - halfY, center.Z - sizeZ / 2.0);
            var p2 = new XYZ(center.X + halfX, center.Y - halfY, center.Z - sizeZ / 2.0);
            var p3 = new XYZ(center.X + halfX, center.Y + halfY, center.Z - sizeZ / 2.0);
            var p4 = new XYZ(center.X - halfX, center.Y + halfY, center.Z - sizeZ / 2.0);

            var curveLoop = new CurveLoop();
            curveLoop.Append(Line.CreateBound(p1, p2));
            curveLoop.Append(Line.CreateBound(p2, p3));
            curveLoop.Append(Line.CreateBound(p3, p4));
            curveLoop.Append(Line.CreateBound(p4, p1));

            return GeometryCreationUtilities.CreateExtrusionGeometry([curveLoop], XYZ.BasisZ, sizeZ);
        }

        private static double ToInternalUnits(double meters)
        {
            return UnitUtils.ConvertToInternalUnits(meters, UnitTypeId.Meters);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Prefers the selected item's Content, then the editable text, and returns an empty string
        /// when neither is available, so the switches downstream never receive null.
        /// </summary>
        private static string GetSelectedComboText(ComboBox combo)
        {
            if (combo?.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? string.Empty;

            return combo?.Text ?? string.Empty;
        }

        /// <summary>
        /// Warm climates lower east/west glazing, Frío raises only the south facade, and Templado
        /// or unknown text gets 0.3 regardless of orientation.
        /// </summary>
        private static double GetBaseWwr(string climate, string orientation)
        {
            var isEastWest = orientation == "Este" || orientation == "Oeste";
            return climate switch
            {
                "Cálido-húmedo" => isEastWest ? 0.25 : 0.35,
                "Cálido-seco" => isEastWest ? 0.2 : 0.3,
                "Frío" => orientation == "Sur" ? 0.4 : 0.28,
                _ => 0.3
            };
        }

        /// <summary>
        /// Fields are checked in order, and the first failure returns with its message, so only one
        /// error shows at a time. On failure, parameters stays default (all zeros) and must not be
        /// used.
        /// </summary>
        private bool TryGetNumericInputs(out BioclimaticInputs parameters, out string error)
        {
            parameters = default;
            error = string.Empty;

            if (!TryParsePositive(FacadeWidthText.Text, "Ancho fachada", out var facadeWidth, out error)) return false;
            if (!TryParsePositive(FacadeHeightText.Text, "Alto fachada", out var facadeHeight, out error)) return false;
            if (!TryParsePositive(FloorToFloorText.Text, "Altura piso a piso", out var floorToFloor, out error)) return false;
            if (!TryParsePositive(LouverSpacingText.Text, "Separación lamas", out var louverSpacing, out error)) return false;
            if (!TryParsePositive(LouverDepthText.Text, "Profundidad lamas", out var louverDepth, out error)) return false;
            // The range is inclusive, so 0 and 1 are both accepted.
            if (!TryParseRange(TargetShadeFactorText.Text, "Factor de sombra objetivo", 0, 1, out var targetShadeFactor, out error)) return false;

            parameters = new BioclimaticInputs(facadeWidth, facadeHeight, floorToFloor, louverSpacing, louverDepth, targetShadeFactor);
            return true;
        }

        private void ShowInputError(string error)
        {
            StatusText.Text = error;
            BioclimaticOutputText.Text = "Revisa los inputs paramétricos para generar resultados.";
        }

        private static bool TryParsePositive(string raw, string fieldName, out double value, out string error)
        {
            if (!TryParseDouble(raw, out value) || value <= 0)
            {
                error = $"{fieldName}: ingresa un número mayor a 0.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        private static bool TryParseRange(string raw, string fieldName, double min, double max, out double value, out string error)
        {
            if (!TryParseDouble(raw, out value) || value < min || value > max)
            {
                error = $"{fieldName}: ingresa un número entre {min} y {max}.";
                return false;
            }

            error = string.Empty;
            return true;
        }

        private static bool TryParseDouble(string raw, out double value)
        {
            // Commas become dots before invariant parsing, so "0,6" and "0.6" both read as 0.6. A
            // value containing both separators, such as "1,000.5", becomes "1.000.5" and fails.
            var normalized = (raw ?? string.Empty).Trim().Replace(',', '.');
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private readonly record struct BioclimaticInputs(
            double FacadeWidth,
            double FacadeHeight,
            double FloorToFloor,
            double LouverSpacing,
            double LouverDepth,
            double TargetShadeFactor);
    }
}
