/*
 * Carries the figures and file locations of one finished export to the summary screen: element
 * counts per outcome, the project typology and timing text, output paths, notes, an upload
 * preference and the geometry preset. Every member is a plain settable property, so the code that
 * fills it decides each value.
 */
using BeldeVel.Models;

namespace BeldeVel.UI
{
    public class ExportSummaryViewModel
    {
        public int CandidateElements { get; set; }
        public int ExportedGeometryElements { get; set; }
        public int NoGeometryElements { get; set; }
        public int SkippedByFilterElements { get; set; }
        public int SkippedBySpecificViewElements { get; set; }
        public string ProjectTypology { get; set; }
        public string TimingSummary { get; set; }
        public string GeometryPath { get; set; }
        public string MetadataPath { get; set; }
        public string RevitDocumentTitle { get; set; }

        /// <summary>Rutas opcionales del exporte «Planos y hojas».</summary>
        public string PlansPdfPath { get; set; }
        public string SvgZipPath { get; set; }
        public string SheetsManifestPath { get; set; }
        /// <summary>Motivo si faltan ficheros de hoja para este proyecto.</summary>
        public string SheetsExportWarning { get; set; }

        /// <summary>
        /// Preselecciona subir los PDFs de hojas al platform.
        /// </summary>
        public bool PreferUploadSheetPdfsToPlatform { get; set; }

        public string ProcessingNotes { get; set; }
        public string BoundingBoxOnlyNotes { get; set; }

        /// <summary>
        /// The only member with a starting value; string members start null, counts start at zero
        /// and the upload flag starts false until assigned.
        /// </summary>
        public RumGeometryExportPreset GeometryPreset { get; set; } = RumGeometryExportPreset.Fine;
    }
}
