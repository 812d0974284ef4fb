/*
 * The add-in's application, which Revit starts from the manifest, and the assembly's anchor, which
 * the self-checks name to find the folder the add-in is installed in. OnStartup registers the
 * journal's wall updater and the masonry updater, subscribes wall sync, and lets ShellExporter
 * queue the self-test that a command file beside the assembly asks for; OnShutdown unsubscribes
 * wall sync. The commands are registered in the manifest.
 */
using Autodesk.Revit.UI;

namespace Velrivia.WallsExchange;

public sealed class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        global::App.Revit.JournalManager.WallUpdater.RegisterUpdater(application);
        global::Licensing.MasonryUpdater.Register(application);
        global::Licensing.WallSync.Subscribe(application);
        global::Licensing.ShellExporter.Startup(application);
        return Result.Succeeded;
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        global::Licensing.WallSync.Unsubscribe(application);
        return Result.Succeeded;
    }
}
