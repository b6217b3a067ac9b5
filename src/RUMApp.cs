/*
 * Add-in entry point and helpers. At startup RUMApp builds one ribbon tab with two panels of push
 * buttons, loads and resizes their icons, and hooks the time tracker nudge once Revit has finished
 * initialising. RumApiConfig works out the platform base URL from an environment variable, then a
 * JSON file under local AppData, then a built-in default. RevitWindowHelper forwards each call
 * unchanged to the class of the same name in the UI namespace.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Windows.Media.Imaging;
using System.IO;
using System.Reflection;
using BeldeVel.Services;
using BeldeVel.Localization;

namespace BeldeVel
{
    /// <summary>
    /// Each member only forwards to the UI namespace class, so behaviour and null handling are
    /// those of that class.
    /// </summary>
    public static class RevitWindowHelper
    {
        public static UI.RevitWindowHelper.RevitWindowHandle GetRevitWindow(UIApplication uiapp)
            => UI.RevitWindowHelper.GetRevitWindow(uiapp);

        public static UI.RevitWindowHelper.RevitWindowHandle GetRevitWindow(ExternalCommandData commandData)
            => UI.RevitWindowHelper.GetRevitWindow(commandData);

        public static UI.RevitWindowHelper.RevitWindowHandle GetRevitWindow()
            => UI.RevitWindowHelper.GetRevitWindow();

        public static void SetOwner(System.Windows.Window window, UIApplication uiapp)
            => UI.RevitWindowHelper.SetOwner(window, uiapp);

        public static void BringToFront(System.Windows.Window window)
            => UI.RevitWindowHelper.BringToFront(window);
    }

    public static class RumApiConfig
    {
        /// <summary>
        /// Used only when neither the environment variable nor the config file gives a non-blank
        /// value.
        /// </summary>
        private const string DefaultBaseUrl = "https://bim-portal.example";
        private const string EnvVarName = "RUM_API_BASE_URL";

        /// <summary>
        /// RumEndpoints.BaseUrl calls this on every read and nothing is cached, so the environment
        /// and the config file are read again each time an endpoint URL is built.
        /// </summary>
        public static string ResolveBaseUrl()
        {
            // Prioridad 1: variable de entorno
            var envValue = Environment.GetEnvironmentVariable(EnvVarName);
            // A whitespace-only value counts as unset and falls through to the file.
            if (!string.IsNullOrWhiteSpace(envValue))
            {
                return Normalize(envValue);
            }

            // Prioridad 2: archivo local
            try
            {
                // Any failure to read or parse the file, including malformed JSON, is swallowed by
                // the catch below, which falls through to the default.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string configPath = System.IO.Path.Combine(appData, "RUM", "rum_api.json");
                if (System.IO.File.Exists(configPath))
                {
                    var cfg = Newtonsoft.Json.Linq.JObject.Parse(System.IO.File.ReadAllText(configPath));
                    var fromFile = cfg.Value<string>("baseUrl") ?? cfg.Value<string>("BaseUrl");
                    if (!string.IsNullOrWhiteSpace(fromFile))
                    {
                        return Normalize(fromFile);
                    }
                }
            }
            catch
            {
                // fallback transparente
            }

            // Fallback final
            return DefaultBaseUrl;
        }

        private static string Normalize(string url)
        {
            return (url ?? string.Empty).Trim().TrimEnd('/');
        }
    }

    public class RUMApp : IExternalApplication
    {
        /// <summary>
        /// The tab and the utilities panel share the same text. The two panel names must differ by
        /// more than letter case, because GetOrCreatePanel matches names case-insensitively and
        /// would return one panel for both.
        /// </summary>
        private const string TAB_NAME = "RÜM Tools";
        private const string PANEL_BIM = "BIM with RUM";
        private const string PANEL_UTILS = "RÜM Tools";

        /// <summary>
        /// Reloads preferences before any RumRibbonLabels text is produced, then adds buttons in a
        /// fixed order that is also their order on each panel. Any exception, including one from
        /// icon loading, ends in a dialog and a Failed result.
        /// </summary>
        public Result OnStartup(UIControlledApplication app)
        {
            try
            {
                RumUiPreferences.Reload();
                WpfBootstrap.EnsureApplication();

                try
                {
                    // CreateRibbonTab throws when a tab of that name already exists. The empty
                    // catch lets startup go on and add panels to the existing tab.
                    app.CreateRibbonTab(TAB_NAME);
                }
                catch
                {
                }

                // Getting or creating the panel avoids a duplicate-name error if a panel with this
                // name already exists on the tab.
                RibbonPanel panelBim = GetOrCreatePanel(app, TAB_NAME, PANEL_BIM);
                RibbonPanel panelUtils = GetOrCreatePanel(app, TAB_NAME, PANEL_UTILS);
                // Every button loads its command from this assembly using the class's full name as
                // a string, so renaming a command class means changing the matching string here.
                string assemblyPath = Assembly.GetExecutingAssembly().Location;

                AddButton(
                    panelBim,
                    "btnRumLogin",
                    RumRibbonLabels.LoginButton(),
                    assemblyPath,
                    "BeldeVel.Commands.CmdRumLogin",
                    RumRibbonLabels.LoginTooltip(),
                    "Resources\\Icons\\StartwitRUM.png",
                    "Resources\\Icons\\StartwitRUM.png");

                // Only the buttons given RumGeneralProjectBimCommandAvailability are greyed out
                // for family documents or when no document is open. Login, time tracker, CDE,
                // assistant and every utility button stay enabled.
                AddButton(
                    panelBim,
                    "btnStartWithRUM",
                    RumRibbonLabels.StartWithRumButton(),
                    assemblyPath,
                    "BeldeVel.StartWithRumCommand",
                    RumRibbonLabels.StartWithRumTooltip(),
                    "Resources\\Icons\\StartwitRUM.png",
                    "Resources\\Icons\\StartwitRUM.png",
                    typeof(RumGeneralProjectBimCommandAvailability).FullName);

                AddButton(panelBim, "btnExportRUM", RumRibbonLabels.ExportButton(), assemblyPath,
                    "BeldeVel.ExportToRUM", RumRibbonLabels.ExportTooltip(), "Resources\\Icons\\ExporttoRUM.png", "Resources\\Icons\\ExporttoRUM.png",
                    typeof(RumGeneralProjectBimCommandAvailability).FullName);
                AddButton(panelBim, "btnImportRUMData", RumRibbonLabels.ImportButton(), assemblyPath,
                    "BeldeVel.ImportRumParameters", RumRibbonLabels.ImportTooltip(), "Resources\\Icons\\ImportToRUM.png", "Resources\\Icons\\ImportToRUM.png",
                    typeof(RumGeneralProjectBimCommandAvailability).FullName);
                AddButton(panelBim, "btnTimeTracker", RumRibbonLabels.TimeTrackerButton(), assemblyPath,
                    "BeldeVel.Commands.CmdTimeTracker", RumRibbonLabels.TimeTrackerTooltip(), "Resources\\Icons\\StartwitRUM.png", "Resources\\Icons\\StartwitRUM.png");
                AddButton(panelBim, "btnOpenRumCde", RumRibbonLabels.OpenCdeButton(), assemblyPath,
                    "BeldeVel.Commands.CmdOpenRumCde", RumRibbonLabels.OpenCdeTooltip(), "Resources\\Icons\\StartwitRUM.png", "Resources\\Icons\\StartwitRUM.png");
                AddButton(panelBim, "btnOpenRumModel", RumRibbonLabels.OpenRumModelButton(), assemblyPath,
                    "BeldeVel.Commands.CmdOpenRumModel", RumRibbonLabels.OpenRumModelTooltip(), "Resources\\Icons\\StartwitRUM.png", "Resources\\Icons\\StartwitRUM.png",
                    typeof(RumGeneralProjectBimCommandAvailability).FullName);

                AddButton(panelUtils, "btnParamManager", RumRibbonLabels.ProjectParametersButton(), assemblyPath,
                    "BeldeVel.Commands.ManageProjectParametersCommand", RumRibbonLabels.ProjectParametersTooltip(), "Resources\\Icons\\ProjectParameters.png", "Resources\\Icons\\ProjectParameters.png");
                AddButton(panelUtils, "btnSheetsManager", RumRibbonLabels.SheetsManagerButton(), assemblyPath,
                    "BeldeVel.Commands.CmdSheetsManager", RumRibbonLabels.SheetsManagerTooltip(), "Resources\\Icons\\SheetsManager.png", "Resources\\Icons\\SheetsManager.png");
                AddButton(panelUtils, "btnViewsManager", RumRibbonLabels.ViewsManagerButton(), assemblyPath,
                    "BeldeVel.Commands.CmdViewsManager", RumRibbonLabels.ViewsManagerTooltip(), "Resources\\Icons\\ViewManager.png", "Resources\\Icons\\ViewManager.png");
                AddButton(panelUtils, "btnRevisionClouds", RumRibbonLabels.RevisionCloudsButton(), assemblyPath,
                    "BeldeVel.Commands.CmdRevisionCloudsManager", RumRibbonLabels.RevisionCloudsTooltip(), "Resources\\Icons\\ViewManager.png", "Resources\\Icons\\ViewManager.png");
                AddButton(panelUtils, "btnCadBloatCleanup", RumRibbonLabels.CadBloatButton(), assemblyPath,
                    "BeldeVel.Commands.CmdCadBloatCleanup", RumRibbonLabels.CadBloatTooltip(), "Resources\\Icons\\ViewManager.png", "Resources\\Icons\\ViewManager.png");
                // Added to the BIM panel although it comes after the utility buttons, so it
                // appears after the BIM buttons added before it.
                AddButton(panelBim, "btnClashIssues", RumRibbonLabels.ClashIssuesButton(), assemblyPath,
                    "BeldeVel.Commands.CmdClashCoordination", RumRibbonLabels.ClashIssuesTooltip(), "Resources\\Icons\\ViewManager.png", "Resources\\Icons\\ViewManager.png",
                    typeof(RumGeneralProjectBimCommandAvailability).FullName);
                AddButton(panelUtils, "btnFamilyTools", RumRibbonLabels.FamilyToolsButton(), assemblyPath,
                    "BeldeVel.FamilyTools.Commands.CmdFamilyTools", RumRibbonLabels.FamilyToolsTooltip(), "Resources\\Icons\\Familytools.png", "Resources\\Icons\\Familytools.png");
                AddButton(panelUtils, "btnUnitConverter", RumRibbonLabels.UnitConverterButton(), assemblyPath,
                    "BeldeVel.Commands.CmdUnitConverter", RumRibbonLabels.UnitConverterTooltip(), "Resources\\Icons\\Unitsconverter.png", "Resources\\Icons\\Unitsconverter.png");
                AddButton(panelBim, "btnUAssistant", RumRibbonLabels.UAssistantButton(), assemblyPath,
                    "BeldeVel.Commands.CmdUAssistant", RumRibbonLabels.UAssistantTooltip(), "Resources\\Icons\\StartwitRUM.png", "Resources\\Icons\\StartwitRUM.png");

                // Al inicializarse Revit se engancha el aviso del registro de tiempo
                app.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;

                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // Preferences are reloaded again before the error text is built from
                // RumRibbonLabels. Returning Failed tells Revit that startup did not complete.
                RumUiPreferences.Reload();
                TaskDialog.Show("RÜM Portal", RumRibbonLabels.StartupErrorMessage(ex.Message));
                return Result.Failed;
            }
        }

        /// <summary>
        /// Nothing was opened at startup that needs releasing here.
        /// </summary>
        public Result OnShutdown(UIControlledApplication app)
        {
            return Result.Succeeded;
        }

        /// <summary>
        /// Engancha el servicio de avisos del registro de tiempo cuando Revit termina de inicializarse
        /// </summary>
        private static void OnApplicationInitialized(object sender, EventArgs e)
        {
            try
            {
                // Revit passes its Application as the sender. Any other sender is ignored without
                // error.
                if (sender is not Autodesk.Revit.ApplicationServices.Application app)
                    return;
                // A UIApplication is built from the Application so the nudge service gets the
                // UI-level object. Exceptions from Attach are swallowed so that they never disturb
                // Revit's initialisation.
                var uiApp = new UIApplication(app);
                RumTimeTrackerNudgeService.Attach(uiApp);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Obtener o crear un panel en la pestaña
        /// </summary>
        private RibbonPanel GetOrCreatePanel(UIControlledApplication app, string tabName, string panelName)
        {
            // Buscar panel existente
            foreach (RibbonPanel panel in app.GetRibbonPanels(tabName))
            {
                // The case-insensitive match means "RÜM Tools" and "rüm tools" would count as the
                // same panel.
                if (panel.Name.Equals(panelName, StringComparison.OrdinalIgnoreCase))
                    return panel;
            }

            // Si no existe, crear uno nuevo
            return app.CreateRibbonPanel(tabName, panelName);
        }

        /// <summary>
        /// Carga un icono desde archivo o recurso embebido y lo ajusta al tamaño indicado
        /// </summary>
        private System.Windows.Media.ImageSource LoadIcon(string relativePath, int targetSize)
        {
            // 1. Resolvemos la ruta real del archivo .dll
            string assemblyFolder = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Files are tried first, in the order listed: the full relative path next to the DLL,
            // then the bare file name next to it, then the same two under
            // AppContext.BaseDirectory. The first one that exists wins.
            string fileNameOnly = Path.GetFileName(relativePath);

            // 📂 PRIORIDAD 1: Intentar cargar como Archivo Físico (Lo que sabemos que funciona)
            var possiblePhysicalPaths = new[] {
                Path.Combine(assemblyFolder, relativePath),
                Path.Combine(assemblyFolder, fileNameOnly),
                Path.Combine(AppContext.BaseDirectory, relativePath),
                Path.Combine(AppContext.BaseDirectory, fileNameOnly)
            };

            var physicalPath = possiblePhysicalPaths.Where(File.Exists).FirstOrDefault();

            if (physicalPath != null)
            {
                var physicalImage = new BitmapImage();
                physicalImage.BeginInit();
                physicalImage.UriSource = new Uri(physicalPath, UriKind.Absolute);
                // OnLoad decodes the whole file during EndInit so the file is not held open
                // afterwards. Freeze makes the image immutable and usable from any thread.
                physicalImage.CacheOption = BitmapCacheOption.OnLoad;
                physicalImage.EndInit();
                physicalImage.Freeze();
                return NormalizeIcon(physicalImage, targetSize);
            }

            // 🔍 PRIORIDAD 2: Intentar cargar como Recurso Embebido
            var assembly = Assembly.GetExecutingAssembly();
            // Example: "Resources\\Icons\\ExporttoRUM.png" becomes
            // "Resources.Icons.ExporttoRUM.png", and the exact name tried first is
            // "<AssemblyName>.Resources.Icons.ExporttoRUM.png", compared case-insensitively.
            string resourceSuffix = relativePath.Replace('\\', '.').Replace('/', '.');
            string assemblyName = assembly.GetName().Name + ".";
            string expectedResourceName = assemblyName + resourceSuffix;

            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n =>
                n.Equals(expectedResourceName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                // The suffix fallback uses SingleOrDefault, so it throws InvalidOperationException
                // if two or more resources end with the same suffix. That exception reaches
                // OnStartup's catch.
                resourceName = assembly.GetManifestResourceNames().SingleOrDefault(n =>
                    n.EndsWith(resourceSuffix, StringComparison.OrdinalIgnoreCase));
            }

            if (resourceName != null)
            {
                // OnLoad is required here because the stream is disposed when the using block
                // ends, before Revit draws the icon.
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        var image = new BitmapImage();
                        image.BeginInit();
                        image.StreamSource = stream;
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();
                        image.Freeze();
                        return NormalizeIcon(image, targetSize);
                    }
                }
            }

            // Retornamos null para que Revit aplique el icono por defecto y no muestre el rombo gris
            return null;
        }

        /// <summary>
        /// Trims the transparent border, crops a centred square from the longer side, then scales
        /// it to targetSize. Example: a 40×30 image after trimming gives cropSize 30, xOffset 5 and
        /// yOffset 0, then a scale of 32/30 for the large icon.
        /// </summary>
        private static System.Windows.Media.ImageSource NormalizeIcon(BitmapSource source, int targetSize)
        {
            if (source == null) return null;

            source = TrimTransparentPadding(source);
            int cropSize = Math.Min(source.PixelWidth, source.PixelHeight);
            int xOffset = Math.Max(0, (source.PixelWidth - cropSize) / 2);
            int yOffset = Math.Max(0, (source.PixelHeight - cropSize) / 2);

            BitmapSource normalized = source;
            if (source.PixelWidth != source.PixelHeight)
            {
                normalized = new CroppedBitmap(
                    source,
                    new System.Windows.Int32Rect(xOffset, yOffset, cropSize, cropSize));
            }

            // Scaling is uniform on both axes because the image is already square at this point.
            double scale = (double)targetSize / cropSize;
            var transformed = new TransformedBitmap(normalized, new System.Windows.Media.ScaleTransform(scale, scale));
            transformed.Freeze();
            return transformed;
        }

        /// <summary>
        /// Returns the tightest rectangle holding every pixel whose alpha is above 8; pixels with
        /// alpha 8 or below count as transparent. A null, empty, fully transparent or unpadded
        /// image comes back as the original source object.
        /// </summary>
        private static BitmapSource TrimTransparentPadding(BitmapSource source)
        {
            if (source == null || source.PixelWidth <= 0 || source.PixelHeight <= 0)
            {
                return source;
            }

            // Converting to Bgra32 fixes the layout at 4 bytes per pixel with alpha at offset 3,
            // which the scan below relies on.
            BitmapSource bgra = source.Format == System.Windows.Media.PixelFormats.Bgra32
                ? source
                : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);

            // Rows are packed with no padding: width × 4 bytes each. For a 32-pixel-wide image
            // that is 128 bytes per row.
            int stride = bgra.PixelWidth * 4;
            var pixels = new byte[stride * bgra.PixelHeight];
            bgra.CopyPixels(pixels, stride, 0);

            // The minimums start past the image and the maximums start at −1, so if no opaque
            // pixel is found the check below sees max < min.
            int minX = bgra.PixelWidth;
            int minY = bgra.PixelHeight;
            int maxX = -1;
            int maxY = -1;

            for (int y = 0; y < bgra.PixelHeight; y++)
            {
                int rowOffset = y * stride;
                for (int x = 0; x < bgra.PixelWidth; x++)
                {
                    byte alpha = pixels[rowOffset + x * 4 + 3];
                    if (alpha <= 8)
                    {
                        continue;
                    }

                    if (x < minX) minX = x;
                    if (y < minY) minY = y;
                    if (x > maxX) maxX = x;
                    if (y > maxY) maxY = y;
                }
            }

            if (maxX < minX || maxY < minY)
            {
                return source;
            }

            int croppedWidth = maxX - minX + 1;
            int croppedHeight = maxY - minY + 1;

            if (croppedWidth == bgra.PixelWidth && croppedHeight == bgra.PixelHeight)
            {
                return source;
            }

            // The crop is taken from the converted bitmap, so a trimmed result is always Bgra32
            // even when the input was another format.
            var trimmed = new CroppedBitmap(bgra, new System.Windows.Int32Rect(minX, minY, croppedWidth, croppedHeight));
            trimmed.Freeze();
            return trimmed;
        }

        /// <summary>
        /// Builds a push button bound to a command class by name. The availability class is set
        /// only when one is given, and each icon is applied only when it loads.
        /// </summary>
        private void AddButton(RibbonPanel panel, string internalName, string buttonText, string dllPath, string commandClass, string tooltip,
                       string icon16RelativePath = null, string icon32RelativePath = null, string availabilityClassName = null)
        {
            var buttonData = new PushButtonData(internalName, buttonText, dllPath, commandClass);
            if (!string.IsNullOrWhiteSpace(availabilityClassName))
                buttonData.AvailabilityClassName = availabilityClassName;
            // AddItem returns the base ribbon item type, so the cast can yield null, and then the
            // tooltip and icons are skipped.
            var pushButton = panel.AddItem(buttonData) as PushButton;

            if (pushButton != null)
            {
                pushButton.ToolTip = tooltip;

                // 🎯 Aplicamos los iconos encontrados en disco o en los recursos incrustados
                if (!string.IsNullOrWhiteSpace(icon16RelativePath))
                {
                    // The same file feeds both sizes in every call above; NormalizeIcon scales it
                    // to 16 for Image and 32 for LargeImage. A null result leaves Revit's default
                    // icon in place.
                    var icon16 = LoadIcon(icon16RelativePath, 16);
                    if (icon16 != null) pushButton.Image = icon16;
                }

                if (!string.IsNullOrWhiteSpace(icon32RelativePath))
                {
                    var icon32 = LoadIcon(icon32RelativePath, 32);
                    if (icon32 != null) pushButton.LargeImage = icon32;
                }
            }
        }
    }
}
