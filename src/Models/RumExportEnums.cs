/*
 * Export choices held by RumExportOptions: how fine the geometry is, which sheets go to PDF/SVG and
 * where the sheet files are written.
 */
namespace BeldeVel.Models
{
    public enum RumGeometryExportPreset { Fast, Balanced, Fine, Performance }

    public enum RumSheetExportScope { All, RumPublishOnly }

    public enum RumSheetsDiskLayout { SameAsGeometry, Subfolder, CustomFolder }
}
