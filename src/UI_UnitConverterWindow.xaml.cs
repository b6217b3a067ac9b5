/*
 * Code-behind for the converter dialog. The combo box selection shows one panel group, and each
 * Convert button reads that panel's input boxes, brings the entry to one base unit (metres, m²,
 * m³, kg, m/s, m³/h or Wh) and writes every target unit into the read-only boxes. Length is
 * handled separately because it takes feet plus an inch field that may hold fractions, and it can
 * output inches rounded to the nearest sixteenth. The other six types share TryGetSingleInput,
 * which accepts exactly one filled field and scales it by a per-field factor. Parsing tries the
 * current culture first and falls back to the invariant one.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace BeldeVel
{
    public partial class UI_UnitConverterWindow : Window
    {
        /// <summary>
        /// Each constant is the number of target units per one base unit. Outputs multiply the base
        /// value by it, and the TryGetSingleInput candidates use its reciprocal to get back to the
        /// base unit.
        /// </summary>
        private const double InchesPerMeter = 39.37007874015748;
        private const double SquareFeetPerSquareMeter = 10.7639104167097;
        private const double SquareCentimetersPerSquareMeter = 10000.0;
        private const double CubicFeetPerCubicMeter = 35.314666721489; // ft^3/m^3
        private const double LitersPerCubicMeter = 1000.0;
        private const double PoundsPerKilogram = 2.20462262184878;
        private const double MphPerMeterPerSecond = 2.2369362920544;
        private const double KmhPerMeterPerSecond = 3.6;
        /// <summary>
        /// The base unit for flow is m³/h, so this constant and the next convert from it; 1 m³/h is
        /// 1000 L per 3600 s, about 0.2778 L/s.
        /// </summary>
        private const double CfmPerCubicMeterPerHour = 0.588577778; // ft^3/min per m^3/h
        private const double LitersPerSecondPerCubicMeterPerHour = 0.2777777778;
        private const double BtuPerWh = 3.412141633; // Watt-hour to BTU

        public UI_UnitConverterWindow()
        {
            // Runs before InitializeComponent so a WPF Application object exists before the XAML
            // is loaded.
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            // Set after InitializeComponent because the named panels exist only then. Moving from
            // the default -1 raises SelectionChanged, so OnUnitTypeChanged hides every panel
            // except the two length panels.
            UnitTypeSelector.SelectedIndex = 0;
        }

        private void OnUnitTypeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Collapses everything first so only the chosen group stays visible. Indexes follow
            // the ComboBoxItem order in the XAML, and an index outside 0 to 6 leaves all panels
            // collapsed.
            SetAllPanelsCollapsed();
            switch (UnitTypeSelector.SelectedIndex)
            {
                // Length is the only type with two panels, one for each direction.
                case 0: // Length
                    PanelLength.Visibility = Visibility.Visible;
                    PanelLengthMetric.Visibility = Visibility.Visible;
                    break;
                case 1: // Area
                    PanelArea.Visibility = Visibility.Visible;
                    break;
                case 2: // Volume
                    PanelVolume.Visibility = Visibility.Visible;
                    break;
                case 3: // Mass
                    PanelMass.Visibility = Visibility.Visible;
                    break;
                case 4: // Speed
                    PanelSpeed.Visibility = Visibility.Visible;
                    break;
                case 5: // Flow
                    PanelFlow.Visibility = Visibility.Visible;
                    break;
                case 6: // Energy
                    PanelEnergy.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void SetAllPanelsCollapsed()
        {
            PanelLength.Visibility = Visibility.Collapsed;
            PanelLengthMetric.Visibility = Visibility.Collapsed;
            PanelArea.Visibility = Visibility.Collapsed;
            PanelVolume.Visibility = Visibility.Collapsed;
            PanelMass.Visibility = Visibility.Collapsed;
            PanelSpeed.Visibility = Visibility.Collapsed;
            PanelFlow.Visibility = Visibility.Collapsed;
            PanelEnergy.Visibility = Visibility.Collapsed;
        }

        // ========== Length ==========
        private void ConvertImperialToMetric(object sender, RoutedEventArgs e)
        {
            // Blank fields parse as 0 through TryParseDouble, so feet alone or inches alone are
            // both accepted.
            if (!TryParseDouble(TxtFeet.Text, out double feet))
            {
                MessageBox.Show("Ingresa un valor válido para pies.", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!TryParseFractionalInches(TxtInches.Text, out double inchesPart))
            {
                MessageBox.Show("Ingresa un valor válido para pulgadas (puede ser fraccionario).", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: 5 feet and "6 1/2" give 66.5 inches; divided by 39.3701 that is 1.6891 m,
            // shown as 168.91 cm and 1689.1 mm.
            double totalInches = feet * 12.0 + inchesPart;
            double meters = totalInches / InchesPerMeter;

            // The format strings cap the number of decimals without padding zeros, so 1.5 shows as
            // "1.5", not "1.5000".
            TxtMeters.Text = meters.ToString("0.####", CultureInfo.CurrentCulture);
            TxtCentimeters.Text = (meters * 100.0).ToString("0.##", CultureInfo.CurrentCulture);
            TxtMillimeters.Text = (meters * LitersPerCubicMeter).ToString("0.##", CultureInfo.CurrentCulture);
            TxtTotalInches.Text = totalInches.ToString("0.###", CultureInfo.CurrentCulture);
        }

        private void ConvertMetricToImperial(object sender, RoutedEventArgs e)
        {
            if (!TryParseDouble(TxtInputMeters.Text, out double meters))
            {
                MessageBox.Show("Ingresa un valor válido para metros.", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Example: 1 m is 39.3701 inches; Math.Floor gives 3 feet and leaves 3.3701 inches.
            // Flooring keeps the inch remainder between 0 and 12 even for negative metres.
            double totalInches = meters * InchesPerMeter;
            double feet = Math.Floor(totalInches / 12.0);
            double inchesRemainder = totalInches - feet * 12.0;

            TxtOutputFeet.Text = feet.ToString("0", CultureInfo.CurrentCulture);
            TxtOutputInches.Text = inchesRemainder.ToString("0.###", CultureInfo.CurrentCulture);
            TxtOutputFractional.Text = FormatFractionalInches(inchesRemainder);
        }

        // ========== Area ==========
        private void ConvertArea(object sender, RoutedEventArgs e)
        {
            // Each pair is a box and the factor that turns its value into m², the reciprocal of
            // the output constant; for example, 100 ft² times 1/10.7639 gives 9.2903 m².
            if (!TryGetSingleInput(new[] {
                    (TxtAreaSquareMeters, 1.0),
                    (TxtAreaSquareFeet, 1.0 / SquareFeetPerSquareMeter),
                    (TxtAreaSquareCentimeters, 1.0 / SquareCentimetersPerSquareMeter) },
                    out double squareMeters))
            {
                MessageBox.Show("Ingresa un valor válido para área en un solo campo.", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtAreaOutSquareMeters.Text = squareMeters.ToString("0.####", CultureInfo.CurrentCulture);
            TxtAreaOutSquareFeet.Text = (squareMeters * SquareFeetPerSquareMeter).ToString("0.####", CultureInfo.CurrentCulture);
            TxtAreaOutSquareCentimeters.Text = (squareMeters * SquareCentimetersPerSquareMeter).ToString("0.##", CultureInfo.CurrentCulture);
        }

        // ========== Volume ==========
        private void ConvertVolume(object sender, RoutedEventArgs e)
        {
            if (!TryGetSingleInput(new[] {
                    (TxtVolumeCubicMeters, 1.0),
                    (TxtVolumeLiters, 1.0 / LitersPerCubicMeter),
                    (TxtVolumeCubicFeet, 1.0 / CubicFeetPerCubicMeter) },
                    out double cubicMeters))
            {
                MessageBox.Show("Ingresa un valor válido para volumen en un solo campo.", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtVolumeOutCubicMeters.Text = cubicMeters.ToString("0.####", CultureInfo.CurrentCulture);
            TxtVolumeOutLiters.Text = (cubicMeters * LitersPerCubicMeter).ToString("0.##", CultureInfo.CurrentCulture);
            TxtVolumeOutCubicFeet.Text = (cubicMeters * CubicFeetPerCubicMeter).ToString("0.####", CultureInfo.CurrentCulture);
        }

        // ========== Mass ==========
        private void ConvertMass(object sender, RoutedEventArgs e)
        {
            // Tonnes use 1/0.001, that is 1000 kg per tonne, and the output divides by 1000.0 to
            // go back.
            if (!TryGetSingleInput(new[] {
                    (TxtMassKilograms, 1.0),
                    (TxtMassPounds, 1.0 / PoundsPerKilogram),
                    (TxtMassMetricTons, 1.0 / 0.001) }, // 1 metric ton = 1000 kg
                    out double kilograms))
            {
                MessageBox.Show("Ingresa un valor válido para masa en un solo campo.", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtMassOutKilograms.Text = kilograms.ToString("0.###", CultureInfo.CurrentCulture);
            TxtMassOutPounds.Text = (kilograms * PoundsPerKilogram).ToString("0.###", CultureInfo.CurrentCulture);
            TxtMassOutMetricTons.Text = (kilograms / 1000.0).ToString("0.####", CultureInfo.CurrentCulture);
        }

        // ========== Speed ==========
        private void ConvertSpeed(object sender, RoutedEventArgs e)
        {
            // The base unit is m/s: 90 km/h times 1/3.6 gives 25 m/s, which shows as 55.923 mph.
            if (!TryGetSingleInput(new[] {
                    (TxtSpeedMs, 1.0),
                    (TxtSpeedKmh, 1.0 / KmhPerMeterPerSecond),
                    (TxtSpeedMph, 1.0 / MphPerMeterPerSecond) },
                    out double meterPerSecond))
            {
                MessageBox.Show("Ingresa un valor válido para velocidad en un solo campo.", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtSpeedOutMs.Text = meterPerSecond.ToString("0.###", CultureInfo.CurrentCulture);
            TxtSpeedOutKmh.Text = (meterPerSecond * KmhPerMeterPerSecond).ToString("0.###", CultureInfo.CurrentCulture);
            TxtSpeedOutMph.Text = (meterPerSecond * MphPerMeterPerSecond).ToString("0.###", CultureInfo.CurrentCulture);
        }

        // ========== Flow ==========
        private void ConvertFlow(object sender, RoutedEventArgs e)
        {
            // Example: 100 L/s times 1/0.27778 gives 360 m³/h, and 360 times 0.5886 gives 211.888
            // CFM.
            if (!TryGetSingleInput(new[] {
                    (TxtFlowCmh, 1.0),
                    (TxtFlowLs, 1.0 / LitersPerSecondPerCubicMeterPerHour),
                    (TxtFlowCfm, 1.0 / CfmPerCubicMeterPerHour) },
                    out double cubicMetersPerHour))
            {
                MessageBox.Show("Ingresa un valor válido para flujo en un solo campo.", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtFlowOutCmh.Text = cubicMetersPerHour.ToString("0.###", CultureInfo.CurrentCulture);
            TxtFlowOutLs.Text = (cubicMetersPerHour * LitersPerSecondPerCubicMeterPerHour).ToString("0.###", CultureInfo.CurrentCulture);
            TxtFlowOutCfm.Text = (cubicMetersPerHour * CfmPerCubicMeterPerHour).ToString("0.###", CultureInfo.CurrentCulture);
        }

        // ========== Energy ==========
        private void ConvertEnergy(object sender, RoutedEventArgs e)
        {
            // The base unit is Wh: 1 kWh counts as 1000 Wh, and 3412.14 BTU come to about 1000 Wh
            // through 1/BtuPerWh.
            if (!TryGetSingleInput(new[] {
                    (TxtEnergyWh, 1.0),
                    (TxtEnergyKwh, 1.0 / 0.001), // 1 kWh = 1000 Wh
                    (TxtEnergyBtu, 1.0 / BtuPerWh) },
                    out double wattHours))
            {
                MessageBox.Show("Ingresa un valor válido para energía en un solo campo.", "Unit Converter", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            TxtEnergyOutWh.Text = wattHours.ToString("0.###", CultureInfo.CurrentCulture);
            TxtEnergyOutKwh.Text = (wattHours / LitersPerCubicMeter).ToString("0.####", CultureInfo.CurrentCulture);
            TxtEnergyOutBtu.Text = (wattHours * BtuPerWh).ToString("0.###", CultureInfo.CurrentCulture);
        }

        // ========== Helpers ==========
        private static bool TryParseDouble(string input, out double value)
        {
            // A blank input counts as a valid 0, which lets ConvertImperialToMetric treat an empty
            // feet or inches box as zero. TryGetSingleInput skips blank boxes before calling this.
            if (string.IsNullOrWhiteSpace(input))
            {
                value = 0;
                return true;
            }
            // The current culture is tried first, then the invariant one, so in a comma-decimal
            // culture both "2,5" and "2.5" give 2.5. NumberStyles.Float allows a sign, an exponent
            // and surrounding spaces but no thousands separators.
            return double.TryParse(input, System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                || double.TryParse(input, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns true only when exactly one candidate box has text and that text parses;
        /// baseValue is then the value times the box's factor. A filled box that fails to parse, or
        /// a second filled box, returns false at once, and all-blank input ends with filledCount 0
        /// and also returns false.
        /// </summary>
        private static bool TryGetSingleInput(
            (TextBox Source, double SourceFactor)[] candidates,
            out double baseValue)
        {
            baseValue = 0;
            int filledCount = 0;

            foreach (var candidate in candidates)
            {
                if (!string.IsNullOrWhiteSpace(candidate.Source.Text))
                {
                    if (!TryParseDouble(candidate.Source.Text, out double value))
                    {
                        return false;
                    }
                    filledCount++;
                    if (filledCount > 1)
                    {
                        return false; // Multiple fields filled
                    }
                    // Assigned inside the loop; a second filled box returns before this line, so
                    // baseValue always comes from one box.
                    baseValue = value * candidate.SourceFactor;
                }
            }

            return filledCount == 1;
        }

        /// <summary>
        /// Accepts a single token ("6", "6.5", "1/2") or a whole number and a fraction separated by
        /// spaces ("6 1/2" is 6.5). Three or more tokens fail, and blank input gives 0.
        /// </summary>
        private static bool TryParseFractionalInches(string input, out double value)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                value = 0;
                return true;
            }

            // Splitting on spaces with RemoveEmptyEntries means repeated spaces between the tokens
            // do not add empty parts.
            string[] parts = input.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 1)
            {
                return TryParseFractionOrDecimal(parts[0], out value);
            }

            if (parts.Length == 2)
            {
                if (!TryParseDouble(parts[0], out double whole))
                {
                    value = 0;
                    return false;
                }

                if (!TryParseFractionOrDecimal(parts[1], out double fraction))
                {
                    value = 0;
                    return false;
                }

                value = whole + fraction;
                return true;
            }

            value = 0;
            return false;
        }

        private static bool TryParseFractionOrDecimal(string input, out double value)
        {
            // A token with a slash must split into exactly two numeric parts with a non-zero
            // denominator; "1/2/3" or "3/0" return false with value 0.
            if (input.Contains("/"))
            {
                string[] fractionParts = input.Split('/');
                if (fractionParts.Length == 2 &&
                    TryParseDouble(fractionParts[0], out double numerator) &&
                    TryParseDouble(fractionParts[1], out double denominator) &&
                    Math.Abs(denominator) > double.Epsilon)
                {
                    value = numerator / denominator;
                    return true;
                }
                value = 0;
                return false;
            }

            return TryParseDouble(input, out value);
        }

        /// <summary>
        /// Rounds the inch value to the nearest 1/16 and reduces the fraction. For example, 3.3701
        /// becomes 3 plus 5.92/16, which rounds to 6/16 and reduces by gcd 2 to "3 3/8"; a value
        /// under 1 shows only the fraction, such as "1/2".
        /// </summary>
        private static string FormatFractionalInches(double inches)
        {
            if (inches < 0) return "0";

            // The 1e-6 nudge lets a value a hair below a whole number, such as 2.9999999, floor to
            // 3; the tiny negative fraction left over then rounds to 0.
            int whole = (int)Math.Floor(inches + 1e-6);
            double fraction = inches - whole;

            int denominator = 16;
            // AwayFromZero rounds exact halves up, so a fraction of exactly 8.5/16 becomes 9/16.
            int numerator = (int)Math.Round(fraction * denominator, MidpointRounding.AwayFromZero);

            // Rounding can reach 16/16; for example, 4.98 gives 15.68, which rounds to 16 and
            // carries into the whole part to show "5".
            if (numerator == denominator)
            {
                whole += 1;
                numerator = 0;
            }

            if (numerator == 0)
            {
                return whole.ToString(CultureInfo.CurrentCulture);
            }

            int gcd = Gcd(numerator, denominator);
            numerator /= gcd;
            int displayDenominator = denominator / gcd;

            if (whole == 0)
            {
                return $"{numerator}/{displayDenominator}";
            }

            return $"{whole} {numerator}/{displayDenominator}";
        }

        /// <summary>
        /// Euclid's algorithm. With a numerator from 1 to 15 and a denominator of 16, the result is
        /// 1, 2, 4 or 8.
        /// </summary>
        private static int Gcd(int a, int b)
        {
            while (b != 0)
            {
                int temp = b;
                b = a % b;
                a = temp;
            }
            return Math.Abs(a);
        }
    }
}
