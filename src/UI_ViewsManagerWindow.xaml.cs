/*
 * Runs a view manager window that serves as its own data context. It loads the document's
 * manageable views into a master list and shows a filtered subset of them in the grid. Most action
 * buttons collect the checked rows, pass them to ViewsManagerService, and then rebuild the list
 * from the model. Rename previews only fill each row's proposed name, and the apply button writes
 * those names to the model, so preview comes before apply unless names are typed into the grid.
 * Counts and status reach the XAML through PropertyChanged, which the window raises by hand
 * whenever the shown rows change. View types can also be copied in from another open project
 * inside a transaction on this document.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RUM.Models;
using BeldeVel.Services;

namespace BeldeVel
{
    public partial class UI_ViewsManagerWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Caption used for every error and information box raised by the handlers.
        /// </summary>
        private const string WindowTitle = "RÜM | Gestor de vistas";

        /// <summary>
        /// Used to set the window owner and to list the other projects open in the session.
        /// </summary>
        private readonly UIApplication _uiapp;
        /// <summary>
        /// Target of every edit made from this window, and the document whose views are listed.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Master list from the last load, before any filtering. Rows holds references to these
        /// same ViewRow objects, so a check box or proposed name edited in the grid is also seen
        /// here.
        /// </summary>
        private readonly List<ViewRow> _allRows = new List<ViewRow>();

        /// <summary>
        /// Grid source: the rows of _allRows that pass ApplyFilters, kept in _allRows order and
        /// refilled on each filter run.
        /// </summary>
        public ObservableCollection<ViewRow> Rows { get; } = new ObservableCollection<ViewRow>();
        /// <summary>
        /// Sheets offered as placement targets, as returned by the service.
        /// </summary>
        public ObservableCollection<ViewSheetOption> Sheets { get; } = new ObservableCollection<ViewSheetOption>();
        public ObservableCollection<ViewSheetOption> SheetFilters { get; } = new ObservableCollection<ViewSheetOption>();
        public ObservableCollection<string> ViewTypes { get; } = new ObservableCollection<string>();
        public ObservableCollection<DuplicateModeChoiceItem> DuplicateModeChoices { get; } = new ObservableCollection<DuplicateModeChoiceItem>();
        /// <summary>
        /// Open projects other than _doc, offered as sources for the view type import.
        /// </summary>
        public ObservableCollection<Document> SourceDocuments { get; } = new ObservableCollection<Document>();

        // Selecciones con getters/setters propios.
        private ViewSheetOption _selectedSheet;
        /// <summary>
        /// Sheet used by PlaceOnSheet_Click. It is null when the service returns no sheets, and the
        /// handler then stops early.
        /// </summary>
        public ViewSheetOption SelectedSheet
        {
            get { return _selectedSheet; }
            set { _selectedSheet = value; OnPropertyChanged(nameof(SelectedSheet)); }
        }

        private ViewSheetOption _selectedSheetFilter;
        /// <summary>
        /// Read only when ApplyFilters runs, so choosing a sheet does not refilter the grid until a
        /// filter button is pressed or the views are reloaded.
        /// </summary>
        public ViewSheetOption SelectedSheetFilter
        {
            get { return _selectedSheetFilter; }
            set { _selectedSheetFilter = value; OnPropertyChanged(nameof(SelectedSheetFilter)); }
        }

        /// <summary>
        /// Shown until the Loaded handler has run the first load.
        /// </summary>
        private string _statusText = "Cargando vistas…";
        public string StatusText
        {
            get { return _statusText; }
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        private string _renameBase = "Vista";
        public string RenameBase
        {
            get { return _renameBase; }
            set { _renameBase = value; OnPropertyChanged(nameof(RenameBase)); }
        }

        /// <summary>
        /// Kept as text so any input can bind. At preview time a non-numeric value falls back to 1.
        /// </summary>
        private string _renameStart = "1";
        public string RenameStart
        {
            get { return _renameStart; }
            set { _renameStart = value; OnPropertyChanged(nameof(RenameStart)); }
        }

        /// <summary>
        /// Digit count for the rename preview. A non-numeric or negative value becomes 0 when the
        /// preview is built.
        /// </summary>
        private string _renamePad = "2";
        public string RenamePad
        {
            get { return _renamePad; }
            set { _renamePad = value; OnPropertyChanged(nameof(RenamePad)); }
        }

        /// <summary>
        /// Passed to the preview untrimmed, so leading or trailing spaces are kept.
        /// </summary>
        private string _prefixText = string.Empty;
        public string PrefixText
        {
            get { return _prefixText; }
            set { _prefixText = value; OnPropertyChanged(nameof(PrefixText)); }
        }

        private string _suffixText = string.Empty;
        public string SuffixText
        {
            get { return _suffixText; }
            set { _suffixText = value; OnPropertyChanged(nameof(SuffixText)); }
        }

        /// <summary>
        /// Takes effect only when ApplyFilters runs, not on each keystroke, even though the binding
        /// updates on every change.
        /// </summary>
        private string _filterText = string.Empty;
        public string FilterText
        {
            get { return _filterText; }
            set { _filterText = value; OnPropertyChanged(nameof(FilterText)); }
        }

        private string _selectedViewType = "Todos";
        public string SelectedViewType
        {
            get { return _selectedViewType; }
            set { _selectedViewType = value; OnPropertyChanged(nameof(SelectedViewType)); }
        }

        /// <summary>
        /// Defaults to the first choice, "Duplicar". DuplicateViews_Click refuses to run while this
        /// is null.
        /// </summary>
        private DuplicateModeChoiceItem _selectedDuplicateMode;
        public DuplicateModeChoiceItem SelectedDuplicateMode
        {
            get { return _selectedDuplicateMode; }
            set { _selectedDuplicateMode = value; OnPropertyChanged(nameof(SelectedDuplicateMode)); }
        }

        /// <summary>
        /// Both counts are computed from Rows and have no backing field, so WPF sees a new value
        /// only when code raises PropertyChanged for them. SelectedCount counts only visible rows;
        /// checked rows hidden by a filter are left out.
        /// </summary>
        public int ViewsCount => Rows.Count;
        public int SelectedCount => Rows.Count(r => r.Selected);

        /// <summary>
        /// LoadSheetFilters copies from Sheets, so LoadSheets must run first. The view list is
        /// loaded later, in the Loaded event, after the window has been built.
        /// </summary>
        public UI_ViewsManagerWindow(UIApplication uiapp, Document doc)
        {
            WpfBootstrap.PrepareRumWindow(this);

            InitializeComponent();

            _uiapp = uiapp;
            _doc = doc;

            // The XAML bindings resolve against this window's own properties and collections.
            DataContext = this;

            RevitWindowHelper.SetOwner(this, uiapp);

            LoadSheets();
            LoadSheetFilters();
            LoadSourceDocuments();
            LoadDuplicateModeChoices();

            // Cargar vistas al abrir.
            Loaded += (_, _) => ReloadViews();
        }

        /// <summary>
        /// Refills the placement list from the service and preselects the first sheet.
        /// </summary>
        private void LoadSheets()
        {
            Sheets.Clear();
            foreach (var op in ViewsManagerService.GetSheets(_doc))
                Sheets.Add(op);

            SelectedSheet = Sheets.FirstOrDefault();
        }

        private void LoadSheetFilters()
        {
            SheetFilters.Clear();
            SheetFilters.Add(new ViewSheetOption { Name = "Todos" });
            foreach (var op in Sheets)
                SheetFilters.Add(op);

            SelectedSheetFilter = SheetFilters.FirstOrDefault();
        }

        /// <summary>
        /// Skips null entries and the project being edited. The first remaining project is
        /// preselected, or none when only one project is open.
        /// </summary>
        private void LoadSourceDocuments()
        {
            SourceDocuments.Clear();
            foreach (Document d in _uiapp.Application.Documents)
            {
                if (d == null) continue;
                if (d.Equals(_doc)) continue;
                SourceDocuments.Add(d);
            }

            SelectedSourceDocument = SourceDocuments.FirstOrDefault();
        }

        /// <summary>
        /// Read by ExecuteTransferViewTypes as the project to copy view types from.
        /// </summary>
        public Document SelectedSourceDocument
        {
            get { return _sourceDoc; }
            set { _sourceDoc = value; OnPropertyChanged(nameof(SelectedSourceDocument)); }
        }

        private Document _sourceDoc;

        /// <summary>
        /// Text for the number of copies per view. DuplicateViews_Click trims and parses it and
        /// accepts only 1 to 50.
        /// </summary>
        public string DuplicateCountPerView
        {
            get { return _duplicateCountPerView; }
            set { _duplicateCountPerView = value; OnPropertyChanged(nameof(DuplicateCountPerView)); }
        }

        private string _duplicateCountPerView = "1";

        /// <summary>
        /// Pairs each Spanish label with the Revit duplicate option it stands for, in a fixed
        /// order; the first, a plain duplicate, is the default.
        /// </summary>
        private void LoadDuplicateModeChoices()
        {
            DuplicateModeChoices.Clear();
            DuplicateModeChoices.Add(new DuplicateModeChoiceItem("Duplicar", ViewDuplicateOption.Duplicate));
            DuplicateModeChoices.Add(new DuplicateModeChoiceItem("Con detalle", ViewDuplicateOption.WithDetailing));
            DuplicateModeChoices.Add(new DuplicateModeChoiceItem("Dependiente", ViewDuplicateOption.AsDependent));
            SelectedDuplicateMode = DuplicateModeChoices.FirstOrDefault();
        }

        private void LoadViews_Click(object sender, RoutedEventArgs e)
        {
            ReloadViews();
        }

        private void ReloadViews()
        {
            try
            {
                Rows.Clear();
                _allRows.Clear();

                foreach (var vr in ViewsManagerService.GetManageableViews(_doc))
                {
                    // Lets a check box toggled in the grid refresh SelectedCount.
                    vr.PropertyChanged += ViewRowOnPropertyChanged;
                    // Clears the proposed name on each newly loaded row, so after a reload the
                    // preview column always starts empty.
                    vr.ProposedName = string.Empty;
                    _allRows.Add(vr);
                }

                // BuildViewTypes must run first because it resets SelectedViewType, which
                // ApplyFilters reads.
                BuildViewTypes();
                ApplyFilters();

                StatusText = $"Views cargadas: {Rows.Count}.";
                OnPropertyChanged(nameof(ViewsCount));
                OnPropertyChanged(nameof(SelectedCount));
            }
            catch (Exception ex)
            {
                StatusText = "Error cargando views: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BuildViewTypes()
        {
            ViewTypes.Clear();
            ViewTypes.Add("Todos");
            foreach (var vt in _allRows.Select(r => r.ViewType).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().OrderBy(v => v))
                ViewTypes.Add(vt);
            SelectedViewType = ViewTypes.FirstOrDefault() ?? "Todos";
        }

        /// <summary>
        /// A row is kept only if it passes all three filters. The text query is trimmed and
        /// matched, ignoring case, as a substring of the name, type, sheet text or proposed name;
        /// for example, "baja" matches "Planta Baja". The type must match exactly, ignoring case.
        /// The sheet filter runs an ordinal, case-sensitive substring test of the sheet name
        /// against SheetInfo.
        /// </summary>
        private void ApplyFilters()
        {
            Rows.Clear();
            var q = (FilterText ?? string.Empty).Trim();
            var vt = SelectedViewType ?? "Todos";
            ViewSheetOption sheetFilter = SelectedSheetFilter;

            foreach (var r in _allRows)
            {
                if (!string.IsNullOrWhiteSpace(q))
                {
                    // Filtro simple contains (case-insensitive)
                    var needle = q.ToLowerInvariant();
                    bool match = (r.ViewName ?? string.Empty).ToLowerInvariant().Contains(needle)
                                 || (r.ViewType ?? string.Empty).ToLowerInvariant().Contains(needle)
                                 || (r.SheetInfo ?? string.Empty).ToLowerInvariant().Contains(needle)
                                 || (r.ProposedName ?? string.Empty).ToLowerInvariant().Contains(needle);

                    if (!match)
                        continue;
                }

                if (!string.Equals(vt, "Todos", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals(r.ViewType, vt, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                // Only a sheet entry whose SheetId is not InvalidElementId narrows the list. While
                // it does, rows with blank sheet text are dropped.
                if (sheetFilter != null && sheetFilter.SheetId != ElementId.InvalidElementId)
                {
                    if (string.IsNullOrWhiteSpace(r.SheetInfo))
                        continue;

                    if (!(r.SheetInfo ?? string.Empty).Contains(sheetFilter.Name ?? string.Empty))
                        continue;
                }

                // Adds the same ViewRow object held in _allRows, not a copy.
                Rows.Add(r);
            }

            // Rows changed, so both computed counts must be announced again.
            OnPropertyChanged(nameof(ViewsCount));
            OnPropertyChanged(nameof(SelectedCount));
        }

        /// <summary>
        /// Counts checked rows across _allRows, so rows hidden by the current filter still count
        /// and are passed to the service. A blank base stops the preview. For example, base " Nivel
        /// ", start "x" and digits "3" are sent as Nivel, 1 and 3.
        /// </summary>
        private void RenamePreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_allRows.Count(r => r.Selected && r.View != null) == 0)
                {
                    StatusText = "No hay vistas seleccionadas.";
                    return;
                }

                if (string.IsNullOrWhiteSpace(RenameBase))
                {
                    StatusText = "Ingresa un nombre base.";
                    return;
                }

                if (!int.TryParse(RenameStart, out int start)) start = 1;
                if (!int.TryParse(RenamePad, out int pad)) pad = 0;
                if (pad < 0) pad = 0;

                ViewsManagerService.ProposeRenamePreview(_doc, _allRows, RenameBase.Trim(), start, pad);

                // Solo refrescar los campos mostrados (sin recrear filas)
                ViewsGrid.Items.Refresh();

                StatusText = "Vista previa de renombrado generada (columna Nombre propuesto). Pulsa Aplicar nombres para confirmar.";

                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = "Error en vista previa: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Runs if either text is non-blank, and passes both texts unchanged, with null turned into
        /// an empty string. Like the rename preview, it works on every loaded row, hidden or not.
        /// </summary>
        private void PrefixSuffixPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_allRows.Count(r => r.Selected && r.View != null) == 0)
                {
                    StatusText = "No hay vistas seleccionadas.";
                    return;
                }

                if (string.IsNullOrWhiteSpace(PrefixText) && string.IsNullOrWhiteSpace(SuffixText))
                {
                    StatusText = "Escribe un prefijo y/o un sufijo para la vista previa.";
                    return;
                }

                ViewsManagerService.ProposePrefixSuffixPreview(
                    _doc,
                    _allRows,
                    PrefixText ?? string.Empty,
                    SuffixText ?? string.Empty);

                // The service edited the rows in place, so the grid re-reads its cells without
                // rebuilding Rows.
                ViewsGrid.Items.Refresh();

                StatusText = "Vista previa prefijo/sufijo generada. Pulsa Aplicar nombres para confirmar.";
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = "Error en vista previa: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Hands every loaded row to the service, which returns how many names it applied. At zero
        /// the handler stops without reloading, so previews and typed names stay in the grid.
        /// Otherwise ReloadViews clears every proposed name and writes its own load message into
        /// StatusText.
        /// </summary>
        private void ApplyProposedNames_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int changed = ViewsManagerService.ApplyProposedViewNames(_doc, _allRows);
                if (changed == 0)
                {
                    StatusText = "No hay nombres propuestos para aplicar (usa Vista previa o escribe en la columna).";
                    return;
                }

                StatusText = $"Nombres aplicados: {changed}.";
                ReloadViews();
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = "Error aplicando nombres: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Only checked rows that are currently visible are converted; checked rows hidden by a
        /// filter are ignored.
        /// </summary>
        private void ConvertToDrafting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selected = Rows.Where(r => r.Selected)
                    .Select(r => r.View)
                    .Where(v => v != null)
                    .ToList();

                if (selected.Count == 0)
                {
                    StatusText = "No hay vistas seleccionadas.";
                    return;
                }

                // The result carries the number of drafting views created and the names of views
                // from which some elements could not be copied.
                var conversionResult = ViewsManagerService.ConvertToDraftingViews(_doc, selected);

                StatusText = $"Vistas de dibujo creadas: {conversionResult.CreatedCount}.";

                // The status is written again so that the omission count is included, and the
                // affected view names are listed in an information box.
                if (conversionResult.ViewsWithOmittedElements.Any())
                {
                    var viewsWithOmissions = string.Join(", ", conversionResult.ViewsWithOmittedElements);
                    StatusText = $"Vistas de dibujo creadas: {conversionResult.CreatedCount}. Omitidas: {conversionResult.ViewsWithOmittedElements.Count}.";
                    MessageBox.Show(
                        "No se pudieron copiar algunos elementos 3D a la vista de dibujo.\n" +
                        "Vistas con omisiones: " + viewsWithOmissions,
                        WindowTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                // Reloads so the new drafting views appear in the list.
                ReloadViews();
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = "Error convirtiendo: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Works on visible checked rows. Checks run in this order: a selection, a copy count from
        /// 1 to 50, then a duplicate mode. A confirmation box must be accepted before the service
        /// is called.
        /// </summary>
        private void DuplicateViews_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selected = Rows.Where(r => r.Selected)
                    .Select(r => r.View)
                    .Where(v => v != null)
                    .ToList();

                if (selected.Count == 0)
                {
                    StatusText = "No hay vistas seleccionadas.";
                    return;
                }

                if (!int.TryParse((DuplicateCountPerView ?? string.Empty).Trim(), out int viewsPerSource) || viewsPerSource < 1)
                {
                    StatusText = "Indica un número de copias ≥ 1 (Copias c/vista).";
                    return;
                }

                const int maxViewsPerSource = 50;
                if (viewsPerSource > maxViewsPerSource)
                {
                    StatusText = $"El máximo por vista es {maxViewsPerSource}.";
                    return;
                }

                if (SelectedDuplicateMode == null)
                {
                    StatusText = "Selecciona un modo de duplicado.";
                    return;
                }

                // For example, 3 selected views with 4 copies each ask for 12 new views.
                int totalNew = selected.Count * viewsPerSource;
                var confirm = MessageBox.Show(
                    $"¿Crear {totalNew} vista(s) nuevas ({viewsPerSource} copia(s) × {selected.Count} vista(s) seleccionada(s))?",
                    WindowTitle,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirm != MessageBoxResult.Yes)
                    return;

                var bulkResult = ViewsManagerService.DuplicateViewsBulk(
                    _doc,
                    selected,
                    viewsPerSource,
                    SelectedDuplicateMode.Option);

                StatusText = $"Vistas duplicadas creadas: {bulkResult.CreatedCount}.";

                // Shows at most 12 skipped entries. For example, 15 skipped entries show 12 lines
                // followed by "… y 3 más".
                if (bulkResult.SkippedSummaries.Count > 0)
                {
                    var sample = string.Join(
                        "\n",
                        bulkResult.SkippedSummaries.Take(12));
                    if (bulkResult.SkippedSummaries.Count > 12)
                        sample += $"\n… y {bulkResult.SkippedSummaries.Count - 12} más.";

                    MessageBox.Show(
                        "Algunas copias no se pudieron crear:\n\n" + sample,
                        WindowTitle,
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                ReloadViews();
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = "Error duplicando vistas: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Deletes only visible checked rows, after a Yes answer, and reports the count the service
        /// returns.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var selected = Rows.Where(r => r.Selected)
                    .Select(r => r.View)
                    .Where(v => v != null)
                    .ToList();

                if (selected.Count == 0)
                {
                    StatusText = "No hay vistas seleccionadas.";
                    return;
                }

                // Confirmación simple
                var r = MessageBox.Show("¿Eliminar las vistas seleccionadas?", "RÜM | Gestor de vistas",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (r != MessageBoxResult.Yes)
                    return;

                int deleted = ViewsManagerService.DeleteViews(_doc, selected);
                StatusText = $"Vistas eliminadas: {deleted}.";
                ReloadViews();
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = "Error eliminando: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Checks the target sheet before the selection, then places the visible checked views and
        /// reports the count the service returns.
        /// </summary>
        private void PlaceOnSheet_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedSheet == null || SelectedSheet.Sheet == null)
                {
                    StatusText = "Selecciona un sheet válido.";
                    return;
                }

                var selected = Rows.Where(r => r.Selected)
                    .Select(r => r.View)
                    .Where(v => v != null)
                    .ToList();

                if (selected.Count == 0)
                {
                    StatusText = "No hay vistas seleccionadas.";
                    return;
                }

                int placed = ViewsManagerService.PlaceViewsOnSheet(_doc, SelectedSheet.Sheet, selected);
                StatusText = $"Vistas colocadas en sheet: {placed}.";
                ReloadViews();
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = "Error colocando en sheet: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Unchecks only the rows currently shown. Rows hidden by a filter stay checked, and the
        /// rename previews still pick them up because they read _allRows.
        /// </summary>
        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var r in Rows)
                r.Selected = false;

            OnPropertyChanged(nameof(SelectedCount));
            StatusText = "Seleccionados: ninguno.";
        }

        /// <summary>
        /// Runs the current text, type and sheet filters on demand.
        /// </summary>
        private void ApplyFilter_Click(object sender, RoutedEventArgs e)
        {
            ApplyFilters();
            StatusText = $"Filtro aplicado. Vistas visibles: {Rows.Count}.";
        }

        private void ClearFilter_Click(object sender, RoutedEventArgs e)
        {
            FilterText = string.Empty;
            SelectedViewType = ViewTypes.FirstOrDefault() ?? "Todos";
            SelectedSheetFilter = SheetFilters.FirstOrDefault();
            ApplyFilters();
            StatusText = "Filtros limpiados.";
        }

        private void TransferViewTypes_Click(object sender, RoutedEventArgs e)
        {
            ExecuteTransferViewTypes();
        }

        /// <summary>
        /// Collects the id of every ViewFamilyType in the source project and stops if there are
        /// none. The copy runs inside a transaction on this document, because Revit changes a model
        /// only inside one. If the copy throws before Commit, disposing the transaction rolls it
        /// back. The status gives the number of types sent to the copy, and the view list is not
        /// reloaded.
        /// </summary>
        private void ExecuteTransferViewTypes()
        {
            try
            {
                if (SelectedSourceDocument == null)
                {
                    StatusText = "Selecciona un documento origen.";
                    return;
                }

                var ids = new FilteredElementCollector(SelectedSourceDocument)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .Select(v => v.Id)
                    .ToList();

                if (ids.Count == 0)
                {
                    StatusText = "El documento origen no tiene ViewFamilyTypes.";
                    return;
                }

                using (var t = new Transaction(_doc, "Transferir View Types"))
                {
                    t.Start();
                    var opts = new CopyPasteOptions();
                    // When a copied type has the same name as a type already in this project, the
                    // handler decides which one is used.
                    opts.SetDuplicateTypeNamesHandler(new UseDestinationDuplicateTypeNamesHandler());
                    ElementTransformUtils.CopyElements(SelectedSourceDocument, ids, _doc, Transform.Identity, opts);
                    t.Commit();
                }

                StatusText = $"View Types importados desde {SelectedSourceDocument.Title}: {ids.Count}.";
            }
            catch (Exception ex)
            {
                StatusText = "Error importando View Types: " + ex.Message;
                MessageBox.Show(ex.Message, WindowTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Returns UseDestinationTypes for every name conflict, so the types already in this
        /// project are kept and used.
        /// </summary>
        private class UseDestinationDuplicateTypeNamesHandler : IDuplicateTypeNamesHandler
        {
            public DuplicateTypeAction OnDuplicateTypeNamesFound(DuplicateTypeNamesHandlerArgs args)
                => DuplicateTypeAction.UseDestinationTypes;
        }

        /// <summary>
        /// Only changes to the Selected flag affect a displayed count, so other row property
        /// changes are ignored.
        /// </summary>
        private void ViewRowOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ViewRow.Selected))
                OnPropertyChanged(nameof(SelectedCount));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller passes the name explicitly, including names of computed properties that
        /// have no setter to supply a caller name.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        /// <summary>
        /// Immutable pairing for the duplicate mode combo: the combo shows DisplayName, and Option
        /// is passed to DuplicateViewsBulk.
        /// </summary>
        public sealed class DuplicateModeChoiceItem
        {
            public DuplicateModeChoiceItem(string displayName, ViewDuplicateOption option)
            {
                DisplayName = displayName;
                Option = option;
            }

            public string DisplayName { get; }
            public ViewDuplicateOption Option { get; }
        }
    }
}
