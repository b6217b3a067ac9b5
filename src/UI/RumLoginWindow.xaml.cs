/*
 * Runs the modal sign-in dialog inside Revit. The user posts email and password, the returned
 * session cookie is stored, and the project list is fetched with that cookie into the project
 * combo box. Validate then fetches the signed-in user, publishes user and project to
 * RumSessionContext and closes with DialogResult true. The fetch helpers return null until a
 * password sign-in in this window has succeeded, so that step must come first. Which button is the
 * default moves from sign-in to validate once projects load, and the PreviewKeyDown handler reads
 * that state to route Enter.
 */
using Autodesk.Revit.UI;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;
using BeldeVel.Localization;
using BeldeVel.Models;
using BeldeVel.Services;

using Hyperlink = System.Windows.Documents.Hyperlink;

namespace BeldeVel.UI
{
    public partial class RumLoginWindow : Window
    {
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Holds the session cookie between sign-in and the later project and user requests; the
        /// same store also receives the session token on validation.
        /// </summary>
        private readonly RumAuthStore _authStore = new RumAuthStore();
        /// <summary>
        /// Set only after a successful password sign-in here. Until then FetchMeJsonAsync,
        /// FetchProjectsJsonAsync and TryBuildSessionCookieHeaderAsync return null, so a cookie
        /// already in the store is not used by this window.
        /// </summary>
        private bool _sessionFromNative;
        /// <summary>
        /// Guards UiLanguageCombo_SelectionChanged while Loaded sets the initial selection, so
        /// showing the current language does not write it back as a new preference.
        /// </summary>
        private bool _suppressUiLanguageChange;

        /// <summary>
        /// Results for the caller after the dialog closes; IsAuthenticated becomes true only at the
        /// end of a successful ValidateButton_Click.
        /// </summary>
        public bool IsAuthenticated { get; private set; }
        public RumUserInfo AuthenticatedUser { get; private set; }
        public RumProjectInfo SelectedProject { get; private set; }

        public RumLoginWindow(UIApplication uiapp)
        {
            // Preferences are reloaded before InitializeComponent and before Loaded runs
            // ApplyLocalizedUi, so every T lookup in this window reads them after the reload.
            WpfBootstrap.PrepareRumWindow(this);
            RumUiPreferences.Reload();
            _uiapp = uiapp;
            InitializeComponent();
            RevitWindowHelper.SetOwner(this, _uiapp);
            Loaded += RumLoginWindow_Loaded;
        }
        /// <summary>
        /// Only one button is default at a time; RumLoginWindow_PreviewKeyDown decides what Enter
        /// does from these flags.
        /// </summary>
        private void SetPrimaryActionToLogin()
        {
            NativeLoginButton.IsDefault = true;
            ValidateButton.IsDefault = false;
        }

        private void SetPrimaryActionToValidate()
        {
            NativeLoginButton.IsDefault = false;
            ValidateButton.IsDefault = true;
        }

        /// <summary>
        /// Routes a bare Enter. With Validate as the enabled default, Enter outside the email and
        /// password fields clicks Validate; inside them it is left unhandled. With sign-in as the
        /// default, only Enter in a password field clicks sign-in, so Enter in the email field
        /// raises nothing from here. Any other case passes through unhandled.
        /// </summary>
        private void RumLoginWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
                return;

