/*
 * Fills an export summary dialog from an ExportSummaryViewModel and drives an upload of the
 * exported files to the session project's document repository. Assigning Summary renders the
 * counts, paths and diagnostics, and the render runs again once the window's content is first
 * shown. On load the window reads the session project id, fetches that project's disciplines
 * through RumCdeUploadClient, and enables upload only when a discipline is selected and both the
 * geometry and metadata files exist on disk. An upload builds a RumCdeUploadRequest from the
 * summary and the combo selections and reports progress into the bar. The _uploadRunning flag
 * blocks a second upload and keeps the controls locked until the first one finishes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel.UI
{
    public partial class ExportSummaryWindow : Window
    {
        /// <summary>
        /// Backing field for Summary. It stays null until a caller assigns it, and the methods
        /// below check for null before they read it.
        /// </summary>
        private ExportSummaryViewModel _summary;
        /// <summary>
        /// Shared with _cdeUpload, which receives it in the constructor. PerformUploadAsync also
        /// reads the stored session cookie from it directly.
        /// </summary>
        private readonly RumAuthStore _authStore = new RumAuthStore();
        /// <summary>
        /// Built in the constructor around the shared auth store. It is used both to load the
        /// project's disciplines and to run the upload.
        /// </summary>
        private readonly RumCdeUploadClient _cdeUpload;
        /// <summary>Project id from the open RÜM session.</summary>
        private int _sessionProjectId;
        /// <summary>
        /// True while PerformUploadAsync is in flight. A repeated click then returns early, and
        /// RefreshUploadButtonState leaves the button disabled.
        /// </summary>
        private bool _uploadRunning;

        /// <summary>
        /// The setter re-renders at once, so assigning a new summary after the window is shown
        /// updates every label. RenderSummary does nothing until the window is initialized.
        /// </summary>
        public ExportSummaryViewModel Summary
        {
            get { return _summary; }
            set
            {
                _summary = value;
                RenderSummary();
            }
        }

        /// <summary>
        /// The constructor makes no network calls. Resolving the session project and loading
        /// disciplines happen in the Loaded handler.
        /// </summary>
        public ExportSummaryWindow(UIApplication uiapp)
        {
            _cdeUpload = new RumCdeUploadClient(_authStore);
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, uiapp);
            Loaded += ExportSummaryWindow_Loaded;
        }

        /// <summary>
        /// Async void because it is an event handler. ConfigureAwait(true) resumes on the UI
        /// thread, so controls can be set after the fetch. The state is reset first so that upload
        /// stays disabled unless a valid session and at least one discipline are found.
        /// </summary>
        private async void ExportSummaryWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Falls back to a generic title when the summary is null or has no document title.
            DocumentTitleText.Text = string.IsNullOrWhiteSpace(Summary?.RevitDocumentTitle)
                ? "Modelo Revit"
                : Summary.RevitDocumentTitle.Trim();
            // Filled before the session check, so the status combo has a selection even when this
            // handler returns early.
            ApplyStatusComboForGeometryPreset();

            _sessionProjectId = 0;
            SessionProjectText.Text = "";
            ProjectsHintText.Text = "Resolviendo proyecto de sesión…";
            DisciplineCombo.ItemsSource = null;
            UploadButton.IsEnabled = false;

            // The session id is stored as text. For example, " 42 " parses to 42, while "", "abc",
            // "0" or "-3" end the handler here with upload disabled and _sessionProjectId at 0.
            var session = RumSessionContext.CurrentProject;
            if (session == null ||
                !int.TryParse((session.ProjectId ?? "").Trim(), out var sessionPid) ||
                sessionPid <= 0)
            {
                ProjectsHintText.Text =
                    "No hay proyecto de sesión. Abre el login de RÜM, elige un proyecto y vuelve a exportar.";
                return;
            }

            _sessionProjectId = sessionPid;
            // For example, code "P01" and name "Torre" display as "P01 — Torre". A missing name
            // falls back to "Proyecto 42".
            var prefix = string.IsNullOrWhiteSpace(session.ProjectCode)
                ? string.Empty
                : session.ProjectCode.Trim() + " — ";
            SessionProjectText.Text = prefix + (session.ProjectName ?? "Proyecto " + sessionPid);

            ProjectsHintText.Text =
                "Proyecto de la sesión actual (id " + sessionPid + "). Las disciplinas se cargan desde Project Admin en la plataforma.";

            try
            {
                var disciplines =
                    await _cdeUpload.FetchProjectDisciplinesAsync(sessionPid).ConfigureAwait(true);
                // Copied into a new list so the combo holds its own collection.
                DisciplineCombo.ItemsSource = new List<RumProjectDisciplineItem>(disciplines);
                if (disciplines.Count > 0)
                {
                    // Preselects the first discipline. The explicit RefreshUploadButtonState call
                    // below then checks file existence and the selection.
                    DisciplineCombo.SelectedIndex = 0;
                    UploadProgress.Visibility = Visibility.Collapsed;
                    UploadProgress.Value = 0;
                    ProjectsHintText.Text =
                        "Proyecto de la sesión (id " + sessionPid +
                        "). Revisa disciplina y estado; la subida ocurre al pulsar «Subir a RÜM».";
                    UploadStatusText.Text =
                        "Disciplina preseleccionada; pulsa «Subir a RÜM» cuando quieras enviar al expediente.";
                    RefreshUploadButtonState();
                    return;
                }
                // An empty discipline list leaves the session id set but upload disabled.
                ProjectsHintText.Text =
                    "No hay disciplinas activas para este proyecto en RÜM. Configúralas en Project Admin (web) y vuelve a abrir esta ventana.";
                UploadButton.IsEnabled = false;
            }
            catch (Exception ex)
            {
                // Any failure in the fetch, network or otherwise, is shown in the hint and leaves
                // upload disabled.
                ProjectsHintText.Text = "No se pudieron cargar las disciplinas: " + ex.Message;
                UploadButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Gate for the upload button. It needs a summary, a positive session id, geometry and
        /// metadata files that exist on disk at call time, and a selected discipline with a
        /// non-blank code. Plans, SVG and manifest paths are optional, and status is not checked.
        /// </summary>
        private bool CanAttemptCdeUpload()
        {
            if (Summary == null || _sessionProjectId <= 0)
                return false;
            if (string.IsNullOrWhiteSpace(Summary.GeometryPath) ||
                !System.IO.File.Exists(Summary.GeometryPath))
                return false;
            if (string.IsNullOrWhiteSpace(Summary.MetadataPath) ||
                !System.IO.File.Exists(Summary.MetadataPath))
                return false;
            var d = DisciplineCombo.SelectedItem as RumProjectDisciplineItem;
            return d != null && !string.IsNullOrWhiteSpace(d.Code);
        }

        /// <summary>
        /// Does nothing before the window has loaded or while an upload runs. The call in
        /// PerformUploadAsync's finally block is what restores the button after an upload.
        /// </summary>
        private void RefreshUploadButtonState()
        {
            if (!IsLoaded || UploadButton == null)
                return;
            if (_uploadRunning)
                return;
            UploadButton.IsEnabled = CanAttemptCdeUpload();
        }

        /// <summary>
        /// Both combos share this handler, though only the discipline selection affects
        /// CanAttemptCdeUpload's result.
        /// </summary>
        private void OnDisciplineOrStatusChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshUploadButtonState();
        }

        /// <summary>
        /// Fills a fixed list of four statuses and selects "WIP". The geometry preset is not
        /// consulted.
        /// </summary>
        private void ApplyStatusComboForGeometryPreset()
        {
            StatusCombo.ItemsSource = new List<string>
            {
                "WIP",
                "SHARED",
                "PUBLISHED",
                "ARCHIVED"
            };
            StatusCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// Each nav button's Tag names a section ("Summary", "Upload" or "Files"). An unknown or
        /// missing tag does nothing, and BringIntoView scrolls MainScroll to the target border.
        /// </summary>
        private void OnNavSectionClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button b) || !(b.Tag is string tag))
                return;
            FrameworkElement target = tag switch
            {
                "Summary" => SectionSummary,
                "Files" => SectionFiles,
                "Upload" => SectionUpload,
                _ => null
            };
            target?.BringIntoView();
        }

        /// <summary>
        /// Returns "high" for every preset value.
        /// </summary>
        private static string MapGeometryPresetForApi(RumGeometryExportPreset preset)
        {
            return "high";
        }

        /// <summary>
        /// Normalizes the selected status. Null or whitespace becomes "WIP"; anything else is
        /// trimmed and upper-cased, so " shared " becomes "SHARED". The preset argument is not
        /// used.
        /// </summary>
        private static string EffectiveCdeStatus(RumGeometryExportPreset preset, string selected)
        {
            var s = (selected ?? "WIP").Trim().ToUpperInvariant();
            if (s.Length == 0)
                return "WIP";
            return s;
        }

        /// <summary>
        /// Writes every label from Summary. It ends by applying the default plan-attachment
        /// checkbox and re-evaluating the upload button.
        /// </summary>
        private void RenderSummary()
        {
            if (!IsInitialized || Summary == null) return;
            KpiCandidates.Text = $"Elementos candidatos: {Summary.CandidateElements}";
            KpiExported.Text = $"Elementos con geometría exportada: {Summary.ExportedGeometryElements}";
            KpiNoGeometry.Text = $"Elementos sin geometría útil: {Summary.NoGeometryElements}";
            KpiFiltered.Text = $"Elementos omitidos por filtro: {Summary.SkippedByFilterElements}";
            // The hint tooltip appears only above 2000 skipped elements; at exactly 2000 it is
            // cleared.
            KpiFiltered.ToolTip = Summary.SkippedByFilterElements > 2000
                ? "Si este número es muy alto, revisa categorías incluidas y el preset de geometría en las opciones de exportación."
                : null;
            KpiSpecificView.Text = $"Elementos omitidos por vista inválida (specificView): {Summary.SkippedBySpecificViewElements}";
            KpiTypology.Text = string.IsNullOrWhiteSpace(Summary.ProjectTypology)
                ? "Tipología proyecto: no definida en el modelo (se registra al crear el proyecto en la plataforma RÜM)"
                : "Tipología proyecto: " + Summary.ProjectTypology;
            KpiTiming.Text = Summary.TimingSummary;

            // Each note block is shown only when it has non-blank text. The diagnostics expander
            // is hidden when both are blank and is collapsed again on every render.
            var hasBboxNotes = !string.IsNullOrWhiteSpace(Summary.BoundingBoxOnlyNotes);
            var hasProcessingNotes = !string.IsNullOrWhiteSpace(Summary.ProcessingNotes);
            if (hasBboxNotes)
            {
                BoundingBoxOnlyText.Text = Summary.BoundingBoxOnlyNotes;
                BoundingBoxOnlyPanel.Visibility = Visibility.Visible;
            }
            else
            {
                BoundingBoxOnlyText.Text = string.Empty;
                BoundingBoxOnlyPanel.Visibility = Visibility.Collapsed;
            }

            if (hasProcessingNotes)
            {
                ProcessingNotesText.Text = Summary.ProcessingNotes;
                ProcessingNotesText.Visibility = Visibility.Visible;
            }
            else
            {
                ProcessingNotesText.Text = string.Empty;
                ProcessingNotesText.Visibility = Visibility.Collapsed;
            }

            if (DiagnosticsExpander != null)
            {
                DiagnosticsExpander.Visibility =
                    (hasBboxNotes || hasProcessingNotes) ? Visibility.Visible : Visibility.Collapsed;
                DiagnosticsExpander.IsExpanded = false;
            }
            GeometryPathText.Text = "Geometry: " + Summary.GeometryPath;
            MetadataPathText.Text = "Metadata: " + Summary.MetadataPath;
            // PlansPdfPath may be a folder or a single file. For a folder, the sheet PDFs found by
            // CollectSheetPdfPaths are counted, e.g. 5 files show "(5 hoja(s)…)". Any other
            // non-blank value is printed as is.
            if (string.IsNullOrWhiteSpace(Summary.PlansPdfPath))
                PlansPdfPathText.Text = "Planos PDF: (no generado)";
            else if (System.IO.Directory.Exists(Summary.PlansPdfPath))
            {
                var n = RumCdeUploadClient.CollectSheetPdfPaths(Summary.PlansPdfPath).Count;
                PlansPdfPathText.Text =
                    $"Planos PDF: {Summary.PlansPdfPath} ({n} hoja(s), vectorial por archivo)";
            }
            else
                PlansPdfPathText.Text = "Planos PDF: " + Summary.PlansPdfPath;
            SvgZipPathText.Text = string.IsNullOrWhiteSpace(Summary.SvgZipPath)
                ? "Paquete SVG: (no generado)"
                : "Paquete SVG: " + Summary.SvgZipPath;
            ManifestPathText.Text = string.IsNullOrWhiteSpace(Summary.SheetsManifestPath)
                ? "Manifest planos: (no generado)"
                : "Manifest planos: " + Summary.SheetsManifestPath;
            // The warning's text and its visibility are keyed on the same blank test, so an empty
            // warning takes no space.
            SheetsWarningText.Text = string.IsNullOrWhiteSpace(Summary.SheetsExportWarning)
                ? ""
                : "Planos: " + Summary.SheetsExportWarning;
            SheetsWarningText.Visibility = string.IsNullOrWhiteSpace(Summary.SheetsExportWarning)
                ? Visibility.Collapsed
                : Visibility.Visible;

            ApplyDefaultPlanUploadCheckbox();
            RefreshUploadButtonState();
        }

        /// <summary>
        /// Marca «incluir PDFs como adjuntos» cuando el resumen prefiere subir los planos PDF
        /// y la ruta de planos existe.
        /// </summary>
        private void ApplyDefaultPlanUploadCheckbox()
        {
            if (IncludePlanAttachmentsCheckBox == null || Summary == null)
                return;
            // The box is left alone unless the summary prefers uploading sheet PDFs.
            if (!Summary.PreferUploadSheetPdfsToPlatform)
                return;

            // This only ever checks the box. A manual uncheck is overridden whenever RenderSummary
            // runs again with an existing plans path.
            if (!string.IsNullOrWhiteSpace(Summary.PlansPdfPath) &&
                (Directory.Exists(Summary.PlansPdfPath) || File.Exists(Summary.PlansPdfPath)))
            {
                IncludePlanAttachmentsCheckBox.IsChecked = true;
            }
        }

        /// <summary>
        /// Renders again once the window is shown. By then IsLoaded is true, so the closing
        /// RefreshUploadButtonState call takes effect; it does not when Summary is assigned before
        /// the window loads.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            RenderSummary();
        }

        private async void OnUploadToRum(object sender, RoutedEventArgs e)
        {
            // Wrapper so the click handler can await the Task-returning upload.
            await PerformUploadAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Repeats the gate checks independently of the button's state, and adds a stored-cookie
        /// check. Each failing check writes a message and returns before any control is locked.
        /// </summary>
        private async Task PerformUploadAsync()
        {
            if (_uploadRunning || Summary == null)
                return;
            if (_sessionProjectId <= 0)
            {
                UploadStatusText.Text = "No hay proyecto de sesión. Usa el login de RÜM y elige proyecto.";
                return;
            }
            if (string.IsNullOrWhiteSpace(_authStore.GetSessionCookieHeader()))
            {
                UploadStatusText.Text = "No hay cookie de sesión guardada. Abre el login de RÜM antes de subir.";
                return;
            }
            var discSel = DisciplineCombo.SelectedItem as RumProjectDisciplineItem;
            if (discSel == null || string.IsNullOrWhiteSpace(discSel.Code))
            {
                UploadStatusText.Text = "Selecciona una disciplina del proyecto.";
                return;
            }

            // A blank title is sent as an empty string. The document type gets the same code as
            // the discipline.
            var title = (DocumentTitleText.Text ?? "").Trim();
            var disc = discSel.Code.Trim();
            var docTypeCode = disc;
            var preset = Summary.GeometryPreset;
            var status = EffectiveCdeStatus(preset, StatusCombo.SelectedItem as string);

            // Controls are locked before the first await, so the user cannot change the discipline
            // or status during the upload.
            _uploadRunning = true;
            UploadButton.IsEnabled = false;
            DisciplineCombo.IsEnabled = false;
            StatusCombo.IsEnabled = false;
            UploadProgress.Visibility = Visibility.Visible;
            UploadProgress.Value = 0;
            // This count only feeds the status text. The request carries the plans path and the
            // checkbox flag, and the client decides which files to send.
            var previewPlanCount = 0;
            if (IncludePlanAttachmentsCheckBox?.IsChecked == true &&
                !string.IsNullOrWhiteSpace(Summary.PlansPdfPath))
            {
                previewPlanCount = RumCdeUploadClient.CollectSheetPdfPaths(Summary.PlansPdfPath).Count;
            }

            UploadStatusText.Text = previewPlanCount > 0
                ? $"Subiendo modelo y {previewPlanCount} plano(s) PDF…"
                : "Subiendo…";
            // A Progress created on the UI thread posts its callbacks back to that thread. Values
            // are expected in 0..1 to match the bar's Maximum of 1.
            var progress = new Progress<double>(v => UploadProgress.Value = v);

            try
            {
                var request = new RumCdeUploadRequest
                {
                    ProjectId = _sessionProjectId,
                    GeometryPath = Summary.GeometryPath,
                    MetadataPath = Summary.MetadataPath,
                    PlansPdfPath = Summary.PlansPdfPath,
                    SvgZipPath = Summary.SvgZipPath,
                    SheetsManifestPath = Summary.SheetsManifestPath,
                    Title = title,
                    Discipline = disc,
                    DocumentType = docTypeCode,
                    Status = status,
                    GeometryExportPreset = MapGeometryPresetForApi(preset),
                    IncludePlanAttachments = IncludePlanAttachmentsCheckBox?.IsChecked == true
                };

                var result = await _cdeUpload.UploadHybridAsync(request, progress).ConfigureAwait(true);
                if (result.Success)
                {
                    // For example, Version 3 with SheetsCount 5 yields " v3" followed by a
                    // five-plan note. A null Version or a zero sheet count adds nothing.
                    var versionPart = result.Version.HasValue ? $" v{result.Version}" : "";
                    var counts = FormatUploadCounts(result);
                    var planPart = result.SheetsCount.HasValue && result.SheetsCount.Value > 0
                        ? $" · {result.SheetsCount.Value} plano(s) en repositorio PLANOS (comparar versiones en el panel de proyecto)"
                        : string.Empty;

                    // The longer message is used when the server returned no counts; otherwise the
                    // formatted counts replace it.
                    UploadStatusText.Text = string.IsNullOrWhiteSpace(counts)
                        ? $"Listo: documento cargado en el expediente{versionPart}{planPart}. Abre BIM Office o el panel de proyecto."
                        : $"Listo: expediente{versionPart} · {counts}{planPart}.";
                }
                else
                {
                    // Falls back to a generic message when the failed result carries none.
                    UploadStatusText.Text = result.ErrorMessage ?? "Error al subir.";
                }
            }
            catch (HttpRequestException)
            {
                // Network errors get a dedicated message. This catch comes before the general one,
                // so it takes precedence.
                UploadStatusText.Text = "Error de red al subir. Revisa la conexión.";
            }
            catch (Exception ex)
            {
                UploadStatusText.Text = "Error: " + ex.Message;
            }
            finally
            {
                // Unlocks the controls and recomputes the button from the current state rather
                // than simply enabling it. The progress bar stays visible with its last value.
                _uploadRunning = false;
                DisciplineCombo.IsEnabled = true;
                StatusCombo.IsEnabled = true;
                if (IncludePlanAttachmentsCheckBox != null)
                    IncludePlanAttachmentsCheckBox.IsEnabled = true;
                RefreshUploadButtonState();
            }
        }

        /// <summary>
        /// Returns an empty string when neither the matched count nor the geometry count is
        /// present; otherwise missing counts print as 0. Example: geometry 120, metadata null,
        /// matched 118, sheets 4 gives "geometría 120, metadata 0, coincidencias 118, planos 4".
        /// </summary>
        private static string FormatUploadCounts(RumCdeUploadResult result)
        {
            if (result == null)
                return string.Empty;
            if (!result.MatchedCount.HasValue && !result.GeometryCount.HasValue)
                return string.Empty;
            var geo = result.GeometryCount ?? 0;
            var meta = result.MetadataCount ?? 0;
            var matched = result.MatchedCount ?? 0;
            var line = $"geometría {geo}, metadata {meta}, coincidencias {matched}";
            if (result.SheetsCount.HasValue && result.SheetsCount.Value > 0)
                line += $", planos {result.SheetsCount.Value}";
            return line;
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Closes with a true result whether or not an upload happened.
            DialogResult = true;
            Close();
        }

        private void OnOpenBimOffice(object sender, RoutedEventArgs e)
        {
            try
            {
                // Adds a project_id query only when a session project was resolved. A launch
                // failure is swallowed.
                var url = RumEndpoints.BimOfficeUrl;
                if (_sessionProjectId > 0)
                    url += "?project_id=" + _sessionProjectId;
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch
            {
                // Best-effort external link.
            }
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            // Opens the folder that holds the geometry file. It returns silently if there is no
            // path or the folder is gone.
            if (Summary == null || string.IsNullOrWhiteSpace(Summary.GeometryPath))
                return;
            var folder = Path.GetDirectoryName(Summary.GeometryPath);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                return;
            try
            {
                Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch
            {
                // Best effort only.
            }
        }

        private void OnCopyPaths(object sender, RoutedEventArgs e)
        {
            if (Summary == null)
                return;
            // Geometry and metadata lines are always included, even when blank. The plans, SVG and
            // manifest lines are added only when those paths are set.
            var sb = new StringBuilder();
            sb.AppendLine($"Geometry: {Summary.GeometryPath}");
            sb.AppendLine($"Metadata: {Summary.MetadataPath}");
            if (!string.IsNullOrWhiteSpace(Summary.PlansPdfPath))
                sb.AppendLine($"Planos PDF: {Summary.PlansPdfPath}");
            if (!string.IsNullOrWhiteSpace(Summary.SvgZipPath))
                sb.AppendLine($"Paquete SVG: {Summary.SvgZipPath}");
            if (!string.IsNullOrWhiteSpace(Summary.SheetsManifestPath))
                sb.AppendLine($"Manifest planos: {Summary.SheetsManifestPath}");
            Clipboard.SetText(sb.ToString());
        }
    }
}
