/*
 * Backs a modal export-options dialog. As the user edits, it keeps checkbox, radio and panel
 * enablement consistent and builds a time-estimate hint. On Export it validates the choices,
 * copies them into Options and closes with DialogResult true. RefreshDurationHint is the hub that
 * most toggles call, and it also re-runs the destination-panel, saved-folder and API-upload
 * refreshes. The shared state _rumDropboxFolderMatch is set only by the project-folder button,
 * after a server status query and a local folder lookup, and other ways of choosing the sheets
 * folder, or typing another path, clear it; API upload stays disabled while it is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Forms = System.Windows.Forms;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel.UI
{
    public partial class ExportOptionsWindow : Window
    {
        /// <summary>
        /// Result of the dialog. It is filled in only by Start_Click just before it sets
        /// DialogResult to true; Cancel leaves it at its defaults.
        /// </summary>
        public RumExportOptions Options { get; private set; } = new RumExportOptions();

        /// <summary>
        /// Active document, or null when Revit has no active UI document. A null document turns off
        /// the element count, the saved-folder hint and the remember option.
        /// </summary>
        private readonly Document _document;
        private readonly RumSheetsExportPrefsStore _sheetsPrefs = new RumSheetsExportPrefsStore();
        /// <summary>
        /// Local/remote folder pair chosen through the project-folder button. API upload can be
        /// enabled and accepted only while this is non-null and carries a non-blank API path.
        /// </summary>
        private RumDropboxPathMatch _rumDropboxFolderMatch;
        /// <summary>
        /// Null until the first estimate is computed. After that it holds the count, or 0 on
        /// failure, for the life of the window, so the collector runs at most once.
        /// </summary>
        private int? _approximateExportElementCount;

        public ExportOptionsWindow(UIApplication uiapp)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, uiapp);
            _document = uiapp?.ActiveUIDocument?.Document;
            // The default export folder is RUM_DATA under the user's Documents folder. It is not
            // created here, so it may not exist yet.
            ExportFolderText.Text = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "RUM_DATA");
            // Toggling sheet export re-runs the hint. That call also enables or clears the
            // dependent upload and scope controls and shows or hides the destination panel.
            ExportSheetsCheck.Checked += (_, _) =>
            {
                RefreshDurationHint();
            };
            ExportSheetsCheck.Unchecked += (_, _) =>
            {
                RefreshDurationHint();
            };
            if (UploadSheetsToRumPlatformCheck != null)
            {
                UploadSheetsToRumPlatformCheck.Checked += (_, _) => RefreshDurationHint();
                UploadSheetsToRumPlatformCheck.Unchecked += (_, _) => RefreshDurationHint();
            }
            if (GeometryPresetCombo != null)
            {
                GeometryPresetCombo.SelectionChanged += (_, _) =>
                {
                    RefreshDurationHint();
                };
            }

            // These calls bring the controls into line with the XAML defaults before the window is
            // shown. SheetsDiskDest_Checked is called with null arguments to set the enabled state
            // of the subfolder and custom rows for the default same-folder choice.
            RefreshDurationHint();
            RefreshSheetsDestinationPanelVisibility();
            RefreshSavedDropboxHint();
            // Editing the custom path by hand re-evaluates whether the remember option can be
            // ticked, and a path other than the project folder's drops its match.
            SheetsCustomFolderText.TextChanged += (_, _) =>
            {
                if (_rumDropboxFolderMatch != null
                    && !string.Equals(SheetsCustomFolderText.Text, _rumDropboxFolderMatch.LocalPath, StringComparison.OrdinalIgnoreCase))
                {
                    _rumDropboxFolderMatch = null;
                    RefreshDropboxApiUploadState();
                }
                RefreshRememberDropboxEnabled();
            };
            SheetsDiskDest_Checked(null, null);
            RefreshDropboxApiUploadState();
        }

        /// <summary>
        /// Besides writing the hint text, this enforces everything that depends on the sheets
        /// checkbox. With sheets off, the platform-upload box is disabled and unchecked, and the
        /// scope radios are disabled. The panel, saved-folder and API refreshes also run here, so
        /// one toggle updates them all.
        /// </summary>
        private void RefreshDurationHint()
        {
            if (DurationHintText == null)
            {
                return;
            }

            var wantSheets = ExportSheetsCheck?.IsChecked == true;
            if (UploadSheetsToRumPlatformCheck != null)
            {
                UploadSheetsToRumPlatformCheck.IsEnabled = wantSheets;
                // Unchecking here means a platform-upload choice cannot survive turning sheets off
                // and back on.
                if (!wantSheets)
                {
                    UploadSheetsToRumPlatformCheck.IsChecked = false;
                }
            }

            if (SheetsScopeAllRadio != null)
            {
                SheetsScopeAllRadio.IsEnabled = wantSheets;
                SheetsScopeRumPublishRadio.IsEnabled = wantSheets;
            }

            RefreshSheetsDestinationPanelVisibility();
            RefreshSavedDropboxHint();
            RefreshDropboxApiUploadState();

            var preset = GetSelectedGeometryPreset();
            // Each preset gets a fixed note. Balanced is also the fallback for any unrecognised
            // selection.
            var presetNote = preset switch
            {
                RumGeometryExportPreset.Fast =>
                    "Preset rápida: suele ser varias veces más rápida; muros/techo/cubierta como caja.",
                RumGeometryExportPreset.Fine =>
                    "Preset detalle fino: puede tardar 15–90+ min en proyectos grandes.",
                _ =>
                    "Preset equilibrada: buen balance tiempo/calidad. En proyectos grandes (≈1500+ elementos) simplifica muros/losas a caja, caché por tipo en mobiliario y topes más bajos en MEP/topografía.",
            };

            var hint =
                "Tiempo orientativo (solo geometría): " + presetNote;
            // The sheets and platform-upload sentences are added only when sheets are wanted.
            if (wantSheets)
            {
                hint += " Incluir planos (PDF vectorial por hoja) suele añadir varios minutos o más.";
                if (UploadSheetsToRumPlatformCheck?.IsChecked == true)
                {
                    hint += " La subida al expediente RÜM es en el paso siguiente (un PDF por hoja).";
                }
            }

            // An ETA is appended only above 2500 elements, and only for balanced or fine. Minutes
            // = elements × 0.45 (balanced) or × 1.0 (fine) ÷ 60, and the upper bound is 1.8 times
            // that. For 4000 elements on balanced: 4000 × 0.45 / 60 = 30, upper 54, shown as
            // "~30–54 min". On fine: 66.67, upper 120, shown as "~67–120 min".
            var approxElements = GetApproximateExportElementCount();
            if (approxElements > 2500 && preset != RumGeometryExportPreset.Fast)
            {
                var minPer = preset == RumGeometryExportPreset.Fine ? 1.0 : 0.45;
                var etaMinutes = approxElements * minPer / 60.0;
                var etaHigh = etaMinutes * 1.8;
                hint +=
                    $" Proyecto ~{approxElements:N0} elementos: geometría puede tardar ~{etaMinutes:F0}–{etaHigh:F0} min.";
            }

            // The trace note is appended to every hint, whatever the options.
            hint += " Traza por elemento: variable RUM_GEOMETRY_TRACE=1 o archivo vacío RUM_GEOMETRY_TRACE.txt en la carpeta de exportación.";

            DurationHintText.Text = hint;
        }

        /// <summary>
        /// Counts non-type elements that are not view-specific, as a rough measure of model size.
        /// The result is cached, including the 0 returned when there is no document or when
        /// collection throws. A failure is therefore never retried and simply suppresses the ETA
        /// line.
        /// </summary>
        private int GetApproximateExportElementCount()
        {
            if (_approximateExportElementCount.HasValue)
            {
                return _approximateExportElementCount.Value;
            }

            if (_document == null)
            {
                _approximateExportElementCount = 0;
                return 0;
            }

            try
            {
                var count = 0;
                foreach (Element element in new FilteredElementCollector(_document)
                             .WhereElementIsNotElementType())
                {
                    // Elements owned by a single view are skipped, so the count reflects model
                    // elements only.
                    if (element == null || element.ViewSpecific)
                    {
                        continue;
                    }

                    count++;
                }

                _approximateExportElementCount = count;
                return count;
            }
            catch
            {
                _approximateExportElementCount = 0;
                return 0;
            }
        }

        private void GeometryPresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshDurationHint();
        }

        /// <summary>
        /// Maps the selected item's Tag case-insensitively. "fast" and "fine" map to their presets.
        /// Anything else, including "balanced", a missing tag or no selection, falls back to
        /// Balanced.
        /// </summary>
        private RumGeometryExportPreset GetSelectedGeometryPreset()
        {
            if (GeometryPresetCombo?.SelectedItem is ComboBoxItem combo)
            {
                var tag = combo.Tag as string ?? string.Empty;
                if (string.Equals(tag, "fast", StringComparison.OrdinalIgnoreCase))
                {
                    return RumGeometryExportPreset.Fast;
                }

                if (string.Equals(tag, "fine", StringComparison.OrdinalIgnoreCase))
                {
                    return RumGeometryExportPreset.Fine;
                }
            }

            return RumGeometryExportPreset.Balanced;
        }

        private void RefreshSheetsDestinationPanelVisibility()
        {
            if (SheetsDestinationPanel == null)
            {
                return;
            }

            // Collapsing the whole panel while sheets are off also hides every folder and upload
            // control inside it.
            var showPlanos = ExportSheetsCheck?.IsChecked == true;
            SheetsDestinationPanel.Visibility = showPlanos ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Shows the per-project folder when the preferences store holds a non-blank one for this
        /// document. The hint text stays visible whenever a path is saved; the use button appears
        /// only while sheets are checked.
        /// </summary>
        private void RefreshSavedDropboxHint()
        {
            if (SavedDropboxHintText == null || UseSavedDropboxFolderButton == null)
            {
                return;
            }

            if (_document == null
                || !_sheetsPrefs.TryGetProjectSheetsFolder(_document, out var savedPath)
                || string.IsNullOrWhiteSpace(savedPath))
            {
                SavedDropboxHintText.Visibility = Visibility.Collapsed;
                UseSavedDropboxFolderButton.Visibility = Visibility.Collapsed;
                return;
            }

            SavedDropboxHintText.Text =
                $"Carpeta guardada para este proyecto: {savedPath}";
            SavedDropboxHintText.Visibility = Visibility.Visible;
            UseSavedDropboxFolderButton.Visibility =
                ExportSheetsCheck?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UploadSheetsToDropboxApiCheck_Changed(object sender, RoutedEventArgs e)
        {
            RefreshDropboxApiUploadState();
        }

        /// <summary>
        /// API upload is enabled only when sheets are on and a project-folder match carries a
        /// remote API path. The write-mode combo additionally needs the upload box to be checked.
        /// </summary>
        private void RefreshDropboxApiUploadState()
        {
            if (UploadSheetsToDropboxApiCheck == null)
            {
                return;
            }

            var planosOn = ExportSheetsCheck?.IsChecked == true;
            var linked = _rumDropboxFolderMatch != null &&
                         !string.IsNullOrWhiteSpace(_rumDropboxFolderMatch.DropboxApiFolderPath);
            var enabled = planosOn && linked;

            UploadSheetsToDropboxApiCheck.IsEnabled = enabled;
            if (DropboxApiWriteModeCombo != null)
            {
                DropboxApiWriteModeCombo.IsEnabled = enabled && (UploadSheetsToDropboxApiCheck.IsChecked == true);
            }

            // Forcing the box unchecked raises Unchecked, which calls back into this method. That
            // second pass finds the box already false, so nothing changes and the re-entry ends.
            if (!enabled)
            {
                UploadSheetsToDropboxApiCheck.IsChecked = false;
            }
        }

        /// <summary>
        /// Shared Checked handler for the three destination radios; it is also called directly with
        /// null arguments after code changes the selection. It enables only the row of the selected
        /// option. It drops the project-folder match whenever the custom folder is not the choice,
        /// so API upload cannot outlive a switch to same-folder or subfolder.
        /// </summary>
        private void SheetsDiskDest_Checked(object sender, RoutedEventArgs e)
        {
            var sub = SheetsSubfolderRadio?.IsChecked == true;
            var custom = SheetsCustomFolderRadio?.IsChecked == true;
            if (SheetsSubfolderRow != null)
            {
                SheetsSubfolderRow.IsEnabled = sub;
            }

            if (SheetsCustomFolderRow != null)
            {
                SheetsCustomFolderRow.IsEnabled = custom;
            }

            if (!custom)
            {
                _rumDropboxFolderMatch = null;
            }

            RefreshRememberDropboxEnabled();
            RefreshDropboxApiUploadState();
        }

        /// <summary>
        /// Remember is offered only for a custom folder with non-blank text and an open document.
        /// That is the same case Start_Click persists.
        /// </summary>
        private void RefreshRememberDropboxEnabled()
        {
            if (RememberDropboxFolderCheck == null)
            {
                return;
            }

            var custom = SheetsCustomFolderRadio?.IsChecked == true;
            var hasPath = !string.IsNullOrWhiteSpace(SheetsCustomFolderText?.Text);
            RememberDropboxFolderCheck.IsEnabled = custom && hasPath && _document != null;
        }

        /// <summary>
        /// Loads the saved path as the custom folder. The match is cleared first, so a remembered
        /// local path never enables API upload on its own; that needs the project-folder button.
        /// </summary>
        private void UseSavedDropboxFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_document == null
                || !_sheetsPrefs.TryGetProjectSheetsFolder(_document, out var path)
                || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            _rumDropboxFolderMatch = null;
            SheetsCustomFolderRadio.IsChecked = true;
            SheetsCustomFolderText.Text = path;
            SheetsDiskDest_Checked(null, null);
        }

        /// <summary>
        /// Resolves the project's synced folder. It reads the session project id, asks the server
        /// for the project's Dropbox status, and maps the reported root and context paths to local
        /// folders; each failing stage shows its own message and returns. The button stays disabled
        /// across the await, and the finally block re-enables it on every exit, including early
        /// returns, so the query cannot run twice at once.
        /// </summary>
        private async void UseRumDropboxForU_Click(object sender, RoutedEventArgs e)
        {
            if (UseRumDropboxForUButton != null)
            {
                UseRumDropboxForUButton.IsEnabled = false;
            }

            try
            {
                if (!RumSessionContext.HasProjectContext)
                {
                    MessageBox.Show(
                        "Elige un proyecto en el login de RÜM (mismo proyecto que en la web) y vuelve a abrir Exportar a RÜM.",
                        "RÜM | Dropbox del proyecto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var projStr = RumSessionContext.CurrentProject?.ProjectId ?? string.Empty;
                // The id must parse as a positive integer after trimming. " 42 " gives 42, while
                // "", "abc" or "0" stop here.
                if (!int.TryParse(projStr.Trim(), out var projectId) || projectId <= 0)
                {
                    MessageBox.Show(
                        "No se pudo determinar el id del proyecto de sesión. Vuelve a iniciar sesión y elige un proyecto.",
                        "RÜM | Dropbox del proyecto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var auth = new RumAuthStore();
                var client = new RumDropboxStatusClient(auth);
                RumDropboxStatusResult status;
                try
                {
                    // ConfigureAwait(true) resumes on the UI thread, which the control updates
                    // further down depend on.
                    status = await client.FetchAsync(projectId).ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        "No se pudo consultar Dropbox en RÜM: " + ex.Message,
                        "RÜM | Dropbox del proyecto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // The checks run in order: a failed call, then missing server configuration, then
                // an unlinked project. Only a linked project reaches the local folder lookup.
                if (!status.Ok)
                {
                    var hint = DropboxStatusErrorHint(status.Message);

                    MessageBox.Show(
                        "No se pudo leer la configuración de Dropbox del proyecto.\n\n" + hint,
                        "RÜM | Dropbox del proyecto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                if (!status.Configured)
                {
                    MessageBox.Show(
                        "Dropbox no está configurado en el servidor RÜM (variables DROPBOX_*). Un administrador debe completar la integración.",
                        "RÜM | Dropbox del proyecto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                if (!status.Linked)
                {
                    MessageBox.Show(
                        "Este proyecto aún no tiene Dropbox conectado en RÜM.\n\nEn el navegador: Repositorio documental BIM → «Conectar y configurar Dropbox» y define las carpetas para Ü.",
                        "RÜM | Dropbox del proyecto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                var matches = RumDropboxLocalFolderResolver.ResolveMatchesForRumDropboxConfig(
                    status.Linked,
                    status.RootPath,
                    status.UContextPaths);
                if (matches == null || matches.Count == 0)
                {
                    MessageBox.Show(
                        "RÜM tiene Dropbox enlazado, pero no aparece en este PC una carpeta local que coincida.\n\n"
                        + "Comprueba que el cliente Dropbox para Windows está instalado, usa la misma cuenta que enlazaste en RÜM y que la carpeta del proyecto ya está sincronizada. Si usas Dropbox Business con varias raíces, prueba «Solo raíz Dropbox en este PC» o «Examinar…».",
                        "RÜM | Dropbox del proyecto",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    return;
                }

                // A single match is taken without asking. Several matches open the picker;
                // cancelling, or picking an entry with a blank local path, leaves the current
                // selection unchanged.
                RumDropboxPathMatch chosen;
                if (matches.Count == 1)
                {
                    chosen = matches[0];
                }
                else
                {
                    chosen = ShowRumDropboxMatchPicker(
                        matches,
                        "RÜM · Carpetas del proyecto (Dropbox / Ü)",
                        "Varias carpetas locales coinciden con lo configurado para Ü. Elige una:");
                    if (chosen == null || string.IsNullOrWhiteSpace(chosen.LocalPath))
                    {
                        return;
                    }
                }

                // The match is stored, then the custom radio is checked. The Checked handler
                // clears the match only when custom is not selected, so the match survives, and
                // the closing refresh can then enable API upload.
                _rumDropboxFolderMatch = chosen;
                SheetsCustomFolderRadio.IsChecked = true;
                SheetsCustomFolderText.Text = chosen.LocalPath;
                SheetsDiskDest_Checked(null, null);
                RefreshDropboxApiUploadState();
            }
            finally
            {
                if (UseRumDropboxForUButton != null)
                {
                    UseRumDropboxForUButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Turns a server error code into user guidance. The code is trimmed and upper-cased first,
        /// so " no_session " matches NO_SESSION. Unknown codes are shown verbatim, and a null or
        /// blank code gets a generic message.
        /// </summary>
        private static string DropboxStatusErrorHint(string code)
        {
            switch ((code ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "NO_SESSION":
                case "AUTH_REQUIRED":
                    return "Inicia sesión en RÜM desde el plugin (correo y contraseña o flujo habitual).";
                case "DROPBOX_FOLDER_ROLE_DENIED":
                    return "Tu usuario no tiene permiso para Dropbox en este proyecto. Pide acceso a un coordinador o usa «Examinar…».";
                case "PROJECT_NOT_ALLOWED":
                case "PROJECT_ACCESS_DENIED":
                    return "No tienes acceso a este proyecto. Elige otro proyecto en el login del plugin.";
                case "PROJECT_REQUIRED":
                    return "Falta el proyecto de sesión. Abre el login de RÜM y selecciona un proyecto.";
                case "COMPANY_REQUIRED":
                    return "Falta contexto de empresa en RÜM.";
                default:
                    return string.IsNullOrWhiteSpace(code) ? "Respuesta inesperada del servidor." : code;
            }
        }

        /// <summary>
        /// Offers the Dropbox root folders detected on this machine. The choice is a plain path
        /// with no server match, so API upload stays unavailable afterwards.
        /// </summary>
        private void UseLocalDropboxFolder_Click(object sender, RoutedEventArgs e)
        {
            var matches = RumDropboxLocalFolderResolver.GetDropboxRootPaths();
            if (matches == null || matches.Count == 0)
            {
                MessageBox.Show(
                    "No se detectó Dropbox en este equipo (ni el archivo de configuración del cliente ni la carpeta Dropbox habitual en tu usuario).\n\n"
                    + "Instala el cliente de Dropbox para Windows, espera a que sincronice, o usa «Examinar…» para elegir cualquier carpeta (incluida una ruta de Dropbox que ya conozcas).",
                    "RÜM | Dropbox",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            string chosen;
            if (matches.Count == 1)
            {
                chosen = matches[0];
            }
            else
            {
                chosen = ShowPathPickerDialog(
                    matches,
                    "RÜM · Carpeta Dropbox",
                    "Varias carpetas raíz de Dropbox detectadas en este PC. Elige una:");
                if (string.IsNullOrWhiteSpace(chosen))
                {
                    return;
                }
            }

            _rumDropboxFolderMatch = null;
            SheetsCustomFolderRadio.IsChecked = true;
            SheetsCustomFolderText.Text = chosen;
            SheetsDiskDest_Checked(null, null);
        }

        /// <summary>
        /// Builds a fixed-size WinForms modal whose combo lists each match as local path → API
        /// path, with the first entry preselected. It returns the chosen match on OK, and null on
        /// cancel or when nothing is selected. The using statement disposes the form and its
        /// controls after the result is read.
        /// </summary>
        private static RumDropboxPathMatch ShowRumDropboxMatchPicker(
            IReadOnlyList<RumDropboxPathMatch> matches,
            string formTitle,
            string labelText)
        {
            using var form = new Forms.Form
            {
                Text = formTitle,
                FormBorderStyle = Forms.FormBorderStyle.FixedDialog,
                StartPosition = Forms.FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                Width = 720,
                Height = 160
            };

            var label = new System.Windows.Forms.Label
            {
                Text = labelText,
                AutoSize = true,
                Left = 12,
                Top = 10,
                Width = 680
            };

            var combo = new System.Windows.Forms.ComboBox
            {
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                Left = 12,
                Top = 34,
                Width = 680
            };

            foreach (var m in matches)
            {
                var line = m.LocalPath + "  →  " + m.DropboxApiFolderPath;
                // Each entry is a wrapper, so the combo displays Label through ToString while the
                // whole match object is what gets returned.
                combo.Items.Add(new RumDropboxMatchPickItem { Label = line, Match = m });
            }

            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }

            var ok = new System.Windows.Forms.Button
            {
                Text = "Aceptar",
                DialogResult = Forms.DialogResult.OK,
                Left = 500,
                Top = 78,
                Width = 90
            };

            var cancel = new System.Windows.Forms.Button
            {
                Text = "Cancelar",
                DialogResult = Forms.DialogResult.Cancel,
                Left = 598,
                Top = 78,
                Width = 90
            };

            form.Controls.Add(label);
            form.Controls.Add(combo);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            // Accept and cancel buttons let Enter and Esc close the dialog with OK and Cancel.
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            if (form.ShowDialog() != Forms.DialogResult.OK)
            {
                return null;
            }

            if (combo.SelectedItem is RumDropboxMatchPickItem pick)
            {
                return pick.Match;
            }

            return null;
        }

        /// <summary>
        /// Same layout as the match picker, but for plain path strings. It returns the selected
        /// path on OK and null otherwise.
        /// </summary>
        private static string ShowPathPickerDialog(
            IReadOnlyList<string> paths,
            string formTitle,
            string labelText)
        {
            using var form = new Forms.Form
            {
                Text = formTitle,
                FormBorderStyle = Forms.FormBorderStyle.FixedDialog,
                StartPosition = Forms.FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                Width = 560,
                Height = 150
            };

            var label = new System.Windows.Forms.Label
            {
                Text = labelText,
                AutoSize = true,
                Left = 12,
                Top = 10,
                Width = 520
            };

            var combo = new System.Windows.Forms.ComboBox
            {
                DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList,
                Left = 12,
                Top = 34,
                Width = 516
            };

            foreach (var p in paths)
            {
                combo.Items.Add(p);
            }

            if (combo.Items.Count > 0)
            {
                combo.SelectedIndex = 0;
            }

            var ok = new System.Windows.Forms.Button
            {
                Text = "Aceptar",
                DialogResult = Forms.DialogResult.OK,
                Left = 340,
                Top = 74,
                Width = 90
            };

            var cancel = new System.Windows.Forms.Button
            {
                Text = "Cancelar",
                DialogResult = Forms.DialogResult.Cancel,
                Left = 438,
                Top = 74,
                Width = 90
            };

            form.Controls.Add(label);
            form.Controls.Add(combo);
            form.Controls.Add(ok);
            form.Controls.Add(cancel);
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            return form.ShowDialog() == Forms.DialogResult.OK
                ? combo.SelectedItem as string
                : null;
        }

        /// <summary>
        /// Chooses the starting folder by fallback: the custom text, else the export folder. If
        /// that is blank or missing on disk, it uses the first detected Dropbox root. Example:
        /// custom text empty and RUM_DATA not yet created, with one root found, so the dialog opens
        /// at that root. With no roots, the dialog opens at its own default.
        /// </summary>
        private void BrowseSheetsFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var folderDialog = new Forms.FolderBrowserDialog())
            {
                folderDialog.Description = "Carpeta para PDF/SVG de planos (p. ej. carpeta Dropbox del proyecto)";
                var initial = SheetsCustomFolderText.Text;
                if (string.IsNullOrWhiteSpace(initial))
                {
                    initial = ExportFolderText.Text;
                }

                if (string.IsNullOrWhiteSpace(initial) || !Directory.Exists(initial))
                {
                    var roots = RumDropboxLocalFolderResolver.GetDropboxRootPaths();
                    if (roots != null && roots.Count > 0)
                    {
                        initial = roots[0];
                    }
                }

                if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
                {
                    folderDialog.SelectedPath = initial;
                }

                // A browsed folder is a custom path without a server match, so the match is
                // cleared and API upload becomes unavailable.
                if (folderDialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    _rumDropboxFolderMatch = null;
                    SheetsCustomFolderRadio.IsChecked = true;
                    SheetsCustomFolderText.Text = folderDialog.SelectedPath;
                    SheetsDiskDest_Checked(null, null);
                }
            }
        }

        /// <summary>
        /// Validates the dialog state, copies it into Options, then closes with DialogResult true.
        /// Any early return leaves the window open so the user can correct the input.
        /// </summary>
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            var wantSheetsPdf = ExportSheetsCheck.IsChecked == true;
            if (wantSheetsPdf)
            {
                var confirm = MessageBox.Show(
                    "Los planos se exportan en PDF vectorial (un archivo por hoja, nombre = número + nombre de hoja). El proceso puede tardar más que la geometría sola. La subida al expediente RÜM (para comparar versiones en el panel de proyecto) es opcional en la ventana de resumen.\n\n¿Continuar?",
                    "RÜM Export · Planos",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes)
                {
                    return;
                }

                // Only the selected destination is validated; a blank subfolder name does not
                // matter when custom is chosen, and vice versa.
                if (SheetsCustomFolderRadio?.IsChecked == true)
                {
                    if (string.IsNullOrWhiteSpace(SheetsCustomFolderText.Text?.Trim()))
                    {
                        MessageBox.Show(
                            "Elige una carpeta para los planos o selecciona otra opción de destino.",
                            "RÜM | Opciones de exportación",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        return;
                    }
                }

                if (SheetsSubfolderRadio?.IsChecked == true)
                {
                    if (string.IsNullOrWhiteSpace(SheetsSubfolderText.Text?.Trim()))
                    {
                        MessageBox.Show(
                            "Indica un nombre de subcarpeta para los planos (p. ej. Planos_RUM).",
                            "RÜM | Opciones de exportación",
                            MessageBoxButton.OK,
                            MessageBoxImage.Information);

                        return;
                    }
                }
            }

            Options.ExportDirectory = ExportFolderText.Text?.Trim();
            Options.GeometryPreset = GetSelectedGeometryPreset();
            Options.ExportSheetsPdf = wantSheetsPdf;
            // SVG export follows the PDF flag rather than a control of its own.
            Options.ExportSvg = wantSheetsPdf;
            Options.UploadSheetsToRumPlatform =
                wantSheetsPdf && (UploadSheetsToRumPlatformCheck?.IsChecked == true);
            Options.SheetExportScope = SheetsScopeRumPublishRadio?.IsChecked == true
                ? RumSheetExportScope.RumPublishOnly
                : RumSheetExportScope.All;
            // These two plumbing settings are fixed here and are not exposed in the dialog.
            Options.PlumbingFixturesUseBoundingBoxOnly = false;
            Options.PlumbingLightweightMesh = true;

            if (wantSheetsPdf)
            {
                if (SheetsCustomFolderRadio?.IsChecked == true)
                {
                    Options.SheetsDiskLayout = RumSheetsDiskLayout.CustomFolder;
                    Options.SheetsCustomFolderPath = SheetsCustomFolderText.Text?.Trim();
                }
                else if (SheetsSubfolderRadio?.IsChecked == true)
                {
                    Options.SheetsDiskLayout = RumSheetsDiskLayout.Subfolder;
                    Options.SheetsSubfolderName = SheetsSubfolderText.Text?.Trim();
                    Options.SheetsCustomFolderPath = null;
                }
                else
                {
                    Options.SheetsDiskLayout = RumSheetsDiskLayout.SameAsGeometry;
                    Options.SheetsCustomFolderPath = null;
                }

                // Only a custom-folder path is persisted, and only when remember is checked and a
                // document is open. The same-folder and subfolder layouts save nothing.
                if (RememberDropboxFolderCheck?.IsChecked == true && _document != null)
                {
                    var persist = Options.SheetsDiskLayout == RumSheetsDiskLayout.CustomFolder
                        ? Options.SheetsCustomFolderPath
                        : null;
                    if (!string.IsNullOrWhiteSpace(persist))
                    {
                        _sheetsPrefs.SaveProjectSheetsFolder(_document, persist);
                    }
                }

                // API upload needs a stored match with a remote path. The enable logic normally
                // prevents reaching here without one; if it happens, this check stops Export with
                // guidance.
                var apiUploadWanted = UploadSheetsToDropboxApiCheck?.IsChecked == true;
                if (apiUploadWanted
                    && (_rumDropboxFolderMatch == null
                        || string.IsNullOrWhiteSpace(_rumDropboxFolderMatch.DropboxApiFolderPath)))
                {
                    MessageBox.Show(
                        "Para subir por API primero usa «Carpeta Dropbox del proyecto (Ü en RÜM)» (así se enlaza la ruta autorizada en Dropbox).",
                        "RÜM | Dropbox API",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                Options.UploadSheetsToDropboxViaApi = apiUploadWanted && _rumDropboxFolderMatch != null;
                if (Options.UploadSheetsToDropboxViaApi)
                {
                    Options.DropboxApiFolderPath = _rumDropboxFolderMatch.DropboxApiFolderPath;
                    // The write mode defaults to "add". Only a selected item tagged "overwrite",
                    // in any case, switches it.
                    var apiMode = "add";
                    if (DropboxApiWriteModeCombo?.SelectedItem is ComboBoxItem apiCombo
                        && apiCombo.Tag is string tag
                        && string.Equals(tag, "overwrite", StringComparison.OrdinalIgnoreCase))
                    {
                        apiMode = "overwrite";
                    }

                    Options.DropboxApiWriteMode = apiMode;
                }
                else
                {
                    Options.DropboxApiFolderPath = null;
                    Options.DropboxApiWriteMode = "add";
                }
            }
            else
            {
                // Without sheets, every sheet-related option is reset to a neutral value,
                // regardless of what the hidden controls still hold.
                Options.SheetsDiskLayout = RumSheetsDiskLayout.SameAsGeometry;
                Options.SheetsCustomFolderPath = null;
                Options.UploadSheetsToDropboxViaApi = false;
                Options.DropboxApiFolderPath = null;
                Options.DropboxApiWriteMode = "add";
                Options.UploadSheetsToRumPlatform = false;
            }

            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            using (var folderDialog = new Forms.FolderBrowserDialog())
            {
                folderDialog.Description = "Selecciona la carpeta de exportación";
                // The browser opens at the typed export folder, and the text changes only when the
                // user confirms with OK.
                folderDialog.SelectedPath = ExportFolderText.Text;

                if (folderDialog.ShowDialog() == Forms.DialogResult.OK)
                {
                    ExportFolderText.Text = folderDialog.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Combo entry that pairs display text with its match. ToString supplies the shown text,
        /// and an empty string when Label is null.
        /// </summary>
        private sealed class RumDropboxMatchPickItem
        {
            public string Label { get; set; }

            public RumDropboxPathMatch Match { get; set; }

            public override string ToString()
            {
                return Label ?? string.Empty;
            }
        }
    }
}
