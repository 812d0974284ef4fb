/*
 * The ribbon part of the Landscape App: one push button per command, named by its key, running the
 * command class from this assembly, with the command's icon at both ribbon sizes.
 */
using Autodesk.Revit.UI;

namespace TORNERA.Landscape;

public sealed partial class App
{
    private static void AddButton(RibbonPanel panel, string name, string text, Type command, string toolTip)
    {
        var button = (PushButton)panel.AddItem(new PushButtonData(name, text, typeof(App).Assembly.Location, command.FullName) { ToolTip = toolTip });
        button.Image = GetIcon(name, 16);
        button.LargeImage = GetIcon(name, 32);
    }
}
