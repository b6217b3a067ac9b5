/*
 * Builds a plain-text report for one sheet that lists its placed views by type and name, then its
 * placed schedules, with a placeholder line for each empty section.
 */
using Autodesk.Revit.DB;
using System.Linq;
using System.Text;

namespace BeldeVel.Services
{
    public static class SheetsViewsService
    {
        public static string BuildViewsReport(Document doc, ViewSheet sheet)
        {
            var sb = new StringBuilder();

            sb.AppendLine($"Sheet: {sheet.SheetNumber} — {sheet.Name}");
            sb.AppendLine(new string('-', 60));
            sb.AppendLine("VISTAS COLOCADAS:");

            // Ids that do not resolve to a View are skipped without writing a line.
            var placedViewIds = sheet.GetAllPlacedViews();
            if (placedViewIds.Count == 0)
            {
                sb.AppendLine("  (No hay vistas colocadas)");
            }
            else
            {
                foreach (var id in placedViewIds)
                {
                    var v = doc.GetElement(id) as View;
                    if (v == null) continue;
                    var type = v.ViewType.ToString();
                    sb.AppendLine($"  • {type} — {v.Name}");
                }
            }

            sb.AppendLine();
            sb.AppendLine("SCHEDULES COLOCADOS:");

            // The collector is scoped to the sheet's own view, so it finds only the schedule
            // instances visible on that sheet.
            var placedSchedules = new FilteredElementCollector(doc, sheet.Id)
                .OfClass(typeof(ScheduleSheetInstance))
                .Cast<ScheduleSheetInstance>()
                .ToList();

            if (placedSchedules.Count == 0)
            {
                sb.AppendLine("  (No hay schedules colocados)");
            }
            else
            {
                foreach (var inst in placedSchedules)
                {
                    var sched = doc.GetElement(inst.ScheduleId) as ViewSchedule;
                    // When the schedule element cannot be loaded, its raw id number is printed in
                    // place of a name.
                    var name = sched != null ? sched.Name : inst.ScheduleId.Value.ToString();
                    sb.AppendLine($"  • {name}");
                }
            }

            return sb.ToString();
        }
    }
}
