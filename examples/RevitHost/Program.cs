// Does what Revit does when it loads the add-in: calls RUMApp.OnStartup with a
// UIControlledApplication (the Revit API stand-in) and prints the ribbon it built.
using Autodesk.Revit.UI;

var app = new UIControlledApplication();
var result = new BeldeVel.RUMApp().OnStartup(app);
foreach (var tab in app.Tabs)
{
    Console.WriteLine("Tab: " + tab.Key);
    foreach (var panel in tab.Value)
    {
        Console.WriteLine("  Panel: " + panel.Name);
        foreach (var button in panel.Items.OfType<PushButton>())
            Console.WriteLine($"    {button.Name}: {button.Data.Text.Replace('\n', ' ')} -> {button.Data.ClassName}");
    }
}
Console.WriteLine("OnStartup: " + result);
