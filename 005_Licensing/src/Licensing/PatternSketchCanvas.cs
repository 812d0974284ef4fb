/*
 * A drawing surface where the user sketches edges between snapped integer points on a grid of
 * Divisions steps per side, fitted to TileAspect. Mouse down, move and up drive a drag held in
 * start and hover; on release the current Tool string picks one of four shapes: a single edge,
 * four edges around a box, a simplified freehand path, or a polyline segment chained from
 * polyStart. Every committed shape goes through AddStroke, which pushes a copy of Strokes onto the
 * undo stack, clears redo and raises Changed. Undo, Redo and ClearStrokes swap whole copies
 * through Restore.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Licensing;

internal sealed class PatternSketchCanvas : FrameworkElement
{
    /// <summary>
    /// start is the grid point where the current drag began and is null when no drag is active;
    /// hover is the latest snapped pointer position; polyStart is the vertex the next polyline
    /// click extends from.
    /// </summary>
    private Velrivia.WallsExchange.SketchPoint? start, hover, polyStart;
    internal event Action? Changed;
    /// <summary>
    /// Grid coordinates run from 0 to Divisions on both axes, with Y counted upward from the bottom
    /// of Area.
    /// </summary>
    internal int Divisions = 20;
    internal string Tool = global::Resources.Messages.ID();
    internal readonly List<List<Velrivia.WallsExchange.SketchEdge>> Strokes = new();
    /// <summary>
    /// Each entry is a full copy of Strokes, not a difference.
    /// </summary>
    private readonly Stack<List<List<Velrivia.WallsExchange.SketchEdge>>> undo = new(), redo = new();
    internal double TileAspect = 1;
    /// <summary>
    /// Grid points visited during a freehand drag, without consecutive repeats and capped at 4000.
    /// </summary>
    private readonly List<Velrivia.WallsExchange.SketchPoint> trace = new();

    internal PatternSketchCanvas()
    {
        MinWidth = 240;
        MinHeight = 240;
        Focusable = true;
        ClipToBounds = true;
    }

    private Rect Area
    {
        get
        {
            // Keeps an 18-pixel margin on every side, then shrinks one side to fit TileAspect. For
            // example, a 400 by 300 control with aspect 2 gives 364 by 264, then width 364 and
            // height 182, placed at x 18 and y 18.
            double width = Math.Max(1, ActualWidth - 36), height = Math.Max(1, ActualHeight - 36);
            width = Math.Min(width, height * TileAspect);
            height = width / TileAspect;
            return new Rect((ActualWidth - width) / 2, 18, width, height);
        }
    }

    private Velrivia.WallsExchange.SketchPoint ToGrid(Point point)
    {
        Rect area = Area;
        // Normalises to 0..1 within Area, clamps, scales by Divisions and rounds, flipping Y. With
        // Area at x 18, width 364 and Divisions 20, pointer X 109 gives 91/364 = 0.25, which
        // becomes grid X 5.
        return new Velrivia.WallsExchange.SketchPoint((int)Math.Round(Math.Clamp((point.X - area.X) / area.Width, 0, 1) * Divisions), (int)Math.Round(Math.Clamp(1 - (point.Y - area.Y) / area.Height, 0, 1) * Divisions));
    }

    private Point ToScreen(Velrivia.WallsExchange.SketchPoint point)
    {
        Rect area = Area;
        // The inverse of ToGrid, with no clamping.
        return new Point(area.Left + point.X * area.Width / Divisions, area.Bottom - point.Y * area.Height / Divisions);
    }

    /// <summary>
    /// Each inner list is copied, so later edits to Strokes do not change a saved state.
    /// </summary>
    private List<List<Velrivia.WallsExchange.SketchEdge>> Snapshot() => Strokes.Select(stroke => stroke.ToList()).ToList();

    private void Restore(List<List<Velrivia.WallsExchange.SketchEdge>> strokes)
    {
        Strokes.Clear();
        Strokes.AddRange(strokes);
        // The polyline anchor is dropped so the next click does not chain from a vertex that may
        // no longer be drawn.
        polyStart = null;
        Changed?.Invoke();
        InvalidateVisual();
    }

    internal void Undo()
    {
        if (undo.Count > 0)
        {
            // The present state goes to redo first so Redo can bring it back.
            redo.Push(Snapshot());
            Restore(undo.Pop());
        }
    }
    internal void Redo()
    {
        if (redo.Count > 0)
        {
            undo.Push(Snapshot());
            Restore(redo.Pop());
        }
    }
    internal void ClearStrokes()
    {
        if (Strokes.Count > 0)
        {
            // Clearing can be undone, and like any new edit it empties redo.
            undo.Push(Snapshot());
            redo.Clear();
            Restore(new());
        }
    }
    internal void CancelPending()
    {
        polyStart = null;
        start = null;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
        Rect area = Area;
        Pen grid = new(Brushes.Gainsboro, .6);
        // Divisions + 1 lines each way, so the outer ones fall on the border of Area.
        for (int i = 0; i <= Divisions; i++)
        {
            double x = area.Left + area.Width * i / Divisions, y = area.Top + area.Height * i / Divisions;
            dc.DrawLine(grid, new Point(x, area.Top), new Point(x, area.Bottom));
            dc.DrawLine(grid, new Point(area.Left, y), new Point(area.Right, y));
        }
        dc.DrawRectangle(null, new Pen(Brushes.SteelBlue, 1.4), area);
        Pen pen = new(Brushes.DarkSlateGray, 2);
        foreach (Velrivia.WallsExchange.SketchEdge edge in Strokes.SelectMany(stroke => stroke))
            dc.DrawLine(pen, ToScreen(edge.Start), ToScreen(edge.End));
        if (start.HasValue && hover.HasValue)
        {
            Pen preview = new(Brushes.DodgerBlue, 1.5);
            // Preview of the four-edge tool: a box from start to hover, matching the edges built
            // on release.
            if (Tool == global::Resources.Messages.Jp())
            {
                Point corner = ToScreen(start.Value), opposite = ToScreen(hover.Value);
                dc.DrawRectangle(null, preview, new Rect(corner, opposite));
            }
            else if (Tool == global::Resources.Messages.JQ())
            {
                // The freehand preview shows the raw trace, not the simplified path that is
                // stored.
                for (int i = 1; i < trace.Count; i++)
                    dc.DrawLine(preview, ToScreen(trace[i - 1]), ToScreen(trace[i]));
            }
            else
                dc.DrawLine(preview, ToScreen(start.Value), ToScreen(hover.Value));
        }
        if (polyStart.HasValue)
            dc.DrawEllipse(Brushes.DodgerBlue, null, ToScreen(polyStart.Value), 4, 4);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        Focus();
        if (!Area.Contains(e.GetPosition(this))) return;
        Velrivia.WallsExchange.SketchPoint p = ToGrid(e.GetPosition(this));
        // With an anchor set, the tool that sets polyStart adds a segment on each click and moves
        // the anchor without starting a drag; the first click still falls through to a normal
        // drag.
        if (Tool == global::Resources.Messages.Jq() && polyStart.HasValue)
        {
            AddStroke(new() { new(polyStart.Value, p) });
            polyStart = p;
            InvalidateVisual();
            return;
        }
        start = hover = p;
        trace.Clear();
        trace.Add(p);
        // Capture lets move and release events arrive even if the pointer leaves the element.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!start.HasValue) return;
        hover = ToGrid(e.GetPosition(this));
        // trace[^1] always exists because mouse down added the first point.
        if (Tool == global::Resources.Messages.JQ() && trace[^1] != hover && trace.Count < 4000)
            trace.Add(hover.Value);
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (!start.HasValue) return;
        Velrivia.WallsExchange.SketchPoint from = start.Value, to = ToGrid(e.GetPosition(this));
        List<Velrivia.WallsExchange.SketchEdge> edges = new();
        if (Tool == global::Resources.Messages.Jp())
        {
            // c and d are the other two corners, and the edges run from, c, to, d, back to from.
            // From (2,3) to (6,8) gives c (6,3) and d (2,8).
            Velrivia.WallsExchange.SketchPoint c = new(to.X, from.Y), d = new(from.X, to.Y);
            edges.AddRange(new Velrivia.WallsExchange.SketchEdge[] { new(from, c), new(c, to), new(to, d), new(d, from) });
        }
        else if (Tool == global::Resources.Messages.JQ())
        {
            List<Velrivia.WallsExchange.SketchPoint> points = Velrivia.WallsExchange.PatSketch.Simplify(trace, .7);
            for (int i = 1; i < points.Count; i++)
                edges.Add(new(points[i - 1], points[i]));
        }
        else
            edges.Add(new(from, to));
        // The first drag of the polyline tool leaves its end as the anchor for later clicks.
        if (Tool == global::Resources.Messages.Jq())
            polyStart = to;
        start = hover = null;
        ReleaseMouseCapture();
        AddStroke(edges);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape)
        {
            start = null;
            polyStart = null;
            // Escape drops both the pending drag and the polyline anchor but leaves Strokes and
            // history alone.
            ReleaseMouseCapture();
            InvalidateVisual();
        }
        // Modifiers must equal Control alone, so Ctrl+Shift+Z does nothing.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z) Undo();
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y) Redo();
    }

    private void AddStroke(List<Velrivia.WallsExchange.SketchEdge> edges)
    {
        // Zero-length edges are removed. A click with no movement adds nothing, and a box whose
        // corners share an X keeps only two overlapping edges.
        edges = edges.Where(edge => edge.Start != edge.End).ToList();
        if (edges.Count == 0) return;
        // At most 256 edges across all strokes; a stroke that would pass this limit is rejected
        // whole, with a message and no undo entry.
        if (Strokes.Sum(stroke => stroke.Count) + edges.Count > 256)
        {
            System.Windows.MessageBox.Show(global::Resources.Messages.JR(), global::Resources.Messages.Jr());
            return;
        }
        // The state is saved before the stroke is added, so Undo removes just this stroke.
        undo.Push(Snapshot());
        Strokes.Add(edges);
        redo.Clear();
        Changed?.Invoke();
        InvalidateVisual();
    }
}
