/*
 * Builds a WPF dialog where the user sketches a pattern tile on a canvas, sets its name, target,
 * tile size and joint widths, and sees a hatch preview. Each edit to a text box, the target or the
 * tool refreshes the pattern through Generate, which builds it with PatSketch, paints the preview
 * and enables accept only on success. Result holds the pattern from the last successful run and is
 * null otherwise. The accept button reruns Generate and closes the dialog only when Result is set.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Velrivia.WallsExchange;
using Messages = Resources.Messages;

namespace Licensing;

internal sealed class PatternDialog : Window
{
    readonly PatternSketchCanvas canvas = new(); readonly TextBox name = new() { Text = Messages.JS() }, width = new() { Text = Messages.Js() }, height = new() { Text = Messages.Js() };
    readonly TextBox jointH = new() { Text = Messages.it() }, jointV = new() { Text = Messages.it() }, jointOther = new() { Text = Messages.it() };
    readonly ComboBox target = new(), tool = new(); readonly Border sample = new()
    {
        Background = Brushes.White, Margin = new(6), MinHeight = 280
    }; readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap }; readonly Button accept = new() { Content = Messages.JT(), Padding = new(16, 9, 16, 9) };
    /// <summary>
    /// Reset to null at the start of every Generate run, so after the dialog closes it holds only a
    /// pattern built from the final inputs.
    /// </summary>
    internal PatDefinition? Result;
    internal PatternDialog(Window owner)
    {
        Owner = owner; Title = Messages.Jt(); Width = 1000; Height = 760; MinWidth = 760; MinHeight = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; FontFamily = new FontFamily(Messages.av()); FontSize = 13; Background = Brushes.White;
        DockPanel root = new() { Margin = new(18) }; Content = root;
        StackPanel top = new(); DockPanel.SetDock(top, Dock.Top); root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = Messages.JU(), FontSize = 23, FontWeight = FontWeights.SemiBold });
        top.Children.Add(new TextBlock { Text = Messages.Ju(), TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 12) });
        WrapPanel settings = new(); top.Children.Add(settings);
        Field(Messages.JV(), name, 200, settings);
        target.ItemsSource = new[] { Messages.Iw(), Messages.IX() }; target.SelectedIndex = 0; Field(Messages.Jv(), target, 110, settings);
        Field(Messages.JW(), width, 110, settings); Field(Messages.Jw(), height, 110, settings);
        tool.ItemsSource = new[] { Messages.ID(), Messages.Jq(), Messages.Jp(), Messages.JQ() }; tool.SelectedIndex = 0; Field(Messages.JX(), tool, 130, settings);
        Field(Messages.Jx(), jointH, 145, settings); Field(Messages.JY(), jointV, 145, settings); Field(Messages.Jy(), jointOther, 145, settings);
        top.Children.Add(new TextBlock { Text = Messages.JZ(), TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 8) });
        WrapPanel actions = new(); top.Children.Add(actions);
        // The last button passes the parameterless Generate, so it refreshes the preview without
        // closing the dialog.
        Action(Messages.Jz(), canvas.Undo, actions); Action(Messages.jA(), canvas.Redo, actions); Action(Messages.ja(), canvas.ClearStrokes, actions); Action(Messages.jB(), canvas.CancelPending, actions); Action(Messages.jb(), Generate, actions);
        DockPanel bottom = new() { Margin = new(0, 12, 0, 0) }; DockPanel.SetDock(bottom, Dock.Bottom); root.Children.Add(bottom);
        DockPanel.SetDock(accept, Dock.Right); bottom.Children.Add(accept); bottom.Children.Add(status); accept.Click += Generate;
        // The root DockPanel fills its last child, so top and bottom are docked first and this
        // two-column grid takes the remaining space.
        Grid middle = new(); middle.ColumnDefinitions.Add(new()); middle.ColumnDefinitions.Add(new()); root.Children.Add(middle);
        DockPanel left = new(); left.Children.Add(new TextBlock { Text = Messages.jC(), Margin = new(8) }); DockPanel.SetDock(left.Children[0], Dock.Top); left.Children.Add(canvas); middle.Children.Add(left);
        DockPanel right = new(); Grid.SetColumn(right, 1); middle.Children.Add(right);
        TextBlock rightTitle = new() { Text = Messages.jc(), Margin = new(8) }; DockPanel.SetDock(rightTitle, Dock.Top); right.Children.Add(rightTitle); right.Children.Add(sample);
        // Changing tool also cancels pending canvas input, so a half-drawn stroke is not carried
        // over to the new tool.
        canvas.Changed += Generate; tool.SelectionChanged += (_, _) => { canvas.Tool = tool.SelectedItem as string ?? Messages.ID(); canvas.CancelPending(); };
        foreach (TextBox box in new[] { name, width, height, jointH, jointV, jointOther }) box.TextChanged += Generate;
        target.SelectionChanged += (_, _) => Generate();
        Generate();
    }
    void Generate()
    {
        // Any exception from parsing or pattern building lands in the catch, which disables
        // accept, blanks the preview and shows the message in the status line.
        Result = null; try
        {
            // The current culture is used, so a decimal comma is expected where the locale uses
            // one.
            if (!double.TryParse(width.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double wp) ||
                !double.TryParse(height.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double hp)) throw new InvalidOperationException(Messages.jD());
            // The canvas aspect follows the typed size, e.g. 400 by 200 gives TileAspect 2.
            // Strokes from all groups are flattened into one edge sequence.
            canvas.TileAspect = wp / hp; canvas.InvalidateVisual(); Result = PatSketch.Generate(name.Text, target.SelectedItem as string ?? Messages.Iw(), wp, hp, canvas.Divisions, canvas.Strokes.SelectMany(x => x));
            // Joint widths are applied after generation. The preview brush is requested at three
            // times the tile size, e.g. 1200 by 600 for a 400 by 200 tile.
            Result = PatSketch.WithJoints(Result, Field(jointH), Field(jointV), Field(jointOther)); sample.Background = HatchGeometry.CreateHatchBrush(Result, wp * 3, hp * 3, Brushes.White, null);
            status.Text = Result.Grids.Count + Messages.jd() + wp.ToString(Messages.EW()) + Messages.jE() + hp.ToString(Messages.EW()) + Messages.je(); accept.IsEnabled = true;
        }
        catch (Exception exception) { Result = null; accept.IsEnabled = false; sample.Background = Brushes.White; status.Text = exception.Message; }
    }
    static void Field(string label, Control input, double width, WrapPanel panel)
    {
        StackPanel child = new() { Width = width, Margin = new(0, 0, 10, 8) };
        child.Children.Add(new TextBlock { Text = label });
        input.Margin = new(0, 5, 0, 0); input.Padding = new(5); child.Children.Add(input); panel.Children.Add(child);
    }
    static Button Action(string label, Action run, WrapPanel panel)
    {
        Button button = new() { Content = label, Padding = new(10, 6, 10, 6), Margin = new(0, 0, 8, 8) };
        button.Click += (_, _) => run(); panel.Children.Add(button); return button;
    }
    /// <summary>
    /// Setting DialogResult reports acceptance to the caller. When the inputs fail to build, the
    /// dialog stays open.
    /// </summary>
    void Generate(object? sender, RoutedEventArgs e) { Generate(); if (Result != null) { DialogResult = true; Close(); } }
    void Generate(object? sender, TextChangedEventArgs e) { Generate(); }
    /// <summary>
    /// Parses one joint width in the current culture. Its exception is caught by Generate.
    /// </summary>
    internal static double Field(TextBox input)
    {
        if (!double.TryParse(input.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double value))
            throw new InvalidOperationException(Messages.jF());
        return value;
    }
}
