/*
 * Exercises the parameter remap service on walls that carry shared text and number parameters. It
 * covers copying one parameter into another, joining several into one with a separator and a
 * prefix and suffix, and saving named templates. The constructor points XDG_CONFIG_HOME at a fresh
 * temporary folder, so shared-parameter files and templates are written there. Dispose restores
 * the previous value and deletes the folder. The environment collection keeps these tests from
 * running at the same time as other classes that change the same variables.
 */
using Autodesk.Revit.DB;
using BeldeVel.Services;
using Xunit;

namespace BeldeVel.Tests
{
    [Collection("environment")]
    public class ParameterRemapTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rum-remap-" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly string _previousConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public ParameterRemapTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previousConfig);
            Directory.Delete(_dir, true);
        }

        /// <summary>A document whose walls carry the given shared parameters, bound in one transaction.</summary>
        private Document WallsWith(params (string Name, ForgeTypeId Spec)[] parameters)
        {
            // Writing the file empty first gives DefinitionFile a file with no groups, so creating
            // the Test group starts clean on each call.
            var file = Path.Combine(_dir, "shared.txt");
            File.WriteAllText(file, "");
            var group = new DefinitionFile(file).Groups.Create("Test");
            var doc = new Document();
            var walls = new CategorySet { doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls) };
            using var t = new Transaction(doc, "bind");
            t.Start();
            // Each parameter is bound as an instance parameter to the walls category only, under
            // the Data group, all within the single transaction started above.
            foreach (var (name, spec) in parameters)
                doc.ParameterBindings.Insert(group.Definitions.Create(new ExternalDefinitionCreationOptions(name, spec)), new InstanceBinding(walls), GroupTypeId.Data);
            t.Commit();
            return doc;
        }

        private static Element Wall(Document doc, params (string Name, string Value)[] values)
        {
            // Because the wall gets the walls category, it picks up the instance bindings made by
            // WallsWith. Each name passed in must be one of those bound names, since its value is
            // set through LookupParameter inside the transaction.
            var wall = doc.Add(new Element { Category = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls) });
            using var t = new Transaction(doc, "fill");
            t.Start();
            foreach (var (name, value) in values)
                wall.LookupParameter(name).Set(value);
            t.Commit();
            return wall;
        }

        [Fact]
        public void Maps_copy_values_combine_joins_them_and_empty_sources_are_reported_not_written()
        {
            var doc = WallsWith(("Code", SpecTypeId.String.Text), ("Zone", SpecTypeId.String.Text), ("Label", SpecTypeId.String.Text), ("Width", SpecTypeId.Number));
            var full = Wall(doc, ("Code", "M-01"), ("Zone", "Z2"));
            var empty = Wall(doc);
            // The names come back sorted alphabetically, not in the order they were bound (Code,
            // Zone, Label, Width).
            Assert.Equal(new[] { "Code", "Label", "Width", "Zone" }, ParameterRemapService.GetParameterNames(doc, null));

            // The empty wall has no Code value. It is reported as a problem whose text starts with
            // its element id and a colon, Written stays at 1, and its Label is left without a
            // value.
            var maps = ParameterRemapService.ApplyMaps(doc, new[] { full, empty }, new List<ParameterRemapService.MapRow> { new() { Source = "Code", Target = "Label" } });
            Assert.Equal(("M-01", 1), (full.LookupParameter("Label").AsString(), maps.Written));
            Assert.Single(maps.Problems, p => p.StartsWith(empty.Id + ":"));
            Assert.False(empty.LookupParameter("Label").HasValue);

            // Width was never set on the full wall, so it drops out. Zone Z2 and Code M-01 are
            // joined with " / " and wrapped in the brackets, giving [Z2 / M-01]. The empty wall
            // has no source values and yields the single problem.
            var combine = ParameterRemapService.ApplyCombine(doc, new[] { full, empty }, new[] { "Zone", "Width", "Code" }, "Label", " / ", "[", "]");
            Assert.Equal(("[Z2 / M-01]", 1), (full.LookupParameter("Label").AsString(), combine.Written));
            Assert.Single(combine.Problems);

            // Copying a text value into the number parameter Width writes nothing.
            var toNumber = ParameterRemapService.ApplyMaps(doc, new[] { full }, new List<ParameterRemapService.MapRow> { new() { Source = "Code", Target = "Width" } });
            Assert.Equal(0, toNumber.Written);
        }

        [Fact]
        public void Templates_are_saved_listed_loaded_and_deleted()
        {
            // The slash in the name becomes an underscore in the listed name, and the accented
            // letter is kept. LoadTemplate and DeleteTemplate still accept the original name with
            // the slash.
            ParameterRemapService.SaveTemplate(new ParameterRemapService.RemapTemplate { Name = "Muros/códigos", Separator = "-", Maps = { new() { Source = "Code", Target = "Label" } } });
            Assert.Equal(new[] { "Muros_códigos" }, ParameterRemapService.ListTemplates());
            var loaded = ParameterRemapService.LoadTemplate("Muros/códigos");
            Assert.Equal(("-", "Label"), (loaded.Separator, Assert.Single(loaded.Maps).Target));
            Assert.True(ParameterRemapService.DeleteTemplate("Muros/códigos"));
            Assert.Empty(ParameterRemapService.ListTemplates());
        }
    }
}
