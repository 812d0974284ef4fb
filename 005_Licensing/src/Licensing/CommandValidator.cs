/*
 * Checks, before a command runs, that it has a project document it may change, and keeps the
 * report of the last exchange run so that a failed journal can mark it as not committed. The
 * first commit calls it but does not hold it.
 */
using Autodesk.Revit.UI;

namespace Licensing;

internal static class CommandValidator
{
    internal static Report? Last;

    /// <summary>True when the active document is an editable project; otherwise the reason is shown and false returned.</summary>
    internal static bool Run(ExternalCommandData data)
    {
        var document = data.Application.ActiveUIDocument?.Document;
        var reason = document == null ? Resources.Messages.OZ() : document.IsFamilyDocument || document.IsReadOnly ? Resources.Messages.Oz() : null;
        if (reason == null) return true;
        TaskDialog.Show(Resources.Messages.p(), reason);
        return false;
    }
}
