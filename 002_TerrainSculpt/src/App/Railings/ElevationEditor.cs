/*
 * Draws a transparent WPF window over Revit's main window that lines up with the active
 * orthographic 3D view, showing grips and height arrows for terrain grid nodes or for the two ends
 * of a sculpted wall path. Typed or dragged heights go into the shared SculptState straight away,
 * and the overlay is redrawn from that state as a live preview. Revit's Idling event keeps the
 * overlay aligned with the view and closes it when the view or document changes. Applying raises
 * an ExternalEvent, so the model is changed inside Execute, in Revit's API context. Discarding, or
 * any failure while idling, calls Abort and then Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using TerrainSculpt;

namespace App.Railings
{
    internal sealed class ElevationEditor : IExternalEventHandler, IDisposable
    {
        /// <summary>
        /// The one open editor; Open tears down any previous instance before replacing it, so at
        /// most one overlay exists at a time.
        /// </summary>
        static ElevationEditor current;
        readonly UIApplication app;
        readonly Document document;
        readonly SculptState state;
        readonly string mode;
        readonly Window window;
        readonly Canvas canvas = new Canvas { Background = null };
        readonly System.Windows.Controls.TextBox elevation = new System.Windows.Controls.TextBox { Width = 120, FontSize = 15, Margin = new Thickness(8), ToolTip = Localization.Messages.Jt() };
        readonly TextBlock status = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
        readonly ControlGrid cachedGrid;
        readonly List<XYZ> anchors = new List<XYZ>();
        /// <summary>
        /// Per-anchor ground offset in metres, added to the stored millimetre height for display
        /// and subtracted again when parsing typed input.
        /// </summary>
        readonly List<double> offsets = new List<double>();
        /// <summary>
        /// Horizontal half-width vectors at the start and end of the sculpt path, used to draw a
        /// cross tick of the wall's width at each end.
        /// </summary>
        readonly List<XYZ> wallSides = new List<XYZ>();
        /// <summary>
        /// Tick count of the last idle redraw; zero until the first redraw, which throttles Idle to
        /// about one frame per 66 ms.
        /// </summary>
        long lastFrame;
        readonly ExternalEvent external;
        bool disposed, applying, dragging;
        int selected;
        /// <summary>
        /// draftMm is the selected anchor's height when the editor was last refreshed; dragMm is
        /// the height captured when a drag began, and each mouse move adds to it.
        /// </summary>
        double draftMm, dragMm;
        System.Windows.Point dragStart;
        /// <summary>
        /// Screen-space vector, in device-independent pixels, covered by one foot of vertical rise
        /// at the dragged anchor.
        /// </summary>
        Vector dragAxis;
        /// <summary>
        /// Position and size of the Revit view's drawing area inside the overlay, in
        /// device-independent pixels.
        /// </summary>
        double left, top, width, height;
        /// <summary>
        /// Projection basis: origin is the view's lower-left zoom corner, and right and up are the
        /// view's screen axes in model space.
        /// </summary>
        XYZ origin, right, up;
        double spanX, spanY;

        #region Commands

        /// <summary>
        /// Entry point; needs an orthographic View3D to be active, because the overlay projection
        /// is linear and cannot represent perspective.
        /// </summary>
        internal static void Open(UIApplication application, SculptState value, string tool)
        {
            if (!(application.ActiveUIDocument.ActiveView is View3D v) || v.IsPerspective) throw new ArgumentException(Localization.Messages.Js());
            if (current != null && !ReferenceEquals(current.state, value)) current.Abort();
            current?.Dispose();
            current = new ElevationEditor(application, value, tool);
            current.window.Show(); Log(Localization.Messages.JT() + tool);
        }

        /// <summary>
        /// Fills anchors, offsets and wallSides for the chosen mode, builds the panel, wires input
        /// handlers, subscribes to Idling, then aligns to the view and draws the first frame.
        /// </summary>
        ElevationEditor(UIApplication application, SculptState value, string tool)
        {
            app = application; document = app.ActiveUIDocument.Document; state = value; mode = tool;
            if (mode == Localization.Messages.BQ())
            {
                if (!state.SculptReady) throw new ArgumentException(Localization.Messages.Hh());
                anchors.AddRange(new[] { state.SculptPlan.First, state.SculptPlan.Last });
                // Each end's side vector is Z crossed with the path tangent at that end, scaled to
                // half the wall width; e.g. a tangent of (1,0,0) and a width of 0.5 ft give
                // (0,0.25,0).
                for (var i = 0; i < 2; i++) { var part = i == 0 ? state.SculptPlan.Parts[0] : state.SculptPlan.Parts[^1]; var dir = part.Path.ComputeDerivatives(i == 0 ? 0 : 1, true).BasisX; wallSides.Add(XYZ.BasisZ.CrossProduct(dir).Normalize() * part.Wall.Width / 2); }
            }
            else
            {
                if (state.TerrainElement == null) throw new ArgumentException(Localization.Messages.IW());
                // Existing pending heights are applied to the terrain first, so the grid loaded
                // next reflects them.
                if (state.StartPoint != null) BrushHelpers.ApplyPendingHeights(state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain);
                cachedGrid = SlabPlanner.LoadPlan(state.TerrainElement);
                anchors.AddRange(cachedGrid.Nodes.Select(n => n.Point));
                if (anchors.Count == 0) throw new ArgumentException(Localization.Messages.JU());
                // When a start point exists, the grid node closest to it in plan becomes the
                // initially selected anchor; otherwise selection stays at node 0.
                if (state.StartPoint != null) selected = Enumerable.Range(0, anchors.Count).OrderBy(RadialDistance).First();
            }
            // Ground offset is sampled at Z = 0 for each anchor's XY, and its Z (in feet) is
            // converted to metres.
            foreach (var point in anchors) offsets.Add(ElevationReference.ToReference(document, new XYZ(point.X, point.Y, 0), state.Terrain.Grid.Reference).Z * 0.3048);
            external = ExternalEvent.Create(this);
            window = new Window { WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = true, ResizeMode = ResizeMode.NoResize, Content = canvas, Title = Localization.Messages.Ju() };
            new WindowInteropHelper(window).Owner = app.MainWindowHandle;
            var panel = new StackPanel { Background = Brushes.White, Margin = new Thickness(1) };
            var head = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            head.Children.Add(WpfControls.CreateIconImage(Localization.Messages.bt(), 32)); head.Children.Add(new TextBlock { Text = Localization.Messages.JV() + mode, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(10), VerticalAlignment = System.Windows.VerticalAlignment.Center });
            panel.Children.Add(head);
            panel.Children.Add(new TextBlock { Text = Localization.Messages.Jv() + state.Terrain.Grid.Reference + Localization.Messages.JW(), Margin = new Thickness(8) });
            panel.Children.Add(elevation); panel.Children.Add(status);
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            foreach (var label in new[] { Localization.Messages.Jw(), Localization.Messages.JX() })
            {
                var button = new System.Windows.Controls.Button { Content = label, Padding = new Thickness(15, 7, 15, 7), Margin = new Thickness(8) };
                // Both buttons share one handler; the one whose label equals JX() discards, and
                // the other saves the typed value, sets applying so Execute will act, and raises
                // the external event.
                button.Click += (_, _) => { if (label == Localization.Messages.JX()) { Abort(); Dispose(); return; } try { SaveEntry(); applying = true; status.Text = Localization.Messages.ln(); external.Raise(); } catch (Exception ex) { status.Text = ex.Message; } };
                actions.Children.Add(button);
            }
            panel.Children.Add(actions);
            var border = new System.Windows.Controls.Border { Child = panel, BorderBrush = WpfControls.Blue, BorderThickness = new Thickness(2), Padding = new Thickness(8), Width = 390 };
            canvas.Children.Add(border); Canvas.SetLeft(border, 12); Canvas.SetTop(border, 12);
            window.Closed += (_, _) => Dispose();
            elevation.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) { try { SaveEntry(); Draw(); } catch (Exception ex) { status.Text = ex.Message; } e.Handled = true; } };
            // Skipped once disposed or applying, because closing the window also takes focus from
            // the box and would otherwise write the entry back into state.
            elevation.LostKeyboardFocus += (_, _) => { if (disposed || applying) return; try { SaveEntry(); Draw(); } catch (Exception ex) { status.Text = ex.Message; } };
            // Projects the mouse displacement onto dragAxis and divides by its squared length,
            // giving feet of rise; e.g. an axis of (0,-40) and a move of (0,-20) give 800/1600 =
            // 0.5 ft, adding 152.4 mm to dragMm.
            window.MouseMove += (_, e) => { if (!dragging) return; var offset = Vector.Multiply(e.GetPosition(canvas) - dragStart, dragAxis) / dragAxis.LengthSquared; SavePoint(selected, dragMm + offset * 304.8); Draw(); };
            window.MouseLeftButtonUp += (_, _) => { dragging = false; window.ReleaseMouseCapture(); };
            window.LostMouseCapture += (_, _) => dragging = false;
            window.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Abort(); Dispose(); } };
            app.Idling += Idle;
            RefreshViewport(); Editor(); Draw();
        }

        static void Log(string message) { }
        #endregion

        #region Editor state
        /// <summary>
        /// Returns the part's height in millimetres: sculpt ends come from state, and terrain nodes
        /// use the pending height in feet if one is set, otherwise the node's own Z.
        /// </summary>
        double RevitUnit(int part) { return mode == Localization.Messages.BQ() ? (part == 0 ? state.SculptFirstMm : state.SculptLastMm) : state.Terrain.Pending.TryGet(anchors[part].X, anchors[part].Y, out var net) ? net * 304.8 : anchors[part].Z * 304.8; }
        /// <summary>
        /// Rejects NaN and infinity. In terrain mode it stores the height in feet at the anchor's
        /// XY, marks that anchor as the brush start and turns neighbour brushing off, then
        /// refreshes the text box.
        /// </summary>
        void SavePoint(int part, double mm)
        {
            if (!double.IsFinite(mm)) throw new ArgumentException(Localization.Messages.Jx());
            if (mode == Localization.Messages.BQ()) { if (part == 0) state.SculptFirstMm = mm; else state.SculptLastMm = mm; }
            else { var point = anchors[part]; state.Terrain.Pending.Set(point.X, point.Y, mm / 304.8); state.StartPoint = point; state.Terrain.StartMm = mm; state.Terrain.BrushNeighbours = false; }
            Editor();
        }
        /// <summary>
        /// Shows the selected height as draftMm/1000 plus the offset; e.g. 1200 mm with a 0.5 m
        /// offset displays 1.7.
        /// </summary>
        void Editor() { draftMm = RevitUnit(selected); elevation.Text = ElevationGrid.FormatLength(draftMm / 1000 + offsets[selected]); status.Text = mode == Localization.Messages.BQ() ? Localization.Messages.Jy() : state.Terrain.Pending.Count + Localization.Messages.JY(); }
        /// <summary>
        /// Inverts Editor's display formula: typing 2.0 with a 0.5 m offset stores (2.0 - 0.5) *
        /// 1000 = 1500 mm.
        /// </summary>
        void SaveEntry() { var mm = (ElevationGrid.ParseLength(elevation.Text) - offsets[selected]) * 1000; SavePoint(selected, mm); }
        double RadialDistance(int part) { return SlabPlanner.Distance2D(anchors[part], state.StartPoint); }
        #endregion

        #region Viewport geometry and plan graphics
        /// <summary>
        /// Sizes the overlay to Revit's main window, clipped to the virtual screen, converting
        /// physical pixels to DIPs; at 144 dpi the factor is 1.5, so a window edge at 300 px
        /// becomes 200 DIPs. Returns false if the view or window cannot be found or the view spans
        /// are degenerate.
        /// </summary>
        bool RefreshViewport()
        {
            var ui = app.ActiveUIDocument; var view = ui.GetOpenUIViews().FirstOrDefault(v => v.ViewId == ui.ActiveView.Id); if (view == null) return false;
            var corners = view.GetZoomCorners(); var bounds = view.GetWindowRectangle(); if (!GetWindowRect(app.MainWindowHandle, out var rect)) return false;
            var dpi = Math.Max(96, GetDpiForWindow(app.MainWindowHandle)) / 96.0;
            rect.Left = Math.Max(rect.Left, (int)Math.Floor(SystemParameters.VirtualScreenLeft * dpi)); rect.Top = Math.Max(rect.Top, (int)Math.Floor(SystemParameters.VirtualScreenTop * dpi));
            rect.Right = Math.Min(rect.Right, (int)Math.Ceiling((SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth) * dpi)); rect.Bottom = Math.Min(rect.Bottom, (int)Math.Ceiling((SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight) * dpi));
            window.Left = rect.Left / dpi; window.Top = rect.Top / dpi; window.Width = (rect.Right - rect.Left) / dpi; window.Height = (rect.Bottom - rect.Top) / dpi;
            left = (bounds.Left - rect.Left) / dpi; top = (bounds.Top - rect.Top) / dpi;
            width = (bounds.Right - bounds.Left) / dpi; height = (bounds.Bottom - bounds.Top) / dpi;
            right = ui.ActiveView.RightDirection; up = ui.ActiveView.UpDirection; origin = corners[0]; spanX = (corners[1] - origin).DotProduct(right); spanY = (corners[1] - origin).DotProduct(up);
            // The zoom corners may not be ordered along the view axes, so a negative span moves
            // the origin to the lower corner and flips the sign.
            if (spanX < 0) { origin += right * spanX; spanX = -spanX; } if (spanY < 0) { origin += up * spanY; spanY = -spanY; } return spanX > 1e-8 && spanY > 1e-8;
        }
        [DllImport("user32.dll")] static extern bool GetWindowRect(nint handle, out WindowRect rectangle);
        [DllImport("user32.dll")] static extern uint GetDpiForWindow(nint handle);
        struct WindowRect { public int Left, Top, Right, Bottom; }
        /// <summary>
        /// Maps a model point to overlay coordinates by projecting it onto the view axes and
        /// scaling by span; screen Y grows downward, so the origin maps to (left, top + height).
        /// </summary>
        System.Windows.Point ScreenPoint(XYZ point) { return new System.Windows.Point(left + (point - origin).DotProduct(right) / spanX * width, top + height - (point - origin).DotProduct(up) / spanY * height); }
        void Segment(XYZ a, XYZ b, System.Windows.Media.Brush brush, double thick) { var p = ScreenPoint(a); var q = ScreenPoint(b); var line = new System.Windows.Shapes.Line { X1 = p.X, Y1 = p.Y, X2 = q.X, Y2 = q.Y, Stroke = brush, StrokeThickness = thick, IsHitTestVisible = false, Tag = Localization.Messages.JZ() }; canvas.Children.Add(line); }
        /// <summary>
        /// Draws one anchor's grip at its current height. In sculpt mode, and for the selected node
        /// in terrain mode, it also draws a vertical drag arrow and a value label.
        /// </summary>
        void Grip(XYZ xyz, int part)
        {
            var point = ScreenPoint(new XYZ(xyz.X, xyz.Y, RevitUnit(part) / 304.8));
            var ellipse = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10, Fill = part == selected ? System.Windows.Media.Brushes.Goldenrod : WpfControls.Blue, Tag = Localization.Messages.JZ(), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = (mode == Localization.Messages.BQ() ? (part == 0 ? Localization.Messages.ja() : Localization.Messages.jA()) : Localization.Messages.Jz() + (part + 1)) + Localization.Messages.bg() + ElevationGrid.FormatLength(RevitUnit(part) / 1000 + offsets[part]) + Localization.Messages.jB() };
            Canvas.SetLeft(ellipse, point.X - 5); Canvas.SetTop(ellipse, point.Y - 5);
            // The grip's drag axis comes from the anchor's current height plus one foot. Saving the
            // typed entry first keeps an unsaved edit on the previous selection from being lost.
            ellipse.MouseLeftButtonDown += (_, e) => { try { SaveEntry(); selected = part; dragMm = RevitUnit(part); dragStart = e.GetPosition(canvas); dragAxis = (ScreenPoint(new XYZ(xyz.X, xyz.Y, RevitUnit(part) / 304.8 + 1)) - point); dragging = true; window.CaptureMouse(); Editor(); } catch (Exception ex) { status.Text = ex.Message; } e.Handled = true; };
            canvas.Children.Add(ellipse);
            if (mode != Localization.Messages.BQ() && part != selected) return;
            var axis = ScreenPoint(new XYZ(xyz.X, xyz.Y, RevitUnit(part) / 304.8) + XYZ.BasisZ) - point;
            // When vertical barely shows on screen, as when looking straight down, the arrow would
            // collapse to a point, so no arrow or label is drawn.
            if (axis.Length < 2) return;
            // The arrow shaft is 65 DIPs long, pointing up in model Z, with a triangular head
            // built from the tip using the perpendicular normal.
            var direction = axis; direction.Normalize(); var tip = point + direction * 65;
            var line = new System.Windows.Shapes.Line { X1 = point.X, Y1 = point.Y, X2 = tip.X, Y2 = tip.Y, Stroke = WpfControls.Blue, StrokeThickness = 10, Tag = Localization.Messages.JZ(), Cursor = System.Windows.Input.Cursors.SizeNS };
            line.MouseLeftButtonDown += (_, e) => { try { SaveEntry(); selected = part; dragMm = RevitUnit(part); dragStart = e.GetPosition(canvas); dragAxis = axis; dragging = true; window.CaptureMouse(); Editor(); } catch (Exception ex) { status.Text = ex.Message; } e.Handled = true; }; canvas.Children.Add(line);
            var normal = new Vector(-direction.Y, direction.X);
            var arrow = new Polygon { Points = new PointCollection { tip + direction * 9, tip - direction * 10 + normal * 9, tip - direction * 10 - normal * 9 }, Fill = WpfControls.Blue, Tag = Localization.Messages.JZ(), Cursor = System.Windows.Input.Cursors.SizeNS };
            arrow.MouseLeftButtonDown += (_, e) => { try { SaveEntry(); selected = part; dragMm = RevitUnit(part); dragStart = e.GetPosition(canvas); dragAxis = axis; dragging = true; window.CaptureMouse(); Editor(); } catch (Exception ex) { status.Text = ex.Message; } e.Handled = true; }; canvas.Children.Add(arrow);
            var label = new TextBlock { Text = (mode == Localization.Messages.BQ() ? (part == 0 ? Localization.Messages.jC() : Localization.Messages.jb()) : Localization.Messages.GH() + (part + 1) + Localization.Messages.bg()) + ElevationGrid.FormatLength(RevitUnit(part) / 1000 + offsets[part]) + Localization.Messages.bH(), Background = System.Windows.Media.Brushes.White, Foreground = System.Windows.Media.Brushes.DarkBlue, FontWeight = FontWeights.SemiBold, Tag = Localization.Messages.JZ(), IsHitTestVisible = false };
            Canvas.SetLeft(label, tip.X + 8); Canvas.SetTop(label, tip.Y - 10); canvas.Children.Add(label);
        }
        /// <summary>
        /// Rebuilds every transient graphic; elements tagged JZ() are removed and redrawn each
        /// frame, while the untagged panel border stays and is only moved.
        /// </summary>
        void Draw()
        {
            if (disposed || width <= 0) return;
            // The first child is the control panel added in the constructor, kept 12 DIPs inside
            // the view's corner.
            if (canvas.Children.Count > 0) { Canvas.SetLeft(canvas.Children[0], left + 12); Canvas.SetTop(canvas.Children[0], top + 12); }
            foreach (var item in canvas.Children.OfType<FrameworkElement>().Where(e => Equals(e.Tag, Localization.Messages.JZ())).ToList()) canvas.Children.Remove(item);
            var border = new System.Windows.Shapes.Rectangle { Width = width, Height = height, Stroke = WpfControls.Blue, StrokeThickness = 2, IsHitTestVisible = false, Tag = Localization.Messages.JZ() }; Canvas.SetLeft(border, left); Canvas.SetTop(border, top); canvas.Children.Add(border);
            if (mode == Localization.Messages.BQ())
                foreach (var part in state.SculptPlan.Parts)
                {
                    // One segment per ToFeet(300) of path length, never fewer than 8, so short
                    // parts still draw a smooth curve.
                    var segmentCount = Math.Max(8, (int)Math.Ceiling(part.Path.Length / LandscapeBuilder.ToFeet(300)));
                    for (var i = 0; i < segmentCount; i++) Segment(Sample((double)i / segmentCount, part), Sample((double)(i + 1) / segmentCount, part), System.Windows.Media.Brushes.Goldenrod, 2);
                }
            if (mode == Localization.Messages.BQ())
                for (var i = 0; i < 2; i++) { var center = anchors[i]; center = new XYZ(center.X, center.Y, RevitUnit(i) / 304.8); Segment(center - wallSides[i], center + wallSides[i], System.Windows.Media.Brushes.Goldenrod, 5); }
            else foreach (var (a, b) in cachedGrid.Links) Segment(PendingPoint(cachedGrid.Nodes[a].Point), PendingPoint(cachedGrid.Nodes[b].Point), System.Windows.Media.Brushes.SteelBlue, 1);
            for (var i = 0; i < anchors.Count; i++) Grip(anchors[i], i);
        }
        /// <summary>
        /// Evaluates the part at normalised parameter t and sets Z by interpolating between the
        /// first and last heights at its station along the whole plan.
        /// </summary>
        XYZ Sample(double t, SculptPart part) { var point = part.Path.Evaluate(t, true); return new XYZ(point.X, point.Y, ElevationGrid.Interpolate(part.Station + part.Path.Length * t, state.SculptPlan.Length, state.SculptFirstMm / 304.8, state.SculptLastMm / 304.8)); }
        /// <summary>
        /// Terrain node position with any pending height replacing its Z, so grid links preview the
        /// edited surface.
        /// </summary>
        XYZ PendingPoint(XYZ xyz) { return new XYZ(xyz.X, xyz.Y, state.Terrain.Pending.TryGet(xyz.X, xyz.Y, out var net) ? net : xyz.Z); }
        #endregion

        #region Revit lifecycle
        /// <summary>
        /// Closes the editor if the document or view type changes. Otherwise it redraws at most
        /// every 66 ms, never while dragging, because mouse moves already draw during a drag.
        /// </summary>
        void Idle(object sender, IdlingEventArgs e)
        {
            if (disposed) return;
            try
            {
                if (!Equals(document, app.ActiveUIDocument?.Document) || !(app.ActiveUIDocument.ActiveView is View3D v) || v.IsPerspective) { Log(Localization.Messages.jc()); Abort(); Dispose(); return; }
                if (!dragging && Environment.TickCount64 - lastFrame >= 66 && RefreshViewport()) { if (lastFrame == 0L) Log(Localization.Messages.jD()); lastFrame = Environment.TickCount64; Draw(); }
            }
            catch (Exception ex) { Log(Localization.Messages.jd() + ex); Abort(); Dispose(); TaskDialog.Show(Localization.Messages.jE(), ex.Message + Localization.Messages.je()); }
        }
        /// <summary>
        /// If mode equals Bp(), it clears pending terrain heights and the brush endpoints; in any
        /// other mode it only clears SculptReady.
        /// </summary>
        void Abort()
        {
            if (mode == Localization.Messages.Bp()) { state.Terrain.Pending.Clear(); state.StartPoint = state.EndPoint = null; return; }
            state.SculptReady = false;
        }
        /// <summary>
        /// Runs in Revit's API context after the external event is raised; the applying flag
        /// ensures it only acts after an apply click.
        /// </summary>
        public void Execute(UIApplication application)
        {
            if (disposed || !applying) return;
            try {
                if (!Equals(document, application.ActiveUIDocument?.Document)) throw new InvalidOperationException(Localization.Messages.jF());
                if (mode == Localization.Messages.BQ()) WallPlanner.CreateFamilyInstances(document, state.SculptPlan, state.SculptFirstMm, state.SculptLastMm, state.CutOnly, state.BottomEdge);
                else BrushHelpers.CommitBrushEdits(document, state.TerrainElement, state.StartPoint, state.EndPoint, state.Terrain, true);
                Dispose();
            }
            catch (Exception ex) { applying = false; status.Text = ex.Message; }
        }
        public string GetName() { return Localization.Messages.jf(); }
        /// <summary>
        /// Idempotent: window.Close raises Closed, which calls Dispose again, and that call returns
        /// at once because disposed is already set.
        /// </summary>
        public void Dispose() { if (disposed) return; disposed = true; app.Idling -= Idle; window.Close(); external.Dispose(); if (current == this) current = null; }
        #endregion
    }
}