            if (System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
                return;

            // Enter in an open drop-down is left to the combo box so it commits the highlighted
            // item instead of clicking a button.
            if (e.OriginalSource is ComboBox cb && cb.IsDropDownOpen)
                return;

            // Enter on the hyperlink stays with the hyperlink so it opens the recovery page.
            if (e.OriginalSource is Hyperlink)
                return;

            // Both the masked and the plain password box count, because only one of them is
            // visible at a time.
            var focused = System.Windows.Input.FocusManager.GetFocusedElement(this);
            bool inCredentialFields =
                focused == NativeEmailText ||
                focused == NativePasswordBox ||
                focused == NativePasswordPlainText;

            if (ValidateButton.IsDefault && ValidateButton.IsEnabled)
            {
                // In a credential field the event is not marked handled and no click is raised
                // here.
                if (!inCredentialFields)
                {
                    e.Handled = true;
                    ValidateButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }

                return;
            }

            if (NativeLoginButton.IsDefault && NativeLoginButton.IsEnabled && inCredentialFields)
            {
                // Raising ClickEvent runs NativeLoginButton_Click just as a mouse click would;
                // Handled stops the key going further.
                if (focused == NativePasswordBox || focused == NativePasswordPlainText)
                {
                    e.Handled = true;
                    NativeLoginButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
            }
        }

        /// <summary>
        /// Picks the text when called, so strings already assigned keep their language until
        /// ApplyLocalizedUi runs again.
        /// </summary>
        private static string T(string es, string en) => RumUiPreferences.IsSpanish ? es : en;

        private void RumLoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is cleared in finally so that a failure while selecting the item cannot
            // leave language changes ignored.
            _suppressUiLanguageChange = true;
            try
            {
                var code = RumUiPreferences.EffectiveLanguage;
                foreach (var item in UiLanguageCombo.Items.OfType<ComboBoxItem>())
                {
                    // The match ignores case, so a stored "EN" still selects the item tagged "en".
                    if (string.Equals(item.Tag as string, code, StringComparison.OrdinalIgnoreCase))
                    {
                        UiLanguageCombo.SelectedItem = item;
                        break;
                    }
                }

                // With no match the first item is selected, and because the flag is still set the
                // stored preference stays as it was.
                if (UiLanguageCombo.SelectedItem == null && UiLanguageCombo.Items.Count > 0)
                    UiLanguageCombo.SelectedIndex = 0;
            }
            finally
            {
                _suppressUiLanguageChange = false;
            }

            // Runs after the combo box is settled; the status line is set separately because
            // ApplyLocalizedUi does not touch StatusText.
            ApplyLocalizedUi();
            StatusText.Text = T("Ingresa correo y contraseña, luego elige proyecto y valida.", "Enter email and password, then pick a project and validate.");
        }

        /// <summary>
        /// Rewrites every label from T and is called again on each language change; status text and
        /// project labels already shown are not refreshed here.
        /// </summary>
        private void ApplyLocalizedUi()
        {
            Title = T("RÜM — Acceso", "RÜM — Sign in");
            HeaderSubtitleTextBlock.Text =
                T("Inicia sesión con tu correo y contraseña, luego elige proyecto y pulsa Validar.", "Sign in with your email and password, then choose a project and tap Validate.");
            UiLanguageLabelText.Text = T("Idioma del complemento:", "Add-in language:");
            RibbonRestartHintText.Text =
                T("La cinta de Revit usará este idioma la próxima vez que inicies Revit.", "The Revit ribbon will use this language the next time you start Revit.");
            LblEmail.Content = T("Correo", "Email");
            LblPassword.Content = T("Contraseña", "Password");
            if (ShowPasswordCheckBox != null)
                ShowPasswordCheckBox.Content = T("Mostrar contraseña", "Show password");
            NativeLoginButton.Content = T("Entrar", "Sign in");
            NativeLoginHintText.Text =
                T("Usa la misma cuenta que en portal.example. La sesión se guarda solo en este equipo.", "Use the same account as on portal.example. The session is stored only on this computer.");
            if (ForgotPasswordLinkText != null)
                ForgotPasswordLinkText.Text = T("¿Olvidaste tu contraseña?", "Forgot password?");
            TbProjectLabel.Text = T("Proyecto:", "Project:");
            RefreshProjectsButton.Content = T("Recargar", "Refresh");
            CancelButton.Content = T("Cancelar", "Cancel");
            ValidateButton.Content = T("Validar y continuar", "Validate and continue");
        }

        /// <summary>
        /// UseShellExecute hands the URL to the system's default handler. A launch failure is shown
        /// in a TaskDialog instead of escaping the click handler.
        /// </summary>
        private void ForgotPasswordHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = RumEndpoints.PasswordRecoveryUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                TaskDialog.Show(T("RÜM | Acceso", "RÜM | Sign in"), ex.Message);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Swaps between the masked box and a plain text box in the same grid cell. The current
        /// text is copied into the box being shown so both agree at the moment of the switch, and
        /// focus moves to the visible one.
        /// </summary>
        private void ShowPasswordCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            var show = ShowPasswordCheckBox?.IsChecked == true;
            if (NativePasswordBox == null || NativePasswordPlainText == null)
                return;

            if (show)
            {
                NativePasswordPlainText.Text = NativePasswordBox.Password ?? string.Empty;
                NativePasswordBox.Visibility = Visibility.Collapsed;
                NativePasswordPlainText.Visibility = Visibility.Visible;
                NativePasswordPlainText.Focus();
            }
            else
            {
                NativePasswordBox.Password = NativePasswordPlainText.Text ?? string.Empty;
                NativePasswordPlainText.Visibility = Visibility.Collapsed;
                NativePasswordBox.Visibility = Visibility.Visible;
                NativePasswordBox.Focus();
            }
        }

