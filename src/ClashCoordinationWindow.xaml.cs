/*
 * Shows the coordination issues of the session's validated project in a grid, lets the user edit
 * one issue in the side panel, and sends the edits back through RumBimIssuesClient.
 * LoadIssuesAsync is the only place that fills the shared state: it fetches metadata and the issue
 * list together, keeps each raw JObject in _sourceById keyed by its id, and builds display rows in
 * _allRows. The search box narrows _allRows locally, while the "mine only" box starts a fresh
 * server load. Selecting a row looks up its raw JSON to fill the editor. Saving posts a payload
 * built from that JSON and the edited fields, reloads, and reselects the saved issue.
 */
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using BeldeVel.Models;
using BeldeVel.Services;
using BeldeVel.UI;

namespace BeldeVel
{
    public partial class ClashCoordinationWindow
    {
        private readonly UIApplication _uiapp;
        private readonly RumBimIssuesClient _issuesClient;
        private readonly RumAuthStore _authStore = new RumAuthStore();
        private RumBimIssuesMetaResult _meta;
        /// <summary>
        /// Raw JSON of the issue shown in the detail panel. Save reads it as the base of the
        /// payload, so it must stay non-null whenever BtnSave is enabled.
        /// </summary>
        private JObject _selectedSource;
        /// <summary>
        /// Maps the issue's "id" string to its raw JSON, using ordinal comparison. Grid rows carry
        /// only display text, so selection and save go back through this map to reach the full
        /// record.
        /// </summary>
        private readonly Dictionary<string, JObject> _sourceById = new Dictionary<string, JObject>(StringComparer.Ordinal);
        /// <summary>
        /// Every row from the last successful load, before the search text is applied.
        /// ApplyGridFilter always starts from this list rather than from the grid's current
        /// contents.
        /// </summary>
        private readonly List<BimCoordinationIssueRow> _allRows = new List<BimCoordinationIssueRow>();
        /// <summary>
        /// True while LoadIssuesAsync repopulates the grid. While it is set, the filter and search
        /// handlers ignore events.
        /// </summary>
        private bool _suppressFilter;
        /// <summary>
        /// Set for the duration of a load. It rejects a second overlapping LoadIssuesAsync and
        /// mutes the filter handlers.
        /// </summary>
        private bool _loading;

        public ClashCoordinationWindow(UIApplication uiapp)
        {
            // Runs before InitializeComponent so the window is prepared before the XAML content is
            // built.
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            _uiapp = uiapp;
            _issuesClient = new RumBimIssuesClient(_authStore);
            RevitWindowHelper.SetOwner(this, uiapp);
            Loaded += ClashCoordinationWindow_Loaded;
            RefreshContextBanner();
            // A later automatic load in Loaded replaces this text when a project id is available.
            TxtLoadState.Text = "Listo. Pulsa «Actualizar» para cargar issues desde la plataforma.";
        }

        private void ClashCoordinationWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Loads automatically only when a positive numeric project id can be read. Otherwise
            // the banner and this message tell the user what to do.
            if (TryGetProjectId(out _))
                _ = LoadIssuesAsync();
        }

        private void RefreshContextBanner()
        {
            if (!RumSessionContext.HasValidatedSession)
            {
                TxtContext.Text = "Inicia sesión RÜM y valida un proyecto (comando Login o el botón de esta ventana).";
                return;
            }

            var p = RumSessionContext.CurrentProject;
            // A session without a parseable project id is reported the same as having no project.
            if (p == null || !TryGetProjectId(out var pid))
            {
                TxtContext.Text = "Sesión activa. Selecciona y valida un proyecto en Login RÜM.";
                return;
            }

            var code = string.IsNullOrWhiteSpace(p.ProjectCode) ? "—" : p.ProjectCode;
            var name = string.IsNullOrWhiteSpace(p.ProjectName) ? "Proyecto" : p.ProjectName;
            var user = RumSessionContext.CurrentUser?.DisplayName;
            var userSuffix = string.IsNullOrWhiteSpace(user) ? string.Empty : $" · {user}";
            TxtContext.Text = string.Format(CultureInfo.CurrentCulture, "Proyecto: {0} — {1} (id {2}){3}", code, name, pid, userSuffix);
        }

