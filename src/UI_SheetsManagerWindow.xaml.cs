/*
 * Runs the sheet manager window and acts as its own data context, so the grid, the title-block
 * combo and the caption bindings read the collections and notifying properties declared here.
 * Title blocks are loaded during construction, and the project's sheets are loaded into Rows once
 * the window is shown, sorted by number. Apply, delete and create pass the rows or the chosen
 * title block to their services through RunOnRevitApi, then reload the rows so the grid matches
 * the model. Preview only fills proposed values on the rows in memory, and dragging only reorders
 * Rows. Status messages come in the language chosen by RumUiPreferences.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RUM.Models;
using BeldeVel.Services;
using BeldeVel.Localization;
using BeldeVel.UI;
using WpfWindow = System.Windows.Window;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfPoint = System.Windows.Point;
using WpfSystemParameters = System.Windows.SystemParameters;
using WpfDataGridRow = System.Windows.Controls.DataGridRow;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfVisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfDependencyObject = System.Windows.DependencyObject;

namespace BeldeVel
{
    public partial class UI_SheetsManagerWindow : WpfWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Active Revit document that every repository, engine and factory call in this window
        /// reads or changes; set once in the constructor.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Bound to the DataGrid. Preview and apply receive these same SheetRow objects, and
        /// drag-drop reorders this collection directly.
        /// </summary>
        public ObservableCollection<SheetRow> Rows { get; } = new();

        /// <summary>
        /// Choices for the creation combo, filled and sorted by name in LoadTitleBlocks.
        /// </summary>
        public ObservableCollection<TitleBlockOption> TitleBlocks { get; } = new();

        private TitleBlockOption? _selectedTitleBlock;
        /// <summary>
        /// Two-way bound to the combo. CreateSheets_Click stops while this is null or holds
        /// InvalidElementId.
        /// </summary>
        public TitleBlockOption? SelectedTitleBlock
        {
            get => _selectedTitleBlock;
            set { _selectedTitleBlock = value; OnPropertyChanged(); }
        }

        private string _newSheetsNameBase = "Plano";
        /// <summary>
        /// Starts as the Spanish word; the constructor resets it to the localized default, and
        /// CreateSheets_Click uses that default again when the field is left blank.
        /// </summary>
        public string NewSheetsNameBase
        {
            get => _newSheetsNameBase;
            set { _newSheetsNameBase = value; OnPropertyChanged(); }
        }

        private string _newSheetsCount = "1";
        /// <summary>
        /// Kept as text so any typed value binds without a conversion error; it is parsed and
        /// clamped to 1..200 only when Create is clicked.
        /// </summary>
        public string NewSheetsCount
        {
            get => _newSheetsCount;
            set { _newSheetsCount = value; OnPropertyChanged(); }
        }

        private string _statusText = "";
        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        public int SheetsCount => Rows.Count;
        /// <summary>
        /// Counts the checked rows on every read, so bound captions only show a new value after
        /// NotifySheetSelectionStats raises the change.
        /// </summary>
        public int SelectedCount => Rows.Count(r => r.Selected);

        /// <summary>
        /// Rebuilt from the counts on each read, in the language picked by RumUiPreferences.
        /// </summary>
        public string SheetsCountCaption =>
            RumUiPreferences.IsSpanish ? $"Planos: {SheetsCount}" : $"Sheets: {SheetsCount}";

        public string SelectedCountCaption =>
            RumUiPreferences.IsSpanish ? $"Seleccionados: {SelectedCount}" : $"Selected: {SelectedCount}";

        /// <summary>
        /// Returns the Spanish or the English text according to the current preference; all status
        /// and dialog text goes through it.
        /// </summary>
        private static string T(string es, string en) => RumUiPreferences.IsSpanish ? es : en;

        /// <summary>
        /// Runs the delegate immediately on the calling thread with a null UIApplication. Results
        /// that the delegate writes to captured locals are therefore ready as soon as this returns,
        /// and its exceptions reach the caller's catch.
        /// </summary>
        private static void RunOnRevitApi(Action<UIApplication?> work)
        {
            if (work == null)
                throw new ArgumentNullException(nameof(work));
            work(null);
        }

        public UI_SheetsManagerWindow(UIApplication uiapp, Document doc)
        {
            // Preferences are reloaded before anything reads IsSpanish, so T and the relabeling
            // below use the current choice.
            RumUiPreferences.Reload();
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();

            _doc = doc;
            // With the window as its own data context, XAML paths such as Rows, TitleBlocks and
            // StatusText resolve to the properties of this class.
            DataContext = this;
            RevitWindowHelper.SetOwner(this, uiapp);

            StatusText = T("Cargando planos…", "Loading sheets…");
            NewSheetsNameBase = T("Plano", "Sheet");
            // The XAML already carries Spanish text, so only English needs relabeling in code.
            if (!RumUiPreferences.IsSpanish)
                ApplyEnglishSheetsManagerUi();
            LoadTitleBlocks();

            // Sheets load once the window is shown. The Refresh button calls the same method.
            Loaded += (_, _) =>
            {
                ReloadSheets();
            };
        }

        /// <summary>
        /// Raised by hand because these four values are computed from Rows and not stored. It must
        /// be called after any code that adds, removes or checks rows.
        /// </summary>
        private void NotifySheetSelectionStats()
        {
            OnPropertyChanged(nameof(SheetsCount));
            OnPropertyChanged(nameof(SheetsCountCaption));
            OnPropertyChanged(nameof(SelectedCount));
            OnPropertyChanged(nameof(SelectedCountCaption));
        }

        private void ApplyEnglishSheetsManagerUi()
        {
            Title = "RÜM | Sheet manager";
            if (SmMainTitle != null) SmMainTitle.Text = "Sheet manager";
            if (SmSectionNewSheetsTitle != null) SmSectionNewSheetsTitle.Text = "Create new sheets";
            if (SmLblTitleBlock != null) SmLblTitleBlock.Text = "Title block";
            if (SmLblNameBase != null) SmLblNameBase.Text = "Name base";
            if (SmLblCount != null) SmLblCount.Text = "Count";
            if (SmBtnCreateSheets != null) SmBtnCreateSheets.Content = "Create";
            if (SmBtnRefresh != null)
            {
                SmBtnRefresh.Content = "Refresh";
                SmBtnRefresh.ToolTip = "Reload sheets from the project (also loaded when the window opens).";
            }
            if (SmBtnSelectAll != null) SmBtnSelectAll.Content = "Select all";
            if (SmBtnSelectNone != null) SmBtnSelectNone.Content = "Select none";
            if (PrefixLabel != null) PrefixLabel.Text = "Prefix:";
            if (SmLblStart != null) SmLblStart.Text = "Start:";
            if (SmLblPad != null) SmLblPad.Text = "Digits:";
            if (SmBtnPreview != null) SmBtnPreview.Content = "Preview";
            if (SmBtnApply != null) SmBtnApply.Content = "Apply";
            if (SmBtnDelete != null)
            {
                SmBtnDelete.Content = "Delete (double-click)";
                SmBtnDelete.ToolTip = "Double-click to delete selected sheets.";
            }
            if (SmBtnViewsOnSheet != null) SmBtnViewsOnSheet.Content = "Views & schedules on sheet";
            SetEnglishDataGridHeaders();
            if (SmFooterHint != null)
                SmFooterHint.Text = "Tip: use Preview before Apply to review proposed numbers and names.";
            if (SmBtnClose != null) SmBtnClose.Content = "Close";
        }

        private void SetEnglishDataGridHeaders()
        {
            // Returns early in Spanish mode or while the grid has fewer than six columns. The
            // indices below follow the column order declared in the XAML.
            if (SheetsGrid?.Columns == null || SheetsGrid.Columns.Count < 6 || RumUiPreferences.IsSpanish)
                return;
            SheetsGrid.Columns[0].Header = "Sel.";
            SheetsGrid.Columns[1].Header = "Current number";
            SheetsGrid.Columns[2].Header = "Current name";
            SheetsGrid.Columns[3].Header = "Proposed number";
            SheetsGrid.Columns[4].Header = "Proposed name";
            SheetsGrid.Columns[5].Header = "Sheet Id";
        }

        /// <summary>
        /// Fills the combo from the repository, sorted by name, and preselects the first entry. The
        /// selection stays null when the project has no title blocks.
        /// </summary>
        private void LoadTitleBlocks()
        {
            TitleBlocks.Clear();

            List<TitleBlockOption>? blocks = null;
            RunOnRevitApi(_ =>
            {
                blocks = SheetsRepository.GetTitleBlocks(_doc)
                    .OrderBy(x => x.Name)
                    .ToList();
            });

            // The empty fallback covers the case where the delegate never assigned blocks.
            foreach (var b in blocks ?? Enumerable.Empty<TitleBlockOption>())
                TitleBlocks.Add(b);

            SelectedTitleBlock = TitleBlocks.FirstOrDefault();
        }

        private void LoadSheets_Click(object sender, System.Windows.RoutedEventArgs e) => ReloadSheets();

        /// <summary>
        /// Replaces the list with the project's sheets sorted by CurrentNumber, so any order made
        /// by dragging is lost on every reload.
        /// </summary>
        private void ReloadSheets()
        {
            try
            {
                List<SheetRow>? rows = null;
                RunOnRevitApi(_ =>
                {
                    rows = SheetsRepository.GetAllSheets(_doc)
                        .OrderBy(r => r.CurrentNumber)
                        .ToList();
                });

                // The list is cleared only after the fetch succeeds. If the fetch throws, control
                // jumps to the catch and the previous rows stay on screen.
                Rows.Clear();
                foreach (var r in rows ?? Enumerable.Empty<SheetRow>())
                    Rows.Add(r);

                StatusText = T(
                    $"Planos cargados: {Rows.Count}. Edita número/nombre propuestos y usa Vista previa / Aplicar.",
                    $"Sheets loaded: {Rows.Count}. Edit proposed number/name and use Preview / Apply.");

                NotifySheetSelectionStats();
            }
            catch (Exception ex)
            {
                StatusText = T("Error cargando planos: ", "Error loading sheets: ") + ex.Message;
                WpfMessageBox.Show(ex.Message, T("RÜM | Gestor de planos", "RÜM | Sheet manager"), WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }

        private void Preview_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (Rows.Count == 0)
                {
                    StatusText = T("No hay planos en la lista. Usa Refrescar o revisa el proyecto.", "No sheets in the list. Use Refresh or check the project.");
                    return;
                }

                int start;
                // A start that is not a number falls back to 1, and digits that are not a number
                // fall back to 3. A negative digit count becomes 0, so "-2" gives 0 and "abc"
                // gives 3.
                if (!int.TryParse(StartTextBox.Text, out start)) start = 1;

                int pad;
                if (!int.TryParse(PadTextBox.Text, out pad)) pad = 3;
                if (pad < 0) pad = 0;

                var prefix = (PrefixTextBox.Text ?? "").Trim();

                // The copied list holds the same row objects the grid shows, so values the engine
                // sets on them become visible after the grid refresh below. Nothing is written to
                // the model here.
                RenumberEngine.ProposeSimplePrefix(Rows.ToList(), prefix, start, pad);
                StatusText = T("Vista previa generada.", "Preview generated.");
                SheetsGrid.Items.Refresh();
                NotifySheetSelectionStats();
            }
            catch (Exception ex)
            {
                StatusText = T("Error en vista previa: ", "Preview error: ") + ex.Message;
                WpfMessageBox.Show(ex.Message, T("RÜM | Gestor de planos", "RÜM | Sheet manager"), WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
            }
        }

        private void Apply_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (Rows.Count == 0)
                {
                    StatusText = T("No hay planos en la lista. Usa Refrescar.", "No sheets in the list. Use Refresh.");
                    return;
                }

                var selected = Rows.Where(r => r.Selected).ToList();
                if (selected.Count == 0)
                {
                    StatusText = T("No hay planos seleccionados.", "No sheets selected.");
                    return;
                }

                // Rejects only rows where both proposed fields are blank. A row with just a number
                // or just a name passes.
                if (selected.Any(r => string.IsNullOrWhiteSpace(r.ProposedNumber) && string.IsNullOrWhiteSpace(r.ProposedName)))
                {
                    StatusText = T(
                        "Hay seleccionados sin número o nombre propuesto. Genera vista previa o edita manualmente.",
                        "Some selected rows lack a proposed number or name. Run preview or edit manually.");
                    return;
                }

                // The whole Rows list is passed, not only the checked subset. The engine decides
                // which rows it changes.
                RunOnRevitApi(_ => SheetsApplyEngine.ApplyRenumberAndRename(_doc, Rows.ToList()));

                // Reloading reads the values back from the model, so the grid shows what was
                // actually stored. The result is set after it so it replaces the load message.
                ReloadSheets();
                StatusText = T("Cambios aplicados correctamente (número y nombre).", "Changes applied (number and name).");
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = T("Error aplicando: ", "Error applying: ") + ex.Message;
                WpfMessageBox.Show(ex.Message, T("RÜM | Gestor de planos", "RÜM | Sheet manager"), WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Wired to MouseDoubleClick so a single click never deletes. A yes/no confirmation follows
        /// as a second guard.
        /// </summary>
        private void DeleteSheets_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                if (Rows.Count == 0)
                {
                    StatusText = T("No hay planos en la lista. Usa Refrescar.", "No sheets in the list. Use Refresh.");
                    return;
                }

                // Checked rows without a Sheet are skipped, so the count in the prompt can be
                // lower than the number of checked rows.
                var sel = Rows.Where(r => r.Selected && r.Sheet != null).ToList();
                if (sel.Count == 0)
                {
                    StatusText = T("Selecciona planos para eliminar (doble clic).", "Select sheets to delete (double-click).");
                    return;
                }

                var msg = T(
                    $"¿Eliminar {sel.Count} plano(s) seleccionado(s) del proyecto? Esta acción no se puede deshacer.",
                    $"Delete {sel.Count} selected sheet(s) from the project? This cannot be undone.");
                if (!RumMessageDialog.ShowYesNo(this, T("RÜM | Gestor de planos", "RÜM | Sheet manager"), msg))
                    return;

                int deleted = 0;
                RunOnRevitApi(_ =>
                {
                    deleted = SheetsApplyEngine.DeleteSheets(_doc, sel.Select(r => r.Sheet!).ToList());
                });

                ReloadSheets();
                // Reports the engine's own count, which can be lower than sel.Count. Zero produces
                // the failure message. Set after the reload so it replaces the load message.
                StatusText = deleted > 0
                    ? T($"Eliminados {deleted} planos.", $"Deleted {deleted} sheets.")
                    : T("No se pudo eliminar ningún plano.", "Could not delete any sheet.");
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = T("Error eliminando planos: ", "Error deleting sheets: ") + ex.Message;
                WpfMessageBox.Show(ex.Message, T("RÜM | Gestor de planos", "RÜM | Sheet manager"), WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        private void ViewsOnSheet_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Takes the first checked row in list order, not the row highlighted in the grid.
                // Any other checked rows are ignored.
                var row = Rows.FirstOrDefault(r => r.Selected);
                if (row == null || row.Sheet == null)
                {
                    StatusText = T("Selecciona un plano para ver sus vistas y tablas.", "Select one sheet to see its views and schedules.");
                    return;
                }

                string? report = null;
                RunOnRevitApi(_ => report = SheetsViewsService.BuildViewsReport(_doc, row.Sheet));
                // A null report is shown as an empty dialog.
                TaskDialog.Show(T("RÜM | Vistas y tablas", "RÜM | Views and schedules"), report ?? "");
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                WpfMessageBox.Show(ex.Message, "RÜM", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        private void CreateSheets_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (SelectedTitleBlock == null || SelectedTitleBlock.SymbolId == ElementId.InvalidElementId)
                {
                    StatusText = T("Selecciona un cartucho (title block) válido.", "Select a valid title block.");
                    return;
                }

                int count;
                // Examples: "0" or "-3" become 1, "500" becomes 200, and text that is not a number
                // becomes 1.
                if (!int.TryParse(NewSheetsCount, out count)) count = 1;
                if (count <= 0) count = 1;
                if (count > 200) count = 200; // protección

                // A null base falls back to the localized default. A base of only spaces trims to
                // empty and is replaced on the next line.
                var baseName = (NewSheetsNameBase ?? T("Plano", "Sheet")).Trim();
                if (string.IsNullOrWhiteSpace(baseName)) baseName = T("Plano", "Sheet");

                var symbolId = SelectedTitleBlock.SymbolId;

                RunOnRevitApi(_ =>
                {
                    SheetsFactory.CreateSheets(_doc, symbolId, count, baseName);
                });

                ReloadSheets();

                // Set after ReloadSheets so it replaces the load message. It reports the clamped
                // count, not the typed one.
                StatusText = T($"Creados {count} planos. Lista actualizada.", $"Created {count} sheets. List updated.");
                RevitWindowHelper.BringToFront(this);
            }
            catch (Exception ex)
            {
                StatusText = T("Error creando planos: ", "Error creating sheets: ") + ex.Message;
                WpfMessageBox.Show(ex.Message, "RÜM", WpfMessageBoxButton.OK, WpfMessageBoxImage.Error);
                RevitWindowHelper.BringToFront(this);
            }
        }

        /// <summary>
        /// Drag state: the press point in window coordinates and the row under the press. Both are
        /// overwritten on every left-button press.
        /// </summary>
        private WpfPoint? _dragStartPoint;
        private SheetRow? _draggedRow;

        private void SheetsGrid_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // MouseMove measures from the same window-relative reference, so the two points can be
            // compared directly.
            _dragStartPoint = e.GetPosition(null);
            // Null when the press lands outside a row, such as on a header or empty space, which
            // keeps MouseMove from starting a drag.
            _draggedRow = GetSheetRowFromEvent(e.OriginalSource as WpfDependencyObject);
        }

        private void SheetsGrid_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton != WpfMouseButtonState.Pressed || _dragStartPoint == null || _draggedRow == null)
                return;

            var currentPosition = e.GetPosition(null);
            // A drag begins only after the pointer has moved at least the system drag distance on
            // either axis, so ordinary clicks and checkbox toggles do not start a move.
            if (Math.Abs(currentPosition.X - _dragStartPoint.Value.X) < WpfSystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(currentPosition.Y - _dragStartPoint.Value.Y) < WpfSystemParameters.MinimumVerticalDragDistance)
                return;

            // The SheetRow itself is the payload, and SheetsGrid_Drop reads it back by type.
            WpfDragDrop.DoDragDrop(SheetsGrid, _draggedRow, WpfDragDropEffects.Move);
        }

        private void SheetsGrid_Drop(object sender, System.Windows.DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(SheetRow)))
                return;

            var source = e.Data.GetData(typeof(SheetRow)) as SheetRow;
            // The target is the row under the drop point. Dropping on empty grid space finds none
            // and does nothing.
            var target = GetSheetRowFromEvent(e.OriginalSource as WpfDependencyObject);
            if (source == null || target == null || source == target)
                return;

            var sourceIndex = Rows.IndexOf(source);
            var targetIndex = Rows.IndexOf(target);
            if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
                return;

            // Move removes the row at the source index and inserts it at the target index. For
            // example, dragging index 1 onto index 4 leaves it at index 4 and shifts the rows at
            // 2–4 up by one. Only the in-memory order changes.
            Rows.Move(sourceIndex, targetIndex);
            SheetsGrid.SelectedItem = source;
            // The position is shown one-based, so index 4 reads as row 5.
            StatusText = T($"Plano movido a la posición {targetIndex + 1}.", $"Sheet moved to row {targetIndex + 1}.");
        }

        /// <summary>
        /// Walks up the visual tree from the hit element to the enclosing DataGridRow and returns
        /// its item. Returns null if the root is reached first.
        /// </summary>
        private SheetRow? GetSheetRowFromEvent(WpfDependencyObject? source)
        {
            while (source != null)
            {
                if (source is WpfDataGridRow gridRow)
                    return gridRow.Item as SheetRow;

                source = WpfVisualTreeHelper.GetParent(source);
            }

            return null;
        }

        private void SelectAll_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var r in Rows)
                r.Selected = true;

            // Items.Refresh redraws the checkbox column after the changes made in code, and the
            // notify call updates both count captions.
            SheetsGrid.Items.Refresh();
            NotifySheetSelectionStats();
            StatusText = T("Seleccionados: todos.", "Selected: all.");
        }

        private void SelectNone_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (var r in Rows)
                r.Selected = false;

            SheetsGrid.Items.Refresh();
            NotifySheetSelectionStats();
            StatusText = T("Seleccionados: ninguno.", "Selected: none.");
        }

        private void Close_Click(object sender, System.Windows.RoutedEventArgs e) => Close();
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the property name when a setter calls this without an
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? prop = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }
}
