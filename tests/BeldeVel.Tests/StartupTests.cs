/*
 * Checks that add-in startup fails and prints its startup error when WPF is unavailable. It also
 * checks that the project command availability class accepts only an open document that is not a
 * family document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BeldeVel.Localization;
using Xunit;

namespace BeldeVel.Tests
{
    [Collection("environment")]
    public class StartupTests
    {
        [Fact]
        public void OnStartup_without_wpf_reports_the_startup_error_and_fails()
        {
            var output = new StringWriter();
            var previous = Console.Out;
            // Console output is redirected to a StringWriter and restored in finally, so the
            // printed message can be checked after the call.
            Console.SetOut(output);
            try
            {
                var result = new RUMApp().OnStartup(new UIControlledApplication());
                Assert.Equal(Result.Failed, result);
            }
            finally
            {
                Console.SetOut(previous);
            }
            // The expected message is built with an empty detail and matched as a substring of
            // everything printed.
            Assert.Contains(RumRibbonLabels.StartupErrorMessage(""), output.ToString());
        }

        [Fact]
        public void Project_bim_commands_are_available_only_for_an_open_project_document()
        {
            // The availability type is created by name through reflection and cast to the Revit
            // interface.
            var availability = Activator.CreateInstance(typeof(RUMApp).Assembly
                .GetType("BeldeVel.RumGeneralProjectBimCommandAvailability")) as IExternalCommandAvailability;
            var uiapp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());

            Assert.False(availability.IsCommandAvailable(uiapp, new CategorySet()));
            uiapp.ActiveUIDocument = new UIDocument(new Document { IsFamilyDocument = true });
            Assert.False(availability.IsCommandAvailable(uiapp, new CategorySet()));
            uiapp.ActiveUIDocument = new UIDocument(new Document());
            Assert.True(availability.IsCommandAvailable(uiapp, new CategorySet()));
        }
    }
}
