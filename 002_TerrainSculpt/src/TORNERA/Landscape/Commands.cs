/*
 * Declares one Revit external command for each ribbon button. Each Execute only forwards to
 * App.ExecuteCommand with its own key, so licence checking and mode selection stay in one place.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Messages = Localization.Messages;

namespace TORNERA.Landscape;

/// <summary>
/// Manual transaction mode means Revit opens no transaction for the command, so any code it reaches
/// that changes the model must start and commit its own.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class WallsCommand : IExternalCommand
{
    /// <summary>
    /// Passes the same key that App.OnStartup uses for this command's button, which ExecuteCommand
    /// compares to choose the sculpt mode.
    /// </summary>
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return App.ExecuteCommand(commandData, Messages.eU());
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class TerrainWallCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // ExecuteCommand maps this key to mode Messages.BU().
        return App.ExecuteCommand(commandData, Messages.ev());
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class GroundCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return App.ExecuteCommand(commandData, Messages.eX());
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class RailingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return App.ExecuteCommand(commandData, Messages.ey());
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class CappingCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // ExecuteCommand maps the capping key to mode Messages.ba().
        return App.ExecuteCommand(commandData, Messages.Cc());
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class KerbsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        return App.ExecuteCommand(commandData, Messages.FA());
    }
}
