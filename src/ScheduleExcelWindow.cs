/*
 * Lists the active Revit document's schedules in a drop-down sorted by name. When the user exports
 * and picks a path, it writes the chosen schedule's cell text to a single-sheet .xlsx through
 * ClosedXML. The constructor sets `_uiapp` before `LoadSchedules` reads it. The click handler
 * builds a default file name with `SanitizeFileName`, calls `ExportScheduleToXlsx` to write header
 * rows and then body rows, and shows any exception in the status text instead of letting it
 * escape.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ClosedXML.Excel;
using Microsoft.Win32;

namespace BeldeVel
{
    /// <summary>
    /// Exporta el ViewSchedule seleccionado a Excel (ClosedXML, sin Interop Office).
    /// </summary>
    public partial class ScheduleExcelWindow : Window
    {
        private readonly UIApplication _uiapp;

        public ScheduleExcelWindow(UIApplication uiapp)
        {
            WpfBootstrap.PrepareRumWindow(this);
            InitializeComponent();
            _uiapp = uiapp;
            RevitWindowHelper.SetOwner(this, uiapp);
            LoadSchedules();
        }

        private void LoadSchedules()
        {
            ComboSchedules.Items.Clear();
            // If there is no UIApplication or no open document, the combo stays empty and the hint
            // explains why.
            var doc = _uiapp?.ActiveUIDocument?.Document;
            if (doc == null)
            {
                TxtScheduleHint.Text = "No hay documento activo.";
                return;
            }

            var list = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .OrderBy(v => v.Name)
                .ToList();
            foreach (var s in list)
                ComboSchedules.Items.Add(s);

            // Preselecting the first schedule lets export run without a manual pick; an empty list
            // leaves SelectedItem null, which the export handler reports.
            if (ComboSchedules.Items.Count > 0)
                ComboSchedules.SelectedIndex = 0;
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            TxtStatus.Text = string.Empty;
            if (ComboSchedules.SelectedItem is not ViewSchedule schedule)
            {
                TxtStatus.Text = "Selecciona una tabla.";
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Exportar tabla a Excel",
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = SanitizeFileName(schedule.Name) + ".xlsx",
                AddExtension = true,
                DefaultExt = ".xlsx",
                OverwritePrompt = true
            };

            // Cancelling or closing the dialog returns false or null, so nothing is written and no
            // status is shown.
            if (dlg.ShowDialog(this) != true)
                return;

            try
            {
                ExportScheduleToXlsx(schedule, dlg.FileName);
                TxtStatus.Text = "Exportación completada: " + dlg.FileName;
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Error: " + ex.Message;
            }
        }

        private static void ExportScheduleToXlsx(ViewSchedule schedule, string path)
        {
            var tableData = schedule.GetTableData();
            var headerSections = new[] { SectionType.Header };

            using var wb = new XLWorkbook();
            var ws = wb.Worksheets.Add("Schedule");
            // `r` is the next 1-based sheet row and is shared by both passes, so body rows start
            // right below the last header row. For example, two header rows put body row 0 on
            // sheet row 3.
            int r = 1;
            foreach (var section in headerSections)
            {
                var sec = tableData.GetSectionData(section);
                // A missing or empty section is skipped without using up a sheet row.
                if (sec == null || sec.NumberOfRows == 0 || sec.NumberOfColumns == 0)
                    continue;
                for (int i = 0; i < sec.NumberOfRows; i++)
                {
                    for (int j = 0; j < sec.NumberOfColumns; j++)
                    {
                        var text = schedule.GetCellText(section, i, j);
                        // ClosedXML columns are 1-based, hence j + 1; cells get the displayed
                        // text, so numbers arrive as strings.
                        ws.Cell(r, j + 1).Value = text;
                    }

                    r++;
                }
            }

            var body = tableData.GetSectionData(SectionType.Body);
            if (body != null && body.NumberOfRows > 0 && body.NumberOfColumns > 0)
            {
                for (int i = 0; i < body.NumberOfRows; i++)
                {
                    for (int j = 0; j < body.NumberOfColumns; j++)
                    {
                        var text = schedule.GetCellText(SectionType.Body, i, j);
                        ws.Cell(r, j + 1).Value = text;
                    }

                    r++;
                }
            }

            // A failure here, such as a locked file, propagates to the handler's catch.
            wb.SaveAs(path);
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore, so "Doors/Windows" becomes
        /// "Doors_Windows"; a blank result falls back to "Schedule".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Schedule";
            var invalid = Path.GetInvalidFileNameChars();
            var chars = name.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray();
            var s = new string(chars);
            return string.IsNullOrWhiteSpace(s) ? "Schedule" : s.Trim();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
