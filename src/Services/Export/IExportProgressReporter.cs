/*
 * What the export reports while it runs: status with an optional 0..1 progress, warnings and
 * errors. UiProgressReporter shows them in the export window.
 */
using System;

namespace BeldeVel.Services.Export;

public interface IExportProgressReporter
{
    void Report(string message, double? progress = null);
    void ReportWarning(string message);
    void ReportError(string message, Exception ex = null);
}
