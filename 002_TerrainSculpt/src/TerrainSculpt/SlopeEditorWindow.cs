/*
 * Builds two WPF pieces for a Revit add-in: an orbitable 3D preview of the surface faces sampled
 * from a host element, and a click-through overlay that frames Revit's main window and shows a
 * labelled badge. The preview keeps its camera state in locals captured by mouse handlers, and
 * each handler rebuilds the camera from yaw, pitch and zoom. The overlay subscribes to Revit's
 * Idling event after it is shown, then tracks the main window's position and foreground state on
 * every idle pass until Escape or closing the last document disposes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System.Runtime.InteropServices;
using System.Linq;
using App.Railings;
using Messages = Localization.Messages;

namespace TerrainSculpt;

/// <summary>3D preview window of the sampled surface with orbit and zoom.</summary>
internal sealed class PreviewWindow : Window
{
    internal PreviewWindow(Document d, Element host, SurfaceToolSettings options)
    {
        var t = Messages.SlopePreviewTitle();
        Title = t;
        Width = 1000;
        Height = 700;
        Background = Brushes.White;
        FontFamily = new System.Windows.Media.FontFamily(Messages.UiFontFamily());
        Icon = WpfControls.LoadIcon(Messages.AppIconPng(), 32);
        WpfControls.MergeStyles(this);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(20) };
        Content = root;
        var hint = new TextBlock { Text = Messages.SubdivisionLabel() + options.SubdivisionMm + Messages.StrengthLabel() + options.Strength + Messages.RotateZoomHint(), TextWrapping = System.Windows.TextWrapping.Wrap };
        DockPanel.SetDock(hint, Dock.Top);
        root.Children.Add(hint);
        var close = new Button { Content = Messages.CloseButton(), Padding = new Thickness(12), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        close.Click += (s, a) => Close();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        var viewport = new Viewport3D();
        root.Children.Add(viewport);
        var lights = new Model3DGroup();
        lights.Children.Add(new AmbientLight(Colors.LightGray));
        lights.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -1, -2)));
        // Only faces whose normal, taken at the centre of the face's UV bounding box, has a Z
        // component of at least 0.05 go into the mesh, so vertical and downward faces are left
        // out.
        var mesh = SurfaceRenderer.Add(lights, SlabGridSampler.GetSlabSolidsPreview(d, host, options), d, host, f => { var b = f.GetBoundingBox(); return f.ComputeNormal((b.Min + b.Max) * .5).Z >= .05; }, null, 1);
        viewport.Children.Add(new ModelVisual3D { Content = lights });
        var b = mesh.Bounds;
        var centre = new Point3D(b.X + b.SizeX / 2, b.Y + b.SizeY / 2, b.Z + b.SizeZ / 2);
        // Camera distance is 1.8 times the larger horizontal extent, which keeps the surface in
        // frame at zoom 1.
        var r = Math.Max(b.SizeX, b.SizeY) * 1.8;
        double yaw = -45, pitch = 30, zoom = 1;
        // Places the camera on a sphere around the centre, with yaw as the azimuth and pitch as
        // the elevation. With a largest extent of 10, r is 18; at yaw -45 and pitch 30 the offset
        // from the centre is about (11.0, -11.0, 9.0).
        void Camera()
        {
            var a = yaw * Math.PI / 180;
            var e = pitch * Math.PI / 180;
            var distance = r * zoom;
            var position = new Point3D(centre.X + distance * Math.Cos(a) * Math.Cos(e), centre.Y + distance * Math.Sin(a) * Math.Cos(e), centre.Z + distance * Math.Sin(e));
            viewport.Camera = new PerspectiveCamera(position, centre - position, new Vector3D(0, 0, 1), 42) { FarPlaneDistance = 100000 };
        }
        Camera();
        bool dragging = false; System.Windows.Point last = default;
        // Capturing the mouse keeps move and up events coming to the viewport while the cursor is
        // dragged outside it.
        viewport.MouseLeftButtonDown += (s, a) => { dragging = true; last = a.GetPosition(viewport); viewport.CaptureMouse(); };
        // Each pixel of horizontal drag adds 0.5 degrees of yaw, and each vertical pixel adds 0.4
        // degrees of pitch. Pitch is clamped to ±80 so the view direction never lines up with the
        // fixed +Z up vector.
        viewport.MouseMove += (s, a) => { if (!dragging) return; var p = a.GetPosition(viewport); yaw += (p.X - last.X) * .5; pitch = Math.Clamp(pitch + (p.Y - last.Y) * .4, -80, 80); last = p; Camera(); };
        viewport.MouseLeftButtonUp += (s, a) => { dragging = false; viewport.ReleaseMouseCapture(); };
        // One wheel notch (Delta 120) multiplies zoom by 1/1.12, about 0.893, which moves the
        // camera closer. Zoom stays between 0.2 and 5.
        viewport.MouseWheel += (s, a) => { zoom = Math.Clamp(zoom * Math.Pow(1.12, -a.Delta / 120.0), .2, 5); Camera(); };
    }
}
/// <summary>Bright source glow shared by modal and non-modal Landscape Studio previews.</summary>
internal sealed class GlowBadgeOverlay : IDisposable
{
    [DllImport("user32.dll", EntryPoint = "GetWindowRect")] private static extern bool GetWindowRect(nint h, out NativeRect r);
    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint h, int i, nint v);
    private readonly UIApplication app;
    private readonly Window glow;
    private readonly Border badge;
    private readonly nint host;
    private bool disposed;
    [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")] private static extern uint GetDpiForWindow(nint h);
    internal GlowBadgeOverlay(UIApplication application, string mode = "Landscape Studio") { app = application; host = app.MainWindowHandle; glow = new Window { AllowsTransparency = true, WindowStyle = WindowStyle.None, Background = Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Focusable = false, IsHitTestVisible = false, ResizeMode = ResizeMode.NoResize, Content = new Border { Margin = new Thickness(8), BorderThickness = new Thickness(3), BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 132, 241)), CornerRadius = new CornerRadius(8), Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.DodgerBlue, BlurRadius = 18, ShadowDepth = 0, Opacity = .9 }, IsHitTestVisible = false } };
        // The glowing border is detached and placed in a Grid. In the modal and alert modes it is
        // left out, so only the badge is shown.
        var original = glow.Content; glow.Content = null;
        var panel = new System.Windows.Controls.Grid { IsHitTestVisible = false };
        if (mode != Messages.ModalMode() && mode != Messages.AlertMode()) panel.Children.Add((UIElement)original);
        var card = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        card.Children.Add(new System.Windows.Controls.Image { Source = WpfControls.LoadIcon(Messages.AppIconPng(), 32), Width = 32, Height = 32, Margin = new Thickness(0, 0, 8, 0) });
        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = Messages.BrandName(), FontFamily = new System.Windows.Media.FontFamily(Messages.UiFontFamily()), FontWeight = FontWeights.SemiBold, FontSize = 12, Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(25, 70, 120)) });
        text.Children.Add(new TextBlock { Text = mode + Messages.PreviewSuffix(), FontFamily = new System.Windows.Media.FontFamily(Messages.UiFontFamily()), FontSize = 11, Foreground = Brushes.DimGray });
        card.Children.Add(text);
        badge = new Border { Child = card, Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(238, 255, 255, 255)), BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 125, 225)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(8), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new Thickness(18, 180, 0, 0), IsHitTestVisible = false };
        panel.Children.Add(badge);
        glow.Content = panel;
        // Setting the native owner to Revit's main window keeps the glow above that window.
        new System.Windows.Interop.WindowInteropHelper(glow).Owner = host;
        // The native handle exists only once SourceInitialized fires, so the flag bits at index
        // -20 are ORed in here rather than in the constructor.
        glow.SourceInitialized += (s, a) => { var handle = new System.Windows.Interop.WindowInteropHelper(glow).Handle; SetWindowLongPtr(handle, -20, new IntPtr((long)GetWindowLongPtr(handle, -20) | 0x20 | 0x08000000)); };
        Align(); glow.Show(); app.Idling += Idle;
    }
    private void Align()
    {
        if (!GetWindowRect(host, out var rect)) return;
        // GetWindowRect returns physical pixels and WPF uses units of 1/96 inch, so values are
        // divided by the DPI scale. At 144 DPI the scale is 1.5 and a 1920-pixel-wide window
        // becomes 1280 units. A DPI below 96, such as a zero result, falls back to a scale of 1.
        var dpi = Math.Max(96u, GetDpiForWindow(host)) / 96.0;
        glow.Left = rect.Left / dpi; glow.Top = rect.Top / dpi; glow.Width = (rect.Right - rect.Left) / dpi; glow.Height = (rect.Bottom - rect.Top) / dpi;
        // Moves the badge 16 units inside the active view's rectangle, measured relative to the
        // main window, with minimums of 16 and 35. If Revit throws, the previous margin stays in
        // place.
        try { var uidoc = app.ActiveUIDocument; var view = uidoc?.GetOpenUIViews().FirstOrDefault(v => v.ViewId == uidoc.ActiveView.Id); if (view != null) { var vr = view.GetWindowRectangle(); badge.Margin = new Thickness(Math.Max(16, (vr.Left - rect.Left) / dpi + 16), Math.Max(35, (vr.Top - rect.Top) / dpi + 16), 0, 0); } } catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }
    }
    private void Idle(object? sender, IdlingEventArgs e)
    {
        if (disposed) return;
        // A key state ANDed with 0x8001 is nonzero when key 0x1B is down now or was pressed since
        // the last check. Either case, or having no active document, ends the overlay.
        if ((GetAsyncKeyState(0x1B) & 0x8001) != 0 || app.ActiveUIDocument == null) { Dispose(); return; }
        // The glow is hidden while another window is in front. When Revit returns to the front it
        // is realigned first, which picks up any move or resize, and then shown again.
        if (GetForegroundWindow() != host) glow.Hide();
        else { Align(); if (!glow.IsVisible) glow.Show(); }
    }
    public void Dispose()
    {
        // The disposed flag makes repeated calls harmless and stops an Idle event already queued
        // from touching the closed window.
        if (disposed) return;
        disposed = true; app.Idling -= Idle; glow.Close();
    }
    private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }
}
/// <summary>
/// Holds settings fields with defaults: width 300, height 60, and a profile that starts as
/// InvalidElementId until one is assigned.
/// </summary>
internal sealed class DisplaySettings { internal string Kind = Messages.FlatKind(); internal bool Bottom; internal double Vertical, Width = 300, Height = 60, Offset; internal ElementId Profile = ElementId.InvalidElementId; }
