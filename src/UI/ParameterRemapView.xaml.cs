/*
 * Code-behind of a user control whose markup lays out a reference picker, a parameter source list,
 * a mapping grid, a combine group with destination, separator, prefix and suffix, and a templates
 * bar. Each button and the source combo box is wired by name to a handler here, so renaming a
 * handler means changing the matching Click or SelectionChanged attribute in the markup.
 */
using Autodesk.Revit.UI;
using System.Collections.ObjectModel;
using System.Windows;
using BeldeVel.Services;

namespace BeldeVel.UI
{
    /// <summary>
    /// Ventana de administración de mapeo/combinado de parámetros RUM.
    /// </summary>
    public partial class ParameterRemapView : System.Windows.Controls.UserControl
    {
        public ParameterRemapView()
        {
            // Builds the markup tree and assigns the named fields such as GridMapRows and
            // CmbTemplates, which are null before this call.
            InitializeComponent();
        }
        private UIApplication _uiapp;
        private Window _host;
        private Autodesk.Revit.DB.Element _reference;
        private readonly ObservableCollection<ParameterRemapService.MapRow> _maps = new ObservableCollection<ParameterRemapService.MapRow>();
        private readonly ObservableCollection<string> _combineSources = new ObservableCollection<string>();
        private const string SourceReference = "Parámetros del elemento de referencia";
        private const string SourceProject = "Todos los parámetros del proyecto";

        private Autodesk.Revit.DB.Document Doc => _uiapp?.ActiveUIDocument?.Document;

        public void Attach(UIApplication uiapp, Window hostWindow)
        {
            _uiapp = uiapp;
            _host = hostWindow;
            GridMapRows.ItemsSource = _maps;
            ListCombineSources.ItemsSource = _combineSources;
            CmbParamListSource.ItemsSource = new[] { SourceProject, SourceReference };
            CmbParamListSource.SelectedIndex = 0;
            TxtReference.Text = "Sin elemento de referencia";
            RefreshTemplates();
        }

        private void Tell(string message) => MessageBox.Show(_host ?? Window.GetWindow(this), message, "RÜM | Remapear parámetros");

        /// <summary>The current Revit selection, or every element of the document when nothing is selected.</summary>
        private List<Autodesk.Revit.DB.Element> TargetElements()
        {
            var ids = _uiapp.ActiveUIDocument.Selection.GetElementIds();
            return ids.Count > 0
                ? ids.Select(Doc.GetElement).Where(e => e != null).ToList()
                : new Autodesk.Revit.DB.FilteredElementCollector(Doc).WhereElementIsNotElementType().ToList();
        }

        private void LoadParameterNames()
        {
            if (Doc == null) return;
            var names = ParameterRemapService.GetParameterNames(Doc, CmbParamListSource.SelectedItem as string == SourceReference ? _reference : null);
            CmbCombineAdd.ItemsSource = names;
            CmbCombineDest.ItemsSource = names;
        }

        private void BtnSetReference_Click(object sender, RoutedEventArgs e)
        {
            var id = _uiapp?.ActiveUIDocument?.Selection.GetElementIds().FirstOrDefault();
            _reference = id == null ? null : Doc.GetElement(id);
            TxtReference.Text = _reference == null ? "Selecciona un elemento en Revit y pulsa Referencia." : $"Referencia: {_reference.Name} ({_reference.Id})";
            LoadParameterNames();
        }

        private void CmbParamListSource_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => LoadParameterNames();

        private void BtnAddMapRow_Click(object sender, RoutedEventArgs e) => _maps.Add(new ParameterRemapService.MapRow());

        private void BtnRemoveMapRow_Click(object sender, RoutedEventArgs e)
        {
            if (GridMapRows.SelectedItem is ParameterRemapService.MapRow row) _maps.Remove(row);
        }

