// Stand-in for the Revit API (Autodesk.Revit.UI, .ApplicationServices, .DB.Events, .UI.Events):
// ribbon calls record tabs, panels and push buttons; TaskDialog.Show writes to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        public event EventHandler<Autodesk.Revit.DB.Events.ApplicationInitializedEventArgs> ApplicationInitialized;
    }

    public class Application : ControlledApplication
    {
        /// <summary>The open documents; code or tests add them.</summary>
        public Autodesk.Revit.DB.DocumentSet Documents { get; } = new Autodesk.Revit.DB.DocumentSet();
        public Autodesk.Revit.Creation.Application Create { get; } = new Autodesk.Revit.Creation.Application();
        public string SharedParametersFilename { get; set; } = "";
        public string Username { get; set; } = Environment.UserName;

        /// <summary>Null when no shared parameter file is set or it does not exist, as in Revit.</summary>
        public Autodesk.Revit.DB.DefinitionFile OpenSharedParameterFile() =>
            System.IO.File.Exists(SharedParametersFilename) ? new Autodesk.Revit.DB.DefinitionFile(SharedParametersFilename) : null;
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        public Autodesk.Revit.DB.InstanceBinding NewInstanceBinding(Autodesk.Revit.DB.CategorySet categorySet) =>
            new Autodesk.Revit.DB.InstanceBinding { Categories = categorySet };
        public Autodesk.Revit.DB.TypeBinding NewTypeBinding(Autodesk.Revit.DB.CategorySet categorySet) =>
            new Autodesk.Revit.DB.TypeBinding { Categories = categorySet };
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.ApplicationServices;

    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>();

        public Application ControlledApplication { get; } = new Application();
        public IReadOnlyDictionary<string, List<RibbonPanel>> Tabs => _tabs;

        public void CreateRibbonTab(string tabName)
        {
            if (_tabs.ContainsKey(tabName))
                throw new ArgumentException("A tab named " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName) => PanelsOf(tabName).ToList();

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panels = PanelsOf(tabName);
            if (panels.Any(x => x.Name == panelName))
                throw new ArgumentException("A panel named " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        private List<RibbonPanel> PanelsOf(string tabName) =>
            _tabs.TryGetValue(tabName, out var panels) ? panels : throw new ArgumentException("No tab named " + tabName + ".");
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Only PushButtonData makes a PushButton; any other item data makes a plain
            // RibbonItem, unlike Revit, which builds the matching control.
            RibbonItem item = itemData is PushButtonData data ? new PushButton(data) : new RibbonItem(itemData.Name);
            Items.Add(item);
            return item;
        }
    }

    public class RibbonItemData
    {
        public RibbonItemData(string name) { Name = name; }
        public string Name { get; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }

    public class RibbonItem
    {
        public RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem
    {
        public PushButton(PushButtonData data) : base(data.Name) { Data = data; }
        public PushButtonData Data { get; }
        public System.Windows.Media.ImageSource Image { get; set; }
        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
            // Revit waits until the user closes the dialog and returns the button chosen; this
            // stub returns Close at once.
            return TaskDialogResult.Close;
        }

        /// <summary>No one answers on this machine: the dialog closes without a choice.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => Show(title, mainInstruction);
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None, Ok, Cancel, Yes, No, Close }

    public class UIApplication
    {
        public UIApplication(Application application) { Application = application; }
        public Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public IntPtr MainWindowHandle { get; set; } = IntPtr.Zero;
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView { get; set; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();
        /// <summary>The ids last shown (zoomed to) in the view.</summary>
        public ICollection<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();
        /// <summary>
        /// The ids are only recorded; unlike Revit, no view is zoomed or changed.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds) { ShownElementIds = elementIds; }
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>The current selection: either element ids of the document or references (e.g. into links).</summary>
    public class Selection
    {
        private ICollection<ElementId> _ids = new List<ElementId>();
        private IList<Reference> _references = new List<Reference>();
        public ICollection<ElementId> GetElementIds() => _ids;
        public IList<Reference> GetReferences() => _references;
        public void SetElementIds(ICollection<ElementId> elementIds) { _ids = elementIds; _references = new List<Reference>(); }
        public void SetReferences(IList<Reference> references) { _references = references; _ids = new List<ElementId>(); }
    }
}
