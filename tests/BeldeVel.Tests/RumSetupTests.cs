/*
 * Drives the parameter import, publish binding repair, parameter inventory, Start with RÜM and
 * preflight checks on documents built in code, with the parameter catalogue served by the local
 * server fixture. Each instance gets its own temporary folder as XDG_CONFIG_HOME, so the catalogue
 * cache and shared parameter file under its RUM subfolder start empty for every test and are
 * deleted on dispose. OpenProject builds the document every test starts from. AddElement adds
 * elements whose parameter lookups show which categories a binding reached.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Models;
using BeldeVel.Services;
using RUM.Services;
using Xunit;

namespace BeldeVel.Tests
{
    /// <summary>Parameter import and Start with RÜM on stand-in documents, with the catalogue from the RUM stand-in.</summary>
    [Collection("environment")]
    public class RumSetupTests : IClassFixture<RumServerFixture>, IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets a folder
        /// name of its own.
        /// </summary>
        private readonly string _config = Path.Combine(Path.GetTempPath(), "rum-cfg-" + Guid.NewGuid().ToString("N"));
        private readonly string _previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public RumSetupTests(RumServerFixture server)
        {
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", server.BaseUrl);
            // On Linux ApplicationData (catalogue cache, shared parameter file) follows XDG_CONFIG_HOME.
            // It must exist: GetFolderPath gives "" for a missing folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(_config).FullName);
        }

        public void Dispose()
        {
            // The variable is removed rather than restored, because its earlier value is never
            // captured.
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfig);
            if (Directory.Exists(_config))
                Directory.Delete(_config, true);
        }

        /// <summary>
        /// Every project starts with project information, a 2.5 mm text type, a filled region type
        /// named "Sólido" and a solid fill pattern. The onboarding test later checks a larger text
        /// type whose size is derived from the 2.5 mm one.
        /// </summary>
        private static UIApplication OpenProject(out Document doc)
        {
            doc = new Document();
            doc.ProjectInformation = doc.Add(new ProjectInfo());
            var text = new TextNoteType { Name = "2.5mm Arial" };
            // Lengths are stored in feet: 2.5 mm / 304.8 mm per foot ≈ 0.0082 ft.
            text.get_Parameter(BuiltInParameter.TEXT_SIZE).Set(2.5 / 304.8);
            doc.Add(text);
            doc.Add(new FilledRegionType { Name = "Sólido" });
            doc.Add(new FillPatternElement { Name = "<Relleno sólido>", FillPattern = new FillPattern { IsSolidFill = true } });
            return new UIApplication(new Application()) { ActiveUIDocument = new UIDocument(doc) };
        }

        /// <summary>
        /// The category comes from the document settings, so LookupParameter later finds a bound
        /// parameter only when the binding includes that category.
        /// </summary>
        private static Element AddElement(Document doc, BuiltInCategory category) =>
            doc.Add(new Element { Category = doc.Settings.Categories.get_Item(category) });

        [Fact]
        public void Import_binds_the_catalogue_by_discipline_and_a_second_import_changes_nothing()
        {
            var uiapp = OpenProject(out var doc);
            var wall = AddElement(doc, BuiltInCategory.OST_Walls);
            var terminal = AddElement(doc, BuiltInCategory.OST_DuctTerminal);

            // forceRefreshCatalog makes this import fetch the catalogue from the server. The
            // cached copy it leaves is what the offline step below binds from.
            Assert.True(RumSetupWorkflow.EnsureRumParametersImported(uiapp, forceRefreshCatalog: true));

            Assert.Equal(StorageType.String, wall.LookupParameter("RUM_Code")?.StorageType);
            Assert.Equal(StorageType.Double, terminal.LookupParameter("RUM_HVAC_AirFlow")?.StorageType);
            Assert.Null(wall.LookupParameter("RUM_HVAC_AirFlow"));
            // A door instance lacks RUM_FireRating while a door type has it, so that parameter is
            // bound as a type parameter.
            Assert.Null(AddElement(doc, BuiltInCategory.OST_Doors).LookupParameter("RUM_FireRating"));
            Assert.NotNull(doc.Add(new ElementType { Category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Doors) }).LookupParameter("RUM_FireRating"));

            var sharedFile = Path.Combine(_config, "RUM", "RUM_SharedParams.txt");
            // The shared parameter file text and the binding count are captured as one tuple, so
            // the second import must leave both unchanged.
            var before = (File.ReadAllText(sharedFile), doc.ParameterBindings.Size);
            var log = new List<string>();
            Assert.True(RumSetupWorkflow.EnsureRumParametersImported(uiapp, log.Add));
            Assert.Equal(before, (File.ReadAllText(sharedFile), doc.ParameterBindings.Size));
            Assert.Contains("Parámetros RÜM ya sincronizados.", log);

            // Offline, the import binds from the cached catalogue.
            Environment.SetEnvironmentVariable("RUM_API_BASE_URL", "http://127.0.0.1:9");
            // A fresh document is used because the first one already carries the bindings.
            var offline = OpenProject(out var offlineDoc);
            var offlineWall = AddElement(offlineDoc, BuiltInCategory.OST_Walls);
            Assert.True(RumSetupWorkflow.EnsureRumParametersImported(offline));
            Assert.NotNull(offlineWall.LookupParameter("RUM_Code"));
        }

        [Fact]
        public void Catalogue_entries_sharing_a_key_bind_every_category_they_name()
        {
            // The catalogue, read from a fresh cache, lists the key once per category.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_config, "RUM")).FullName, "rum_params_cache.json"),
                "{\"parameters\":[{\"param_key\":\"RUM_Code\",\"is_instance\":true,\"applies_to\":\"Structural Columns\"}," +
                "{\"param_key\":\"RUM_Code\",\"is_instance\":true,\"applies_to\":\"Columns\"}]}");
            var uiapp = OpenProject(out var doc);
            var column = AddElement(doc, BuiltInCategory.OST_Columns);

            // The cache is written before any import and there is no forceRefreshCatalog. Two
            // entries with the same param_key must end in one binding that covers both categories,
            // as the column and structural column lookups check.
            Assert.True(RumSetupWorkflow.EnsureRumParametersImported(uiapp));
            Assert.NotNull(column.LookupParameter("RUM_Code"));
            Assert.NotNull(AddElement(doc, BuiltInCategory.OST_StructuralColumns).LookupParameter("RUM_Code"));
        }

        [Fact]
        public void Rum_publish_repair_adds_sheets_and_keeps_the_values_already_set()
        {
            var uiapp = OpenProject(out var doc);
            var wall = AddElement(doc, BuiltInCategory.OST_Walls);
            var sharedFile = Path.Combine(_config, "own_params.txt");
            // An empty file is written first so DefinitionFile opens an existing shared parameter
            // file to add the group to.
            File.WriteAllText(sharedFile, "");
            var publish = new DefinitionFile(sharedFile).Groups.Create("Own").Definitions
                .Create(new ExternalDefinitionCreationOptions(RumSetupWorkflow.RumPublishParamKey, SpecTypeId.Boolean.YesNo));
            using (var t = new Transaction(doc, "bind"))
            {
                t.Start();
                var walls = new CategorySet();
                walls.Insert(doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls));
                // The publish key is bound to walls only and set to 1 on the wall, so the repair
                // starts from a binding without sheets.
                doc.ParameterBindings.Insert(publish, new InstanceBinding(walls), GroupTypeId.IdentityData);
                wall.LookupParameter(RumSetupWorkflow.RumPublishParamKey).Set(1);
                t.Commit();
            }

            // The repair must widen the binding to sheets while the wall keeps its value of 1.
            Assert.True(RumSetupWorkflow.EnsureRumPublishBinding(uiapp));
            Assert.Equal(1, wall.LookupParameter(RumSetupWorkflow.RumPublishParamKey).AsInteger());
            Assert.NotNull(AddElement(doc, BuiltInCategory.OST_Sheets).LookupParameter(RumSetupWorkflow.RumPublishParamKey));
        }

        [Fact]
        public void Inventory_lists_bound_parameters_and_rebinding_and_removal_change_the_bindings()
        {
            var uiapp = OpenProject(out var doc);
            var wall = AddElement(doc, BuiltInCategory.OST_Walls);
            var terminal = AddElement(doc, BuiltInCategory.OST_DuctTerminal);
            Assert.True(RumSetupWorkflow.EnsureRumParametersImported(uiapp, forceRefreshCatalog: true));

            var rows = new ProjectParameterService(uiapp).GetProjectParametersInventory();
            var code = rows.Single(r => r.Name == "RUM_Code");
            // Categories are listed by name, comma-separated and in alphabetical order, as in
            // "Doors, Walls".
            Assert.Equal(("IdentityData", "Text", "Instance", true, "Doors, Walls"), (code.Group, code.DataType, code.BindingKind, code.IsShared, code.Categories));
            // Only the wall is returned, because this document holds no door element.
            Assert.Equal(wall.Id, Assert.Single(ProjectParameterUtils.FindElementsWithParameter(doc, code.Definition, 10)));
            var airFlow = rows.Single(r => r.Name == "RUM_HVAC_AirFlow").Definition;
            Assert.Equal(terminal.Id, Assert.Single(ProjectParameterUtils.FindElementsWithParameter(doc, airFlow, 10)));

            var windows = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Windows);
            using (var t = new Transaction(doc, "rebind"))
            {
                t.Start();
                // replace: false adds windows to the existing categories. replace: true below
                // leaves RUM_FireRating on windows alone. Both run in one transaction together
                // with the removal.
                ProjectParameterUtils.RebindCategories(doc, code.Definition, new[] { windows }, replace: false);
                ProjectParameterUtils.RebindCategories(doc, rows.Single(r => r.Name == "RUM_FireRating").Definition, new[] { windows }, replace: true);
                Assert.True(ProjectParameterUtils.RemoveBinding(doc, airFlow));
                t.Commit();
            }

            rows = new ProjectParameterService(uiapp).GetProjectParametersInventory();
            // RUM_HVAC_AirFlow no longer appears in the inventory once its binding is removed, and
            // the remaining rows come out ordered by name.
            Assert.Equal(new[] { ("RUM_Code", "Doors, Walls, Windows", "Instance"), ("RUM_FireRating", "Windows", "Type") },
                rows.Select(r => (r.Name, r.Categories, r.BindingKind)));
            Assert.Empty(ProjectParameterUtils.FindElementsWithParameter(doc, airFlow, 10));
        }

        [Fact]
        public void Start_with_rum_binds_the_rum_parameters_and_creates_the_onboarding_sheet_once_also_in_a_second_project()
        {
            var uiapp = OpenProject(out var doc);
            var log = new List<string>();

            var result = RumSetupWorkflow.StartWithRum(uiapp, log.Add);

            // The log is joined into the assertion message, so a failing step shows what the
            // workflow reported.
            Assert.True(result.ParametersImported && result.RumLevelBindingEnsured && result.RumPublishBindingEnsured && result.RumLevelInitialized, string.Join("\n", log));
            Assert.Equal(("00.000", "RÜM"), (result.OnboardingSheet.SheetNumber, result.OnboardingSheet.Name));
            Assert.Equal(RumSetupWorkflow.DefaultRumLevel, doc.ProjectInformation.LookupParameter(RumSetupWorkflow.RumLevelParamKey).AsString());
            Assert.Contains("Validación RÜM: configuración correcta.", log);
            Assert.Single(doc.Elements.OfType<TextNote>(), n => n.OwnerViewId == result.OnboardingSheet.Id);
            Assert.Single(doc.Elements.OfType<FilledRegion>());

            // A second run in the same document must not add another sheet or text note.
            RumSetupWorkflow.StartWithRum(uiapp);
            Assert.Single(doc.Elements.OfType<ViewSheet>());
            Assert.Single(doc.Elements.OfType<TextNote>());
            var large = doc.Elements.OfType<TextNoteType>().Single(t => t.Name == "RÜM - Onboarding Large");
            // The large onboarding text is 1.35 times the 2.5 mm base: 3.375 mm / 304.8 ≈ 0.01107
            // ft, compared to 9 decimal places.
            Assert.Equal(2.5 * 1.35 / 304.8, large.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble(), 9);

            // A second project reads back the shared parameter file the first one wrote; only its save is missing.
            RumSetupWorkflow.StartWithRum(OpenProject(out var secondDoc));
            Assert.Equal(new[] { "El proyecto no está guardado." }, RumPreflightService.Run(secondDoc).Select(i => i.Message));
        }

        [Fact]
        public void Export_gate_blocks_an_unsaved_project_without_rum_bindings_and_passes_after_start_with_rum_and_save()
        {
            var uiapp = OpenProject(out var doc);

            // Before any setup, the unsaved project already counts as critical and cannot be fixed
            // automatically, while the missing RUM_Level binding can be. The third critical item
            // concerns RUM_Publish.
            var critical = RumPreflightService.Run(doc).Where(i => i.IsCritical).ToList();
            Assert.Equal(new[] { ("El proyecto no está guardado.", false), ("RUM_Level no está vinculado a categorías.", true) },
                critical.Take(2).Select(i => (i.Message, i.CanAutoFix)));
            Assert.StartsWith("RUM_Publish", critical[2].Message);

            RumSetupWorkflow.StartWithRum(uiapp);
            // Saving into the per-test config folder keeps the file inside the folder that Dispose
            // deletes.
            doc.SaveAs(Path.Combine(_config, "Torre.rvt"), new SaveAsOptions());
            // After setup and save, Run returns no items at all, critical or not.
            Assert.Empty(RumPreflightService.Run(doc).Select(i => i.Message));
        }

        [Fact]
        public void Wizard_choice_is_applied_to_the_session_project_information_and_welcome_text()
        {
            var uiapp = OpenProject(out var doc);
            var project = new RumProjectInfo { ProjectId = "101", ProjectCode = "P-101", ProjectName = "Torre Norte" };
            try
            {
                RumSetupApplier.Apply(uiapp, new RumUserInfo { UserId = "7", DisplayName = "Ana Ruiz" }, project, null);

                // RumSessionContext is read through its type, so the user and project set here
                // outlive the test unless cleared.
                Assert.Equal(("7", "101"), (RumSessionContext.CurrentUser.UserId, RumSessionContext.CurrentProject.ProjectId));
                var info = RumProjectSetupService.ReadProjectInfo(doc, uiapp);
                // The project code ends up as the project number.
                Assert.Equal(("Torre Norte", "P-101"), (info.ProjectName, info.ProjectNumber));
                Assert.Contains("Torre Norte", Assert.Single(doc.Elements.OfType<TextNote>()).Text);
            }
            finally
            {
                // Clearing in finally keeps this session from reaching other tests even when an
                // assertion fails.
                RumSessionContext.Clear();
            }
        }
    }
}
