/*
 * Host example: does Revit's part for the TORNERA add-ins, which Revit itself (a host program that
 * is not rebuilt) does on Windows. It reads a .addin manifest, loads each assembly it names (a
 * path relative to the manifest), calls OnStartup on each application with a UIControlledApplication
 * that keeps the ribbon, raises the first Idling event, lists the ribbon, and runs the named
 * command, if any, on an empty document; an add-in or command that throws is reported, as Revit
 * reports it.
 * With --requests, it also does the connector program's part (the program that owns the pipe is
 * not in this repository): the open document then holds a level, two basic wall types and two
 * walls, whose ids are printed first; the host creates the connector contract's Executor
 * (004_TORNERA/src/Connector/Wire.cs), registers the commands of each loaded add-in's
 * TORNERA.Connector.NativeBridge.Create, prints Executor.List(), and runs each Request of the file
 * (one JSON object a line) through Executor.Execute, printing each Reply as JSON.
 *   mono TORNERA.StandIn.RevitHost.exe <manifest.addin> [command class name] [--requests FILE]
 */
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using TORNERA.Connector;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var at = Array.IndexOf(args, "--requests");
        var requests = at >= 0 ? args[at + 1] : null;
        if (requests != null) args = args.Take(at).Concat(args.Skip(at + 2)).ToArray();
        var manifest = Path.GetFullPath(args[0]);
        var ui = new UIApplication { ActiveUIDocument = new UIDocument(new Document()) };
        if (requests != null)
        {
            var (level, types, walls) = Site(ui.ActiveUIDocument.Document);
            Console.WriteLine("Level " + level.Id + ", wall types " + string.Join(" ", types.Select(t => t.Id)) + ", walls " + string.Join(" ", walls.Select(w => w.Id)));
        }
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
        if (requests != null)
        {
            var executor = new Executor();
            foreach (var bridge in assemblies.Distinct().Select(a => a.GetType("TORNERA.Connector.NativeBridge")).Where(t => t != null))
                foreach (var command in (IEnumerable<ICommand>)bridge!.GetMethod("Create")!.Invoke(null, [ui])!) executor.Register(command);
            foreach (var info in executor.List()) Console.WriteLine("Command " + info.Name + " " + info.InputSchema.GetRawText());
            foreach (var line in File.ReadLines(requests).Where(l => l.Trim().Length > 0))
                Console.WriteLine(JsonSerializer.Serialize(executor.Execute(JsonSerializer.Deserialize<Request>(line, Wire.Json)!), Wire.Json));
        }
        foreach (var application in applications)
            try { application.OnShutdown(controlled); }
            catch (Exception ex) { Console.WriteLine("OnShutdown " + application.GetType().FullName + " failed: " + ex.Message); }
        return result == Result.Failed ? 1 : 0;
    }

    /// <summary>A level, two basic wall types and two walls of the first type, as an opened project would hold (the tests' small site too).</summary>
    internal static (Level Level, WallType[] Types, Wall[] Walls) Site(Document document)
    {
        using var transaction = new Transaction(document, "Site");
        transaction.Start();
        var level = document.AddElement(new Level { Name = "Level 0" });
        var types = new[] { "Basic 200", "Brick 300" }.Select(name => document.AddElement(new WallType { Name = name })).ToArray();
        var walls = new[] { (0, 0, 20, 0), (20, 0, 20, 15) }
            .Select(w => Wall.Create(document, Line.CreateBound(new XYZ(w.Item1, w.Item2, 0), new XYZ(w.Item3, w.Item4, 0)), types[0].Id, level.Id, 10, 0, false, false)).ToArray();
        transaction.Commit();
        return (level, types, walls);
    }
}
