/*
 * Runs a three-step setup wizard around an embedded WebView2 browser, with _step (1 to 3) deciding
 * what the buttons do and what UpdateStepUi shows. In step 1 the user signs in on the portal page.
 * When a navigation ends away from the login page, or Next is pressed, the current-user endpoint
 * is loaded in the same browser and its body text is parsed as JSON. Step 2 reads the project list
 * the same way, filters it with a search box and copies the selected entry into _projectInfo;
 * _creatingProject swaps the list for the portal so a project can be made there. Step 3 shows a
 * summary, writes rule-of-thumb design text from two combo boxes and passes user and project to
 * the setup applier before closing. Every portal read waits for NavigateAsync before reading the
 * page, and it reuses the browser's signed-in session.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.Services;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BeldeVel.UI{
public partial class StartWithRumWizardWindow : Window
    {
        /// <summary>
        /// Revit application handle, used to parent this window and passed to the setup applier.
        /// </summary>
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Backing list for the project ListBox, cleared and refilled on every load so one default
        /// view can keep filtering it.
        /// </summary>
        private readonly ObservableCollection<ProjectItem> _projects;
        /// <summary>
        /// Filtered view over _projects; it stays null until the first load, which is why the
        /// search handler uses a null-conditional Refresh.
        /// </summary>
        private ICollectionView _projectView;
        /// <summary>
        /// Set only after a current-user response parses successfully.
        /// </summary>
        private RumUserInfo _userInfo;
        /// <summary>
        /// Copied from the list selection and cleared only by Back from step 2, so a reload that
        /// empties the list does not clear it.
        /// </summary>
        private RumProjectInfo _projectInfo;
        /// <summary>
        /// Blocks re-entrant auto-login. HandleLoginAsync navigates itself, which raises
        /// NavigationCompleted again, and while this is true that handler returns at once.
        /// </summary>
        private bool _loginCheckInProgress;
        /// <summary>
        /// Step 2 sub-mode: true shows the portal browser for creating a project, false shows the
        /// project list.
        /// </summary>
        private bool _creatingProject;
        /// <summary>
        /// Kept so that popup windows use the same environment, and so the same user data folder
        /// and cookies, as the main browser.
        /// </summary>
        private CoreWebView2Environment _rumWebViewEnvironment;
        private int _step = 1;

        /// <summary>
        /// Browser setup waits for Loaded, because it is asynchronous and a constructor cannot
        /// await it.
        /// </summary>
        public StartWithRumWizardWindow(UIApplication uiapp)
        {
            WpfBootstrap.PrepareRumWindow(this);
            _uiapp = uiapp;
            _projects = new ObservableCollection<ProjectItem>();
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, _uiapp);
            Loaded += StartWithRumWizardWindow_Loaded;
        }

        /// <summary>
        /// The wide catch is needed because an exception leaving an async void handler has no
        /// caller to observe it. The permanent handler is attached before the first navigation, so
        /// that navigation's completion also reaches the auto-advance check.
        /// </summary>
        private async void StartWithRumWizardWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await InitializeWebViewAsync();
                RumBrowser.NavigationCompleted += RumBrowser_NavigationCompletedHandler;
                await NavigateAsync(RumEndpoints.LoginUrl);
                UpdateStepUi();
            }
            catch (Exception ex)
            {
                StatusText.Text = "No se pudo iniciar el asistente. Revisa la instalación de WebView2.";
                Autodesk.Revit.UI.TaskDialog.Show("RÜM | Inicio", "No se pudo iniciar el asistente.\n\n" + ex.Message);
            }
        }

        private async Task InitializeWebViewAsync()
        {
            // WebView2 keeps its profile here under roaming AppData, so browser data persists
            // between runs. CreateDirectory does nothing if the folder already exists.
            var userData = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "BeldeVel",
                "WebView2");
            System.IO.Directory.CreateDirectory(userData);

            // A null browser folder makes WebView2 use the installed runtime.
            _rumWebViewEnvironment = await CoreWebView2Environment.CreateAsync(null, userData, null);
            await RumBrowser.EnsureCoreWebView2Async(_rumWebViewEnvironment);
            if (RumBrowser.CoreWebView2 == null)
                throw new InvalidOperationException("No se pudo inicializar WebView2.");

            RumBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            RumBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // Pages that open new windows are routed into the popup handler below instead of the
            // default WebView2 popup.
            RumBrowser.CoreWebView2.NewWindowRequested += RumBrowser_NewWindowRequested;
        }

        private async void RumBrowser_NewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Setting Handled suppresses the default popup. A blank URI then opens nothing at all.
            e.Handled = true;
            var uri = e.Uri;
            if (string.IsNullOrWhiteSpace(uri)) return;

            var popup = new Window
            {
                Title = "RÜM — autorización",
                Width = 720,
                Height = 840,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var wv = new WebView2();
            popup.Content = wv;
            popup.Show();

            try
            {
                // Sharing the main environment lets a sign-in done in the popup show up in the
                // main browser's session. Without it the popup falls back to a default
                // environment.
                if (_rumWebViewEnvironment != null)
                    await wv.EnsureCoreWebView2Async(_rumWebViewEnvironment).ConfigureAwait(true);
                else
                    await wv.EnsureCoreWebView2Async(null, null).ConfigureAwait(true);

                if (wv.CoreWebView2 != null)
                    wv.CoreWebView2.Navigate(uri);
            }
            catch (Exception ex)
            {
                Autodesk.Revit.UI.TaskDialog.Show("RÜM | Inicio", "No se pudo abrir la ventana de autorización.\n\n" + ex.Message);
                // Failed initialisation closes the already-shown popup so no empty window is left
                // behind.
                popup.Close();
            }
        }

        /// <summary>
        /// Auto-advance runs only on step 1, only when no check is running, and only when the
        /// current URL does not contain "login.php" (case-insensitive). For example, after the
        /// login form submits and the portal redirects to any other page, the session is checked
        /// automatically.
        /// </summary>
        private async void RumBrowser_NavigationCompletedHandler(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (_step != 1 || _loginCheckInProgress)
            {
                return;
            }

            var source = RumBrowser.Source?.ToString() ?? string.Empty;
            if (source.Contains("login.php", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await TryAutoAdvanceLoginAsyncInternal();
        }

        /// <summary>
        /// The flag is set before awaiting and cleared in finally, so a thrown check does not leave
        /// auto-advance switched off. NextButton on step 1 goes through here too, so the
        /// navigations of its check do not start a second one.
        /// </summary>
        private async Task TryAutoAdvanceLoginAsyncInternal()
        {
            _loginCheckInProgress = true;
            try
            {
                await HandleLoginAsync();
            }
            finally
            {
                _loginCheckInProgress = false;
            }
        }

        /// <summary>
        /// Turns the NavigationCompleted event into an awaitable task. The handler is attached
        /// before the navigation starts so the completion cannot be missed; navigating to the
        /// address already shown loads it again, so a reload also completes. It detaches on the
        /// first completion it sees, and IsSuccess is not checked, so a failed navigation also
        /// resumes the caller. There is no timeout.
        /// </summary>
        private async Task NavigateAsync(string url)
        {
            var tcs = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null;
            handler = (object s, CoreWebView2NavigationCompletedEventArgs e) =>
            {
                RumBrowser.NavigationCompleted -= handler;
                tcs.TrySetResult(true);
            };

            RumBrowser.NavigationCompleted += handler;
            RumBrowser.CoreWebView2.Navigate(url);
            await tcs.Task;
        }

        /// <summary>
        /// Reads the rendered body text of the page, which for a JSON endpoint is the JSON itself,
        /// fetched with the browser's cookies.
        /// </summary>
        private async Task<string> NavigateAndExtractJsonAsync(string url)
        {
            await NavigateAsync(url);
            var html = await RumBrowser.ExecuteScriptAsync("document.body.innerText");
            return NormalizeWebViewJson(html);
        }

        /// <summary>
        /// Unwraps the script result. For example, a body of {"id":5} arrives as a quoted, escaped
        /// string literal, and deserializing it as a string yields {"id":5}. A script result of
        /// null deserializes to null. Blank input returns null.
        /// </summary>
        private static string NormalizeWebViewJson(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return null;
            }

            try
            {
                // ExecuteScriptAsync returns JSON-encoded string literal.
                return JsonConvert.DeserializeObject<string>(raw)?.Trim();
            }
            catch
            {
                // Fallback when the result is not a valid JSON string: it strips surrounding
                // quotes but leaves escapes in place.
                return raw.Trim().Trim('"');
            }
        }

        /// <summary>
        /// Next means a different action on each step: check the session, advance to the summary,
        /// or apply the setup.
        /// </summary>
        private async void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_step == 1)
            {
                await TryAutoAdvanceLoginAsyncInternal();
            }
            else if (_step == 2)
            {
                if (_projectInfo == null)
                {
                    StatusText.Text = "Seleccione un proyecto para continuar.";
                    return;
                }

                _step = 3;
                UpdateStepUi();
            }
            else
            {
                ApplySetup();
            }
        }

        /// <summary>
        /// Loading the current-user endpoint replaces the visible page, so on failure the login
        /// page is reloaded and the wizard stays on step 1. On success step 2 is shown in list mode
        /// before the projects load, so the loading status is visible.
        /// </summary>
        private async Task HandleLoginAsync()
        {
            StatusText.Text = "Validando sesión...";
            var meJson = await NavigateAndExtractJsonAsync(RumEndpoints.MeUrl);

            if (string.IsNullOrWhiteSpace(meJson) || !TryParseUserInfo(meJson, out var userInfo))
            {
                StatusText.Text = "Please log in.";
                await NavigateAsync(RumEndpoints.LoginUrl);
                return;
            }

            _userInfo = userInfo;
            _step = 2;
            _creatingProject = false;
            StatusText.Text = string.Empty;
            UpdateStepUi();
            await LoadProjectsAsync();
        }

        /// <summary>
        /// Any parse problem gives an empty result, so a failed load shows an empty list with the
        /// "not found" status. GetDefaultView returns the same default view for the same
        /// collection, so the filter is reassigned to one view.
        /// </summary>
        private async Task LoadProjectsAsync()
        {
            StatusText.Text = "Cargando proyectos...";
            var projectsJson = await NavigateAndExtractJsonAsync(RumEndpoints.ProjectsUrl);
            _projects.Clear();
            foreach (var project in ParseProjects(projectsJson))
            {
                _projects.Add(project);
            }

            _projectView = CollectionViewSource.GetDefaultView(_projects);
            _projectView.Filter = FilterProject;
            ProjectList.ItemsSource = _projectView;
            StatusText.Text = _projects.Any() ? string.Empty : "No se encontraron proyectos.";
        }

        /// <summary>
        /// Only ProjectItem entries pass. A blank search shows everything; otherwise a
        /// case-insensitive substring match on DisplayLabel is used, so "p-01" matches "P-01 -
        /// Torre".
        /// </summary>
        private bool FilterProject(object obj)
        {
            if (!(obj is ProjectItem item)) return false;
            var text = ProjectSearchBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(text)) return true;
            return item.DisplayLabel.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ProjectSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            _projectView?.Refresh();
        }

        /// <summary>
        /// Deselection, such as the list being cleared on reload, leaves the previous _projectInfo
        /// in place. Outside step 2 Next stays enabled.
        /// </summary>
        private void ProjectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProjectList.SelectedItem is ProjectItem selected)
            {
                _projectInfo = new RumProjectInfo
                {
                    ProjectId = selected.ProjectId,
                    ProjectCode = selected.ProjectCode,
                    ProjectName = selected.ProjectName,
                    ProjectRole = selected.ProjectRole
                };
            }

            NextButton.IsEnabled = _step != 2 || _projectInfo != null;
        }

        /// <summary>
        /// Going from step 2 to step 1 forgets the project and reloads the login page without
        /// awaiting. That page's NavigationCompleted passes through the auto-advance check, so if
        /// it lands on a URL without "login.php" the session is checked again. Going from step 3 to
        /// step 2 keeps the selection.
        /// </summary>
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (_step == 2)
            {
                _step = 1;
                _creatingProject = false;
                _projectInfo = null;
                UpdateStepUi();
                _ = NavigateAsync(RumEndpoints.LoginUrl);
            }
            else if (_step == 3)
            {
                _step = 2;
                UpdateStepUi();
            }
        }

        /// <summary>
        /// The only place that maps _step and _creatingProject to the layout. In step 2 list mode
        /// the project panel spans both grid columns, because the browser underneath is collapsed.
        /// In the other steps it goes back to one column.
        /// </summary>
        private void UpdateStepUi()
        {
            BackButton.IsEnabled = _step > 1;
            if (_step == 1)
            {
                StepTitle.Text = "Paso 1: Login";
                ProjectPanel.Visibility = Visibility.Collapsed;
                SummaryPanel.Visibility = Visibility.Collapsed;
                RumBrowser.Visibility = Visibility.Visible;
                System.Windows.Controls.Grid.SetColumn(ProjectPanel, 1);
                System.Windows.Controls.Grid.SetColumnSpan(ProjectPanel, 1);
                ProjectsButton.Visibility = Visibility.Collapsed;
                NextButton.IsEnabled = true;
                NextButton.Content = "Continue";
            }
            else if (_step == 2)
            {
                // In create mode the browser replaces the list, and the Proyectos button is the
                // way back. Next stays disabled in create mode even if a project was already
                // chosen.
                StepTitle.Text = _creatingProject ? "Paso 2: Crear proyecto" : "Paso 2: Seleccionar proyecto";
                ProjectPanel.Visibility = _creatingProject ? Visibility.Collapsed : Visibility.Visible;
                SummaryPanel.Visibility = Visibility.Collapsed;
                RumBrowser.Visibility = _creatingProject ? Visibility.Visible : Visibility.Collapsed;
                System.Windows.Controls.Grid.SetColumn(ProjectPanel, 0);
                System.Windows.Controls.Grid.SetColumnSpan(ProjectPanel, 2);
                ProjectsButton.Visibility = _creatingProject ? Visibility.Visible : Visibility.Collapsed;
                NextButton.IsEnabled = _projectInfo != null && !_creatingProject;
                NextButton.Content = "Continue";
            }
            else
            {
                StepTitle.Text = "Paso 3: Apply Setup";
                ProjectPanel.Visibility = Visibility.Collapsed;
                SummaryPanel.Visibility = Visibility.Visible;
                RumBrowser.Visibility = Visibility.Collapsed;
                System.Windows.Controls.Grid.SetColumn(ProjectPanel, 1);
                System.Windows.Controls.Grid.SetColumnSpan(ProjectPanel, 1);
                ProjectsButton.Visibility = Visibility.Collapsed;
                NextButton.IsEnabled = true;
                NextButton.Content = "Apply";
                // Refilled every time step 3 is entered, which also clears any earlier design-rule
                // output.
                FillSummary();
            }
        }

        /// <summary>
        /// Navigations here do not trigger auto-advance, because _step is 2. The new project
        /// appears only after Recargar.
        /// </summary>
        private async void CreateProjectButton_Click(object sender, RoutedEventArgs e)
        {
            _creatingProject = true;
            StatusText.Text = "Crea un proyecto en el portal y vuelve para recargar la lista.";
            UpdateStepUi();
            await NavigateAsync(RumEndpoints.BaseUrl);
        }

        private async void RefreshProjectsButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadProjectsAsync();
        }

        /// <summary>
        /// Returns to the list without reloading it, so it shows the last loaded projects.
        /// </summary>
        private void ProjectsButton_Click(object sender, RoutedEventArgs e)
        {
            _creatingProject = false;
            StatusText.Text = string.Empty;
            UpdateStepUi();
        }

        private void FillSummary()
        {
            // The user line falls back from display name to id. Company and project fall back to
            // an empty label when values are missing.
            SummaryUser.Text = "Usuario: " + (_userInfo?.DisplayName ?? _userInfo?.UserId);
            SummaryCompany.Text = "Empresa: " + _userInfo?.CompanyId;
            // The project name falls back to the code when blank. For example, code "P-01", no
            // name and id "17" give "Proyecto: P-01 (17)".
            var name = _projectInfo?.ProjectName;
            if (string.IsNullOrWhiteSpace(name))
            {
                name = _projectInfo?.ProjectCode;
            }

            SummaryProject.Text = $"Proyecto: {name} ({_projectInfo?.ProjectId})";
            BioclimaticOutputText.Text = "Selecciona clima/orientación y usa los botones para generar reglas rápidas de diseño energético temprano.";
        }

        private void GenerateWindowRatio_Click(object sender, RoutedEventArgs e)
        {
            var climate = GetSelectedComboText(ClimateZoneCombo);
            var orientation = GetSelectedComboText(MainOrientationCombo);

            // Exact match on the climate text, so "Templado" or any other value gets the default
            // range. Orientation is only echoed.
            var wwr = climate switch
            {
                "Cálido-húmedo" => "20-30% en Este/Oeste y 30-40% en Norte/Sur con control solar",
                "Cálido-seco" => "15-25% en Este/Oeste y 25-35% en Norte/Sur con sombreamiento profundo",
                "Frío" => "20-30% en Norte, 30-45% en Sur para ganancia solar pasiva",
                _ => "25-35% equilibrado, priorizando iluminación natural sin sobrecalentamiento"
            };

            BioclimaticOutputText.Text =
                $"[Window Ratio]\nClima: {climate}\nOrientación principal: {orientation}\n" +
                $"Recomendación WWR inicial: {wwr}.\n" +
                "Siguiente paso: validar con análisis de carga y deslumbramiento en etapa conceptual.";
        }

        private void GenerateLouvers_Click(object sender, RoutedEventArgs e)
        {
            var climate = GetSelectedComboText(ClimateZoneCombo);
            var orientation = GetSelectedComboText(MainOrientationCombo);

            // "Norte" and any other unmatched orientation fall to the mixed default.
            var louver = orientation switch
            {
                "Este" or "Oeste" => "Lamas verticales cada 0.60m-1.00m, ángulo 25°-45°",
                "Sur" => "Lamas horizontales con separación 0.40m-0.80m",
                _ => "Mixto ligero con prioridad a luz difusa"
            };

            BioclimaticOutputText.Text =
                $"[Louvers Paramétricos]\nClima: {climate}\nOrientación principal: {orientation}\n" +
                $"Configuración sugerida: {louver}.\n" +
                "Parámetros recomendados: profundidad, separación, inclinación y porcentaje de apertura.";
        }

        private void GenerateVentilatedFacade_Click(object sender, RoutedEventArgs e)
        {
            var climate = GetSelectedComboText(ClimateZoneCombo);
            // Only "Frío" changes cavity and insulation; every other climate gets the warm values.
            var cavity = climate == "Frío" ? "3-6 cm" : "5-10 cm";
            var airSealing = climate == "Frío" ? "alta (U objetivo baja)" : "media-alta";

            BioclimaticOutputText.Text =
                $"[Fachada Ventilada]\nClima: {climate}\n" +
                $"Cámara de aire recomendada: {cavity}.\n" +
                $"Aislación sugerida: {airSealing}.\n" +
                "Parámetros recomendados: espesor de cámara, % área de entrada/salida, tipo de piel exterior.";
        }

        private void GenerateRoofElements_Click(object sender, RoutedEventArgs e)
        {
            var climate = GetSelectedComboText(ClimateZoneCombo);
            var orientation = GetSelectedComboText(MainOrientationCombo);

            // The case-insensitive prefix covers both warm climates, while the roof rule below
            // needs the exact humid value.
            var overhang = climate.StartsWith("Cálido", StringComparison.OrdinalIgnoreCase)
                ? "Aleros/volados 0.80m-1.50m"
                : "Aleros/volados 0.40m-0.90m";

            var roof = climate == "Cálido-húmedo"
                ? "Faldón inclinado para evacuación rápida de lluvia"
                : "Faldón según estrategia térmica y material";

            BioclimaticOutputText.Text =
                $"[Aleros, Volados y Faldones]\nClima: {climate}\nOrientación principal: {orientation}\n" +
                $"Recomendación: {overhang}.\n" +
                $"Cubierta: {roof}.\n" +
                "Parámetros recomendados: longitud de volado, altura de dintel, inclinación y factor de sombra.";
        }

        /// <summary>
        /// Returns the item content, or the combo text when no ComboBoxItem is selected, and an
        /// empty string for null. This means callers never get null and StartsWith cannot throw.
        /// </summary>
        private static string GetSelectedComboText(ComboBox combo)
        {
            if (combo?.SelectedItem is ComboBoxItem item)
            {
                return item.Content?.ToString() ?? string.Empty;
            }

            return combo?.Text ?? string.Empty;
        }

        /// <summary>
        /// The applier runs synchronously and reports progress through the callback. On success the
        /// window closes. On an exception the message is shown and the wizard stays on step 3, so
        /// Apply can be pressed again.
        /// </summary>
        private void ApplySetup()
        {
            try
            {
                StatusText.Text = "Aplicando configuración...";
                RumSetupApplier.Apply(_uiapp, _userInfo, _projectInfo, (status) =>
                {
                    StatusText.Text = status;
                });
                StatusText.Text = "Configuración aplicada.";
                Close();
            }
            catch (Exception ex)
            {
                Autodesk.Revit.UI.TaskDialog.Show("RÜM | Inicio", ex.Message);
            }
        }

        /// <summary>
        /// Field names are tried in order, for example user_id, then userId, then id. A user is
        /// accepted when it has an id or a name, so {"id":7,"role":"admin"} gives UserId "7" with
        /// no name. Any parse or shape exception returns false.
        /// </summary>
        private static bool TryParseUserInfo(string json, out RumUserInfo info)
        {
            info = null;
            if (string.IsNullOrWhiteSpace(json)) return false;

            try
            {
                var token = JToken.Parse(json);
                if (IsError(token)) return false;
                var userId = GetTokenValue(token, "user_id", "userId", "id");
                var companyId = GetTokenValue(token, "company_id", "companyId");
                var role = GetTokenValue(token, "role", "user_role");
                var name = GetTokenValue(token, "name", "display_name", "username", "email");

                if (string.IsNullOrWhiteSpace(userId) && string.IsNullOrWhiteSpace(name)) return false;

                info = new RumUserInfo
                {
                    UserId = userId,
                    CompanyId = companyId,
                    Role = role,
                    DisplayName = name
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The list is looked up under "projects", "data" or "data.projects". Entries are kept when
        /// they have an id or a code, and any exception gives an empty array.
        /// </summary>
        private static ProjectItem[] ParseProjects(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return Array.Empty<ProjectItem>();

            try
            {
                var token = JToken.Parse(json);
                if (IsError(token)) return Array.Empty<ProjectItem>();
                var array = token as JArray
                    ?? token["projects"] as JArray
                    ?? token["data"] as JArray
                    ?? token.SelectToken("data.projects") as JArray;

                if (array == null) return Array.Empty<ProjectItem>();

                return array.Select(item => new ProjectItem
                {
                    ProjectId = GetTokenValue(item, "project_id", "projectId", "id"),
                    ProjectCode = GetTokenValue(item, "project_code", "projectCode", "code"),
                    ProjectName = GetTokenValue(item, "project_name", "projectName", "name"),
                    ProjectRole = GetTokenValue(item, "project_role", "projectRole", "role", "user_role", "membership_role")
                }).Where(item => !string.IsNullOrWhiteSpace(item.ProjectId) || !string.IsNullOrWhiteSpace(item.ProjectCode)).ToArray();
            }
            catch
            {
                return Array.Empty<ProjectItem>();
            }
        }

        /// <summary>
        /// The first present field among success, ok and status decides: boolean false or the
        /// string "error" marks failure. Any nonblank "error" or "message" also counts as failure,
        /// whatever the success flag says.
        /// </summary>
        private static bool IsError(JToken token)
        {
            if (token == null) return true;
            if (token is JArray) return false;
            var successToken = token["success"] ?? token["ok"] ?? token["status"];
            if (successToken != null)
            {
                if (successToken.Type == JTokenType.Boolean && !successToken.Value<bool>())
                    return true;
                if (successToken.Type == JTokenType.String && successToken.ToString().Equals("error", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            var errorToken = token["error"] ?? token["message"];
            if (errorToken != null && !string.IsNullOrWhiteSpace(errorToken.ToString()))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the first field whose text is not blank. Numbers come back as their text, so 42
        /// gives "42". A JSON null gives empty text and is skipped.
        /// </summary>
        private static string GetTokenValue(JToken token, params string[] names)
        {
            foreach (var name in names)
            {
                var value = token[name];
                if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                    return value.ToString();
            }
            return null;
        }

        private class ProjectItem
        {
            public string ProjectId { get; set; }
            public string ProjectCode { get; set; }
            public string ProjectName { get; set; }
            public string ProjectRole { get; set; }
            /// <summary>
            /// With a name the label is code, " - ", name. Without a name it is the code, or the id
            /// when the code is null.
            /// </summary>
            public string DisplayLabel =>
                string.IsNullOrWhiteSpace(ProjectName) ? (ProjectCode ?? ProjectId) : ProjectCode + " - " + ProjectName;
        }
    }}
