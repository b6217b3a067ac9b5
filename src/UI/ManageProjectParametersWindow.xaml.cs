/*
 * Lists the active document's project parameters in a searchable grid and runs batch actions on
 * the selected rows. LoadData reads the inventory through the service and wraps it in a default
 * collection view, whose filter matches the search text against five row fields. Search and
 * selection changes refresh the summary counts and the button states. Category rebinding and
 * deletion each run inside one Revit transaction, and both then reload the inventory so the grid
 * reflects the model.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using RUM.Models;
using RUM.Services;

namespace BeldeVel.UI
{
    public partial class ManageProjectParametersWindow : Window
    {
        private readonly UIApplication _uiapp;
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly ProjectParameterService _service;

        /// <summary>
        /// LoadData replaces this list wholesale, and _view is rebuilt over the new instance each
        /// time.
        /// </summary>
        private List<ProjectParamRow> _allRows = new List<ProjectParamRow>();
        private ICollectionView _view;

        public ManageProjectParametersWindow(UIApplication uiapp)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();

            _uiapp = uiapp;
            _uidoc = uiapp.ActiveUIDocument;
            _doc = _uidoc?.Document;

            // ActiveUIDocument is null when no project is open. The throw aborts construction, so
            // the window is never shown and the caller receives the message.
            if (_doc == null)
                throw new InvalidOperationException("No hay documento activo. Abre un proyecto o modelo en Revit y vuelve a intentarlo.");

            RevitWindowHelper.SetOwner(this, uiapp);

            _service = new ProjectParameterService(uiapp);
            LoadData();

            // Hands the remap tab the same application and this window, after the inventory has
            // been loaded.
            ParameterRemapPanel?.Attach(_uiapp, this);

        }

        /// <summary>
        /// If the service throws, the grid still gets an empty list and the user sees both the
        /// outer and the inner exception messages.
        /// </summary>
        private void LoadData()
        {
            try
            {
                _allRows = _service.GetProjectParametersInventory() ?? new List<ProjectParamRow>();
            }
            catch (Exception ex)
            {
                _allRows = new List<ProjectParamRow>();
                TaskDialog.Show("RÜM | Project Parameters", "No se pudo leer el inventario de parámetros del proyecto.\n\n" + ex.Message + (ex.InnerException != null ? "\n\n" + ex.InnerException.Message : ""));
            }

            // A new list instance gets a new default view, so the filter must be assigned again on
            // every load.
            _view = CollectionViewSource.GetDefaultView(_allRows);
            _view.Filter = FilterRow;
            GridParams.ItemsSource = _view;

            // Clearing text that was not empty raises TextChanged, which refreshes the view. The
            // summary and button refreshes below run in either case.
            TxtSearch.Text = "";
            RefreshSummary();
            RefreshButtons();
        }

        /// <summary>
        /// Case-insensitive substring match; null fields count as empty and a blank query shows
        /// every row. Example: " Muro " is trimmed and lowercased to "muro", which matches a
        /// Categories value of "Muros, Suelos".
        /// </summary>
        private bool FilterRow(object obj)
        {
            if (!(obj is ProjectParamRow r)) return false;
            var q = (TxtSearch?.Text ?? "").Trim();
            if (string.IsNullOrWhiteSpace(q)) return true;

            q = q.ToLowerInvariant();
            return (r.Name ?? "").ToLowerInvariant().Contains(q)
                   || (r.Group ?? "").ToLowerInvariant().Contains(q)
                   || (r.DataType ?? "").ToLowerInvariant().Contains(q)
                   || (r.BindingKind ?? "").ToLowerInvariant().Contains(q)
                   || (r.Categories ?? "").ToLowerInvariant().Contains(q);
        }

        /// <summary>
        /// Builds a fresh list on every read, so callers take one snapshot before acting on it.
        /// </summary>
        private List<ProjectParamRow> SelectedRows => GridParams.SelectedItems?.Cast<ProjectParamRow>()
                                                     .Where(x => x != null)
                                                     .ToList() ?? new List<ProjectParamRow>();

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            _view?.Refresh();
            RefreshSummary();
        }

        private void GridParams_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshButtons();
            RefreshSummary();
        }

        /// <summary>
        /// The batch actions need at least one selected row, while Select in Model needs exactly
        /// one. Example: with three rows selected, every button except Select in Model is enabled.
        /// </summary>
        private void RefreshButtons()
        {
            var any = SelectedRows.Any();
            BtnDelete.IsEnabled = any;
            BtnCopyNames.IsEnabled = any;
            BtnExportCsv.IsEnabled = any;
            BtnBindCategories.IsEnabled = any;
            BtnSelectInModel.IsEnabled = SelectedRows.Count == 1;
        }

        private void RefreshSummary()
        {
            var total = _allRows?.Count ?? 0;
            // The shown count enumerates the filtered view. Example: 120 rows with a search
            // leaving 8 and 2 selected gives "Total: 120 | Mostrados: 8 | Seleccionados: 2".
            var shown = _view != null ? _view.Cast<object>().Count() : total;
            var sel = SelectedRows.Count;
            TxtSummary.Text = $"Total: {total} | Mostrados: {shown} | Seleccionados: {sel}";
        }

        private void BtnCopyNames_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows;
            if (!rows.Any()) return;

            // Blank names are skipped; if every selected name is blank, nothing is copied and no
            // dialog appears.
            var text = string.Join(Environment.NewLine, rows.Select(x => x.Name).Where(x => !string.IsNullOrWhiteSpace(x)));

            if (string.IsNullOrWhiteSpace(text)) return;
            Clipboard.SetText(text);
            TaskDialog.Show("RÜM", $"Copiados {rows.Count(x => !string.IsNullOrWhiteSpace(x.Name))} nombre(s) al portapapeles.");
            // Raises this window again once the Revit dialog has closed.
            RevitWindowHelper.BringToFront(this);
        }

        private void BtnExportCsv_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows;
            if (!rows.Any()) return;

            var sfd = new SaveFileDialog
            {
                Title = "Exportar Project Parameters (CSV)",
                Filter = "CSV (*.csv)|*.csv",
                FileName = "RUM_ProjectParameters.csv"
            };
            // Cancelling the save dialog leaves nothing written.
            if (sfd.ShowDialog() != true) return;

            ProjectParameterUtils.ExportRowsToCsv(rows, sfd.FileName);
            TaskDialog.Show("RÜM", "Exportado CSV:\n" + sfd.FileName);
            RevitWindowHelper.BringToFront(this);
        }

        private void BtnSelectInModel_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows;
            if (rows.Count != 1) return;

            var r = rows[0];
            if (r?.Definition == null)
            {
                TaskDialog.Show("RÜM", "No se pudo resolver la Definition del parámetro.");
                return;
            }

            // The search stops at 25000 element ids. An empty result is reported instead of
            // clearing the current selection.
            var ids = ProjectParameterUtils.FindElementsWithParameter(_doc, r.Definition, maxIds: 25000);
            if (ids.Count == 0)
            {
                TaskDialog.Show("RÜM", "No encontré elementos con el parámetro:\n" + r.Name);
                return;
            }

            _uidoc.Selection.SetElementIds(ids);
            // The whole match becomes the selection, but only the first element is used to frame
            // the view.
            _uidoc.ShowElements(ids.Take(1).ToList());
            TaskDialog.Show("RÜM", $"Seleccionados {ids.Count} elemento(s) con:\n{r.Name}");
            RevitWindowHelper.BringToFront(this);
        }

        private void BtnBindCategories_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows;
            if (!rows.Any()) return;

            // Owned modal dialog; cancelling or closing it leaves the model untouched.
            var win = new BindCategoriesWindow(_doc) { Owner = this };
            if (win.ShowDialog() != true) return;

            // Both values are read after the dialog has closed; they come from its grid and radio
            // button, which still exist.
            var cats = win.SelectedCategories;
            var replace = win.ReplaceMode;

            // All rebinds form one undo step. If an exception escapes before Commit, disposing the
            // started transaction rolls it back.
            using (var t = new Transaction(_doc, "RÜM | Assign Categories"))
            {
                t.Start();
                foreach (var r in rows)
                {
                    if (r?.Definition == null) continue;
                    ProjectParameterUtils.RebindCategories(_doc, r.Definition, cats, replace);
                }
                t.Commit();
            }

            // Reloads so the Categories column shows the new bindings; this also clears the search
            // and the selection.
            LoadData();
            RevitWindowHelper.BringToFront(this);
        }

        private void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            var rows = SelectedRows;
            if (!rows.Any()) return;

            var r = TaskDialog.Show(
                "Confirmar",
                $"¿Eliminar {rows.Count} Project Parameter(s)?\n\nEsto elimina el binding del proyecto.",
                TaskDialogCommonButtons.Yes | TaskDialogCommonButtons.No);

            // Any answer other than Yes, including closing the dialog, cancels the deletion.
            if (r != TaskDialogResult.Yes) return;

            using (var t = new Transaction(_doc, "RÜM | Remove Project Parameters (Batch)"))
            {
                t.Start();
                var failed = new List<string>();

                foreach (var pr in rows)
                {
                    if (pr?.Definition == null) continue;

                    // A failed removal does not abort the batch: the other parameters are still
                    // removed and committed, and failures are collected by name.
                    var ok = ProjectParameterUtils.RemoveBinding(_doc, pr.Definition);
                    if (!ok && !string.IsNullOrWhiteSpace(pr.Name))
                        failed.Add(pr.Name);
                }

                t.Commit();

                // Failures are reported after the commit, sorted by name. Rows with blank names
                // are left out of this list.
                if (failed.Count > 0)
                {
                    var msg = "No se pudieron eliminar los siguientes parámetros:\n\n" +
                              string.Join("\n", failed.OrderBy(x => x)) +
                              "\n\nRevit no permitió quitar el binding del proyecto.";
                    TaskDialog.Show("RÜM", msg);
                }
            }

            // Reloads so removed parameters disappear from the grid.
            LoadData();
            RevitWindowHelper.BringToFront(this);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
