/*
 * The wall designer that the shell window and the wall mapping form open, which the first commit
 * calls but does not hold: a name for a new wall design, its preview, and a button that builds
 * the wall type through WallTypeBuilder.CreateWallType and closes with SelectedTypeId set. The
 * owner handle keeps it above the window that opened it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.DB;
using Velrivia.WallsExchange;

namespace App.Revit;

internal sealed class WallDesignerWindow : Window
{
    internal ElementId SelectedTypeId { get; private set; } = ElementId.InvalidElementId;

    /// <param name="modal">Whether the owner is a WPF window (true) or a Windows Forms one; the handle serves both.</param>
    internal WallDesignerWindow(Document document, IntPtr owner, bool modal)
    {
        new WindowInteropHelper(this).Owner = owner;
        Title = global::Resources.Messages.hg();
        Width = 720;
        Height = 560;
        var design = new WallDesign();
        var name = new TextBox { Text = design.Name, Margin = new Thickness(8) };
        var preview = new WallPreview { Design = design };
        var create = new Button { Content = global::Resources.Messages.hg(), Margin = new Thickness(8), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right };
        create.Click += (_, _) =>
        {
            design.Name = name.Text;
            SelectedTypeId = WallTypeBuilder.CreateWallType(document, design).Id;
            DialogResult = true;
        };
        var root = new DockPanel();
        DockPanel.SetDock(name, Dock.Top);
        DockPanel.SetDock(create, Dock.Bottom);
        root.Children.Add(name);
        root.Children.Add(create);
        root.Children.Add(preview);
        Content = root;
    }
}
