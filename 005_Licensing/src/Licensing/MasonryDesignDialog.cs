/*
 * The masonry design dialog that MasonryCommand opens, which the first commit calls but does not
 * hold: the design's name and mode, the 3D preview of its layout, and where the masonry goes (on
 * the selected wall, along a picked wall, or along a new line). OK keeps the design in Result.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Velrivia.WallsExchange;

namespace Licensing;

internal sealed class MasonryDesignDialog : Window
{
    internal MasonryDesign? Result { get; private set; }
    internal bool PickWallSource { get; private set; }
    internal bool UseSelectedHost { get; private set; }

    internal MasonryDesignDialog(Document document, Window? owner, Wall? selectedWall, MasonryDesign design, bool readOnly)
    {
        Owner = owner;
        Title = global::Resources.Messages.p();
        Width = 900;
        Height = 640;
        var name = new TextBox { Text = design.Name, Margin = new Thickness(8), IsReadOnly = readOnly };
        var mode = new ComboBox { ItemsSource = new[] { Modes.ExternalBrickwork, Modes.FacingPlusBacking, Modes.CladdingPanel, Modes.DrylinerStud, Modes.Rainscreen, Modes.Snapshot }, SelectedItem = design.Mode, Margin = new Thickness(8) };
        var host = new ComboBox { ItemsSource = new[] { global::Resources.Messages.cL(), global::Resources.Messages.cM(), global::Resources.Messages.cN() }, SelectedIndex = selectedWall != null ? 0 : 2, Margin = new Thickness(8) };
        var view = new MasonryView3D { Design = design };
        view.RebuildModel();
        mode.SelectionChanged += (_, _) => { design.Mode = (string)mode.SelectedItem; view.RebuildModel(); };
        var ok = new Button { Content = global::Resources.Messages.co(), Margin = new Thickness(8), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right, IsEnabled = !readOnly };
        ok.Click += (_, _) =>
        {
            design.Name = name.Text;
            design.Mode = (string)mode.SelectedItem;
            UseSelectedHost = host.SelectedIndex == 0;
            PickWallSource = host.SelectedIndex == 1;
            Result = design;
            DialogResult = true;
        };
        var top = new StackPanel();
        foreach (var control in new Control[] { name, mode, host }) top.Children.Add(control);
        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(ok, Dock.Bottom);
        root.Children.Add(top);
        root.Children.Add(ok);
        root.Children.Add(view);
        Content = root;
    }
}
