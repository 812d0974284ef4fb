/*
 * A WPF control for choosing a minimum and maximum slope in percent. Each bound can be typed in a
 * percent box or a degrees box, or dragged on a canvas track with two markers. Typed edits stay
 * pending until Enter, loss of focus or CommitEdits parses them. Drags change the values directly.
 * Write pushes the values into all four boxes and redraws the track, and Changed fires after a
 * successful commit or at the end of a drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TerrainSculpt;
using Messages = Localization.Messages;

namespace App.Railings;

internal sealed class RangeSlider : StackPanel
{
    private readonly TextBox minPercent = new();
    private readonly TextBox maxPercent = new();
    private readonly TextBox minDegrees = new();
    private readonly TextBox maxDegrees = new();
    /// <summary>
    /// A transparent rather than null background makes the empty canvas receive mouse clicks.
    /// </summary>
    private readonly Canvas range = new() { Height = 32, Background = Brushes.Transparent };
    private double minimum;
    private double maximum;
    /// <summary>
    /// Half the span of the track: it shows values from -extent to +extent.
    /// </summary>
    private double extent = 100;
    /// <summary>
    /// Set while Write fills the boxes, so these programmatic changes are not recorded as user
    /// edits.
    /// </summary>
    private bool writing;
    private bool dragging;
    /// <summary>
    /// True when the current drag moves the minimum marker.
    /// </summary>
    private bool first;
    /// <summary>
    /// The box most recently typed into for each bound, or null when there is no pending edit.
    /// Typing in percent and then in degrees leaves only degrees pending.
    /// </summary>
    private TextBox? editedMin;
    private TextBox? editedMax;
    internal event Action? Changed;

    internal RangeSlider(string title, double minimum, double maximum) {
        this.minimum = minimum;
        this.maximum = maximum;
        Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 5) });
        Children.Add(range);
        Line(Messages.MinSlope(), minPercent, minDegrees);
        Line(Messages.MaxSlope(), maxPercent, maxDegrees);
        foreach (var box in new[] { minPercent, maxPercent, minDegrees, maxDegrees }) {
            box.TextChanged += (_, _) => { if (!writing) { if (box == minPercent || box == minDegrees) editedMin = box; else editedMax = box; } };
            // Losing focus commits only when this box holds a pending edit.
            box.LostKeyboardFocus += (_, _) => { if (editedMin == box || editedMax == box) Apply(); };
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Apply(); e.Handled = true; } };
        }
        range.SizeChanged += (_, _) => Draw();
        // The nearer marker is picked, and a tie goes to the minimum. Capturing the mouse keeps
        // moves arriving after the pointer leaves the canvas.
        range.MouseLeftButtonDown += (_, e) => { dragging = true; var x = e.GetPosition(range).X; first = Math.Abs(x - X(this.minimum)) <= Math.Abs(x - X(this.maximum)); range.CaptureMouse(); Drag(x); e.Handled = true; };
        range.MouseMove += (_, e) => { if (dragging) Drag(e.GetPosition(range).X); };
        // Changed is raised once, on release, rather than on every move.
        range.MouseLeftButtonUp += (_, _) => { if (dragging) { dragging = false; range.ReleaseMouseCapture(); Changed?.Invoke(); } };
        // If capture is lost elsewhere, dragging stops without raising Changed.
        range.LostMouseCapture += (_, _) => dragging = false;
        Write();
    }

    private void Line(string title, TextBox percent, TextBox degrees) {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        foreach (var (item, column) in new (UIElement Item, int Column)[] { (percent, 1), (new TextBlock { Text = Messages.AndDash(), VerticalAlignment = VerticalAlignment.Center }, 2), (degrees, 3), (new TextBlock { Text = Messages.Degrees(), VerticalAlignment = VerticalAlignment.Center }, 4) }) {
            Grid.SetColumn(item, column);
            grid.Children.Add(item);
        }
        Children.Add(grid);
    }

    /// <summary>
    /// When the minimum exceeds the maximum this throws before any assignment, so the values and
    /// pending edits stay as they were.
    /// </summary>
    internal (double Minimum, double Maximum) CommitEdits() {
        var low = Percent(editedMin, minimum);
        var high = Percent(editedMax, maximum);
        if (low > high) throw new ArgumentException(Messages.MinMax());
        minimum = low; maximum = high; editedMin = editedMax = null; Write();
        return (minimum, maximum);
    }
    /// <summary>
    /// Errors are shown as a tooltip instead of escaping the event handler. A successful commit
    /// clears the tooltip.
    /// </summary>
    private void Apply() { try { CommitEdits(); ToolTip = null; Changed?.Invoke(); } catch (Exception error) { ToolTip = error.Message; } }
    private void Write() {
        writing = true;
        minPercent.Text = minimum.ToString(Messages.SlopeFormat(), System.Globalization.CultureInfo.InvariantCulture);
        maxPercent.Text = maximum.ToString(Messages.SlopeFormat(), System.Globalization.CultureInfo.InvariantCulture);
        minDegrees.Text = SlopeMath.SlopeToDegrees(minimum).ToString(Messages.SlopeFormat(), System.Globalization.CultureInfo.InvariantCulture);
        maxDegrees.Text = SlopeMath.SlopeToDegrees(maximum).ToString(Messages.SlopeFormat(), System.Globalization.CultureInfo.InvariantCulture);
        writing = false;
        // Extent is at least 100 and otherwise 110% of the larger magnitude: a maximum of 250
        // gives 275.
        if (!dragging) extent = Math.Max(100, Math.Max(Math.Abs(minimum), Math.Abs(maximum)) * 1.1);
        Draw();
    }
    /// <summary>
    /// Maps a value to x with 8 px padding on each side. With a width of 216 and an extent of 100,
    /// value 0 maps to 8 + 0.5 × 200 = 108.
    /// </summary>
    private double X(double value) => 8 + (value + extent) / (2 * extent) * Math.Max(1, range.ActualWidth - 16);
    private void Drag(double x) {
        // Inverse of X, rounded to 0.1. With a width of 216 and an extent of 100, x = 158 gives
        // (150/200) × 2 − 1 = 0.5, which is 50.
        var value = Math.Round((((x - 8) / Math.Max(1, range.ActualWidth - 16)) * 2 - 1) * extent, 1);
        value = Math.Clamp(value, -Math.Min(extent, 10000), Math.Min(extent, 10000));
        // Each marker stops at the other one, so the minimum never exceeds the maximum.
        if (first) minimum = Math.Min(value, maximum);
        else maximum = Math.Max(value, minimum);
        // Dragging discards pending typed edits, so a later commit cannot overwrite the dragged
        // values.
        editedMin = editedMax = null;
        Write();
    }
    private void Draw() {
        range.Children.Clear();
        var width = Math.Max(1, range.ActualWidth);
        // Gray full track, with a blue segment between the two markers.
        range.Children.Add(new Line { X1 = 8, Y1 = 16, X2 = width - 8, Y2 = 16, Stroke = Brushes.LightGray, StrokeThickness = 4 });
        range.Children.Add(new Line { X1 = X(minimum), Y1 = 16, X2 = X(maximum), Y2 = 16, Stroke = WpfControls.Blue, StrokeThickness = 5 });
        foreach (var value in new[] { minimum, maximum }) {
            // Markers ignore hits so clicks reach the canvas handlers.
            var marker = new Ellipse { Width = 14, Height = 14, Fill = Brushes.White, Stroke = WpfControls.Blue, StrokeThickness = 2, IsHitTestVisible = false };
            // Offsets of 7 and 9 center the 14 px marker on the track line at y = 16.
            Canvas.SetLeft(marker, X(value) - 7);
            Canvas.SetTop(marker, 9);
            range.Children.Add(marker);
        }
    }
    private double Percent(TextBox? box, double fallback) {
        if (box is null) return fallback;
        // A comma is accepted as the decimal separator. Unparsable, NaN or infinite input is
        // rejected.
        if (!double.TryParse(box.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value)) throw new ArgumentException(Messages.StandardOut());
        if (box == minDegrees || box == maxDegrees) value = SlopeMath.DegreesToSlope(value);
        // The limit applies after conversion, so degree input is checked in percent.
        if (Math.Abs(value) > 10000) throw new ArgumentException(Messages.ValueOutOfRange());
        return value;
    }
}
