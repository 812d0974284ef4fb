/*
 * A WPF grid hosts a Viewport3D that draws colored triangle meshes through an orthographic camera
 * orbiting a target point. Dragging, the wheel, resizing, ViewFromDirection and LoadMeshes all
 * change the shared target, radius, angle and zoom fields, then call Update to rebuild the camera
 * from them. LoadMeshes replaces the whole scene and reframes the target and radius around the new
 * points.
 */
namespace App.Revit;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Autodesk.Revit.DB;
using Licensing;
using Color = System.Windows.Media.Color;

internal sealed class ModelViewer : Grid
{
    private Point3D target;
    /// <summary>
    /// Half the bounding-box diagonal of the loaded points, at least 100; it scales camera
    /// distance, width and far plane.
    /// </summary>
    private double radius = 1000;
    private double azimuth = -55;
    private double elevation = 20;
    /// <summary>
    /// Multiplies the camera width, so values above 1 show more of the scene.
    /// </summary>
    private double zoom = 1;
    /// <summary>
    /// Last pointer position while a button is held; null means no drag is in progress.
    /// </summary>
    private Point? drag;
    private readonly Viewport3D viewport = new();
    private readonly Model3DGroup group = new();
    private readonly OrthographicCamera camera = new();

    internal ModelViewer()
    {
        Background = new SolidColorBrush(Color.FromRgb(235, 238, 240));
        Children.Add(viewport);
        viewport.Camera = camera;
        viewport.Children.Add(new ModelVisual3D { Content = group });
        MinHeight = 300;
        MouseDown += delegate(object s, MouseButtonEventArgs e) { drag = e.GetPosition(this); CaptureMouse(); };
        MouseMove += delegate(object s, MouseEventArgs e)
        {
            if (drag is not { } last) { return; }
            var now = e.GetPosition(this);
            azimuth += (now.X - last.X) * 0.4;
            // Clamping to ±85 degrees keeps the look direction from becoming parallel to the fixed
            // (0,0,1) up vector.
            elevation = Math.Clamp(elevation + (now.Y - last.Y) * 0.3, -85, 85);
            drag = now;
            Update();
        };
        MouseUp += delegate { drag = null; ReleaseMouseCapture(); };
        // One notch up (Delta 120) multiplies zoom by 1/1.15, about 0.87, which narrows the view.
        MouseWheel += delegate(object s, MouseWheelEventArgs e) { zoom = Math.Clamp(zoom * Math.Pow(1.15, -e.Delta / 120.0), 0.12, 8); Update(); };
        SizeChanged += delegate { Update(); };
    }

    internal void ViewFromDirection(XYZ n)
    {
        // Only the XY heading of n is used, plus a 15 degree offset; for example, n=(1,0,0) gives
        // azimuth 15.
        azimuth = Math.Atan2(n.Y, n.X) * 180 / Math.PI + 15;
        elevation = 20;
        Update();
    }

    internal void LoadMeshes(IEnumerable<(MeshGeometry mesh, string color)> meshes)
    {
        // Clearing also drops the lights, so they are re-added on each load.
        group.Children.Clear();
        group.Children.Add(new AmbientLight(Color.FromRgb(120, 120, 125)));
        group.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -2, -3)));
        group.Children.Add(new DirectionalLight(Color.FromRgb(190, 205, 230), new Vector3D(1, 2, 1)));
        var points = new List<Point3D>();
        foreach (var item in meshes)
        {
            var geometry = new MeshGeometry3D();
            foreach (var v in item.mesh.Vertices)
            {
                var p = new Point3D(v.X * 304.8, v.Y * 304.8, v.Z * 304.8);
                geometry.Positions.Add(p);
                points.Add(p);
            }
            foreach (var f in item.mesh.Faces) { geometry.TriangleIndices.Add(f.Item1); geometry.TriangleIndices.Add(f.Item2); geometry.TriangleIndices.Add(f.Item3); }
            geometry.Freeze();
            var material = new DiffuseMaterial(new SolidColorBrush((Color)ColorConverter.ConvertFromString(item.color)));
            // Using the same material on the back makes triangles visible whatever their winding
            // order.
            group.Children.Add(new GeometryModel3D(geometry, material) { BackMaterial = material });
        }
        // With no vertices, the previous target and radius stay in place.
        if (points.Count > 0)
        {
            var minX = points.Min(p => p.X); var maxX = points.Max(p => p.X);
            var minY = points.Min(p => p.Y); var maxY = points.Max(p => p.Y);
            var minZ = points.Min(p => p.Z); var maxZ = points.Max(p => p.Z);
            target = new Point3D((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
            // For example, a 4000×200×3000 box has a diagonal of about 5004, giving a radius of
            // about 2502.
            radius = Math.Max(100, Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY) + (maxZ - minZ) * (maxZ - minZ)) * .5);
        }
        Update();
    }

    private void Update()
    {
        var theta = azimuth * Math.PI / 180;
        var phi = elevation * Math.PI / 180;
        camera.Position = target + new Vector3D(Math.Cos(theta) * Math.Cos(phi), Math.Sin(theta) * Math.Cos(phi), Math.Sin(phi)) * radius * 5;
        camera.LookDirection = target - camera.Position;
        camera.UpDirection = new Vector3D(0, 0, 1);
        // Guarding against a zero height avoids dividing by zero before layout; for views wider
        // than tall, the width grows with the aspect ratio.
        camera.Width = radius * 2.4 * Math.Max(1, ActualWidth / Math.Max(1, ActualHeight)) * zoom;
        camera.NearPlaneDistance = .01;
        // The camera sits 5 radii from the target, so 20 radii keeps the far side of the model
        // inside the clipping range.
        camera.FarPlaneDistance = radius * 20;
    }
}
