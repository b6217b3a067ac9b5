/*
 * Forwards export status, warnings and errors to the export window as message text, and progress
 * values to its progress display; a null window makes every call do nothing.
 */
using System;
using BeldeVel.UI;

namespace BeldeVel.Services.Export;

/// <summary>
/// Bridges export progress updates to the ExportModelWindow UI.
/// </summary>
public class UiProgressReporter : IExportProgressReporter
{
    private readonly ExportModelWindow _window;

    public UiProgressReporter(ExportModelWindow window)
    {
        _window = window;
    }

    public void Report(string message, double? progress = null)
    {
        _window?.UpdateMessage(message);
        if (progress.HasValue)
            _window?.UpdateProgress(progress.Value, null);
    }

    public void ReportWarning(string message)
    {
        _window?.UpdateMessage(message);
    }

    public void ReportError(string message, Exception ex = null)
    {
        // Example: the message "Export failed" with an exception whose message is "Access denied"
        // shows "Export failed: Access denied".
        _window?.UpdateMessage(ex is null ? message : $"{message}: {ex.Message}");
    }
}
