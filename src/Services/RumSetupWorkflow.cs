using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    /// <summary>
    /// Every member is static and works only on the Document or UIApplication passed in, so other
    /// commands can call single steps. The lasting side effects fall on the model and on the
    /// session's shared parameter file path.
    /// </summary>
    public static class RumSetupWorkflow
    {
        /// <summary>
        /// Parameters whose existing bindings set the category set for RUM_IssueStatus;
        /// CollectCategoriesBoundToParamNames matches them case-insensitively against bound
        /// definition names.
        /// </summary>
        public static readonly string[] RumIssueCoordinationSiblingParamKeysForBinding =
        {
            "RUM_IssueFlag",
            "RUM_IssueNote",
            "RUM_IssueType"
        };

        /// <summary>
        /// The same three issue keys plus the status key. Using the const declared further down is
        /// fine because const values are fixed at compile time, so initialization order cannot
        /// leave the entry null.
        /// </summary>
        public static readonly string[] RumIssueCoordinationParamKeysForExport =
        {
            "RUM_IssueFlag",
            "RUM_IssueNote",
            "RUM_IssueType",
            RumIssueStatusParamKey
        };

        public const string RumLevelParamKey = "RUM_Level";
        public const string RumPublishParamKey = "RUM_Publish";
        public const string RumSourceFileParamKey = "RUM_SourceFile";
        public const string RumIssueStatusParamKey = "RUM_IssueStatus";
        /// <summary>
        /// StartWithRum writes this into RUM_Level on Project Information only when the parameter
        /// is blank; a value already present is left untouched.
        /// </summary>
        public const string DefaultRumLevel = "ONBOARDING";
        public const string OnboardingSheetNumber = "00.000";
        public const string OnboardingSheetName = "RÜM";
        /// <summary>
        /// The legacy identifiers are matched only when searching for an existing welcome sheet, so
        /// an old sheet is renamed and renumbered in place instead of a second sheet being created.
        /// </summary>
        private const string LegacySheetNumber = "RUM_00";
        private const string LegacySheetName = "RUM_00 - START WITH RUM";
        /// <summary>
        /// Markers that delimit the register inside the note text. ApplyProjectRegister replaces
        /// everything from the start marker through the end marker, markers included, and the new
        /// block writes both markers back, so a later refresh replaces the block instead of
        /// inserting another.
        /// </summary>
        private const string ProjectRegisterStart = "[RUM_PROJECT_REGISTER_START]";
        private const string ProjectRegisterEnd = "[RUM_PROJECT_REGISTER_END]";
        /// <summary>
        /// Name given to the filled region type created for the backdrop; HasOnboardingBackdrop
        /// also uses it as the key to tell whether a backdrop is already on the sheet.
        /// </summary>
        private const string OnboardingBackdropTypeName = "RÜM · Fondo azul";

        /// <summary>
        /// Fills a result object with one flag per step. When no document is active, only
        /// ErrorMessage is set and no step runs.
        /// </summary>
        public static RumSetupResult StartWithRum(UIApplication uiapp, Action<string> statusCallback = null)
        {
            var result = new RumSetupResult();
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null)
            {
                result.ErrorMessage = "No hay un documento activo.";
                Log(statusCallback, result.ErrorMessage);
                return result;
            }

            // Each Ensure method opens and commits its own Transaction; the group wraps them so
            // Assimilate merges them into one undo entry named after the group.
            using (var group = new TransactionGroup(doc, "RÜM | Start With RÜM"))
            {
                group.Start();

                // Order matters: definitions are synced first, and RUM_Level must be bound to
                // Project Information before EnsureInstanceRumLevelInitialized can find the
                // parameter there.
                result.ParametersImported = EnsureRumParametersImported(uiapp, statusCallback);
                // Its return value is not stored in the result, so a failure here shows only
                // through the status callback and the validator messages.
                EnsureRumIssueStatusBinding(uiapp, statusCallback);
                result.RumLevelBindingEnsured = EnsureRumLevelBinding(uiapp, statusCallback);
                EnsureRumSourceFileBinding(uiapp, statusCallback);
                result.RumPublishBindingEnsured = EnsureRumPublishBinding(uiapp, statusCallback);
                result.RumLevelInitialized = EnsureInstanceRumLevelInitialized(doc, DefaultRumLevel, statusCallback);
                var sheet = EnsureRumOnboardingSheetExists(doc, statusCallback);
                // A null sheet only means the document was null. An exception thrown while
                // creating the sheet would leave StartWithRum, and disposing the still-open group
                // rolls back the inner transactions already committed.
                result.OnboardingSheetEnsured = sheet != null;
                result.OnboardingSheet = sheet;

                group.Assimilate();
            }

            // Validation runs after the group is closed so it sees the committed state; its
            // messages go only to the log, not into the result.
            var validation = RumSetupValidator.Validate(doc);
            foreach (var message in validation.Messages)
                Log(statusCallback, message);

            return result;
        }

        /// <param name="forceRefreshCatalog">Descarga el CSV siempre (sin esperar al TTL). Úsalo solo tras cargar el manifiesto en GitHub.</param>
        public static bool EnsureRumParametersImported(UIApplication uiapp, Action<string> statusCallback = null, bool forceRefreshCatalog = false)
        {
            // Delegates the whole sync to RumParameterInstaller and passes forceRefreshCatalog
            // through unchanged; this method adds only the start and end log lines.
            Log(statusCallback, "Sincronizando parámetros RÜM...");
            var ok = RumParameterInstaller.InstallAllParameters(uiapp, statusCallback, forceRefreshCatalog);
            Log(statusCallback, ok ? "Parámetros RÜM sincronizados." : "No se pudo sincronizar parámetros RÜM.");
            return ok;
        }

        /// <summary>
        /// Returns true without any change when a binding named RUM_Level already exists
        /// (case-insensitive), whatever categories it covers.
        /// </summary>
        public static bool EnsureRumLevelBinding(UIApplication uiapp, Action<string> statusCallback = null)
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) return false;

            if (HasParameterBinding(doc, RumLevelParamKey))
            {
                Log(statusCallback, "RUM_Level ya está vinculado.");
                return true;
            }

            // Switches the session's shared parameter file to the add-in's own file before the
            // definition is read or created.
            var sharedFile = GetOrCreateSharedParamsFile(uiapp.Application);
            if (sharedFile == null) return false;

            // Creating a group or definition writes to the shared parameter file on disk, not to
            // the model, so this happens outside the transaction.
            var group = sharedFile.Groups.get_Item("RUM_Parameters") ?? sharedFile.Groups.Create("RUM_Parameters");
            var definition = group.Definitions.get_Item(RumLevelParamKey);
            if (definition == null)
            {
                definition = group.Definitions.Create(new ExternalDefinitionCreationOptions(RumLevelParamKey, SpecTypeId.String.Text));
            }

            // Union of the categories already used by any RUM_ binding, plus Project Information.
            // For example, if RUM_IssueFlag covers Walls and Doors and RUM_Publish covers Sheets,
            // RUM_Level is bound to Walls, Doors, Sheets and Project Information.
            var categories = CollectRumCategories(doc);
            if (!TryAddProjectInformationCategory(doc, categories))
                Log(statusCallback, "No se pudo añadir Project Information para RUM_Level.");

            // Empty only when no RUM_ binding supplied a category and Project Information could
            // not be added.
            if (categories.IsEmpty)
            {
                Log(statusCallback, "No se encontraron categorías para vincular RUM_Level.");
                return false;
            }

            using (var tx = new Transaction(doc, "RÜM | Bind RUM_Level"))
            {
                tx.Start();
                var binding = uiapp.Application.Create.NewInstanceBinding(categories);
                // Insert returns false when the definition is already bound; ReInsert then
                // replaces that binding with the new category set.
                if (!doc.ParameterBindings.Insert(definition, binding, GroupTypeId.IdentityData))
                {
                    doc.ParameterBindings.ReInsert(definition, binding, GroupTypeId.IdentityData);
                }
                tx.Commit();
            }

            Log(statusCallback, "RUM_Level vinculado a categorías.");
            return true;
        }

        /// <summary>
        /// Same flow as EnsureRumLevelBinding but for RUM_SourceFile: an existing binding ends the
        /// call early; otherwise the text definition is bound as an instance parameter to the
        /// collected RUM_ categories plus Project Information.
        /// </summary>
        public static bool EnsureRumSourceFileBinding(UIApplication uiapp, Action<string> statusCallback = null)
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) return false;

            if (HasParameterBinding(doc, RumSourceFileParamKey))
            {
                Log(statusCallback, "RUM_SourceFile ya está vinculado.");
                return true;
            }

            var sharedFile = GetOrCreateSharedParamsFile(uiapp.Application);
            if (sharedFile == null) return false;

            var group = sharedFile.Groups.get_Item("RUM_Parameters") ?? sharedFile.Groups.Create("RUM_Parameters");
            var definition = group.Definitions.get_Item(RumSourceFileParamKey);
            if (definition == null)
            {
                definition = group.Definitions.Create(new ExternalDefinitionCreationOptions(RumSourceFileParamKey, SpecTypeId.String.Text));
            }

            var categories = CollectRumCategories(doc);
            if (!TryAddProjectInformationCategory(doc, categories))
                Log(statusCallback, "No se pudo añadir Project Information para RUM_SourceFile.");

            if (categories.IsEmpty)
            {
                Log(statusCallback, "No se encontraron categorías para vincular RUM_SourceFile.");
                return false;
            }

            using (var tx = new Transaction(doc, "RÜM | Bind RUM_SourceFile"))
            {
                tx.Start();
                var binding = uiapp.Application.Create.NewInstanceBinding(categories);
                if (!doc.ParameterBindings.Insert(definition, binding, GroupTypeId.IdentityData))
                {
                    doc.ParameterBindings.ReInsert(definition, binding, GroupTypeId.IdentityData);
                }
                tx.Commit();
            }

            Log(statusCallback, "RUM_SourceFile vinculado a categorías.");
            return true;
        }

        /// <summary>
        /// Writes one string into RUM_SourceFile on Project Information and on every non-type
        /// element that has a writable parameter of that name; elements without one are skipped.
        /// </summary>
        public static void ApplyRumSourceFileValue(Document doc, string value, Action<string> statusCallback = null)
        {
            if (doc == null) return;
            // Null becomes an empty string, so the parameter is cleared rather than Set being
            // called with null.
            var normalized = value ?? string.Empty;

            using (var tx = new Transaction(doc, "RÜM | Update RUM_SourceFile"))
            {
                tx.Start();

                var projectInfoParam = doc.ProjectInformation?.LookupParameter(RumSourceFileParamKey);
                if (projectInfoParam != null && !projectInfoParam.IsReadOnly)
                    projectInfoParam.Set(normalized);

                // Walks every instance element in the model inside one transaction, so on a large
                // model this is the costly step. Project Information is itself a non-type element
                // and gets the same value again here.
                var elements = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
                foreach (var element in elements)
                {
                    if (element == null) continue;
                    var param = element.LookupParameter(RumSourceFileParamKey);
                    if (param != null && !param.IsReadOnly)
                        param.Set(normalized);
                }

                tx.Commit();
            }

            // Only a non-blank value is logged; clearing the parameter produces no message.
            if (!string.IsNullOrWhiteSpace(normalized))
                Log(statusCallback, "RUM_SourceFile aplicado: " + normalized);
        }

        /// <summary>
        /// Works on the document passed in rather than the active one. Returns true when the value
        /// is already non-blank or once defaultLevel is written, and false when Project Information
        /// or a writable RUM_Level is missing.
        /// </summary>
        public static bool EnsureInstanceRumLevelInitialized(Document doc, string defaultLevel, Action<string> statusCallback = null)
        {
            if (doc?.ProjectInformation == null) return false;

            var param = doc.ProjectInformation.LookupParameter(RumLevelParamKey);
            if (param == null || param.IsReadOnly)
            {
                Log(statusCallback, "No se encontró el parámetro RUM_Level en Project Information.");
                return false;
            }

            // AsString covers text storage; AsValueString is the fallback for other storage types,
            // so an existing non-text value still counts as initialized.
            var currentValue = param.AsString() ?? param.AsValueString();
            if (!string.IsNullOrWhiteSpace(currentValue))
            {
                Log(statusCallback, "RUM_Level ya inicializado: " + currentValue);
                return true;
            }

            using (var tx = new Transaction(doc, "RÜM | Init RUM_Level"))
            {
                tx.Start();
                param.Set(defaultLevel);
                tx.Commit();
            }

            Log(statusCallback, "RUM_Level inicializado en " + defaultLevel + ".");
            return true;
        }

        /// <summary>
        /// Keeps one transaction around finding or creating the sheet and writing its note, because
        /// GetOrCreateSheet and EnsureInstructionText change the model and expect an open
        /// transaction.
        /// </summary>
        public static ViewSheet EnsureRumOnboardingSheetExists(Document doc, Action<string> statusCallback = null)
        {
            if (doc == null) return null;

            using (var tx = new Transaction(doc, "RÜM | Onboarding Sheet"))
            {
                tx.Start();

                var sheet = GetOrCreateSheet(doc);
                if (sheet != null)
                {
                    // With null setup info, ApplyProjectRegister returns the base content
                    // unchanged, so this path writes no register block.
                    EnsureInstructionText(doc, sheet, statusCallback, null, null);
                }

                tx.Commit();
                return sheet;
            }
        }

        private static ViewSheet GetOrCreateSheet(Document doc)
        {
            // Takes the first non-template sheet whose name or number matches either the current
            // or the legacy identifiers, compared case-insensitively. For example, a sheet
            // numbered rum_00 is found here and then renamed RÜM.
            var targetSheet = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .FirstOrDefault(s =>
                    !s.IsTemplate &&
                    (s.Name.Equals(OnboardingSheetName, StringComparison.OrdinalIgnoreCase) ||
                     s.SheetNumber.Equals(OnboardingSheetNumber, StringComparison.OrdinalIgnoreCase) ||
                     s.Name.Equals(LegacySheetName, StringComparison.OrdinalIgnoreCase) ||
                     s.SheetNumber.Equals(LegacySheetNumber, StringComparison.OrdinalIgnoreCase)));

            if (targetSheet != null)
            {
                // The rename always happens; the renumber is tried only when the number differs.
                targetSheet.Name = OnboardingSheetName;
                if (targetSheet.SheetNumber != OnboardingSheetNumber)
                {
                    try
                    {
                        // Setting a number already used by another sheet throws; the catch lets
                        // the matched sheet keep its old number.
                        targetSheet.SheetNumber = OnboardingSheetNumber;
                    }
                    catch
                    {
                        // Ignore sheet number conflict and keep existing number.
                    }
                }
                return targetSheet;
            }

            // Passing InvalidElementId as the title block type creates the sheet without a title
            // block.
            var newSheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
            newSheet.Name = OnboardingSheetName;
            newSheet.SheetNumber = OnboardingSheetNumber;
            return newSheet;
        }

        /// <summary>
        /// Must run inside an open transaction. Builds the text from the default plugin list and
        /// merges in the register block. It then updates the sheet's first note that contains one
        /// of three marker phrases or, when no such note exists, adds the backdrop and creates a
        /// new note.
        /// </summary>
        public static void EnsureInstructionText(Document doc, ViewSheet sheet, Action<string> statusCallback, RumProjectSetupInfo setupInfo, UIApplication uiapp)
        {
            var baseText = RumOnboardingContentBuilder.BuildContent(RumOnboardingContentBuilder.GetDefaultPlugins());
            var text = ApplyProjectRegister(baseText, setupInfo, doc, uiapp);
            // The collector is scoped to elements owned by this sheet. The three phrases cover the
            // current header and older welcome texts, so notes written by earlier content are
            // updated in place.
            var onboardingNote = new FilteredElementCollector(doc, sheet.Id)
                .OfClass(typeof(TextNote))
                .Cast<TextNote>()
                .FirstOrDefault(note =>
                    note.Text.IndexOf("RÜM · Plano de bienvenida", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    note.Text.IndexOf("Carta de bienvenida", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    note.Text.IndexOf("Start with RÜM", StringComparison.OrdinalIgnoreCase) >= 0);

            var noteType = GetOrCreateOnboardingNoteType(doc);
            // When the document has no text note type, nothing is written and nothing is logged.
            if (noteType == null) return;

            if (onboardingNote != null)
            {
                // The text is assigned only when it differs ordinally, which avoids a model change
                // when the content is already current.
                if (!string.Equals(onboardingNote.Text, text, StringComparison.Ordinal))
                    onboardingNote.Text = text;

                Log(statusCallback, "Plano 00.000 | RÜM actualizado.");
                return;
            }

            // The backdrop is added only on the path that creates the note, so an existing note on
            // a sheet without a backdrop does not get one here.
            TryAddOnboardingBlueBackdrop(doc, sheet);

            // Sheet coordinates are in Revit internal units (feet), so the note origin is one foot
            // right of and one foot above the sheet origin.
            var location = new XYZ(1.0, 1.0, 0.0);
            TextNote.Create(doc, sheet.Id, location, text, noteType.Id);
            Log(statusCallback, "Plano 00.000 | RÜM creado.");
        }

        /// <summary>
        /// Returns the RÜM - Onboarding Large type, duplicating the first text type found when it
        /// is missing. Falls back to that first type if the duplicate is not a TextNoteType, and
        /// returns null only when the document has no text note types.
        /// </summary>
        private static TextNoteType GetOrCreateOnboardingNoteType(Document doc)
        {
            var anyType = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault();
            if (anyType == null) return null;

            var onboardingType = new FilteredElementCollector(doc)
                .OfClass(typeof(TextNoteType))
                .Cast<TextNoteType>()
                .FirstOrDefault(t => t.Name.Equals("RÜM - Onboarding Large", StringComparison.OrdinalIgnoreCase));

            if (onboardingType == null)
            {
                onboardingType = anyType.Duplicate("RÜM - Onboarding Large") as TextNoteType;
                if (onboardingType == null)
                {
                    return anyType;
                }

                // Only the new type is scaled: its copied size is multiplied by 1.35 once, so
                // 2.5 mm becomes 3.375 mm; a zero or negative size is left as it is.
                var textSizeParam = onboardingType.get_Parameter(BuiltInParameter.TEXT_SIZE);
                if (textSizeParam != null && !textSizeParam.IsReadOnly)
                {
                    var current = textSizeParam.AsDouble();
                    if (current > 0)
                    {
                        textSizeParam.Set(current * 1.35);
                    }
                }
            }

            // Colour and font are applied again on each call, so manual edits to these settings on
            // this type are overwritten.
            ApplyOnboardingTextNoteLook(onboardingType);

            return onboardingType;
        }

        /// <summary>Texto claro sobre el fondo; tipografía alineada al resto del addin (Baloo 2 si está disponible).</summary>
        private static void ApplyOnboardingTextNoteLook(TextNoteType noteType)
        {
            // Each setting has its own try, so a failure on the colour does not stop the font from
            // being applied.
            if (noteType == null) return;

            try
            {
                var colorParam = noteType.get_Parameter(BuiltInParameter.LINE_COLOR);
                if (colorParam != null && !colorParam.IsReadOnly)
                {
                    // Revit stores a type's colour as one integer with red in the low byte; white
                    // gives 255 + 255*256 + 255*65536 = 16777215.
                    var rgb = RevitRgbFromDrawingColor(System.Drawing.Color.White);
                    colorParam.Set(rgb);
                }
            }
            catch
            {
                // Muchas plantillas no exponen color de texto por tipo.
            }

            try
            {
                var fontParam = noteType.get_Parameter(BuiltInParameter.TEXT_FONT);
                // The storage check avoids calling Set with a string on a parameter that is stored
                // as another type.
                if (fontParam != null && !fontParam.IsReadOnly && fontParam.StorageType == StorageType.String)
                {
                    // Baloo 2: misma familia que la app RÜM; Revit mostrará aviso si la fuente no está instalada.
                    fontParam.Set("Baloo 2");
                }
            }
            catch
            {
                // Fuente ausente o parámetro restringido: se mantiene la tipografía por defecto del tipo.
            }
        }

        /// <summary>
        /// Packs red into bits 0-7, green into bits 8-15 and blue into bits 16-23. For example,
        /// R=1, G=2, B=3 gives 1 + 512 + 196608 = 197121.
        /// </summary>
        private static int RevitRgbFromDrawingColor(System.Drawing.Color c)
        {
            return c.R + (c.G << 8) + (c.B << 16);
        }

        /// <summary>
        /// Draws a solid blue filled region over the sheet outline minus a small margin, reusing or
        /// creating a dedicated region type. It returns quietly when a backdrop already exists,
        /// when no region type is available, or when the inset rectangle is empty, and it swallows
        /// any exception the API throws.
        /// </summary>
        private static void TryAddOnboardingBlueBackdrop(Document doc, ViewSheet sheet)
        {
            if (doc == null || sheet == null) return;
            // Checked first so that repeated calls do not stack several regions on the sheet.
            if (HasOnboardingBackdrop(doc, sheet)) return;

            try
            {
                // Any existing filled region type serves only as the template to duplicate.
                var baseType = new FilteredElementCollector(doc)
                    .OfClass(typeof(FilledRegionType))
                    .Cast<FilledRegionType>()
                    .FirstOrDefault();
                if (baseType == null) return;

                var backdropType = new FilteredElementCollector(doc)
                    .OfClass(typeof(FilledRegionType))
                    .Cast<FilledRegionType>()
                    .FirstOrDefault(t => t.Name.Equals(OnboardingBackdropTypeName, StringComparison.OrdinalIgnoreCase));
                if (backdropType == null)
                {
                    backdropType = baseType.Duplicate(OnboardingBackdropTypeName) as FilledRegionType;
                    if (backdropType == null) return;
                }

                // The first solid fill pattern found is used; if there is none, the duplicated
                // type keeps the foreground pattern it inherited.
                var solidFill = new FilteredElementCollector(doc)
                    .OfClass(typeof(FillPatternElement))
                    .Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern().IsSolidFill);

                if (solidFill != null)
                    backdropType.ForegroundPatternId = solidFill.Id;

                // Azul profundo sobre mármol claro (contraste y personalidad institucional).
                backdropType.ForegroundPatternColor = new Color(0x16, 0x3A, 0x78);
                // Masking is turned off, so the region does not act as a masking region over the
                // elements behind it.
                backdropType.IsMasking = false;

                // The outline is the sheet's extent in sheet coordinates (U and V, in feet);
                // without it there is nothing to size the rectangle from.
                var outline = sheet.Outline;
                if (outline == null) return;

                var minU = outline.Min.U;
                var minV = outline.Min.V;
                var maxU = outline.Max.U;
                var maxV = outline.Max.V;

                // Inset mínimo: cuasi pantalla completa, solo un margen técnico interno.
                var inset = UnitUtils.ConvertToInternalUnits(4.0, UnitTypeId.Millimeters);
                // The 4 mm inset is about 0.0131 ft and is taken off every side. For example, a U
                // range of 0 to 2.76 ft becomes about 0.0131 to 2.7469 ft.
                minU += inset;
                minV += inset;
                maxU -= inset;
                maxV -= inset;

                // Guards against very small outlines, where the inset would collapse or invert the
                // rectangle and produce invalid lines.
                if (maxU <= minU || maxV <= minV) return;

                // Mismo Z que notas 2D del plano (evita bordes/recorte por cota distinta en FilledRegion).
                var z = 0.0;
                var p1 = new XYZ(minU, minV, z);
                var p2 = new XYZ(maxU, minV, z);
                var p3 = new XYZ(maxU, maxV, z);
                var p4 = new XYZ(minU, maxV, z);

                // Four lines go from bottom-left to bottom-right, top-right, top-left and back to
                // the start. Together they form the single closed loop FilledRegion.Create needs,
                // since each end point must meet the next start point.
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p1));

                var loops = new List<CurveLoop> { loop };
                FilledRegion.Create(doc, backdropType.Id, sheet.Id, loops);
            }
            catch
            {
                // Si la API no permite fondo en este entorno, seguimos sin bloquear el plano.
            }
        }

        /// <summary>
        /// Reports whether the sheet already owns a filled region whose type has the backdrop name.
        /// Any exception counts as no backdrop, so the caller will try to add one.
        /// </summary>
        private static bool HasOnboardingBackdrop(Document doc, ViewSheet sheet)
        {
            try
            {
                return new FilteredElementCollector(doc, sheet.Id)
                    .OfClass(typeof(FilledRegion))
                    .Cast<FilledRegion>()
                    .Any(r =>
                    {
                        var typeId = r.GetTypeId();
                        // A region without a valid type id cannot be the backdrop, so it is
                        // skipped before the type lookup.
                        if (typeId == null || typeId == ElementId.InvalidElementId) return false;
                        var typeElement = doc.GetElement(typeId) as FilledRegionType;
                        return typeElement != null && typeElement.Name.Equals(OnboardingBackdropTypeName, StringComparison.OrdinalIgnoreCase);
                    });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false at the first built-in Project Information pair that RumProjectSetupService
        /// cannot resolve. Returns true when every pair resolves, which includes the case of an
        /// empty pair list.
        /// </summary>
        public static bool EnsureProjectInfoParameters(UIApplication uiapp)
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) return false;

            var info = doc.ProjectInformation;
            foreach (var (bip, name) in RumProjectSetupService.BuiltinProjectInformationPairs)
            {
                var parameter = RumProjectSetupService.ResolveProjectInformationParameter(info, bip, name);
                if (parameter == null)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Valida que el binding de RUM_Publish incluya Planos (OST_Sheets).</summary>
        public static bool IsRumPublishBindingValid(Document doc)
        {
            // Only the first binding whose definition name matches RUM_Publish case-insensitively
            // is examined. A binding that is neither an instance nor a type binding counts as
            // invalid.
            if (doc == null) return false;
            var iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();

            while (iterator.MoveNext())
            {
                var def = iterator.Key;
                if (def != null && string.Equals(def.Name, RumPublishParamKey, StringComparison.OrdinalIgnoreCase))
                {
                    if (!TryGetBindingCategorySet(iterator.Current, out var cats))
                        return false;
                    return RumPublishBindingCoversSheets(doc, cats);
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the category set from an instance or a type binding; any other binding object, or
        /// a null set, gives false.
        /// </summary>
        private static bool TryGetBindingCategorySet(object currentBinding, out CategorySet? categories)
        {
            if (currentBinding is InstanceBinding instanceBinding)
            {
                categories = instanceBinding.Categories;
                return categories != null;
            }

            if (currentBinding is TypeBinding typeBinding)
            {
                categories = typeBinding.Categories;
                return categories != null;
            }

            categories = null;
            return false;
        }

        /// <summary>
        /// Wraps the category lookup so that a category this document does not support gives null
        /// instead of an exception.
        /// </summary>
        private static Category? TryGetSettingsCategory(Document doc, BuiltInCategory builtInCategory)
        {
            if (doc == null) return null;
            try
            {
                return doc.Settings.Categories.get_Item(builtInCategory);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Acepta enlace a OST_Sheets y subcategorías del padre sheets (algunos modelos no listan
        /// la hoja raíz en el CategorySet, pero sí subcategorías como sus hijos).
        /// </summary>
        private static bool RumPublishBindingCoversSheets(Document doc, CategorySet boundCategories)
        {
            // Compares by id: each bound category is tested, then its parent, so a subcategory of
            // Sheets also counts. Reading the parent is guarded, so a failure on one category
            // moves on to the next.
            if (boundCategories == null) return false;

            var sheetsCat = TryGetSettingsCategory(doc, BuiltInCategory.OST_Sheets);
            // Uses the document's own Sheets id when it is available; RumPublishCategoryIsSheets
            // also compares against the enum value, so a null here still allows a match.
            var sheetsId = sheetsCat != null ? ElementIdCompat.GetNullableValue(sheetsCat.Id) : null;

            foreach (Category c in boundCategories)
            {
                if (c == null) continue;
                if (RumPublishCategoryIsSheets(c, sheetsId))
                    return true;
                try
                {
                    if (RumPublishCategoryIsSheets(c.Parent, sheetsId))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        private static bool RumPublishCategoryIsSheets(Category? c, int? sheetsId)
        {
            if (c == null) return false;
            // -1 is the value of an invalid element id and never counts as Sheets.
            var id = ElementIdCompat.GetValue(c.Id);
            if (id == -1) return false;
            if (sheetsId.HasValue && id == sheetsId.Value) return true;
            // Built-in categories use the enum's integer value as their id, so this comparison
            // matches even when the document lookup failed.
            return id == (int)BuiltInCategory.OST_Sheets;
        }

        /// <summary>
        /// Finds the first binding whose definition name matches case-insensitively. It returns
        /// true even when the current object is not a Binding, in which case binding is left null.
        /// </summary>
        private static bool TryFindParameterBinding(Document doc, string paramName, out Definition? definition, out Binding? binding)
        {
            definition = null;
            binding = null;
            if (doc == null || string.IsNullOrWhiteSpace(paramName)) return false;

            var iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                var def = iterator.Key;
                if (def != null && string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                {
                    definition = def;
                    binding = iterator.Current as Binding;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Construye el conjunto para reparar RUM_Publish: partiendo del enlace existente,
        /// añade siempre categoría Planos (OST_Sheets) y solo vuelve al conjunto mínimo si el conjunto combinado
        /// no cubre Planos.
        /// </summary>
        private static CategorySet? BuildRumPublishCategorySetForRepair(Document doc, Action<string> statusCallback)
        {
            // Categories from the existing binding are copied only while they still allow bound
            // parameters; if inserting one category fails, that category is skipped.
            var merged = new CategorySet();
            if (TryFindParameterBinding(doc, RumPublishParamKey, out _, out var binding) &&
                TryGetBindingCategorySet(binding, out var previous) &&
                previous != null)
            {
                foreach (Category cat in previous)
                {
                    if (cat != null && cat.AllowsBoundParameters)
                    {
                        try
                        {
                            merged.Insert(cat);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Adding Sheets is tried even when it is already present, and it quietly does nothing
            // if Sheets cannot be bound. For example, an old binding on Walls gives Walls plus
            // Sheets.
            TryAddCategory(doc, merged, BuiltInCategory.OST_Sheets);

            if (RumPublishBindingCoversSheets(doc, merged) && !merged.IsEmpty)
            {
                Log(statusCallback, "RUM_Publish: se mantienen las categorías ya enlazadas y se añade Planos si faltaba.");
                return merged;
            }

            // Fallback: when the merged set still does not cover Sheets, only Sheets is tried, and
            // the previous categories are dropped.
            var minimal = new CategorySet();
            TryAddCategory(doc, minimal, BuiltInCategory.OST_Sheets);

            // Returning null tells EnsureRumPublishBinding to give up without touching the
            // binding.
            if (minimal.IsEmpty || !RumPublishBindingCoversSheets(doc, minimal))
            {
                Log(statusCallback, "No se pudo añadir la categoría Planos al binding de RUM_Publish (revisa categorías del proyecto o permisos en central).");
                return null;
            }

            Log(statusCallback, "RUM_Publish: aplicando enlace a Planos.");
            return minimal;
        }

        /// <summary>
        /// Repairs RUM_Publish only when the current binding does not reach Sheets. After rebinding
        /// it regenerates and checks again, and returns true only when that check passes.
        /// </summary>
        public static bool EnsureRumPublishBinding(UIApplication uiapp, Action<string> statusCallback = null)
        {
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) return false;

            // VALIDAR: solo repara si el binding actual está mal
            if (IsRumPublishBindingValid(doc))
            {
                Log(statusCallback, "RUM_Publish ya está vinculado a Planos (Sheets).");
                return true;
            }

            // When the definition is missing from the shared file it is created as Yes/No; an
            // existing definition keeps whatever type it already has.
            var sharedFile = GetOrCreateSharedParamsFile(uiapp.Application);
            if (sharedFile == null)
            {
                Log(statusCallback, "No se pudo obtener el archivo de parámetros compartidos.");
                return false;
            }

            var group = sharedFile.Groups.get_Item("RUM_Parameters") ?? sharedFile.Groups.Create("RUM_Parameters");
            var definition = group.Definitions.get_Item(RumPublishParamKey);
            if (definition == null)
            {
                definition = group.Definitions.Create(new ExternalDefinitionCreationOptions(RumPublishParamKey, SpecTypeId.Boolean.YesNo));
            }

            // REPARAR: recrear el binding incluyendo la categoría Planos.
            var categories = BuildRumPublishCategorySetForRepair(doc, statusCallback);
            // The category set is built before the transaction, so the previous binding's
            // categories are read before that binding is erased below.
            if (categories == null)
                return false;

            try
            {
                // The old binding is reinserted in place with the new categories, so the values
                // already set on its categories stay; only if that fails is it erased. Insert
                // falling back to ReInsert then still overwrites it.
                using (var tx = new Transaction(doc, "RÜM | Bind RUM_Publish"))
                {
                    tx.Start();

                    // Crear binding nuevo con Planos
                    var binding = uiapp.Application.Create.NewInstanceBinding(categories);

                    // Eliminar binding anterior si existe y no se puede reinsertar
                    if (TryFindParameterBinding(doc, RumPublishParamKey, out var existingDef, out _) && existingDef != null)
                    {
                        if (doc.ParameterBindings.Contains(existingDef)
                            && !doc.ParameterBindings.ReInsert(existingDef, binding, GroupTypeId.IdentityData))
                        {
                            try
                            {
                                var erased = doc.ParameterBindings.Erase(existingDef);
                                if (erased > 0)
                                    Log(statusCallback, "RUM_Publish: enlace anterior eliminado para recrear Planos.");
                            }
                            catch (Exception eraseEx)
                            {
                                Log(statusCallback, "RUM_Publish: no se pudo borrar el enlace previo (" + eraseEx.Message + "); se intenta Insert/ReInsert.");
                            }
                        }
                    }

                    // Insert returns false while the definition is still bound, and ReInsert then
                    // replaces its categories.
                    if (!doc.ParameterBindings.Insert(definition, binding, GroupTypeId.IdentityData))
                    {
                        doc.ParameterBindings.ReInsert(definition, binding, GroupTypeId.IdentityData);
                    }

                    tx.Commit();
                }
            }
            catch (Exception ex)
            {
                // An exception thrown anywhere in the transaction leaves it uncommitted, so
                // disposing it rolls the changes back before false is returned.
                Log(statusCallback, "Error al vincular RUM_Publish: " + ex.Message);
                return false;
            }

            try
            {
                // A failed regeneration is tolerated; the final validity check alone decides the
                // result.
                doc.Regenerate();
            }
            catch
            {
                // Planos puede aparecer en silencio sin regenerar; el check abajo decide.
            }

            if (!IsRumPublishBindingValid(doc))
            {
                Log(statusCallback, "RUM_Publish sigue sin cumplir la comprobación (¿modelo central sin guardar/sincronizar?).");
                return false;
            }

            Log(statusCallback, "RUM_Publish vinculado a Planos (Sheets).");
            return true;
        }

        /// <summary>
        /// Vincula RUM_IssueStatus al mismo conjunto de categorías que RUM_IssueFlag / RUM_IssueNote / RUM_IssueType.
        /// </summary>
        public static bool EnsureRumIssueStatusBinding(UIApplication uiapp, Action<string> statusCallback = null)
        {
            // Builds the required set from the three sibling bindings and falls back to every RUM_
            // category when none of them is bound; Project Information is then added.
            var doc = uiapp.ActiveUIDocument?.Document;
            if (doc == null) return false;

            var required = CollectCategoriesBoundToParamNames(doc, RumIssueCoordinationSiblingParamKeysForBinding);
            if (required.IsEmpty)
                required = CollectRumCategories(doc);

            if (!TryAddProjectInformationCategory(doc, required))
                Log(statusCallback, "No se pudo añadir Project Information para RUM_IssueStatus.");

            if (required.IsEmpty)
            {
                Log(statusCallback, "No se encontraron categorías para vincular RUM_IssueStatus.");
                return false;
            }

            // An existing binding is kept when it already includes every required category, and
            // extra categories on it do not matter. For example, required {Walls, Doors} against
            // bound {Walls, Doors, Floors} returns true with no change.
            if (HasParameterBinding(doc, RumIssueStatusParamKey) &&
                TryGetElementBindingForParam(doc, RumIssueStatusParamKey, out var existing) &&
                CategoryBindingCoversCategories(existing.Categories, required))
            {
                Log(statusCallback, "RUM_IssueStatus ya cubre las mismas categorías que los parámetros RUM de issues.");
                return true;
            }

            var sharedFile = GetOrCreateSharedParamsFile(uiapp.Application);
            if (sharedFile == null)
                return false;

            var group = sharedFile.Groups.get_Item("RUM_Parameters") ?? sharedFile.Groups.Create("RUM_Parameters");
            var definition = group.Definitions.get_Item(RumIssueStatusParamKey);
            if (definition == null)
                definition = group.Definitions.Create(new ExternalDefinitionCreationOptions(RumIssueStatusParamKey, SpecTypeId.String.Text));

            using (var tx = new Transaction(doc, "RÜM | Bind RUM_IssueStatus"))
            {
                tx.Start();
                // Otherwise the binding is replaced by exactly the required set, so any previously
                // bound category outside that set is dropped.
                var binding = uiapp.Application.Create.NewInstanceBinding(required);
                if (!doc.ParameterBindings.Insert(definition, binding, GroupTypeId.IdentityData))
                    doc.ParameterBindings.ReInsert(definition, binding, GroupTypeId.IdentityData);
                tx.Commit();
            }

            Log(statusCallback, "RUM_IssueStatus vinculado a las mismas categorías que RUM_IssueFlag / Note / Type.");
            return true;
        }

        /// <summary>
        /// Adds the category only when the document has it and it accepts bound parameters; any
        /// failure is swallowed and the set is left unchanged.
        /// </summary>
        private static void TryAddCategory(Document doc, CategorySet categories, BuiltInCategory categoryId)
        {
            try
            {
                var category = doc.Settings.Categories.get_Item(categoryId);
                if (category != null && category.AllowsBoundParameters)
                {
                    categories.Insert(category);
                }
            }
            catch
            {
                // Ignore unsupported categories in this family/model.
            }
        }

        /// <summary>
        /// Returns the base text unchanged when there is no setup info. Otherwise it builds the
        /// register block and places it, in this order of preference: over an existing marked
        /// block, after the welcome-plan header line, after the legacy welcome-letter line, or at
        /// the very top.
        /// </summary>
        private static string ApplyProjectRegister(
            string baseText,
            RumProjectSetupInfo setupInfo,
            Document doc,
            UIApplication uiapp)
        {
            if (setupInfo == null) return baseText ?? string.Empty;

            // The user name falls back from the setup info to the Revit user name and then to the
            // OS account name; the model title falls back to the document title.
            var userName = setupInfo?.UserName ?? uiapp?.Application?.Username ?? Environment.UserName;
            var docTitle = setupInfo?.DocumentTitle ?? doc?.Title ?? string.Empty;

            // The lines are joined with newline characters, and empty fields still print their
            // label; for example, a missing client gives 'Cliente: '.
            var registerBlock = string.Join("\n", new[]
            {
                ProjectRegisterStart,
                "DATOS GENERALES DEL PROYECTO | RÜM",
                "",
                "Proyecto: " + (setupInfo?.ProjectName ?? string.Empty),
                "Cliente: " + (setupInfo?.ClientName ?? string.Empty),
                "Dirección: " + (setupInfo?.ProjectAddress ?? string.Empty),
                "Estatus: " + (setupInfo?.ProjectStatus ?? string.Empty),
                "Número de proyecto: " + (setupInfo?.ProjectNumber ?? string.Empty),
                "Fecha de emisión: " + (setupInfo?.ProjectIssueDate ?? string.Empty),
                "Registrado por: " + userName,
                "Modelo: " + docTitle,
                ProjectRegisterEnd
            });

            var safeBase = baseText ?? string.Empty;
            var startIdx = safeBase.IndexOf(ProjectRegisterStart, StringComparison.Ordinal);
            var endIdx = safeBase.IndexOf(ProjectRegisterEnd, StringComparison.Ordinal);
            // Replacement requires the end marker to come after the start marker. For example,
            // text 'A' + start marker + 'old' + end marker + 'B' becomes 'A' + new block + 'B', so
            // refreshing the note never duplicates the block.
            if (startIdx >= 0 && endIdx > startIdx)
            {
                var suffixStart = endIdx + ProjectRegisterEnd.Length;
                return safeBase.Substring(0, startIdx) + registerBlock + safeBase.Substring(suffixStart);
            }

            // Preferencia: dentro de la plantilla 3.5 (debajo del título del plano).
            var headerMarker = "RÜM · Plano de bienvenida";
            var headerIdx = safeBase.IndexOf(headerMarker, StringComparison.OrdinalIgnoreCase);
            if (headerIdx >= 0)
            {
                // The insertion point is just past the newline that ends the header line, and the
                // block is padded with a newline on each side.
                var lineEnd = safeBase.IndexOf('\n', headerIdx);
                if (lineEnd < 0) lineEnd = headerIdx + headerMarker.Length;
                return safeBase.Insert(lineEnd + 1, "\n" + registerBlock + "\n");
            }

            // Fallback para textos legacy sin header nuevo.
            var topMarker = "Carta de bienvenida | RÜM";
            var topIdx = safeBase.IndexOf(topMarker, StringComparison.OrdinalIgnoreCase);
            if (topIdx >= 0)
            {
                var lineEnd = safeBase.IndexOf('\n', topIdx);
                if (lineEnd < 0) lineEnd = topIdx + topMarker.Length;
                return safeBase.Insert(lineEnd + 1, "\n" + registerBlock + "\n");
            }

            // When neither markers nor a header line are found, the block goes first, followed by
            // one blank line.
            return registerBlock + "\n\n" + safeBase;
        }

        /// <summary>
        /// Checks only that some binding with this name exists (case-insensitive), not which
        /// categories it covers.
        /// </summary>
        private static bool HasParameterBinding(Document doc, string paramName)
        {
            var iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                var def = iterator.Key;
                if (def != null && string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Union of the categories bound to any of the given parameter names, counting each
        /// category id once. Categories that no longer accept bound parameters are skipped, and a
        /// null name list gives an empty set.
        /// </summary>
        private static CategorySet CollectCategoriesBoundToParamNames(Document doc, IEnumerable<string> paramNames)
        {
            var set = new CategorySet();
            var seenIds = new HashSet<int>();

            if (paramNames == null)
                return set;

            var want = new HashSet<string>(paramNames, StringComparer.OrdinalIgnoreCase);
            var iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                var def = iterator.Key;
                if (def == null || string.IsNullOrWhiteSpace(def.Name) || !want.Contains(def.Name))
                    continue;

                if (iterator.Current is ElementBinding elBinding)
                {
                    foreach (Category cat in elBinding.Categories)
                    {
                        if (cat == null || !cat.AllowsBoundParameters) continue;
                        var id = ElementIdCompat.GetValue(cat.Id);
                        if (seenIds.Add(id))
                            set.Insert(cat);
                    }
                }
            }

            return set;
        }

        /// <summary>
        /// Only the first binding with this name is considered; if it is not an element binding,
        /// the result is false.
        /// </summary>
        private static bool TryGetElementBindingForParam(Document doc, string paramName, out ElementBinding? binding)
        {
            binding = null;
            if (doc == null || string.IsNullOrWhiteSpace(paramName)) return false;

            var iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                var def = iterator.Key;
                if (def == null || !string.Equals(def.Name, paramName, StringComparison.OrdinalIgnoreCase))
                    continue;

                binding = iterator.Current as ElementBinding;
                return binding != null;
            }

            return false;
        }

        /// <summary>
        /// True when every required category id appears among the bound categories that allow bound
        /// parameters. An empty required set is always covered, and an empty binding set covers no
        /// non-empty requirement.
        /// </summary>
        private static bool CategoryBindingCoversCategories(CategorySet? bindingCats, CategorySet required)
        {
            if (required == null || required.IsEmpty)
                return true;
            if (bindingCats == null || bindingCats.IsEmpty)
                return false;

            var present = new HashSet<int>();
            foreach (Category c in bindingCats)
            {
                if (c != null && c.AllowsBoundParameters)
                    present.Add(ElementIdCompat.GetValue(c.Id));
            }

            foreach (Category c in required)
            {
                if (c == null) continue;
                if (!present.Contains(ElementIdCompat.GetValue(c.Id)))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Same union as CollectCategoriesBoundToParamNames, but taken over every binding whose
        /// name starts with RUM_, so it reflects whatever RUM parameters the model already carries.
        /// </summary>
        private static CategorySet CollectRumCategories(Document doc)
        {
            var categories = new CategorySet();
            var seenIds = new HashSet<int>();

            var iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();

            while (iterator.MoveNext())
            {
                var definition = iterator.Key;
                if (definition == null || !definition.Name.StartsWith("RUM_", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (iterator.Current is ElementBinding elBinding)
                {
                    foreach (Category cat in elBinding.Categories)
                    {
                        if (cat == null || !cat.AllowsBoundParameters) continue;
                        var id = ElementIdCompat.GetValue(cat.Id);
                        if (seenIds.Add(id))
                        {
                            categories.Insert(cat);
                        }
                    }
                }
            }

            return categories;
        }

        /// <summary>
        /// Returns true only when Project Information was inserted. A missing or non-bindable
        /// category, or any exception, gives false, and callers only log that.
        /// </summary>
        private static bool TryAddProjectInformationCategory(Document doc, CategorySet categories)
        {
            try
            {
                var category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_ProjectInformation);
                if (category != null && category.AllowsBoundParameters)
                {
                    categories.Insert(category);
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Makes sure the folder and the file exist under the user's roaming application data, then
        /// sets that file as the shared parameter file. This setting applies to the whole Revit
        /// session, not only to this add-in.
        /// </summary>
        private static DefinitionFile GetOrCreateSharedParamsFile(Autodesk.Revit.ApplicationServices.Application app)
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "RUM");

            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            var path = System.IO.Path.Combine(dir, "RUM_SharedParams.txt");
            if (!System.IO.File.Exists(path))
            {
                // An empty file is written so that the open call has an existing file to read;
                // groups and definitions are added to it later by the binding methods.
                System.IO.File.WriteAllText(path, "");
            }

            // The filename has to be set first because OpenSharedParameterFile opens whichever
            // file the application currently points to.
            app.SharedParametersFilename = path;
            return app.OpenSharedParameterFile();
        }

        /// <summary>
        /// Blank messages are dropped; every other message goes to the optional callback and to
        /// Trace with a [RUM] prefix.
        /// </summary>
        private static void Log(Action<string> statusCallback, string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            statusCallback?.Invoke(message);
            System.Diagnostics.Trace.WriteLine("[RUM] " + message);
        }
    }
}