        /// <summary>
        /// Uses ProjectId when it has text and otherwise falls back to ProjectCode, trimmed and
        /// parsed with the invariant culture. For example, ProjectId " 42 " gives 42 and true.
        /// ProjectId empty with ProjectCode "ABC" gives false, and "0" also gives false because the
        /// id must be above zero.
        /// </summary>
        private static bool TryGetProjectId(out int projectId)
        {
            projectId = 0;
            var p = RumSessionContext.CurrentProject;
            if (p == null)
                return false;
            var raw = !string.IsNullOrWhiteSpace(p.ProjectId) ? p.ProjectId : p.ProjectCode;
            return int.TryParse(raw?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out projectId) && projectId > 0;
        }

        /// <summary>
        /// The "mine only" flag is sent to the server, so changing it needs a full reload rather
        /// than a local filter.
        /// </summary>
        private void Filter_Changed(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_suppressFilter || _loading)
                return;
            _ = LoadIssuesAsync();
        }

        private void TxtSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_suppressFilter || _loading)
                return;
            // Search text is applied locally to the loaded rows, without a server call.
            ApplyGridFilter();
        }

        private void ApplyGridFilter()
        {
            // The match is a case-insensitive substring test. Typing "open" keeps any row where a
            // listed column contains "Open", "REOPENED" and so on.
            var q = (TxtSearch?.Text ?? string.Empty).Trim();

            IEnumerable<BimCoordinationIssueRow> seq = _allRows;
            if (!string.IsNullOrWhiteSpace(q))
            {
                var needle = q.ToLowerInvariant();
                seq = seq.Where(r => RowMatchesSearch(r, needle));
            }

            GridIssues.ItemsSource = seq.ToList();
        }

        private static bool RowMatchesSearch(BimCoordinationIssueRow r, string needleLower)
        {
            // A null row or an empty needle counts as a match, so blank input leaves the list
            // whole.
            if (r == null || string.IsNullOrEmpty(needleLower))
                return true;
            var fields = new[]
            {
                r.Id, r.Status, r.Priority, r.Title, r.ClashKey,
                r.ElementA, r.ElementB, r.Assignee, r.Consultant, r.ValidationStatus
            };
            // Null fields are treated as empty text, so they never match a non-empty needle.
            return fields.Any(field => (field ?? string.Empty).ToLowerInvariant().Contains(needleLower));
        }

        private async void BtnRefresh_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            await LoadIssuesAsync().ConfigureAwait(true);
        }

        private async Task LoadIssuesAsync()
        {
            // A load already in progress wins, and this call returns without touching the UI.
            if (_loading)
                return;

            RefreshContextBanner();
            if (!RumSessionContext.HasValidatedSession)
            {
                TxtLoadState.Text = "Inicia sesión RÜM (botón «Iniciar sesión RÜM»).";
                return;
            }

            if (!TryGetProjectId(out var projectId))
            {
                TxtLoadState.Text = "Selecciona un proyecto en Login RÜM y pulsa Validar.";
                return;
            }

            _loading = true;
            BtnRefresh.IsEnabled = false;
            // Save stays disabled after the load. Only a new row selection turns it back on.
            BtnSave.IsEnabled = false;
            TxtLoadState.Text = "Cargando issues…";
            try
            {
                var mineOnly = ChkMineOnly?.IsChecked == true;
                // The current search text also goes to the server, so the list is pre-narrowed
                // there and then filtered again locally by ApplyGridFilter.
                var q = (TxtSearch?.Text ?? string.Empty).Trim();
                var metaTask = _issuesClient.FetchMetaAsync(projectId);
                var listTask = _issuesClient.FetchListAsync(projectId, mineOnly, q, 500);
                // Both requests run concurrently. Their results are read only after both have
                // finished, so .Result does not block here.
                await Task.WhenAll(metaTask, listTask).ConfigureAwait(true);

                var meta = metaTask.Result;
                var list = listTask.Result;

                // When the metadata call fails, the combos keep the values from the previous
                // successful load.
                if (meta.Ok)
                {
                    _meta = meta;
                    PopulateMetaCombos();
                }

                if (!list.Ok)
                {
                    TxtLoadState.Text = DescribeApiError(list.Message);
                    ClearGrid();
                    return;
                }

                _sourceById.Clear();
                _allRows.Clear();
                // Items without an "id" are skipped because they could not be looked up on
                // selection or save. If an id repeats, the map keeps the last JSON object while
                // both rows are listed.
                foreach (var item in list.Items)
                {
                    var idKey = item.Value<string>("id") ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(idKey))
                        continue;
                    _sourceById[idKey] = item;
                    _allRows.Add(RumBimIssuesClient.MapToGridRow(item));
                }

                // Repopulating the grid happens with the filter handlers muted. The flag is reset
                // in finally even if ApplyGridFilter throws.
                _suppressFilter = true;
                try
                {
                    ApplyGridFilter();
                }
                finally
                {
                    _suppressFilter = false;
                }

                ClearDetailPanel();
                // Uses the count reported by the list result, not the number of rows kept after
                // skipping id-less items.
                TxtLoadState.Text = list.Count == 0
                    ? (mineOnly
                        ? "0 issues (filtro «solo mis asignaciones»). Prueba desmarcar el filtro o crea issues en el portal."
                        : "0 issues en este proyecto. Crea clashes/issues en coordinación 3D del portal.")
                    : string.Format(CultureInfo.CurrentCulture, "{0} issue(s) cargados.", list.Count);
            }
            catch (Exception ex)
            {
                TxtLoadState.Text = "Error al cargar: " + ex.Message;
                ClearGrid();
            }
            finally
            {
                _loading = false;
                BtnRefresh.IsEnabled = true;
            }
        }

        /// <summary>
        /// Matches known codes after trimming, ignoring case, so " auth_required " becomes the
        /// session message. Unknown codes are shown as they are, and a blank code gives a generic
        /// message.
        /// </summary>
        private static string DescribeApiError(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return "No se pudo cargar la lista.";
            switch (code.Trim().ToUpperInvariant())
            {
                case "AUTH_REQUIRED":
                    return "Sesión no válida. Inicia sesión de nuevo.";
                case "PROJECT_NOT_ALLOWED":
                    return "Sin acceso a este proyecto.";
                case "PROJECT_REQUIRED":
                    return "Proyecto no configurado en la sesión del plugin.";
                default:
                    return code;
            }
        }

        private void ClearGrid()
        {
            _sourceById.Clear();
            _allRows.Clear();
            GridIssues.ItemsSource = null;
        }

        /// <summary>
        /// Each combo is editable, so a value from an issue that is missing in the metadata lists
        /// can still be shown and saved.
        /// </summary>
        private void PopulateMetaCombos()
        {
            FillCombo(CmbStatus, _meta?.Statuses);
            FillCombo(CmbPriority, _meta?.Priorities);
            FillCombo(CmbValidation, _meta?.ValidationStatuses);
        }

        private static void FillCombo(System.Windows.Controls.ComboBox combo, IList<string> codes)
        {
            if (combo == null)
                return;
            // Items are cleared first, so a null list leaves the combo empty and blank codes are
            // dropped.
            combo.Items.Clear();
            if (codes == null)
                return;
            foreach (var code in codes)
            {
                if (!string.IsNullOrWhiteSpace(code))
                    combo.Items.Add(code);
            }
        }

        private void BtnLogin_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var login = new RumLoginWindow(_uiapp);
            // The context is refreshed and issues reloaded only when the login dialog returns
            // true.
            if (login.ShowDialog() == true)
            {
                RefreshContextBanner();
                _ = LoadIssuesAsync();
            }
        }

        private void BtnOpenWeb_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The project id may be null here. Any failure to build or launch the link is
                // silently ignored.
                var pid = RumSessionContext.CurrentProject?.ProjectId;
                var url = RumEndpoints.BimIssuesManagementUrlForProject(pid);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
                // noop
            }
        }

        private void GridIssues_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // A row whose id has no entry in _sourceById is treated like no selection: the panel
            // is cleared and both buttons are disabled.
            if (GridIssues.SelectedItem is BimCoordinationIssueRow row && _sourceById.TryGetValue(row.Id ?? string.Empty, out var source))
            {
                _selectedSource = source;
                BindDetailFromSource(source);
                // Selecting in Revit is offered when at least one of the two element fields has
                // text.
                var hasRevitElements = !string.IsNullOrWhiteSpace(row.ElementA) || !string.IsNullOrWhiteSpace(row.ElementB);
                BtnSelectRevit.IsEnabled = hasRevitElements;
                BtnSave.IsEnabled = true;
            }
            else
            {
                _selectedSource = null;
                ClearDetailPanel();
                BtnSelectRevit.IsEnabled = false;
                BtnSave.IsEnabled = false;
            }
        }

        /// <summary>
        /// Reads the snake_case keys of the raw JSON rather than the grid row, so fields the grid
        /// does not show, such as notes and corrective action, are filled in. Missing values become
        /// empty text, or "—" in the title.
        /// </summary>
        private void BindDetailFromSource(JObject source)
        {
            var id = source.Value<string>("id") ?? "—";
            var title = source.Value<string>("title") ?? "—";
            TxtDetailTitle.Text = "#" + id + " · " + title;
            CmbStatus.Text = source.Value<string>("status") ?? string.Empty;
            CmbPriority.Text = source.Value<string>("priority") ?? string.Empty;
            CmbValidation.Text = source.Value<string>("validation_status") ?? string.Empty;
            TxtNotes.Text = source.Value<string>("notes") ?? string.Empty;
            TxtDescription.Text = source.Value<string>("description") ?? string.Empty;
            TxtCorrective.Text = source.Value<string>("corrective_action") ?? string.Empty;
        }

        private void ClearDetailPanel()
        {
            TxtDetailTitle.Text = "—";
            CmbStatus.Text = string.Empty;
            CmbPriority.Text = string.Empty;
            CmbValidation.Text = string.Empty;
            TxtNotes.Text = string.Empty;
            TxtDescription.Text = string.Empty;
            TxtCorrective.Text = string.Empty;
        }

        private async void BtnSave_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Without a selected issue or a valid project id, the click does nothing.
            if (_selectedSource == null || !TryGetProjectId(out var projectId))
                return;

            BtnSave.IsEnabled = false;
            TxtLoadState.Text = "Guardando…";
            try
            {
                // The payload starts from the issue's original JSON, and the editor's current
                // texts are passed in as the edited values.
                var payload = RumBimIssuesClient.BuildSavePayload(
                    _selectedSource,
                    projectId,
                    CmbStatus.Text,
                    CmbPriority.Text,
                    CmbValidation.Text,
                    TxtNotes.Text,
                    TxtDescription.Text,
                    TxtCorrective.Text);

                var saved = await _issuesClient.SaveAsync(payload).ConfigureAwait(true);
                if (!saved.Ok)
                {
                    TxtLoadState.Text = "No guardado: " + DescribeApiError(saved.Message);
                    return;
                }

                TxtLoadState.Text = "Guardado en plataforma (#" + saved.Id + ").";
                await LoadIssuesAsync().ConfigureAwait(true);
                // Prefers the id returned by the save. If that is 0 or less, it falls back to the
                // original issue's id, read from the payload because the reload has cleared the
                // selection; for example, saved.Id 0 with source id "17" reselects row "17".
                var selectId = saved.Id > 0
                    ? saved.Id.ToString(CultureInfo.InvariantCulture)
                    : (payload.Value<string>("id") ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(selectId))
                {
                    // Reselects only if the reloaded rows still contain that id, then scrolls it
                    // into view.
                    var match = _allRows.FirstOrDefault(r => string.Equals(r.Id, selectId, StringComparison.Ordinal));
                    if (match != null)
                    {
                        GridIssues.SelectedItem = match;
                        GridIssues.ScrollIntoView(match);
                    }
                }
            }
            catch (Exception ex)
            {
                TxtLoadState.Text = "Error al guardar: " + ex.Message;
            }
            finally
            {
                // Save is re-enabled only while an issue is still selected, whether the save
                // succeeded, was rejected or threw.
                BtnSave.IsEnabled = _selectedSource != null;
            }
        }

        private void BtnSelectRevit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Passes both element fields as shown in the grid.
            if (GridIssues.SelectedItem is BimCoordinationIssueRow row)
                CoordinationIssueRevitSelection.TrySelectIssueElements(_uiapp, row.ElementA, row.ElementB);
        }

        private void BtnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
