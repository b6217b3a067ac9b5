/*
 * Ribbon button texts and tooltips, in the language RumUiPreferences selects when they are read.
 */
namespace BeldeVel.Localization
{
    /// <summary>
    /// Returns each user-facing caption and tooltip as a pair of Spanish and English literals,
    /// choosing one through T every time a method is called. Nothing is cached, so a caller that
    /// reads a label again after RumUiPreferences.IsSpanish changes gets the other language. Every
    /// method is independent and has no side effects, so calls can come in any order. The single
    /// formatting helper, StartupErrorMessage, joins a fixed translated prefix to caller text.
    /// </summary>
    public static class RumRibbonLabels
    {
        /// <summary>
        /// Reads RumUiPreferences.IsSpanish on each call, not once per class. For example, if
        /// IsSpanish is true, LoginButton() yields "Iniciar\nsesión". If it then becomes false, the
        /// next LoginButton() yields "Sign\nin". Any state other than true falls through to
        /// English.
        /// </summary>
        private static string T(string es, string en) => RumUiPreferences.IsSpanish ? es : en;

        /// <summary>
        /// Each caption pair holds exactly one \n in both languages, so the text renders on two
        /// lines whichever language is chosen. Keep a single break when editing either side.
        /// </summary>
        public static string LoginButton() => T("Iniciar\nsesión", "Sign\nin");
        public static string LoginTooltip() => T("Inicia sesión en la plataforma RÜM y elige el proyecto.", "Sign in to the RÜM platform and pick the project.");
        public static string StartWithRumButton() => T("Empezar\ncon RÜM", "Start\nwith RÜM");
        public static string StartWithRumTooltip() => T("Prepara el modelo con la configuración del proyecto en RÜM.", "Sets up the model with the project's RÜM configuration.");
        public static string ExportButton() => T("Exportar\na RÜM", "Export\nto RÜM");
        public static string ExportTooltip() => T("Exporta la geometría y los datos del modelo a RÜM.", "Exports the model's geometry and data to RÜM.");
        public static string ImportButton() => T("Importar\nparámetros", "Import\nparameters");
        public static string ImportTooltip() => T("Importa los parámetros RÜM al proyecto.", "Imports the RÜM parameters into the project.");
        public static string TimeTrackerButton() => T("Registro\nde tiempo", "Time\ntracker");
        public static string TimeTrackerTooltip() => T("Abre la ventana de registro de tiempo.", "Opens the time tracker window.");
        public static string OpenCdeButton() => T("Abrir\nCDE", "Open\nCDE");
        public static string OpenCdeTooltip() => T("Abre el entorno común de datos del proyecto.", "Opens the project's common data environment.");
        public static string OpenRumModelButton() => T("Abrir\nmodelo RÜM", "Open\nRÜM model");
        public static string OpenRumModelTooltip() => T("Abre en el navegador la gestión de issues del proyecto en RÜM.", "Opens the project's issues management page in RÜM in the browser.");
        public static string ProjectParametersButton() => T("Parámetros\nde proyecto", "Project\nparameters");
        public static string ProjectParametersTooltip() => T("Gestiona los parámetros de proyecto.", "Manages the project parameters.");
        public static string SheetsManagerButton() => T("Gestor\nde planos", "Sheets\nmanager");
        public static string SheetsManagerTooltip() => T("Crea, renombra y renumera planos.", "Creates, renames and renumbers sheets.");
        public static string ViewsManagerButton() => T("Gestor\nde vistas", "Views\nmanager");
        public static string ViewsManagerTooltip() => T("Renombra, duplica y organiza vistas.", "Renames, duplicates and organises views.");
        public static string RevisionCloudsButton() => T("Nubes de\nrevisión", "Revision\nclouds");
        public static string RevisionCloudsTooltip() => T("Revisa y gestiona las nubes de revisión.", "Reviews and manages revision clouds.");
        public static string CadBloatButton() => T("Limpieza\nCAD", "CAD\ncleanup");
        public static string CadBloatTooltip() => T("Encuentra y elimina lo que sobra de los CAD importados.", "Finds and removes bloat left by imported CAD.");
        public static string ClashIssuesButton() => T("Interferencias\ne incidencias", "Clashes\nand issues");
        public static string ClashIssuesTooltip() => T("Revisa las incidencias de coordinación BIM del proyecto.", "Reviews the project's BIM coordination issues.");
        public static string FamilyToolsButton() => T("Herramientas\nde familias", "Family\ntools");
        public static string FamilyToolsTooltip() => T("Herramientas para familias cargadas.", "Tools for loaded families.");
        public static string UnitConverterButton() => T("Conversor\nde unidades", "Unit\nconverter");
        public static string UnitConverterTooltip() => T("Convierte valores entre unidades.", "Converts values between units.");
        public static string UAssistantButton() => T("Asistente\nRÜM", "RÜM\nassistant");
        public static string UAssistantTooltip() => T("Envía un mensaje al asistente y muestra su respuesta.", "Sends a message to the assistant and shows its reply.");

        /// <summary>
        /// Only the prefix is translated; message is appended unchanged. For example, with English
        /// selected and message "timeout", the result is "RÜM Tools could not start: timeout". A
        /// null message concatenates as empty, leaving just the prefix.
        /// </summary>
        public static string StartupErrorMessage(string message) =>
            T("No se pudo iniciar RÜM Tools: ", "RÜM Tools could not start: ") + message;
    }
}
