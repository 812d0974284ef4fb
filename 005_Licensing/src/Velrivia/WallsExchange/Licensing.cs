/*
 * The walls exchange add-in's licence gate, which the commands, updaters, the connector bridge and
 * the activation command call and the first commit does not hold. It reads the suite licence and
 * the online product licence that the shared TORNERA sources keep for the "walls" add-in; Require
 * reports a refusal to the user, AutomaticAllowed stays silent for the updaters.
 */
using Autodesk.Revit.UI;
using TORNERA.Shared;

namespace Velrivia.WallsExchange;

internal static class Licensing
{
    internal const string Product = "walls";

    /// <summary>The folder that holds the suite licence file, where an imported licence is copied.</summary>
    internal static string Folder => Path.GetDirectoryName(SuiteLicence.FilePath)!;

    internal static string MachineId() => SuiteLicence.DeviceId();

    internal static bool Check(out string message) =>
        SuiteLicence.Check(Product, out message) || OnlineProductLicence.CheckExisting(Product, out message);

    /// <summary>Whether the file holds a licence for this add-in that is signed, for this device and not expired.</summary>
    internal static bool Validate(string path, out string message) =>
        SuiteLicence.Validate(File.ReadAllText(path), Product, out _, out message);

    internal static bool Require()
    {
        if (Check(out var message)) return true;
        TaskDialog.Show(global::Resources.Messages.p(), message);
        return false;
    }

    internal static bool AutomaticAllowed() => Check(out _);
}
