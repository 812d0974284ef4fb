/*
 * Builds a WPF 3D scene of the masonry design: each laid-out piece is turned into a closed prism
 * by extruding its 2D profile, and the meshes are grouped by colour. Set Clipped to replace the
 * layout with meshes that have already been built; callers then call RebuildModel, which also
 * places an orthographic camera orbiting the wall centre at Angle. Triangulate ear-clips each
 * profile to make the prism end caps, and CrossProduct supplies the orientation tests it uses.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Velrivia.WallsExchange;
namespace Licensing;
/// <summary>Dependency-free 3D review canvas that draws only wall layout and 3D joint geometry.</summary>
internal sealed class MasonryView3D : Grid
{
    readonly Viewport3D viewport = new();
    readonly Model3DGroup model = new();
    readonly OrthographicCamera camera = new();
    /// <summary>
    /// Orbit angle in degrees around the vertical axis; zero looks along +Y from the -Y side.
    /// </summary>
    internal double Angle = 28;
    internal MasonryDesign Design = new();
    /// <summary>
    /// When not null, these meshes are drawn in place of the design layout, each merged into the
    /// shared mesh of its colour.
    /// </summary>
    List<(MeshGeometry3D Mesh, string Colour)>? clipped;
    internal MasonryView3D()
    {
        Background = new SolidColorBrush(Color.FromRgb(239, 238, 233));
        Children.Add(viewport);
        viewport.Camera = camera;
        viewport.Children.Add(new ModelVisual3D { Content = model });
        MinHeight = 300;
    }
    internal List<(MeshGeometry3D Mesh, string Colour)>? Clipped { get => clipped; set => clipped = value; }
    internal void RebuildModel()
    {
        model.Children.Clear();
        var design = Design;
        var pieces = design.Layout();
        model.Children.Add(new AmbientLight(Color.FromRgb(125, 125, 125)));
        model.Children.Add(new DirectionalLight(Colors.White, new(-1, -2, -3)));
        model.Children.Add(new DirectionalLight(Color.FromRgb(180, 190, 210), new(1, 0, 1)));
        var brick = new MeshGeometry3D();
        var mortar = new MeshGeometry3D();
        var colours = new Dictionary<string, MeshGeometry3D>();
        if (Clipped != null)
        {
            foreach (var item in Clipped)
            {
                var target = GetMesh(item.Colour, ref colours);
                // Indices are offset by the number of vertices already in the target mesh, so the
                // copied triangles point at their own copied vertices.
                var start = target.Positions.Count;
                foreach (var p in item.Mesh.Positions) target.Positions.Add(p);
                foreach (var i in item.Mesh.TriangleIndices) target.TriangleIndices.Add(i + start);
            }
        }
        else foreach (var piece in pieces)
        {
            // Horizontal mortar runs along X for the piece's width; every other piece is extruded
            // along Z for its height.
            var length = piece.Horizontal && piece.Mortar ? piece.Width : piece.Height;
            // Across maps to Z for horizontal mortar and to X otherwise; Depth always maps to Y,
            // offset by the piece's Y.
            Point3D point(ProfilePoint q, double along) => !piece.Mortar || !piece.Horizontal
                ? new(piece.X + q.Across, q.Depth + piece.Y, piece.Z + along)
                : new(piece.X + along, q.Depth + piece.Y, piece.Z + q.Across);
            Point3D flat(ProfilePoint q) => point(q, 0);
            // A mortar piece uses its own profile, or the bed profile if horizontal and the
            // perpend profile if not; the recess is capped at half the joint size, so a perpend
            // joint of width 10 with depth 8 uses min(8, 5) = 5. Bricks are a width-by-depth
            // rectangle.
            var profile = piece.Mortar ? JointProfile.Sample(JointProfile.Outline(string.IsNullOrEmpty(piece.Profile) ? piece.Horizontal ? design.BedProfile : design.PerpendProfile : piece.Profile, piece.Horizontal ? piece.Height : piece.Width,
                System.Math.Min(piece.Recess > 0 ? piece.Recess : piece.Horizontal ? design.BedDepth : design.PerpendDepth, (piece.Horizontal ? piece.Height : piece.Width) / 2), piece.Thickness > 0 ? piece.Thickness : design.Depth, piece.TwoFaces ?? design.BothFaces), 12) : new()
                {
                    new(0, 0), new(piece.Width, 0), new(piece.Width, design.Depth), new(0, design.Depth),
                };
            // A brick thickness above zero overrides the design depth for this piece.
            if (!piece.Mortar && piece.Thickness > 0)
            {
                profile = new() { new(0, 0), new(piece.Width, 0), new(piece.Width, piece.Thickness), new(0, piece.Thickness) };
            }
            // A piece with its own colour gets that colour's mesh; mortar, and pieces whose label
            // equals the resource string, go to the mortar mesh; everything else goes to the brick
            // mesh.
            var target = !string.IsNullOrEmpty(piece.Colour) ? GetMesh(piece.Colour, ref colours) : piece.Mortar || piece.Label == global::Resources.Messages.eW() ? mortar : brick;
            var end = profile.Select(q => point(q, length)).ToArray();
            var start = profile.Select(flat).ToArray();
            // The far cap takes each triangle in reverse order so that the two caps wind in
            // opposite directions.
            foreach (var tri in Triangulate(profile))
            {
                AddTriangle(target, start[tri.Item1], start[tri.Item2], start[tri.Item3]);
                AddTriangle(target, end[tri.Item3], end[tri.Item2], end[tri.Item1]);
            }
            // Each profile edge, including the closing edge back to point 0, becomes two triangles
            // joining the near and far caps.
            for (var i = 0; i < start.Length; i++)
            {
                var n = (i + 1) % start.Length;
                AddTriangle(target, start[i], start[n], end[n]);
                AddTriangle(target, start[i], end[n], end[i]);
            }
        }
        AddMesh(brick, design.BrickColour, ref colours);
        AddMesh(mortar, design.MortarColour, ref colours);
        // The brick and mortar meshes are added even if empty; BackMaterial is set in AddMesh, so
        // faces show from either side whatever their winding.
        foreach (var colour in colours) AddMesh(colour.Value, colour.Key, ref colours);
        var radians = Angle * System.Math.PI / 180;
        var span = System.Math.Max(design.Width, design.Height) * 4;
        var aspect = System.Math.Max(0.2, ActualWidth / System.Math.Max(1, ActualHeight));
        var center = new Point3D(design.Width / 2, design.Depth / 2, design.Height / 2);
        // The camera sits span units from the centre in the XY plane, turned from -Y toward +X by
        // the angle and lifted by a quarter span.
        camera.Position = new(center.X + System.Math.Sin(radians) * span, -System.Math.Cos(radians) * span, center.Z + span * 0.25);
        camera.LookDirection = center - camera.Position;
        camera.UpDirection = new(0, 0, 1);
        // Takes the larger of the box's projected width at this angle and a height-based width
        // scaled by aspect, plus 25%; width 1000, depth 100, height 500, angle 0 and aspect 1 give
        // max(1000, 750) × 1.25 = 1250.
        camera.Width = System.Math.Max(design.Width * System.Math.Abs(System.Math.Cos(radians)) + design.Depth * System.Math.Abs(System.Math.Sin(radians)),
            (design.Height + design.Width * 0.25) * aspect) * 1.25;
        camera.NearPlaneDistance = 1;
        camera.FarPlaneDistance = span * 6;
    }
    static void AddTriangle(MeshGeometry3D mesh, Point3D a, Point3D b, Point3D c)
    {
        // Each triangle gets three new vertices, with none shared with its neighbours.
        var i = mesh.Positions.Count;
        mesh.Positions.Add(a); mesh.Positions.Add(b); mesh.Positions.Add(c);
        mesh.TriangleIndices.Add(i); mesh.TriangleIndices.Add(i + 1); mesh.TriangleIndices.Add(i + 2);
    }
    /// <summary>
    /// Ear clipping: the shoelace sum gives the polygon's winding, and a vertex is clipped when it
    /// turns the same way as that winding and no other remaining vertex lies inside or on the
    /// triangle it forms. For the square (0,0),(10,0),(10,5),(0,5) the first ear is (3,0,1), which
    /// leaves (1,2,3). An exception is thrown when a full pass finds no ear.
    /// </summary>
    internal static List<(int, int, int)> Triangulate(IReadOnlyList<ProfilePoint> points)
    {
        var indices = Enumerable.Range(0, points.Count).ToList();
        var area = 0.0;
        for (var i = 0; i < points.Count; i++) area += points[i].Across * points[(i + 1) % points.Count].Depth - points[(i + 1) % points.Count].Across * points[i].Depth;
        var sign = area >= 0 ? 1 : -1;
        var triangles = new List<(int, int, int)>();
        while (indices.Count > 3)
        {
            var clipped = false;
            for (var i = 0; i < indices.Count; i++)
            {
                var a = indices[(i + indices.Count - 1) % indices.Count];
                var b = indices[i]; var c = indices[(i + 1) % indices.Count];
                // Corners that are straight or reflex within 1e-9 are skipped.
                if (sign * CrossProduct(points[a], points[b], points[c]) <= 1e-9) continue;
                if (indices.Any(d => d != a && d != b && d != c && sign * CrossProduct(points[a], points[b], points[d]) >= -1e-9 && sign * CrossProduct(points[b], points[c], points[d]) >= -1e-9 && sign * CrossProduct(points[c], points[a], points[d]) >= -1e-9)) continue;
                triangles.Add((a, b, c)); indices.RemoveAt(i); clipped = true; break;
            }
            if (!clipped) throw new System.InvalidOperationException(global::Resources.Messages.fL());
        }
        triangles.Add((indices[0], indices[1], indices[2]));
        return triangles;
    }
    MeshGeometry3D GetMesh(string colour, ref Dictionary<string, MeshGeometry3D> colours)
    {
        // One mesh per colour string, created on first use.
        if (!colours.TryGetValue(colour, out var result)) colours[colour] = result = new();
        return result;
    }
    void AddMesh(MeshGeometry3D mesh, string colour, ref Dictionary<string, MeshGeometry3D> colours)
    {
        var material = new DiffuseMaterial(new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour)));
        model.Children.Add(new GeometryModel3D(mesh, material) { BackMaterial = material });
    }
    /// <summary>
    /// The z component of (b − a) × (c − a) in the Across/Depth plane; it is positive when c lies
    /// to the left of the direction from a to b.
    /// </summary>
    internal static double CrossProduct(ProfilePoint a, ProfilePoint b, ProfilePoint c) => (b.Across - a.Across) * (c.Depth - a.Depth) - (b.Depth - a.Depth) * (c.Across - a.Across);
}
