using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Services;
using Xunit;

namespace BeldeVel.Tests
{
    public class CoordinationSelectionTests
    {
        private static Element WithFace(Element element)
        {
            var solid = new Solid();
            solid.Faces.Add(new Face { Reference = new Reference(element) });
            element.Geometry = new GeometryElement();
            element.Geometry.Objects.Add(solid);
            return element;
        }

        [Fact]
        public void Host_ids_are_selected_and_shown_and_bad_tokens_are_skipped()
        {
            var doc = new Document();
            var wall = doc.Add(new Element());
            var uidoc = new UIDocument(doc);
            CoordinationIssueRevitSelection.TrySelectIssueElements(new UIApplication(new Application()) { ActiveUIDocument = uidoc }, " " + wall.Id.Value + " ", "12.5");

            Assert.Equal(wall.Id, Assert.Single(uidoc.Selection.GetElementIds()));
            Assert.Equal(wall.Id, Assert.Single(uidoc.ShownElementIds));
        }

        [Fact]
        public void Link_slot_counts_loaded_links_only_and_selects_a_link_reference()
        {
            var host = new Document();
            host.Add(new RevitLinkInstance());
            var linkDoc = new Document();
            var duct = WithFace(linkDoc.Add(new Element()));
            var link = host.Add(new RevitLinkInstance { LinkDocument = linkDoc });
            var uidoc = new UIDocument(host);
            var federated = (1L << 53) + duct.Id.Value;

            CoordinationIssueRevitSelection.TrySelectIssueElements(new UIApplication(new Application()) { ActiveUIDocument = uidoc }, federated.ToString(), null);

            var reference = Assert.Single(uidoc.Selection.GetReferences());
            Assert.Equal((link.Id, duct.Id), (reference.ElementId, reference.LinkedElementId));
        }
    }
}
