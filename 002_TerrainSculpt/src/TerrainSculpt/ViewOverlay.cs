/*
 * Lays a borderless, see-through WPF window over the host application's main window and maps the
 * active 2D view between model coordinates and overlay pixels. The constructor builds the window,
 * a near-invisible hit rectangle and a titled instruction panel, then calls FitToView. FitToView
 * measures the main window, the view's screen rectangle and its zoom corners, and stores these in
 * fields. ToScreenPoint and PickElementAt read those fields in opposite directions, and the
 * drawing methods use ToScreenPoint to place tagged shapes that ClearTagged later removes by tag.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Railings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Line = System.Windows.Shapes.Line;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TerrainSculpt;

internal sealed class ViewOverlay
{
    private readonly UIApplication app;
    private readonly Document document;
    private readonly ElementId viewId;
    internal readonly Window Window;
    internal readonly Canvas Canvas;
    internal readonly StackPanel Panel;
    internal readonly Rectangle HitArea;
    /// <summary>
    /// left, top, width and height give the view's rectangle in device-independent units, measured
    /// from the overlay window's top-left corner; spanX and spanY give the model extent shown along
    /// the view's right and up directions.
    /// </summary>
    private double left;
    private double top;
    private double width;
    private double height;
    private double spanX;
    private double spanY;
    /// <summary>
    /// After FitToView, origin is the view's lower-left corner in model space, so both spans are
    /// positive.
    /// </summary>
    private XYZ origin;
    private XYZ right;
    private XYZ up;
    private XYZ direction;

    /// <summary>
    /// Field order and int widths match the Win32 RECT structure, with values in physical pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
    private static extern bool GetWindowRect(IntPtr p0, out ViewOverlay.NativeRect p1);

    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
    private static extern uint GetDpiForWindow(IntPtr p0);

    internal ViewOverlay(UIApplication app, string title)
    {
        this.app = app;
        document = app.ActiveUIDocument.Document;
        viewId = app.ActiveUIDocument.ActiveView.Id;
        // Perspective 3D views are rejected because the mapping below is a linear projection onto
        // the view plane.
        if (app.ActiveUIDocument.ActiveView is View3D view3D && view3D.IsPerspective)
            throw new ArgumentException(Localization.Messages.IA());
        Canvas = new Canvas();
        // A null background leaves the canvas itself out of hit testing, so only HitArea and the
        // panel catch the mouse.
        Canvas.Background = (Brush) null;
        Window = new Window()
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = (Brush) Brushes.Transparent,
            ShowInTaskbar = true,
            ResizeMode = ResizeMode.NoResize,
            Content = (object) Canvas,
            Title = title
        };
        // Making the main window the owner keeps the overlay above it.
        new WindowInteropHelper(Window).Owner = app.MainWindowHandle;
        // Alpha 1 is practically invisible but still counts as a hit, so the transparent window
        // gets mouse input over the view area.
        HitArea = new Rectangle()
        {
            Fill = (Brush) new SolidColorBrush(Color.FromArgb((byte) 1, byte.MaxValue, byte.MaxValue, byte.MaxValue))
        };
        Canvas.Children.Add((UIElement) HitArea);
        Border element = new Border()
        {
            Child = (UIElement) (Panel = new StackPanel()
            {
                Background = (Brush) Brushes.White
            }),
            BorderBrush = WpfControls.Blue,
            BorderThickness = new Thickness(2.0),
            Padding = new Thickness(12.0),
            Width = 350.0
        };
        // The panel border is the canvas's second child, and FitToView finds it as Children[1], so
        // HitArea must stay at index 0 and this border at index 1.
        Canvas.Children.Add((UIElement) element);
        // Z-index 10 keeps the panel above any shapes added later.
        System.Windows.Controls.Panel.SetZIndex((UIElement) element, 10);
        StackPanel child = new StackPanel()
        {
            Orientation = Orientation.Horizontal
        };
        child.Children.Add((UIElement) WpfControls.CreateIconImage(Localization.Messages.bt(), 28.0));
        child.Children.Add((UIElement) new TextBlock()
        {
            Text = title,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8.0)
        });
        Panel.Children.Add((UIElement) child);
        this.FitToView();
    }

    internal void FitToView()
    {
        UIDocument activeUiDocument = app.ActiveUIDocument;
        // The stored mapping only makes sense for the document and view captured in the
        // constructor, so switching either one makes this throw.
        if (!document.Equals(activeUiDocument?.Document) || activeUiDocument.ActiveView.Id != viewId)
            throw new InvalidOperationException(Localization.Messages.Ia());
        Autodesk.Revit.UI.UIView uiView = activeUiDocument.GetOpenUIViews().FirstOrDefault<Autodesk.Revit.UI.UIView>(new Func<Autodesk.Revit.UI.UIView, bool>(this.IsOverlaidView));
        if (uiView == null)
            throw new InvalidOperationException(Localization.Messages.IB());
        IList<XYZ> zoomCorners = uiView.GetZoomCorners();
        Autodesk.Revit.DB.Rectangle windowRectangle = uiView.GetWindowRectangle();
        ViewOverlay.NativeRect lpRect;
        if (!ViewOverlay.GetWindowRect(app.MainWindowHandle, out lpRect))
            throw new InvalidOperationException(Localization.Messages.Ib());
        // The ratio of DPI to 96 turns physical pixels into WPF units and is never below 1; for
        // example, 144 DPI gives 1.5.
        double num1 = (double) Math.Max(96U, ViewOverlay.GetDpiForWindow(app.MainWindowHandle)) / 96.0;
        // The four clamps keep the rectangle inside the virtual desktop, which SystemParameters
        // gives in WPF units and which is scaled to pixels here.
        lpRect.Left = Math.Max(lpRect.Left, (int) Math.Floor(SystemParameters.VirtualScreenLeft * num1));
        lpRect.Top = Math.Max(lpRect.Top, (int) Math.Floor(SystemParameters.VirtualScreenTop * num1));
        lpRect.Right = Math.Min(lpRect.Right, (int) Math.Ceiling((SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth) * num1));
        lpRect.Bottom = Math.Min(lpRect.Bottom, (int) Math.Ceiling((SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight) * num1));
        // For example, a clamped left edge of 300 pixels at scale 1.5 places the window at 200
        // units.
        this.Window.Left = (double) lpRect.Left / num1;
        this.Window.Top = (double) lpRect.Top / num1;
        this.Window.Width = (double) (lpRect.Right - lpRect.Left) / num1;
        this.Window.Height = (double) (lpRect.Bottom - lpRect.Top) / num1;
        // The view's offset is taken relative to the overlay window, because canvas coordinates
        // start at the window's corner.
        this.left = (double) (windowRectangle.Left - lpRect.Left) / num1;
        this.top = (double) (windowRectangle.Top - lpRect.Top) / num1;
        this.width = (double) (windowRectangle.Right - windowRectangle.Left) / num1;
        this.height = (double) (windowRectangle.Bottom - windowRectangle.Top) / num1;
        this.origin = zoomCorners[0];
        this.right = activeUiDocument.ActiveView.RightDirection;
        this.up = activeUiDocument.ActiveView.UpDirection;
        this.direction = activeUiDocument.ActiveView.ViewDirection;
        // The spans come from projecting the diagonal between the two zoom corners onto the right
        // and up axes.
        this.spanX = (zoomCorners[1] - this.origin).DotProduct(this.right);
        this.spanY = (zoomCorners[1] - this.origin).DotProduct(this.up);
        // When a span is negative, origin moves back by that amount and the sign flips; for
        // example, spanX of -20 shifts origin 20 units against right and leaves spanX at 20.
        if (this.spanX < 0.0)
        {
            this.origin += this.right * this.spanX;
            this.spanX = -this.spanX;
        }
        if (this.spanY < 0.0)
        {
            this.origin += this.up * this.spanY;
            this.spanY = -this.spanY;
        }
        // This rejects a collapsed view, which would otherwise cause division by a near-zero span
        // in both mapping methods.
        if (this.spanX < 1E-08 || this.spanY < 1E-08)
            throw new InvalidOperationException(Localization.Messages.IC());
        this.HitArea.Width = this.width;
        this.HitArea.Height = this.height;
        Canvas.SetLeft((UIElement) this.HitArea, this.left);
        Canvas.SetTop((UIElement) this.HitArea, this.top);
        Canvas.SetLeft(this.Canvas.Children[1], this.left + 12.0);
        Canvas.SetTop(this.Canvas.Children[1], this.top + 12.0);
    }

    internal Point ToScreenPoint(MeshDeform.Vector3 ou)
    {
        XYZ p = new XYZ(ou.X, ou.Y, ou.Z) - this.origin;
        // Screen Y grows downward, so up is flipped; the origin maps to (left, top+height), and
        // origin + right·spanX + up·spanY maps to (left+width, top).
        return new Point(this.left + p.DotProduct(this.right) / this.spanX * this.width, this.top + this.height - p.DotProduct(this.up) / this.spanY * this.height);
    }

    internal MeshDeform.Vector3? PickElementAt(List<MeshDeform.Triangle> ov, Point ou)
    {
        // This inverts ToScreenPoint to get a point on the view plane, then moves it 1,000,000
        // units along the view direction so the ray cast back along -direction starts in front of
        // the surface.
        XYZ p = this.origin + this.right * ((ou.X - this.left) / this.width * this.spanX) + this.up * ((this.top + this.height - ou.Y) / this.height * this.spanY) + this.direction * 1000000.0;
        return MeshDeform.RayTriangleHit((IEnumerable<MeshDeform.Triangle>) ov, GeometryConverter.ToVertex(p), GeometryConverter.ToVertex(-this.direction));
    }

    internal void ClearTagged(string tag)
    {
        // ToList takes a snapshot first, because removing children while the query is still being
        // enumerated would change the collection during enumeration.
        foreach (UIElement uiElement in this.Canvas.Children.OfType<FrameworkElement>().Where<FrameworkElement>((Func<FrameworkElement, bool>) (element => object.Equals(element.Tag, (object) tag))).ToList<FrameworkElement>())
            this.Canvas.Children.Remove(uiElement);
    }

    internal void DrawPolygons(List<MeshDeform.Triangle> ov, MeshDeform.Vector3? ope, double zip)
    {
        // The old highlight is always cleared first, so calling this with no center point just
        // erases it.
        this.ClearTagged(Localization.Messages.Ic());
        if (!ope.HasValue)
            return;
        // Each triangle area inside the circle of radius zip around the center comes back as a
        // model-space polygon and is drawn at its screen position.
        foreach (List<MeshDeform.Vector3> polygon in MeshDeform.ClipTrianglesToCircle((IEnumerable<MeshDeform.Triangle>) ov, ope.Value, zip))
            this.Canvas.Children.Add((UIElement) new System.Windows.Shapes.Polygon()
            {
                // The polygon is a translucent red at alpha 65 and does not take hit tests, so
                // clicks still reach HitArea.
                Points = new PointCollection(polygon.Select<MeshDeform.Vector3, Point>(new Func<MeshDeform.Vector3, Point>(this.ToScreenPoint))),
                Fill = (Brush) new SolidColorBrush(Color.FromArgb((byte) 65, byte.MaxValue, (byte) 0, (byte) 0)),
                IsHitTestVisible = false,
                Tag = (object) Localization.Messages.Ic()
            });
    }

    /// <summary>
    /// Lines are never cleared here; they stay until ClearTagged is called with the same tag.
    /// </summary>
    internal void DrawLine(MeshDeform.Vector3 OU1, MeshDeform.Vector3 OU2, Brush brush, string tag)
    {
        Point point1 = this.ToScreenPoint(OU1);
        Point point2 = this.ToScreenPoint(OU2);
        this.Canvas.Children.Add((UIElement) new Line()
        {
            X1 = point1.X,
            Y1 = point1.Y,
            X2 = point2.X,
            Y2 = point2.Y,
            Stroke = brush,
            StrokeThickness = 3.0,
            IsHitTestVisible = false,
            Tag = (object) tag
        });
    }

    /// <summary>
    /// This is the match test that FitToView passes to FirstOrDefault to find the open view
    /// captured in the constructor.
    /// </summary>
    private bool IsOverlaidView(Autodesk.Revit.UI.UIView uiView) => uiView.ViewId == this.viewId;
}