        /// <summary>
        /// Reads whichever password control is visible, because the hidden one still holds the
        /// value from the last toggle and misses later edits.
        /// </summary>
        private string GetPasswordForLogin()
        {
            if (NativePasswordPlainText != null && NativePasswordPlainText.Visibility == Visibility.Visible)
                return NativePasswordPlainText.Text ?? string.Empty;
            return NativePasswordBox?.Password ?? string.Empty;
        }

        /// <summary>
        /// The item's Tag is the language code; the new value is saved through RumUiPreferences and
        /// the labels are rebuilt at once.
        /// </summary>
        private void UiLanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressUiLanguageChange)
                return;

            if (UiLanguageCombo.SelectedItem is ComboBoxItem item && item.Tag is string code)
            {
                RumUiPreferences.SetUiLanguage(code);
                ApplyLocalizedUi();
            }
        }

        /// <summary>
        /// Signs in, stores the cookie and loads projects. The email is trimmed but the password is
        /// sent as typed. The button is disabled while the call runs and re-enabled in finally,
        /// also after a failed login or an early return.
        /// </summary>
        private async void NativeLoginButton_Click(object sender, RoutedEventArgs e)
        {
            var email = NativeEmailText?.Text?.Trim() ?? string.Empty;
            var pwd = GetPasswordForLogin();
            if (email.Length == 0 || pwd.Length == 0)
            {
                StatusText.Text = T("Escribe correo y contraseña.", "Enter email and password.");
                return;
            }

            NativeLoginButton.IsEnabled = false;
            StatusText.Text = T("Iniciando sesión…", "Signing in…");

            try
            {
                // ConfigureAwait(true) keeps the rest of the method on the UI thread, which it
                // needs to update controls.
                var login = await RumSessionHttpClient.PostPasswordLoginAsync(email, pwd).ConfigureAwait(true);
                if (!login.Ok)
                {
                    StatusText.Text = login.ErrorMessage ?? T("No se pudo iniciar sesión.", "Could not sign in.");
                    return;
                }

                // The cookie must be saved and the flag set before LoadProjectsAsync, because
                // FetchProjectsJsonAsync reads both and returns null otherwise.
                _authStore.SaveSessionCookieHeader(login.CookieHeader);
                _sessionFromNative = true;
                StatusText.Text = T("Sesión lista. Cargando proyectos…", "Signed in. Loading projects…");
                await LoadProjectsAsync().ConfigureAwait(true);

                // Only a non-empty list moves the default button to Validate; otherwise sign-in
                // stays default so Enter in the password box can retry.
                if (ProjectComboBox.ItemsSource != null && ProjectComboBox.Items.Count > 0)
                {
                    StatusText.Text = T("Proyecto cargado. Revisa la lista y pulsa Validar y continuar.", "Project list loaded. Review it and tap Validate and continue.");
                    SetPrimaryActionToValidate();
                    // Focus is queued at Loaded priority so it runs after pending layout work; a
                    // failure to focus is ignored.
                    Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            try { ProjectComboBox?.Focus(); }
                            catch { }
                        }),
                        DispatcherPriority.Loaded);
                }
                else
                {
                    SetPrimaryActionToLogin();
                }
            }
            catch (Exception ex)
            {
                StatusText.Text = T("Error al iniciar sesión.", "Error signing in.");
                TaskDialog.Show(T("RÜM | Acceso", "RÜM | Sign in"), ex.Message);
            }
            finally
            {
                NativeLoginButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the raw user JSON, or null when there is no sign-in from this window, no stored
        /// cookie, or the server refuses the session; TryParseAuthenticatedUser turns null into a
        /// failed validation. Other request failures reach the caller, which reports them.
        /// </summary>
        private async Task<string> FetchMeJsonAsync()
        {
            if (!_sessionFromNative)
                return null;
            var cookie = _authStore.GetSessionCookieHeader();
            if (string.IsNullOrWhiteSpace(cookie))
                return null;
            try
            {
                return await RumSessionHttpClient.GetStringAsync(RumEndpoints.MeUrl, cookie).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                                  || ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return null;
            }
        }

        /// <summary>
        /// Same guards as FetchMeJsonAsync, but for the project list. A null result reaches
        /// ParseProjects, and LoadProjectsAsync reports no projects when that yields an empty
        /// array; other request failures reach the caller of LoadProjectsAsync.
        /// </summary>
        private async Task<string> FetchProjectsJsonAsync()
        {
            if (!_sessionFromNative)
                return null;
            var cookie = _authStore.GetSessionCookieHeader();
            if (string.IsNullOrWhiteSpace(cookie))
                return null;
            try
            {
                return await RumSessionHttpClient.GetStringAsync(RumEndpoints.ProjectsUrl, cookie).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                                  || ex.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                return null;
            }
        }

        /// <summary>
        /// Gives the stored cookie back only when the session came from the password sign-in in
        /// this window; otherwise, or if reading the store throws, the task carries null.
        /// </summary>
        private Task<string> TryBuildSessionCookieHeaderAsync()
        {
            try
            {
                return _sessionFromNative
                    ? Task.FromResult(_authStore.GetSessionCookieHeader())
                    : Task.FromResult<string>(null);
            }
            catch
            {
                return Task.FromResult<string>(null);
            }
        }

        /// <summary>
        /// Builds the user from loosely shaped JSON. Each candidate container is tried in order and
        /// the first object with an id or a name wins. For
        /// {"data":{"user":{"id":"7","email":"a@b"}}} root and data have neither, so data.user
        /// gives id 7 and name a@b. Role and session token fall back to the root. A non-object root
        /// makes the indexers throw, which the catch turns into false.
        /// </summary>
        private static bool TryParseAuthenticatedUser(string json, out RumUserInfo info)
        {
            info = null;
            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                var root = JToken.Parse(json);
                if (root == null)
                    return false;
                if (IsExplicitError(root))
                    return false;

                // Missing paths give null entries, which the loop skips along with any non-object
                // value.
                var containers = new[]
                {
                    root,
                    root["user"],
                    root["data"],
                    root["result"],
                    root.SelectToken("data.user"),
                    root.SelectToken("result.user")
                };

                foreach (var container in containers)
                {
                    if (container == null || container.Type != JTokenType.Object)
                        continue;

                    // Each list of names is tried in order; name falls back to email, and then to
                    // username, when no display name is present.
                    var id =
                        GetTokenValue(container, "user_id", "userId", "id");
                    var name =
                        GetTokenValue(container, "name", "display_name", "email", "username");
                    if (string.IsNullOrWhiteSpace(id) && string.IsNullOrWhiteSpace(name))
                        continue;

                    info = new RumUserInfo
                    {
                        UserId = id,
                        CompanyId = GetTokenValue(container, "company_id", "companyId"),
                        Role =
                            GetTokenValue(container, "role", "user_role") ??
                            GetTokenValue(root, "role", "user_role"),
                        DisplayName = name,
                        SessionToken =
                            ResolveSessionToken(container) ??
                            ResolveSessionToken(root)
                    };
                    return true;
                }

                // Used when no container named a user: a true boolean flag still counts as signed
                // in, with every field read from the root and possibly null.
                var authenticated = root["authenticated"] ?? root["isAuthenticated"] ?? root["logged"];
                if (authenticated != null && authenticated.Type == JTokenType.Boolean && authenticated.ToObject<bool>())
                {
                    info = new RumUserInfo
                    {
                        UserId = GetTokenValue(root, "user_id", "userId", "id"),
                        CompanyId = GetTokenValue(root, "company_id", "companyId"),
                        Role = GetTokenValue(root, "role", "user_role"),
                        DisplayName = GetTokenValue(root, "name", "display_name", "email", "username"),
                        SessionToken = ResolveSessionToken(root)
                    };
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static RumProjectInfo[] ParseProjects(string json)
        {
            return RumProjectJsonParser.ParseProjects(json);
        }

        /// <summary>
        /// The first of success, ok and status that is present decides. {"ok":false} and
        /// {"status":"FAILED"} count as errors; a numeric status such as 401 or a JSON null does
        /// not.
        /// </summary>
        private static bool IsExplicitError(JToken token)
        {
            var successToken = token?["success"] ?? token?["ok"] ?? token?["status"];
            if (successToken == null)
                return false;

            if (successToken.Type == JTokenType.Boolean)
                return !successToken.ToObject<bool>();

            if (successToken.Type == JTokenType.String)
            {
                var value = successToken.ToString();
                return value.Equals("error", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("fail", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("failed", StringComparison.OrdinalIgnoreCase) ||
                       value.Equals("unauthorized", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// For each alias an exact key is tried first, then a case-insensitive match. Blank values
        /// are skipped, so for {"user_id":"","userId":"5"} the result is "5". Null is returned when
        /// no alias has text.
        /// </summary>
        private static string GetTokenValue(JToken token, params string[] names)
        {
            foreach (var name in names)
            {
                // A JSON null converts to an empty string, so it is skipped like a blank value.
                var value = token?[name] ?? FindPropertyValueIgnoreCase(token, name);
                if (value != null)
                {
                    var text = value.ToString();
                    if (!string.IsNullOrWhiteSpace(text))
                        return text;
                }
            }

            return null;
        }

        /// <summary>
        /// Known token names are tried first. Otherwise every property at any depth is scanned in
        /// document order, with underscores removed and letters lowercased, and the first name
        /// containing "token" or "jwt" with a non-blank value wins. For example "Refresh_Token"
        /// becomes "refreshtoken" and matches.
        /// </summary>
        private static string ResolveSessionToken(JToken token)
        {
            var tokenLike = new[]
            {
                "jwt", "token", "access_token", "accessToken", "session_token", "sessionToken", "id_token",
                "idToken", "auth_token", "authToken"
            };

            var direct = GetTokenValue(token, tokenLike);
            if (!string.IsNullOrWhiteSpace(direct))
                return direct;

            // A plain value has no properties to scan, so the result is null.
            var obj = token as JContainer;
            if (obj == null)
                return null;

            foreach (var property in obj.DescendantsAndSelf().OfType<JProperty>())
            {
                var name = (property.Name ?? string.Empty).Replace("_", string.Empty).ToLowerInvariant();
                if (name.Contains("token") || name.Contains("jwt"))
                {
                    // An object or array value yields its JSON text here, not a scalar string.
                    var candidate = property.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(candidate))
                        return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Only JSON objects are searched; the first property whose name matches ignoring case
        /// supplies the value.
        /// </summary>
        private static JToken FindPropertyValueIgnoreCase(JToken token, string name)
        {
            if (token == null || token.Type != JTokenType.Object || string.IsNullOrWhiteSpace(name))
                return null;

            return ((JObject)token).Properties()
                .FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?.Value;
        }

        /// <summary>
        /// Reloads the project list. The ItemsSource is cleared first, and the selection handler
        /// ignores the resulting null selection, so SelectedProject is cleared by hand. A failed or
        /// empty fetch therefore leaves no project selected.
        /// </summary>
        private async Task LoadProjectsAsync()
        {
            ProjectComboBox.ItemsSource = null;
            SelectedProject = null;
            StatusText.Text = T("Cargando proyectos…", "Loading projects…");

            var json = await FetchProjectsJsonAsync();
            var projects = ParseProjects(json);

            if (projects.Length == 0)
            {
                StatusText.Text = T("No se encontraron proyectos para esta sesión.", "No projects were found for this session.");
                return;
            }

            // Each project is wrapped so the combo box can show DisplayLabel, which
            // DisplayMemberPath names.
            ProjectComboBox.ItemsSource = projects.Select(p => new ProjectComboItem(p)).ToList();
            // Selecting index 0 raises ProjectComboBox_SelectionChanged at once, which sets
            // SelectedProject; the status written there is then replaced by the next line.
            ProjectComboBox.SelectedIndex = 0;
            StatusText.Text = T("Proyecto cargado. Puedes cambiarlo antes de continuar.", "Projects loaded. You can change the selection before continuing.");
        }

        /// <summary>
        /// Validates the session and finishes the dialog. Both buttons stay disabled until finally,
        /// which also runs after an early return or an error.
        /// </summary>
        private async void ValidateButton_Click(object sender, RoutedEventArgs e)
        {
            ValidateButton.IsEnabled = false;
            RefreshProjectsButton.IsEnabled = false;
            StatusText.Text = T("Validando cuenta…", "Validating account…");

            try
            {
                var me = await FetchMeJsonAsync();
                if (!TryParseAuthenticatedUser(me, out var user))
                {
                    StatusText.Text = T("No hay sesión válida. Inicia sesión con correo y contraseña e inténtalo de nuevo.", "No valid session. Sign in with email and password and try again.");
                    return;
                }

                AuthenticatedUser = user;
                // Projects are fetched here only when no list is bound; LoadProjectsAsync then
                // selects the first one.
                if (ProjectComboBox.ItemsSource == null)
                    await LoadProjectsAsync();

                if (SelectedProject == null)
                {
                    StatusText.Text = T("Debes seleccionar un proyecto para continuar con Ü Assistant.", "You must select a project to continue with Ü Assistant.");
                    return;
                }

                // A role from the selected project, when present, replaces the account role
                // returned with the user; it is read once the project list is loaded.
                if (SelectedProject != null && !string.IsNullOrWhiteSpace(SelectedProject.ProjectRole))
                    user.Role = SelectedProject.ProjectRole;

                // The user and project are published before anything else is stored, and only once
                // both are known.
                RumSessionContext.SetAuthenticatedUser(AuthenticatedUser);
                RumSessionContext.SetCurrentProject(SelectedProject);
                if (!string.IsNullOrWhiteSpace(AuthenticatedUser?.SessionToken))
                    _authStore.SaveToken(AuthenticatedUser.SessionToken);

                // The cookie saved at sign-in is written to the store again when the session came
                // from this window.
                var cookie = await TryBuildSessionCookieHeaderAsync();
                if (!string.IsNullOrWhiteSpace(cookie))
                    _authStore.SaveSessionCookieHeader(cookie);

                IsAuthenticated = true;
                // For a window shown with ShowDialog, setting DialogResult also closes it and
                // hands true back to the caller.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                StatusText.Text = T("Error validando acceso.", "Error validating access.");
                TaskDialog.Show(T("RÜM | Acceso", "RÜM | Sign in"), ex.Message);
            }
            finally
            {
                ValidateButton.IsEnabled = true;
                RefreshProjectsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// The button is disabled during the reload so clicks cannot start overlapping loads;
        /// errors are shown both in the status line and in a TaskDialog.
        /// </summary>
        private async void RefreshProjectsButton_Click(object sender, RoutedEventArgs e)
        {
            RefreshProjectsButton.IsEnabled = false;
            try
            {
                await LoadProjectsAsync();
            }
            catch (Exception ex)
            {
                StatusText.Text = T("No se pudieron cargar proyectos.", "Could not load projects.");
                TaskDialog.Show(T("RÜM | Acceso", "RÜM | Sign in"), ex.Message);
            }
            finally
            {
                RefreshProjectsButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Wraps a project so the combo box can show a label built for the current UI language.
        /// </summary>
        private sealed class ProjectComboItem
        {
            public ProjectComboItem(RumProjectInfo project)
            {
                Project = project;
            }

            public RumProjectInfo Project { get; }

            /// <summary>
            /// Read each time the binding asks, with no change notice, so labels already shown keep
            /// their language. Code "A1", name "Tower" in general mode gives "A1 - Tower ·
            /// Traditional"; a name without a code gets the "(no code)" placeholder.
            /// </summary>
            public string DisplayLabel
            {
                get
                {
                    var suffix = RumProjectWorkspaceModes.IsGeneral(Project?.WorkspaceMode) ? (RumUiPreferences.IsSpanish ? " · Tradicional" : " · Traditional") : string.Empty;
                    if (!string.IsNullOrWhiteSpace(Project?.ProjectName))
                    {
                        var noCode = RumUiPreferences.IsSpanish ? "(sin código)" : "(no code)";
                        return (string.IsNullOrWhiteSpace(Project.ProjectCode) ? noCode : Project.ProjectCode) + " - " + Project.ProjectName + suffix;
                    }

                    var fallback = RumUiPreferences.IsSpanish ? "Proyecto" : "Project";
                    // Without a name the code is used, then the id, then the word Project.
                    return (Project?.ProjectCode ?? Project?.ProjectId ?? fallback) + suffix;
                }
            }
        }

        /// <summary>
        /// The selected project and its role, when it has one, are shown in the status line; a null
        /// or other selection leaves SelectedProject unchanged.
        /// </summary>
        private void ProjectComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProjectComboBox.SelectedItem is ProjectComboItem item)
            {
                SelectedProject = item.Project;
                if (!string.IsNullOrWhiteSpace(item.Project?.ProjectRole))
                    StatusText.Text = T("Proyecto seleccionado: ", "Selected project: ") + item.DisplayLabel + T(" (rol: ", " (role: ") + item.Project.ProjectRole + ")";
                else
                    StatusText.Text = T("Proyecto seleccionado: ", "Selected project: ") + item.DisplayLabel;
            }
        }

        /// <summary>
        /// Closes with DialogResult false; IsAuthenticated and the other results keep their current
        /// values.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
