/*
 * Host example: does Revit's part for the TORNERA add-ins, which Revit itself (a host program that
 * is not rebuilt) does on Windows. It reads a .addin manifest, loads each assembly it names (a
 * path relative to the manifest), calls OnStartup on each application with a UIControlledApplication
 * that keeps the ribbon, raises the first Idling event, lists the ribbon, and runs the named
 * command, if any, on an empty document; an add-in or command that throws is reported, as Revit
 * reports it.
 *   mono TORNERA.StandIn.RevitHost.exe <manifest.addin> [command class name]
 */
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var manifest = Path.GetFullPath(args[0]);
        var ui = new UIApplication { ActiveUIDocument = new UIDocument(new Document()) };
        var controlled = new UIControlledApplication(ui);
        var applications = new List<IExternalApplication>();
        var assemblies = new List<Assembly>();
        foreach (var addIn in XDocument.Load(manifest).Root!.Elements("AddIn"))
        {
            var assembly = Assembly.LoadFrom(Path.Combine(Path.GetDirectoryName(manifest)!, (string)addIn.Element("Assembly")!));
            assemblies.Add(assembly);
            if ((string?)addIn.Attribute("Type") != "Application") continue;
            var className = (string)addIn.Element("FullClassName")!;
            var application = (IExternalApplication)Activator.CreateInstance(assembly.GetType(className, true)!)!;
            controlled.ActiveAddInId = new AddInId(new Guid((string)addIn.Element("AddInId")!));
            // As Revit does, an add-in whose start throws is reported and left out.
            try { Console.WriteLine("OnStartup " + className + ": " + application.OnStartup(controlled)); applications.Add(application); }
            catch (Exception ex) { Console.WriteLine("OnStartup " + className + " failed: " + ex.Message); }
        }
        controlled.RaiseIdling();
        Console.WriteLine("Ribbon:");
        foreach (var tab in ui.Ribbon.Tabs)
        {
            Console.WriteLine("  " + tab.Key);
            foreach (var panel in tab.Value)
            {
                Console.WriteLine("    " + panel.Name);
                foreach (var item in panel.GetItems())
                    Console.WriteLine("      " + item.Name + " \"" + item.ItemText.Replace("\n", " ") + "\"" + (item is PushButton b ? " -> " + b.ClassName : "") + (item.Visible ? "" : " (hidden)"));
            }
        }
        var result = Result.Succeeded;
        if (args.Length > 1)
        {
            var type = assemblies.Select(a => a.GetType(args[1])).FirstOrDefault(t => t != null) ?? throw new TypeLoadException("No loaded add-in defines " + args[1] + ".");
            string message = "";
            try { result = ((IExternalCommand)Activator.CreateInstance(type)!).Execute(new ExternalCommandData(ui), ref message, new ElementSet()); }
            catch (Exception ex) { result = Result.Failed; message = ex.Message; }
            Console.WriteLine("Command " + args[1] + ": " + result + (message.Length > 0 ? " " + message : ""));
        }
        foreach (var application in applications)
            try { application.OnShutdown(controlled); }
            catch (Exception ex) { Console.WriteLine("OnShutdown " + application.GetType().FullName + " failed: " + ex.Message); }
        return result == Result.Failed ? 1 : 0;
    }
}
