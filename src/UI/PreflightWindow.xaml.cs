/*
 * Shows the configuration issues that the preflight service finds in the active Revit document,
 * lets the user run automatic fixes and records which closing button was pressed. The constructor
 * prepares the window, sets its owner and fills the assembly footer, but only LoadIssues fills the
 * list. The Issues collection is the shared state: LoadIssues rebuilds it, the item list binds to
 * it, and the Continue button's enabled state is recomputed from it after each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.Services;

namespace BeldeVel.UI
{
    public partial class PreflightWindow : Window
    {
        /// <summary>
        /// Wraps one preflight issue for the list template, exposing its message and a status icon
        /// computed on every read from the issue's current flags.
        /// </summary>
        public class RumPreflightIssueView
        {
            public RumPreflightIssue Issue { get; }
            public string Message => Issue.Message;
            /// <summary>
            /// Resolved wins over critical: a resolved critical issue shows the check mark, and an
            /// unresolved non-critical one shows the info sign.
            /// </summary>
            public string StatusIcon => Issue.IsResolved ? "✅" : (Issue.IsCritical ? "⚠️" : "ℹ️");

            public RumPreflightIssueView(RumPreflightIssue issue)
            {
                Issue = issue;
            }
        }

        private readonly UIApplication _uiapp;

        /// <summary>true si el usuario pulsó «Configurar línea y continuar».</summary>
        public bool ContinueRequested { get; private set; }

        /// <summary>true si el usuario pulsó «Configurar y continuar».</summary>
        public bool StartWithRumRequested { get; private set; }
        public ObservableCollection<RumPreflightIssueView> Issues { get; } = new ObservableCollection<RumPreflightIssueView>();

        public PreflightWindow(UIApplication uiapp)
        {
            // PrepareRumWindow runs before InitializeComponent, and SetOwner runs while the window
            // is still hidden, which is the only time it attaches an owner.
            WpfBootstrap.PrepareRumWindow(this);
            _uiapp = uiapp;
            Title = "RÜM | Configuración necesaria";
            InitializeComponent();
            DataContext = this;
            RevitWindowHelper.SetOwner(this, _uiapp);
            ApplyAssemblyDiagnostic();
        }

        private void ApplyAssemblyDiagnostic()
        {
            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string loc = asm.Location ?? string.Empty;
                string ver = asm.GetName().Version?.ToString() ?? "?";
                string info = asm
                    .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                    .OfType<AssemblyInformationalVersionAttribute>()
                    .Select(a => a.InformationalVersion)
                    .FirstOrDefault();

                string writeTime = string.Empty;
                if (!string.IsNullOrEmpty(loc) && File.Exists(loc))
                    writeTime = File.GetLastWriteTime(loc).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

                // With a readable file the write time sits between the version and the
                // informational version; without one it is left out, and the informational part is
                // dropped when absent.
                string line = string.IsNullOrEmpty(writeTime)
                    ? "RUM.dll · " + ver + (string.IsNullOrEmpty(info) ? string.Empty : " · " + info)
                    : "RUM.dll · " + ver + " · " + writeTime + (string.IsNullOrEmpty(info) ? string.Empty : " · " + info);

                AssemblyDiagText.Text = line;
                AssemblyDiagText.ToolTip = string.IsNullOrEmpty(loc) ? "Sin Location (ensamblado dinámico)." : loc;
            }
            catch
            {
                AssemblyDiagText.Text = string.Empty;
                AssemblyDiagText.ToolTip = null;
            }
        }

        public void SetIntro(string text)
        {
            IntroText.Text = text ?? string.Empty;
        }

        public void LoadIssues()
        {
            Issues.Clear();

            // With no active document the service receives null.
            List<RumPreflightIssue> issues = RumPreflightService.Run(_uiapp.ActiveUIDocument?.Document);
            foreach (var issue in issues)
                Issues.Add(new RumPreflightIssueView(issue));

            UpdateContinueState();
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // DragMove throws when the left button is no longer down by the time it runs, so that
            // case is swallowed.
            try { DragMove(); } catch { }
        }

        private void Fix_Click(object sender, RoutedEventArgs e)
        {
            // The list is copied first because LoadIssues clears Issues, and hadAutoFix is read
            // before the fixes run so it reflects the issues as they were found.
            List<RumPreflightIssue> list = this.Issues.Select(i => i.Issue).ToList();
            bool hadAutoFix = list.Any(i => i.CanAutoFix);
            RumPreflightService.ApplyAutoFixes(_uiapp, list, true);
            LoadIssues();
            // When no issue offered an automatic fix the refreshed list is the only feedback and
            // no dialog appears.
            if (!hadAutoFix)
            {
                return;
            }

            // Only critical issues still unresolved after the reload trigger the report, which
            // lists each one's message.
            if (Issues.Any(i => i.Issue.IsCritical && !i.Issue.IsResolved))
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("La corrección automática no pudo resolver todos los puntos críticos.");
                sb.AppendLine();
                sb.AppendLine("Pendientes:");
                foreach (var p in Issues.Where(x => x.Issue.IsCritical && !x.Issue.IsResolved))
                {
                    sb.Append("• ");
                    sb.AppendLine(p.Message ?? "(sin detalle)");
                }
                sb.AppendLine();
                sb.AppendLine("Si el modelo es central (workshared): sincroniza con central, pide elementos prestados si hace falta y vuelve a intentar.");
                sb.AppendLine(
                    "RUM_Publish: suele ser un parámetro compartido; el diálogo «Administrar parámetros de proyecto» sirve para enlazarlo a categorías. Debe incluir Planos (no es obligatorio en tablas de planificación). Cargar el .txt no asigna categorías por sí solo; si la corrección automática falla, revisa central/sincronización o un RUM_Publish distinto (otro archivo/GUID) ya enlazado al proyecto.");
                RumMessageDialog.ShowInfo(
                    _uiapp,
                    "RÜM · Corrección incompleta",
                    sb.ToString().TrimEnd(),
                    "Entendido");
            }
        }

        /// <summary>
        /// Each button closes with at most one of the two flags set; Cancel leaves both false.
        /// </summary>
        private void StartWithRum_Click(object sender, RoutedEventArgs e)
        {
            StartWithRumRequested = true;
            ContinueRequested = false;
            Close();
        }

        private void Continue_Click(object sender, RoutedEventArgs e)
        {
            StartWithRumRequested = false;
            ContinueRequested = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            StartWithRumRequested = false;
            ContinueRequested = false;
            Close();
        }

        private void UpdateContinueState()
        {
            // Only Continue is gated here: it stays disabled while any critical issue is
            // unresolved, while the Start button is not touched.
            bool hasCritical = Issues.Any(i => i.Issue.IsCritical && !i.Issue.IsResolved);
            ContinueButton.IsEnabled = !hasCritical;
        }
    }
}
