/*
 * Stand-in for Autodesk Revit's RevitAPIUI assembly. Revit is a host program and is not rebuilt:
 * this holds only the members that the TORNERA add-ins call. The ribbon keeps the tabs, panels
 * and buttons created in it, and task dialogs print their text instead of showing a window.
 */
using System.Windows.Media;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>Tabs, each with its panels in creation order.</summary>
    public sealed class Ribbon
    {
        public readonly Dictionary<string, List<RibbonPanel>> Tabs = new();
        internal List<RibbonPanel> Panels(string tab) =>
            Tabs.TryGetValue(tab, out var panels) ? panels : throw new Exceptions.ArgumentException("The tab " + tab + " does not exist.");
    }

    public class UIControlledApplication
    {
        readonly UIApplication ui;
        public UIControlledApplication(UIApplication ui) { this.ui = ui; }
        /// <summary>The running UIApplication's Idling event; Revit has one, whichever object the add-in subscribes through.</summary>
        public event EventHandler<Events.IdlingEventArgs>? Idling { add => ui.Idling += value; remove => ui.Idling -= value; }
        /// <summary>Raises the Idling event with the running UIApplication as its sender, as the host does.</summary>
        public void RaiseIdling() => ui.RaiseIdling();
        public void CreateRibbonTab(string tabName)
        {
            if (ui.Ribbon.Tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException("The tab " + tabName + " already exists.");
            ui.Ribbon.Tabs[tabName] = new List<RibbonPanel>();
        }
        public List<RibbonPanel> GetRibbonPanels(string tabName) => ui.GetRibbonPanels(tabName);
        public AddInId ActiveAddInId { get; set; } = new(Guid.Empty);
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; } = new();
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panels = ui.Ribbon.Panels(tabName);
            if (panels.Any(p => p.Name == panelName)) throw new Exceptions.ArgumentException("The panel " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName); panels.Add(panel); return panel;
        }
    }

    public class UIApplication
    {
        public UIApplication() { }
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; } = new();
        public event EventHandler<Events.IdlingEventArgs>? Idling;
        internal void RaiseIdling() => Idling?.Invoke(this, new Events.IdlingEventArgs());
        public Ribbon Ribbon { get; } = new();
        public UIDocument? ActiveUIDocument { get; set; }
        public bool CanPostCommand(RevitCommandId id) => false;
        /// <summary>Posting a command to Revit's own tools needs Revit; the host example has none to post to.</summary>
        public void PostCommand(RevitCommandId id) => throw new Autodesk.Revit.Exceptions.InvalidOperationException("The host example cannot run Revit's own commands.");
        /// <summary>Makes a document saved in this session the active one.</summary>
        public UIDocument OpenAndActivateDocument(string path) => ActiveUIDocument = new UIDocument(Document.Open(path));
        public IntPtr MainWindowHandle { get; set; }
        public List<RibbonPanel> GetRibbonPanels(string tabName) => new(Ribbon.Panels(tabName));
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Selection.Selection Selection { get; } = new();
        public View? ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public IList<UIView> GetOpenUIViews() => ActiveView is null ? [] : [new UIView(ActiveView)];
        public void RefreshActiveView() { }
        public void ShowElements(ICollection<ElementId> ids) { }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
    }

    public class RibbonPanel
    {
        readonly List<RibbonItem> items = new();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public IList<RibbonItem> GetItems() => items.ToList();
        public RibbonItem AddItem(RibbonItemData data)
        {
            if (items.Any(i => i.Name == data.Name)) throw new Exceptions.ArgumentException("The item " + data.Name + " already exists.");
            var item = data.Create(); items.Add(item); return item;
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name, string text) { Name = name; Text = text; }
        public string Name { get; }
        public string Text { get; set; }
        public string? ToolTip { get; set; }
        internal abstract RibbonItem Create();
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text) { AssemblyName = assemblyName; ClassName = className; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        internal override RibbonItem Create() => new PushButton(this);
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(RibbonItemData data) { Name = data.Name; ItemText = data.Text; }
        public string Name { get; }
        public string ItemText { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { AssemblyName = data.AssemblyName; ClassName = data.ClassName; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        // Held as object, so the button loads where the WPF assemblies are absent.
        object? image, largeImage;
        public ImageSource? Image { get => (ImageSource?)image; set => image = value; }
        public ImageSource? LargeImage { get => (ImageSource?)largeImage; set => largeImage = value; }
    }

    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Close = 8 }

    /// <summary>Prints the dialog's text to the console in place of a window.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }
        public string Title { get; }
        public string? MainInstruction { get; set; }
        public string? MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult Show()
        {
            Console.WriteLine("[" + Title + "] " + string.Join("\n", new[] { MainInstruction, MainContent }.Where(s => !string.IsNullOrEmpty(s))));
            return TaskDialogResult.Close;
        }
        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { ArchitecturalWall, StructuralWall, Floor }

    public class RevitCommandId
    {
        private RevitCommandId(PostableCommand command) { Command = command; }
        public PostableCommand Command { get; }
        public static RevitCommandId LookupPostableCommandId(PostableCommand command) => new(command);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    /// <summary>A request to run a handler in the API context when Revit is next idle; the host example takes no such requests.</summary>
    public class ExternalEvent : IDisposable
    {
        private ExternalEvent() { }
        public static ExternalEvent Create(IExternalEventHandler handler) => new();
        public void Raise() { }
        public void Dispose() { }
    }

    /// <summary>The window of an open view: its place on screen and the model corners it shows.</summary>
    public class UIView
    {
        private readonly View view;
        internal UIView(View view) { this.view = view; }
        public ElementId ViewId => view.Id;
        public Rectangle GetWindowRectangle() => new(0, 0, 800, 600);
        public IList<XYZ> GetZoomCorners() => [new XYZ(-50, -37.5, 0), new XYZ(50, 37.5, 0)];
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing, Element, PointOnElement, Edge, Face, LinkedElement, Subelement }

    [Flags]
    public enum ObjectSnapTypes { None = 0, Endpoints = 1, Midpoints = 2, Nearest = 4, WorkPlaneGrid = 8, Intersections = 16, Centers = 32, Perpendicular = 64, Tangents = 128, Quadrants = 256, Points = 512, CodePoints = 1024 }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The selection, and the user's picks: the host example has no user, so every pick is
    /// cancelled, as when the user presses Escape.
    /// </summary>
    public class Selection
    {
        private List<ElementId> selected = [];
        public ICollection<ElementId> GetElementIds() => selected.ToList();
        public void SetElementIds(ICollection<ElementId> ids) => selected = ids.ToList();
        private static Exception Cancelled() => new Autodesk.Revit.Exceptions.OperationCanceledException("The user cancelled the pick.");
        public Reference PickObject(ObjectType objectType, ISelectionFilter filter, string statusPrompt) => throw Cancelled();
        public Reference PickObject(ObjectType objectType, string statusPrompt) => throw Cancelled();
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter filter, string statusPrompt) => throw Cancelled();
        public XYZ PickPoint(ObjectSnapTypes snapSettings, string statusPrompt) => throw Cancelled();
    }
}