        private void Report(ParameterRemapService.RemapReport report) =>
            Tell($"Escritos: {report.Written}" + (report.Problems.Count == 0 ? "" : "\n\n" + string.Join("\n", report.Problems.Take(20))));

        private void BtnApplyMaps_Click(object sender, RoutedEventArgs e)
        {
            if (Doc == null || _maps.Count == 0) return;
            Report(ParameterRemapService.ApplyMaps(Doc, TargetElements(), _maps.ToList()));
        }

        private void BtnCombineAdd_Click(object sender, RoutedEventArgs e)
        {
            if (CmbCombineAdd.SelectedItem is string name) _combineSources.Add(name);
        }

        private void MoveCombineSource(int delta)
        {
            var i = ListCombineSources.SelectedIndex;
            if (i < 0 || i + delta < 0 || i + delta >= _combineSources.Count) return;
            _combineSources.Move(i, i + delta);
            ListCombineSources.SelectedIndex = i + delta;
        }

        private void BtnCombineUp_Click(object sender, RoutedEventArgs e) => MoveCombineSource(-1);
        private void BtnCombineDown_Click(object sender, RoutedEventArgs e) => MoveCombineSource(1);

        private void BtnCombineRemove_Click(object sender, RoutedEventArgs e)
        {
            if (ListCombineSources.SelectedItem is string name) _combineSources.Remove(name);
        }

        private void BtnApplyCombine_Click(object sender, RoutedEventArgs e)
        {
            if (Doc == null || _combineSources.Count == 0 || !(CmbCombineDest.SelectedItem is string dest)) return;
            Report(ParameterRemapService.ApplyCombine(Doc, TargetElements(), _combineSources.ToList(), dest,
                TxtCombineSeparator.Text, TxtCombinePrefix.Text, TxtCombineSuffix.Text));
        }

        private void RefreshTemplates() => CmbTemplates.ItemsSource = ParameterRemapService.ListTemplates();

        private void BtnTemplateLoad_Click(object sender, RoutedEventArgs e)
        {
            if (!(CmbTemplates.SelectedItem is string name) || !(ParameterRemapService.LoadTemplate(name) is { } t)) return;
            ChkApplyMaps.IsChecked = t.ApplyMaps;
            ChkApplyCombine.IsChecked = t.ApplyCombine;
            _maps.Clear();
            t.Maps.ForEach(_maps.Add);
            _combineSources.Clear();
            t.CombineSources.ForEach(_combineSources.Add);
            CmbCombineDest.SelectedItem = t.CombineDestination;
            TxtCombineSeparator.Text = t.Separator;
            TxtCombinePrefix.Text = t.Prefix;
            TxtCombineSuffix.Text = t.Suffix;
        }

        private void BtnTemplateSave_Click(object sender, RoutedEventArgs e)
        {
            var name = (CmbTemplates.SelectedItem as string) ?? CmbTemplates.Text;
            if (string.IsNullOrWhiteSpace(name))
            {
                Tell("Escribe un nombre de plantilla.");
                return;
            }
            ParameterRemapService.SaveTemplate(new ParameterRemapService.RemapTemplate
            {
                Name = name,
                ApplyMaps = ChkApplyMaps.IsChecked == true,
                Maps = _maps.ToList(),
                ApplyCombine = ChkApplyCombine.IsChecked == true,
                CombineSources = _combineSources.ToList(),
                CombineDestination = CmbCombineDest.SelectedItem as string ?? "",
                Separator = TxtCombineSeparator.Text,
                Prefix = TxtCombinePrefix.Text,
                Suffix = TxtCombineSuffix.Text
            });
            RefreshTemplates();
        }

        private void BtnTemplateDelete_Click(object sender, RoutedEventArgs e)
        {
            if (CmbTemplates.SelectedItem is string name && ParameterRemapService.DeleteTemplate(name)) RefreshTemplates();
        }

        private void BtnTemplateRefresh_Click(object sender, RoutedEventArgs e) => RefreshTemplates();
    }
}
