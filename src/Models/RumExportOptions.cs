/*
 * Holds the user's export choices for geometry, sheet PDF/SVG output, cloud-folder upload and the
 * platform upload, and decides which folder the sheet files go to.
 */

namespace BeldeVel.Models
{
    public class RumExportOptions
    {
        public string? ExportDirectory { get; set; }
        public bool ExportSheetsPdf { get; set; }
        public bool ExportSvg { get; set; }

        /// <summary>Qué hojas incluir en PDF/SVG RÜM.</summary>
        public RumSheetExportScope SheetExportScope { get; set; }

        public RumGeometryExportPreset GeometryPreset { get; set; } = RumGeometryExportPreset.Balanced;

        public RumSheetsDiskLayout SheetsDiskLayout { get; set; }
        public string SheetsSubfolderName { get; set; } = "Planos_RUM";
        public string? SheetsCustomFolderPath { get; set; }

        /// <summary>Al finalizar, enviar la carpeta de planos al API de Dropbox seleccionada.</summary>
        public bool UploadSheetsToDropboxViaApi { get; set; }

        /// <summary>Ruta de la carpeta en Dropbox.</summary>
        public string? DropboxApiFolderPath { get; set; }
        public string DropboxApiWriteMode { get; set; } = "add";

        public bool PlumbingFixturesUseBoundingBoxOnly { get; set; }
        public bool PlumbingLightweightMesh { get; set; } = true;
        public bool IncludeLinkedModels { get; set; }

        /// <summary>Carpeta final donde se guardarán los PDF/SVG de planos.</summary>
        public string? ResolveSheetsExportDirectory(string? geometryExportDir)
        {
            // A blank geometry folder is returned unchanged, before the custom folder is even
            // looked at.
            if (string.IsNullOrWhiteSpace(geometryExportDir))
                return geometryExportDir;

            // CustomFolder with a blank path matches neither branch and ends up using the geometry
            // folder.
            if (SheetsDiskLayout == RumSheetsDiskLayout.CustomFolder &&
                !string.IsNullOrWhiteSpace(SheetsCustomFolderPath))
            {
                return SheetsCustomFolderPath.Trim();
            }

            if (SheetsDiskLayout == RumSheetsDiskLayout.Subfolder)
            {
                var name = string.IsNullOrWhiteSpace(SheetsSubfolderName) ? "Planos_RUM" : SheetsSubfolderName.Trim();
                // Characters not allowed in a file name become '_'. Example: Subfolder with name
                // "Planos:A" under "C:\Export" gives "C:\Export\Planos_A", and a blank name falls
                // back to "Planos_RUM".
                foreach (var c in System.IO.Path.GetInvalidFileNameChars())
                    name = name.Replace(c, '_');
                if (string.IsNullOrWhiteSpace(name))
                    name = "Planos_RUM";
                return System.IO.Path.Combine(geometryExportDir, name);
            }

            // Any other layout puts the sheets in the geometry folder itself.
            return geometryExportDir;
        }

        /// <summary>Subir geometría/metadatos/planos al CDE tras exportar.</summary>
        public bool UploadSheetsToRumPlatform { get; set; } = true;
    }
}
