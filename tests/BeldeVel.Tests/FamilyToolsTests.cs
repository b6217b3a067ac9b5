/*
 * Checks that the loaded-family scan reports an approximate triangle count for each editable
 * family and adds a warning when that count is very high. LoadFamily gives each family its own
 * family document, with one symbol for each geometry object passed. SolidOf builds a solid whose
 * faces carry the given triangle counts, so every expected number is a sum the scan must
 * reproduce.
 */
using Autodesk.Revit.DB;
using BeldeVel.FamilyTools.Commands;
using Xunit;

namespace BeldeVel.Tests
{
    public class FamilyToolsTests
    {
        private static Family LoadFamily(Document project, string name, params GeometryObject[] typeGeometry)
        {
            var famDoc = new Document { Title = name, IsFamilyDocument = true };
            foreach (var geometry in typeGeometry)
            {
                var symbol = famDoc.Add(new FamilySymbol { Geometry = new GeometryElement() });
                symbol.Geometry.Objects.Add(geometry);
            }

            return project.Add(new Family { Name = name, FamilyDocument = famDoc });
        }

        private static Solid SolidOf(params int[] faceTriangles)
        {
            var solid = new Solid();
            foreach (var n in faceTriangles)
                solid.Faces.Add(new Face { Triangulation = new Mesh { NumTriangles = n } });
            return solid;
        }

        [Fact]
        public void Scan_labels_the_densest_type_of_each_editable_family_and_warns_on_dense_ones()
        {
            var project = new Document();
            // Ventana's two types hold 8+4=12 and 2 triangles, and only 12 appears in the expected
            // line, so the scan reports a family's densest type rather than a total over its
            // types.
            LoadFamily(project, "Ventana", SolidOf(8, 4), SolidOf(2));
            var nested = new GeometryElement();
            nested.Objects.Add(new Mesh { NumTriangles = 600000 });
            // The 600000 triangles sit inside a GeometryInstance, so the scan must descend into
            // instance geometry. The expected text rounds the count to 600k and puts the density
            // warning on a second, indented line.
            LoadFamily(project, "Fachada", new GeometryInstance { Geometry = nested });
            // Sistema is marked not editable after it is loaded, and the scan returns only three
            // lines, so it gets no line at all.
            LoadFamily(project, "Sistema").IsEditable = false;
            // A family drawn in its own document, with no nested families.
            var mesa = LoadFamily(project, "Mesa").FamilyDocument.Add(new Element { Geometry = new GeometryElement() });
            mesa.Geometry.Objects.Add(SolidOf(6));

            var lines = CmdFamilyTools.ScanLoadedFamilies(project);

            Assert.Equal(3, lines.Count);
            Assert.Equal("Ventana: ~12 Δ", lines[0]);
            Assert.StartsWith("Fachada: ~600k Δ\n  Geometría muy densa en un tipo de familia (>~600k Δ)", lines[1]);
            Assert.Equal("Mesa: ~6 Δ", lines[2]);
        }
    }
}
