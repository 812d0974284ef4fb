/*
 * The grid heights window that the terrain grid's BF action opens: one row per control-grid node
 * of the terrain, with its height in metres measured from the grid's elevation reference. Closing
 * it with changed heights writes them to the terrain as pending heights through
 * BrushHelpers.CommitBrushEdits, in one transaction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Railings;

namespace TerrainSculpt;

internal sealed class K : Window
{
    internal K(Document doc, Element terrain, string reference, UIDocument uiDocument)
    {
        Title = Localization.Messages.dQ();
        Width = 420;
        Height = 600;
        WpfControls.MergeStyles(this);
        var rows = new StackPanel { Margin = new Thickness(12) };
        var boxes = new List<(GridNode Node, TextBox Box, string Shown)>();
        foreach (var node in SlabPlanner.LoadPlan(terrain).Nodes)
        {
            var shown = ElevationGrid.FormatLength(ElevationReference.ToReference(doc, node.Point, reference).Z * 0.3048);
            var box = new TextBox { Text = shown, Width = 120 };
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = node.Row + Localization.Messages.at() + node.Col, Width = 120 });
            row.Children.Add(box);
            rows.Children.Add(row);
            boxes.Add((node, box, shown));
        }
        var close = new Button { Content = Localization.Messages.CloseButton(), Padding = new Thickness(12), HorizontalAlignment = HorizontalAlignment.Right };
        close.Click += (_, _) =>
        {
            var settings = new SurfaceToolSettings();
            foreach (var (node, box, shown) in boxes.Where(b => b.Box.Text != b.Shown))
            {
                // The typed height is in metres above the reference; the terrain takes feet above the internal origin.
                var referenceZ = node.Point.Z - ElevationReference.ToReference(doc, node.Point, reference).Z;
                settings.Pending.Set(node.Point.X, node.Point.Y, ElevationGrid.ParseLength(box.Text) / 0.3048 + referenceZ);
            }
            if (settings.Pending.Count > 0) BrushHelpers.CommitBrushEdits(doc, terrain, null, null, settings);
            uiDocument.RefreshActiveView();
            Close();
        };
        var root = new DockPanel();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = rows });
        Content = root;
    }
}
