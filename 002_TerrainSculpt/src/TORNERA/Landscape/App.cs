/*
 * Starts the add-in by running a startup check, making sure the ribbon tab and panel exist,
 * registering the profile and railing updaters and adding one button per command; shutdown
 * releases the updaters and the Glow object. Every command class routes through ExecuteCommand,
 * which checks the licence on each run and maps the command key to a mode for
 * KerbCommands.RunSculptCommand.
 */
using System;
using System.Linq;
using System.Windows.Media;
using App.Railings;
using Autodesk.Revit.UI;
using TerrainSculpt;
using Messages = Localization.Messages;

namespace TORNERA.Landscape;

public sealed partial class App : IExternalApplication
{
    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            if (!TORNERA.Shared.BinaryIntegrity.Verify(out string message))
            {
                TaskDialog.Show(Messages.aP(), message);
                return Result.Failed;
            }
            try
            {
                // Revit throws ArgumentException when the tab already exists, so that case is
                // ignored and the existing tab is used.
                app.CreateRibbonTab(Messages.p());
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }
            // A panel with the same name is reused so that repeated startups do not add a
            // duplicate; otherwise a new panel is created.
            RibbonPanel panel = app.GetRibbonPanels(Messages.p()).FirstOrDefault(item => item.Name == Messages.aP())
                                ?? app.CreateRibbonPanel(Messages.p(), Messages.aP());
            ProfileUpdater.Register(app.ActiveAddInId);
            RailingUpdater.Register(app);
            AddButton(panel, Messages.eU(), Messages.eu(), typeof(WallsCommand), Messages.eV());
            AddButton(panel, Messages.ev(), Messages.eW(), typeof(TerrainWallCommand), Messages.ew());
            AddButton(panel, Messages.eX(), Messages.ex(), typeof(GroundCommand), Messages.eY());
            AddButton(panel, Messages.ey(), Messages.eZ(), typeof(RailingsCommand), Messages.ez());
            AddButton(panel, Messages.FA(), Messages.Fa(), typeof(KerbsCommand), Messages.FB());
            AddButton(panel, Messages.Cc(), Messages.Fb(), typeof(CappingCommand), Messages.FC());
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            TaskDialog.Show(Messages.aP(), ex.Message);
            return Result.Failed;
        }
    }

    private static ImageSource GetIcon(string name, int size)
    {
        // The capping key loads the walls icon, so those two buttons share one image.
        return WpfControls.LoadIcon(name == Messages.Cc() ? Messages.eU() : name, size);
    }

    public Result OnShutdown(UIControlledApplication app)
    {
        KerbCommands.Glow?.Dispose();
        ProfileUpdater.Unregister();
        RailingUpdater.Unregister(app);
        return Result.Succeeded;
    }

    internal static Result ExecuteCommand(ExternalCommandData commandData, string command)
    {
        // The licence is checked on every command run, not only at startup, and a failure cancels
        // the command.
        if (!LicenceGuard.CheckLicence(true, out string message))
        {
            TaskDialog.Show(Messages.FD(), message + Messages.Fd());
            return Result.Cancelled;
        }
        if (command == Messages.ev())
            return KerbCommands.RunSculptCommand(commandData, Messages.BU());
        if (command == Messages.Cc())
            return KerbCommands.RunSculptCommand(commandData, Messages.ba());
        // Each of these three keys selects its own mode; for example, the key used by
        // RailingsCommand gives Messages.by(). Any key not matched above or here falls through to
        // Messages.BQ().
        if (command == Messages.ey() || command == Messages.FA() || command == Messages.eX())
            return KerbCommands.RunSculptCommand(commandData, command == Messages.ey() ? Messages.by() : command == Messages.FA() ? Messages.By() : Messages.Bp());
        return KerbCommands.RunSculptCommand(commandData, Messages.BQ());
    }
}
